/*
 * Loads textures by client path. When the setting prefers them, it decodes BMP or TGA from the
 * client archives; otherwise, or on failure, it uses an embedded PNG of the same file name.
 * Results, including null, are cached per path in one dictionary, and GetAdditive stores its
 * derived texture there too, under the path plus "#additive". The decoders build RGBA32 textures
 * with clamped wrapping and bottom-up rows, as Unity expects.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>
    /// Textures out of the player's Ragnarok client, with our own PNGs as fallback.
    /// BMP (8/24/32 bpp) with the magenta key made transparent; TGA (24/32 bpp, raw or RLE).
    /// </summary>
    public static class RoClientTexture
    {
        private static readonly Dictionary<string, Texture2D> Textures =
            new Dictionary<string, Texture2D>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The client texture by full client path when preferred; our own texture of
        /// the same name otherwise. Cached per path.</summary>
        public static Texture2D Get(string path)
        {
            if (Textures.TryGetValue(path, out var cached)) return cached;
            var name = RoClient.FileName(path);
            var fromClient = ModConfig.PreferRoTextures.Value ? Ro(path, name) : null;
            // A null from the client falls through to the embedded PNG, and a null from both is
            // cached as well.
            var texture = fromClient != null ? fromClient : Own(name);
            Textures[path] = texture;
            return texture;
        }

        private static Texture2D Ro(string path, string name)
        {
            Texture2D texture = null;
            try
            {
                var bytes = RoClient.Read(path);
                // The decoder is chosen by extension: .bmp goes to Bmp, anything else to Tga.
                if (bytes != null)
                    texture = path.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase) ? Bmp(name, bytes) : Tga(name, bytes);
            }
            catch (Exception e) { Plugin.Log.LogWarning("RO texture " + path + ": " + e.Message); }
            if (RoClient.Configured)
                Plugin.Log.LogInfo(texture
                    ? $"RO texture loaded: {path} ({texture.width}x{texture.height})"
                    : "RO texture not found: " + path + ", using ours");
            return texture;
        }

        private static Texture2D Own(string name)
        {
            using (var stream = typeof(RoClientTexture).Assembly
                .GetManifestResourceStream("Textures/Effects/" + name + ".png"))
            {
                if (stream == null) return null;
                var bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
                // LoadImage replaces the 2x2 placeholder size with the PNG's own size.
                var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
                    { name = "RO_" + name, wrapMode = TextureWrapMode.Clamp };
                return UnityEngine.ImageConversion.LoadImage(texture, bytes) ? texture : null;
            }
        }

        /// <summary>The texture prepared for additive use: colours scaled up to their brightest
        /// channel, alpha from brightness (above a black level, curved) and faded out toward a
        /// round edge. Cached under the path plus "#additive".</summary>
        public static Texture2D GetAdditive(string path)
        {
            var key = path + "#additive";
            if (Textures.TryGetValue(key, out var cached)) return cached;
            var source = Get(path);
            Texture2D texture = null;
            if (source)
            {
                int w = source.width, h = source.height;
                var pixels = source.GetPixels32();
                for (var i = 0; i < pixels.Length; i++)
                {
                    var p = pixels[i];
                    int light = Math.Max(p.r, Math.Max(p.g, p.b));
                    // Take an opaque pixel (200, 100, 50): light is 200, luminance is (200 - 20) /
                    // 235 ≈ 0.766, and 0.766^1.4 ≈ 0.69. At the centre Round is 1, so alpha is
                    // about 175 and the colour becomes (255, 127, 63).
                    var luminance = Mathf.Clamp01((light * p.a / 255f - BlackLevel) / (255f - BlackLevel));
                    var weight = Mathf.Pow(luminance, HazeCurve) * Round(i % w, i / w, w, h);
                    // Pixels with zero weight become fully transparent black. Otherwise integer
                    // division scales each channel so the brightest reaches 255, and Math.Max
                    // keeps a black pixel from dividing by zero.
                    pixels[i] = weight <= 0f
                        ? new Color32(0, 0, 0, 0)
                        : new Color32(
                            (byte)(p.r * 255 / Math.Max(1, light)),
                            (byte)(p.g * 255 / Math.Max(1, light)),
                            (byte)(p.b * 255 / Math.Max(1, light)),
                            (byte)Mathf.RoundToInt(weight * 255f));
                }
                texture = new Texture2D(w, h, TextureFormat.RGBA32, false)
                    { name = source.name + "_add", wrapMode = TextureWrapMode.Clamp };
                texture.SetPixels32(pixels);
                texture.Apply();
            }
            Textures[key] = texture;
            return texture;
        }

        // Brightness (0-255) at or below this counts as fully transparent.
        private const float BlackLevel = 20f;
        // Curve applied to the brightness before it becomes alpha.
        private const float HazeCurve = 1.4f;
        // Radius (0-1 from the centre) where the round edge fade starts.
        private const float FadeFrom = 0.75f;
        private static float Round(int x, int y, int w, int h)
        {
            // u and v run from -1 to 1 across the pixel centres.
            float u = (x + 0.5f) / w * 2f - 1f, v = (y + 0.5f) / h * 2f - 1f;
            // A distance up to 0.75 keeps weight 1, a distance of 1 or more gives 0, and 0.875
            // lies halfway with weight 0.5, so the corners of the square are always cleared.
            return 1f - Mathf.SmoothStep(0f, 1f, (Mathf.Sqrt(u * u + v * v) - FadeFrom) / (1f - FadeFrom));
        }

        /// <summary>BITMAPINFOHEADER, uncompressed, bottom-up or top-down; indexed bitmaps go
        /// through their palette. The client's own key colour becomes transparent.</summary>
        private static Texture2D Bmp(string name, byte[] d)
        {
            if (d[0] != 'B' || d[1] != 'M') return null;
            // Header fields are little-endian at fixed offsets: pixel data start at 10, header
            // size at 14, then width, height, bit depth at 28 and compression at 30, which must be
            // 0.
            var data = BitConverter.ToInt32(d, 10);
            var headerSize = BitConverter.ToInt32(d, 14);
            var width = BitConverter.ToInt32(d, 18);
            var height = BitConverter.ToInt32(d, 22);
            var bpp = BitConverter.ToInt16(d, 28);
            if (BitConverter.ToInt32(d, 30) != 0 || (bpp != 8 && bpp != 24 && bpp != 32)) return null;
            var rows = Math.Abs(height);
            var down = height < 0;
            // The palette follows the info header, four bytes per entry.
            var palette = 14 + headerSize;
            // Rows are padded to four bytes: 3 pixels at 24 bpp take 9 bytes and a stride of 12.
            var stride = (width * bpp / 8 + 3) & ~3;
            var pixels = new Color32[width * rows];
            for (var row = 0; row < rows; row++)
            {
                var at = data + row * stride;
                // A positive height stores the bottom row first, matching Unity's order; a
                // negative height is top-down and its rows are reversed.
                var y = down ? rows - 1 - row : row;
                for (var x = 0; x < width; x++)
                {
                    byte r, g, b;
                    if (bpp == 8)
                    {
                        var entry = palette + d[at + x] * 4;   // BGRA
                        b = d[entry]; g = d[entry + 1]; r = d[entry + 2];
                    }
                    else
                    {
                        var px = at + x * (bpp / 8);
                        b = d[px]; g = d[px + 1]; r = d[px + 2];
                    }
                    // Ragnarok's magenta key becomes transparent.
                    var keyed = r > 0xF0 && g < 0x10 && b > 0xF0;
                    pixels[y * width + x] = new Color32(r, g, b, (byte)(keyed ? 0 : 255));
                }
            }
            var texture = new Texture2D(width, rows, TextureFormat.RGBA32, false)
                { name = "RO_" + name, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }

        /// <summary>TGA, true colour (24/32 bpp), raw or run-length encoded; top-down images
        /// are flipped to Unity's bottom-up rows.</summary>
        private static Texture2D Tga(string name, byte[] d)
        {
            // The 18-byte header gives the image id length at 0, colour map type at 1, image type
            // at 2, size at 12 and 14, depth at 16 and the descriptor at 17.
            int idLength = d[0];
            int type = d[2];
            int width = BitConverter.ToInt16(d, 12);
            int height = BitConverter.ToInt16(d, 14);
            var bpp = d[16] / 8;
            Color32 ReadPixel(int at) =>
                new Color32(d[at + 2], d[at + 1], d[at], bpp == 4 ? d[at + 3] : (byte)255);
            var topDown = (d[17] & 0x20) != 0;
            // Only type 2 (raw) and type 10 (run-length) with 3 or 4 bytes per pixel are decoded.
            if ((type != 2 && type != 10) || (bpp != 3 && bpp != 4)) return null;

            var pixels = new Color32[width * height];
            // Pixel data start after the header, the image id and any colour map, whose length and
            // entry size sit at bytes 5 and 7.
            var pos = 18 + idLength + (d[1] != 0 ? BitConverter.ToInt16(d, 5) * (d[7] / 8) : 0);
            var n = 0;
            // Decoding stops at the end of the data; pixels not reached stay transparent black.
            while (n < pixels.Length && pos < d.Length)
            {
                if (type == 2)
                {
                    pixels[n++] = ReadPixel(pos);
                    pos += bpp;
                }
                else
                {
                    var header = d[pos++];
                    // The low seven bits plus one give the count, and the high bit marks a run:
                    // 0x83 repeats one pixel four times, while 0x03 reads four literal pixels.
                    var count = (header & 0x7F) + 1;
                    if ((header & 0x80) != 0)
                    {
                        var color = ReadPixel(pos);
                        pos += bpp;
                        for (var i = 0; i < count && n < pixels.Length; i++)
                            pixels[n++] = color;
                    }
                    else
                    {
                        for (var i = 0; i < count && n < pixels.Length; i++)
                        {
                            pixels[n++] = ReadPixel(pos);
                            pos += bpp;
                        }
                    }
                }
            }
            // Descriptor bit 5 marks a top-down image, whose rows are reversed into Unity's
            // bottom-up order.
            if (topDown)
            {
                var flipped = new Color32[pixels.Length];
                for (var row = 0; row < height; row++)
                    Array.Copy(pixels, row * width, flipped, (height - 1 - row) * width, width);
                pixels = flipped;
            }
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                { name = "RO_" + name, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels32(pixels);
            texture.Apply();
            return texture;
        }
    }
}
