/*
 * Turns a client SPR/ACT sprite pair into one Unity texture per frame of a chosen action. Load
 * reads both files through RoClient. DecodeSpr turns the paletted images, then the true-colour
 * ones, into RGBA pixel lists. Compose has ParseAct pick out the layers of that action, runs each
 * layer through Transform, and blends them onto one canvas per frame. Results are cached in a
 * static dictionary keyed by path and action, with no locking, and failures are stored as null.
 * Exceptions are logged as warnings and also give null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>
    /// Decodes an SPR/ACT sprite pair read from the RO client into composed textures, one per frame
    /// of the requested action, so skill graphics can be played back.
    /// </summary>
    public static class RoClientSprite
    {
        public sealed class Animation
        {
            public Texture2D[] Frames;
            /// <summary>
            /// Seconds each frame is shown. It falls back to 0.15 when the ACT has no timing or
            /// gives zero or less.
            /// </summary>
            public float FrameSeconds;
            /// <summary>
            /// Pixel offset of the ACT anchor from the bottom-left corner of the frames. Every frame
            /// shares one canvas, so the anchor stays at the same place in all of them.
            /// </summary>
            public Vector2 Origin;
        }

        /// <summary>
        /// Keys compare case-insensitively, so "Foo#3" and "foo#3" share one entry.
        /// </summary>
        private static readonly Dictionary<string, Animation> Cache =
            new Dictionary<string, Animation>(StringComparer.OrdinalIgnoreCase);

        public static Animation Load(string pathWithoutExtension, int action)
        {
            // For example, path "effect/x" with action 2 gives the key "effect/x#2".
            string key = pathWithoutExtension + "#" + action;
            if (Cache.TryGetValue(key, out Animation hit))
                return hit;
            Animation result = null;
            try
            {
                byte[] spr = RoClient.Read(pathWithoutExtension + ".spr");
                byte[] act = RoClient.Read(pathWithoutExtension + ".act");
                // If either file is missing, result stays null and no exception is raised.
                if (spr != null && act != null)
                {
                    List<Image> images = DecodeSpr(spr, out int palettedCount);
                    // palettedCount is passed on because ACT layers of type 1 count from the first
                    // RGBA image, and those come after the paletted ones in the list.
                    result = Compose(RoClient.FileName(pathWithoutExtension, true), images, palettedCount, act, action);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"RO sprite {pathWithoutExtension}: {e.Message}");
            }
            if (RoClient.Configured)
                Plugin.Log.LogInfo(result != null
                    ? $"RO sprite loaded: {pathWithoutExtension} action {action} ({result.Frames.Length} frames)"
                    : $"RO sprite not found: {pathWithoutExtension}");
            // Null is stored as well, so a sprite that failed to load is not read or decoded
            // again.
            Cache[key] = result;
            return result;
        }

        /// <summary>
        /// Pixels is row-major with width*height entries, and row 0 is the top row for both image
        /// kinds.
        /// </summary>
        private struct Image
        {
            public int Width, Height;
            public Color32[] Pixels;
        }

        // ---------------------------------------------------------- SPR decoding

        private static List<Image> DecodeSpr(byte[] d, out int palettedCount)
        {
            if (d[0] != 'S' || d[1] != 'P') throw new InvalidDataException("not an SPR");
            int versMinor = d[2], versMajor = d[3];
            // Minor 1 and major 2 give 21. From 20 on the header holds an RGBA image count; from
            // 21 on paletted images are run-length packed.
            int version = versMajor * 10 + versMinor;
            palettedCount = BitConverter.ToUInt16(d, 4);
            int rgbaCount = version >= 20 ? BitConverter.ToUInt16(d, 6) : 0;
            int pos = version >= 20 ? 8 : 6;
            // 8bpp images are indexes into the 256-entry RGBA palette that ends the file; index 0 is
            // always transparent.
            int paletteStart = d.Length - 1024;

            var images = new List<Image>();
            for (int i = 0; i < palettedCount; i++)
            {
                int w = BitConverter.ToUInt16(d, pos), h = BitConverter.ToUInt16(d, pos + 2); pos += 4;
                byte[] indexed = new byte[w * h];
                if (version >= 21)
                {
                    // The packed length is a ushort after the size. packedEnd is fixed here so the
                    // reader can jump to the next image even if the image fills before the packed
                    // bytes run out.
                    int packedEnd = pos + 2 + BitConverter.ToUInt16(d, pos); pos += 2;
                    int dst = 0;
                    while (pos < packedEnd && dst < indexed.Length)
                    {
                        byte b = d[pos++];
                        // A zero byte is followed by a run count, and that many pixels stay at
                        // index 0 (transparent). For example, bytes 00 05 leave five transparent
                        // pixels.
                        if (b == 0) { byte run = d[pos++]; dst += run; }
                        else indexed[dst++] = b;
                    }
                    // Resetting to packedEnd keeps the next image aligned even when the loop
                    // stopped early because the image was full.
                    pos = packedEnd;
                }
                else
                {
                    Array.Copy(d, pos, indexed, 0, w * h);
                    pos += w * h;
                }
                var px = new Color32[w * h];
                for (int p = 0; p < px.Length; p++)
                {
                    byte ix = indexed[p];
                    int c = paletteStart + ix * 4;
                    // Only the palette's first three bytes are used. Alpha is 0 for index 0 and
                    // 255 for every other index.
                    px[p] = new Color32(d[c], d[c + 1], d[c + 2], ix == 0 ? (byte)0 : (byte)255);
                }
                images.Add(new Image { Width = w, Height = h, Pixels = px });
            }
            for (int i = 0; i < rgbaCount; i++)
            {
                int w = BitConverter.ToUInt16(d, pos), h = BitConverter.ToUInt16(d, pos + 2); pos += 4;
                var px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int c = pos + ((h - 1 - y) * w + x) * 4;   // ABGR, bottom-up
                        // The stored bytes are reordered into R, G, B, A.
                        px[y * w + x] = new Color32(d[c + 3], d[c + 2], d[c + 1], d[c]);
                    }
                pos += w * h * 4;
                images.Add(new Image { Width = w, Height = h, Pixels = px });
            }
            return images;
        }

        // ---------------------------------------------------------- ACT decoding

        private struct Layer
        {
            /// <summary>
            /// X and Y place the layer's centre relative to the anchor, with y growing downward.
            /// Index picks an image, and Type 1 counts it among the RGBA images.
            /// </summary>
            public int X, Y, Index, Type;
            public bool Mirror;
            public Color32 Tint;
            public float ScaleX, ScaleY;
            public int Angle;
        }

        /// <summary>
        /// Actions have variable length and no offset table, so every action is walked to reach the
        /// one asked for and to get past them all to the timing table at the end. Only the
        /// requested action's frames are kept.
        /// </summary>
        private static List<List<Layer>> ParseAct(byte[] d, int action, out float frameSeconds)
        {
            if (d[0] != 'A' || d[1] != 'C') throw new InvalidDataException("not an ACT");
            int version = BitConverter.ToUInt16(d, 2);
            int actionCount = BitConverter.ToUInt16(d, 4);
            // The action count sits at offset 4, and the rest of the 16-byte header is skipped.
            int pos = 16;
            List<List<Layer>> frames = null;
            for (int a = 0; a < actionCount; a++)
            {
                var frameList = new List<List<Layer>>();
                int fc = BitConverter.ToInt32(d, pos); pos += 4;
                for (int f = 0; f < fc; f++)
                {
                    pos += 32;                                          // AABB | count | zeros
                    int n = BitConverter.ToInt32(d, pos); pos += 4;
                    var layers = new List<Layer>();
                    for (int l = 0; l < n; l++)
                    {
                        var ly = new Layer
                        {
                            X = BitConverter.ToInt32(d, pos), Y = BitConverter.ToInt32(d, pos + 4),
                            Index = BitConverter.ToInt32(d, pos + 8),
                            Mirror = (BitConverter.ToInt32(d, pos + 12) & 1) != 0,
                            Tint = new Color32(255, 255, 255, 255), ScaleX = 1, ScaleY = 1,
                        };
                        pos += 16;
                        // From 0x200 on a layer adds tint, scale, angle and type. 0x204 adds a
                        // separate Y scale, and 0x205 adds a width and height that are skipped.
                        if (version >= 0x200)
                        {
                            ly.Tint = new Color32(d[pos], d[pos + 1], d[pos + 2], d[pos + 3]);
                            ly.ScaleX = ly.ScaleY = BitConverter.ToSingle(d, pos + 4); pos += 8;
                            if (version >= 0x204) { ly.ScaleY = BitConverter.ToSingle(d, pos); pos += 4; }
                            ly.Angle = BitConverter.ToInt32(d, pos);
                            ly.Type = BitConverter.ToInt32(d, pos + 4); pos += 8;
                            if (version >= 0x205) pos += 8;             // width/height
                        }
                        layers.Add(ly);
                    }
                    if (version >= 0x200) pos += 4;                     // event id
                    if (version >= 0x203) pos += 4 + 16 * BitConverter.ToInt32(d, pos);   // attach points
                    frameList.Add(layers);
                }
                // An action number with no match leaves frames null, which throws after the timing
                // has been read.
                if (a == action) frames = frameList;
            }
            // Versions below 0x202 carry no timing, so 0.15 seconds is used.
            frameSeconds = 0.15f;
            if (version >= 0x202)
            {
                pos += 4 + 40 * BitConverter.ToInt32(d, pos);            // sound names
                // The table after the sound names holds one float per action. A stored 4 gives 4 *
                // 0.025 = 0.1 seconds.
                frameSeconds = BitConverter.ToSingle(d, pos + 4 * action) * 0.025f;  // delay in 25 ms units
            }
            if (frames == null) throw new InvalidDataException($"no action {action}");
            return frames;
        }

        // ---------------------------------------------------------- compositing

        private static Animation Compose(string name, List<Image> images, int palettedCount, byte[] act, int action)
        {
            // A missing action throws here, and Load catches it.
            List<List<Layer>> frames = ParseAct(act, action, out float secs);

            // Every frame is drawn on one canvas sized to the extremes over all frames, so the
            // anchor sits at the same pixel in each of them.
            var baked = new List<List<(Image img, int x, int y, Color32 tint)>>();
            // The bounds run over every layer of every frame, so the canvas is the union of all
            // frames.
            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            foreach (var frame in frames)
            {
                var placed = new List<(Image img, int x, int y, Color32 tint)>();
                foreach (var ly in frame)
                {
                    // For example, with 5 paletted images, a layer of Type 1 and Index 2 uses
                    // images[7].
                    int idx = ly.Index + (ly.Type == 1 ? palettedCount : 0);
                    // Layers with a negative or out-of-range index are dropped, not drawn.
                    if (ly.Index < 0 || idx >= images.Count) continue;
                    Image t = Transform(images[idx], ly);
                    // The layer's centre lands on (X, Y). A 20-wide layer at X=0 starts at x=-10.
                    int x = ly.X - t.Width / 2, y = ly.Y - t.Height / 2;
                    minX = Math.Min(minX, x); minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x + t.Width); maxY = Math.Max(maxY, y + t.Height);
                    placed.Add((t, x, y, ly.Tint));
                }
                baked.Add(placed);
            }
            // If no frame had a drawable layer, there is no canvas, and Load caches null.
            if (minX == int.MaxValue) return null;
            int w = maxX - minX, h = maxY - minY;

            var textures = new Texture2D[baked.Count];
            for (int f = 0; f < baked.Count; f++)
            {
                var px = new Color32[w * h];
                foreach (var (t, x, y, tint) in baked[f])
                {
                    for (int j = 0; j < t.Height; j++)
                        for (int k = 0; k < t.Width; k++)
                        {
                            Color32 s = t.Pixels[j * t.Width + k];
                            if (s.a == 0) continue;
                            // Source alpha times tint alpha, scaled into 0..1.
                            float a = s.a * tint.a / 255f / 255f;
                            // Image rows run from the top, but Texture2D rows start at the bottom,
                            // so the row is flipped as it is written.
                            int dx = x - minX + k, dy = (h - 1) - (y - minY + j);
                            Color32 dst = px[dy * w + dx];
                            // This is "over" blending, with the source colour scaled by the tint.
                            // The byte casts truncate, and the alpha is clamped to 255.
                            px[dy * w + dx] = new Color32(
                                (byte)(s.r * tint.r / 255 * a + dst.r * (1 - a)),
                                (byte)(s.g * tint.g / 255 * a + dst.g * (1 - a)),
                                (byte)(s.b * tint.b / 255 * a + dst.b * (1 - a)),
                                (byte)Math.Min(255f, a * 255 + dst.a * (1 - a)));
                        }
                }
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = $"RO_{name}_{action}_{f}" };
                // Clamp stops edge pixels from wrapping. Point filtering samples pixels without
                // interpolation.
                tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Point;
                tex.SetPixels32(px); tex.Apply();
                textures[f] = tex;
            }
            return new Animation
            {
                Frames = textures, FrameSeconds = secs > 0 ? secs : 0.15f,
                Origin = new Vector2(-minX, maxY),
            };
        }

        /// <summary>Scale + rotate + mirror a layer bitmap into its own enlarged bitmap, so transformed
        /// parts need no special logic later. Scale applies to the source before rotation; mirroring
        /// flips the source column that is sampled.</summary>
        private static Image Transform(Image src, Layer l)
        {
            // A scale near zero counts as 1, and a negative scale uses its magnitude, so the sign
            // never mirrors the layer.
            float sx = Mathf.Abs(l.ScaleX) < 0.01f ? 1 : Mathf.Abs(l.ScaleX);
            float sy = Mathf.Abs(l.ScaleY) < 0.01f ? 1 : Mathf.Abs(l.ScaleY);
            float rad = -l.Angle * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            float baseW = src.Width * sx, baseH = src.Height * sy;
            // This is the bounding box of the scaled, rotated rectangle. A 10x20 image at scale 2
            // and angle 0 gives 20x40.
            int w = Mathf.CeilToInt(Mathf.Abs(baseW * cos) + Mathf.Abs(baseH * sin));
            int h = Mathf.CeilToInt(Mathf.Abs(baseW * sin) + Mathf.Abs(baseH * cos));
            // At least one entry, so a size that rounds to zero still yields a valid 1x1 image.
            var px = new Color32[Math.Max(1, w * h)];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // This maps backward. Each destination pixel centre is measured from the
                    // middle, rotated back and divided by the scale to find a source pixel.
                    // Sampling the nearest source pixel leaves no holes in the result.
                    float rx = x + 0.5f - w / 2f, ry = y + 0.5f - h / 2f;
                    float ix = rx * cos + ry * sin, iy = -rx * sin + ry * cos;
                    int sxp = (int)Mathf.Floor(ix / sx + src.Width / 2f);
                    int syp = (int)Mathf.Floor(iy / sy + src.Height / 2f);
                    if (sxp < 0 || syp < 0 || sxp >= src.Width || syp >= src.Height) continue;
                    // Mirroring happens after the bounds check, so only columns inside the image
                    // are flipped.
                    if (l.Mirror) sxp = src.Width - 1 - sxp;
                    px[y * w + x] = src.Pixels[syp * src.Width + sxp];
                }
            return new Image { Width = Math.Max(1, w), Height = Math.Max(1, h), Pixels = px };
        }
    }
}
