/*
 * Finds a file by its client path inside the .grf archives of the configured client folder and
 * returns its bytes. Read tries each archive in turn and consults data.grf last. ReadFromGrf
 * checks the header, inflates the file table and scans its entries for the path. Inflate undoes
 * the zlib packing of both the table and the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>
    /// Reads any file straight out of the player's Ragnarok client: .grf archives, zlib entries.
    /// No GRF editor, no extracted data folder. Only used on folders the player pointed at.
    /// </summary>
    public static class RoClient
    {
        public static bool Configured =>
            !string.IsNullOrWhiteSpace(ModConfig.RoClientFolder.Value);

        /// <summary>"data\sprite\feel.spr" -> "feel" (no extension by default).</summary>
        public static string FileName(string path, bool keepExtension = false)
        {
            // Takes the text after the last back or forward slash, or the whole string when there
            // is none. "feel.spr" with keepExtension false gives "feel", and a name with no dot
            // comes back unchanged.
            var name = path.Substring(path.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            var dot = name.LastIndexOf('.');
            return !keepExtension && dot >= 0 ? name.Substring(0, dot) : name;
        }

        /// <summary>The file's bytes from the client folder, or null (folder unset, not found,
        /// or encrypted).</summary>
        public static byte[] Read(string path)
        {
            var folder = ModConfig.RoClientFolder.Value;
            if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)) return null;
            // The first hit is returned, so a path present in several archives comes from the
            // earliest one in this order.
            var archives = new List<string>(Directory.GetFiles(folder, "*.grf"));
            // data.grf last: the other archives win over it.
            archives.Sort((a, b) =>
                string.Compare(Path.GetFileName(a), "data.grf", StringComparison.OrdinalIgnoreCase) == 0 ? 1 :
                string.Compare(Path.GetFileName(b), "data.grf", StringComparison.OrdinalIgnoreCase) == 0 ? -1 : 0);
            foreach (var grf in archives)
            {
                var bytes = ReadFromGrf(grf, path);
                if (bytes != null) return bytes;
            }
            return null;
        }

        private static byte[] ReadFromGrf(string grf, string wanted)
        {
            using (var fs = File.OpenRead(grf))
            using (var br = new BinaryReader(fs))
            {
                if (Encoding.ASCII.GetString(br.ReadBytes(15)) != "Master of Magic") return null;
                fs.Seek(30, SeekOrigin.Begin);
                var tableOffset = br.ReadUInt32();   // relative to 46
                br.ReadUInt32();                     // seed
                br.ReadUInt32();                     // file count + 7
                if (br.ReadUInt32() != 0x200) return null;   // version 2.0

                // Entry offsets, like the table offset, are counted from byte 46 of the archive.
                fs.Seek(46 + tableOffset, SeekOrigin.Begin);
                var packed = (int)br.ReadUInt32();
                var raw = (int)br.ReadUInt32();
                var table = Inflate(br.ReadBytes(packed), raw);
                // The path is lowercased and table names are compared with ASCII letters folded,
                // so the case used in either does not matter.
                var target = Encoding.ASCII.GetBytes(wanted.ToLowerInvariant());

                var at = 0;
                while (at < table.Length)
                {
                    // Each entry is a zero-terminated name followed by 17 bytes: packed size,
                    // stored length, real size, a flag byte and the data offset.
                    var end = Array.IndexOf(table, (byte)0, at);
                    if (end < 0) break;
                    var same = end - at == target.Length && SameIgnoringAsciiCase(table, at, target);
                    at = end + 1;
                    var pack = BitConverter.ToInt32(table, at);
                    var length = BitConverter.ToInt32(table, at + 4);
                    var size = BitConverter.ToInt32(table, at + 8);
                    var flags = table[at + 12];
                    var offset = BitConverter.ToUInt32(table, at + 13);
                    at += 17;
                    // The fields are read for every entry so that at steps over them, even when
                    // the name does not match.
                    if (!same) continue;
                    if ((flags & 0x06) != 0) return null;   // encrypted entry
                    fs.Seek(46 + offset, SeekOrigin.Begin);
                    var data = br.ReadBytes(length);
                    // Equal packed and real sizes mean the bytes are returned as stored. Otherwise
                    // only the first pack bytes of the length read are inflated to size bytes.
                    if (pack == size) return data;
                    var zlib = new byte[pack];
                    Array.Copy(data, zlib, pack);
                    return Inflate(zlib, size);
                }
            }
            return null;
        }

        private static bool SameIgnoringAsciiCase(byte[] table, int start, byte[] target)
        {
            for (var i = 0; i < target.Length; i++)
            {
                var c = table[start + i];
                if (c >= 'A' && c <= 'Z') c += 32;
                if (c != target[i]) return false;
            }
            return true;
        }

        private static byte[] Inflate(byte[] zlib, int size)
        {
            // GRF entries are zlib with a two-byte header that DeflateStream expects not to see.
            using (var ms = new MemoryStream(zlib, 2, zlib.Length - 2))
            using (var ds = new DeflateStream(ms, CompressionMode.Decompress))
            {
                var output = new byte[size];
                var got = 0;
                // A stream that ends short leaves the rest of output as zeros; the array is always
                // size bytes long.
                while (got < size)
                {
                    var n = ds.Read(output, got, size - got);
                    if (n <= 0) break;
                    got += n;
                }
                return output;
            }
        }
    }
}
