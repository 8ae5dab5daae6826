/*
 * Replaces a weapon prefab's visible mesh with one decoded from a model resource embedded in the
 * assembly, and exposes the same decoding to other callers. Apply finds the "attach" child and
 * reads the resource named after the prefab. It then hides the first mesh renderer along with the
 * particles and lights outside the upgrade glow, and hands over to Build. Build parses the bytes,
 * builds the mesh, copies materials from the hidden renderer and adds point lights. Parse unwraps
 * gzip data and dispatches on the fourth byte to a plain float layout or a compact quantised one,
 * and greyscale textures are generated once per kind into a shared static cache.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace RagnarokJobs.Items
{
    /// <summary>
    /// RO combat weapons stand in for the vanilla meshes: the vanilla mesh (and its particles and
    /// lights outside the upgrade glow) is switched off and a mesh built from the shipped data
    /// appears under the same "attach", so positions, swing and hit timing are untouched.
    /// Any model that fails to load keeps the vanilla look.
    /// </summary>
    public static class WeaponModels
    {
        /// <summary>
        /// Holds one generated texture per kind for the life of the process, shared by every
        /// prefab. Plain is never stored because it maps straight to Unity's white texture.
        /// </summary>
        static readonly Dictionary<TextureKind, Texture2D> Textures = new Dictionary<TextureKind, Texture2D>();

        /// <summary>
        /// Returns without changes when the prefab is null, has no direct child named "attach", or
        /// has no resource "Models/&lt;prefab name&gt;.rjm".
        /// </summary>
        public static void Apply(GameObject prefab)
        {
            Transform attach = prefab ? prefab.transform.Find("attach") : null;
            if (!attach)
                return;
            byte[] bytes = Resource("Models/" + prefab.name + ".rjm");
            if (bytes == null)
                return;
            MeshRenderer vanilla = null;
            // Takes the first MeshRenderer in hierarchy order that also carries a MeshFilter,
            // including inactive children. Renderers without a filter are passed over.
            foreach (MeshRenderer renderer in attach.GetComponentsInChildren<MeshRenderer>(true))
                if (renderer.GetComponent<MeshFilter>())
                {
                    vanilla = renderer;
                    break;
                }
            if (!vanilla)
            {
                Plugin.Log.LogWarning(prefab.name + ": no vanilla mesh to replace");
                return;
            }

            // Effects are hidden by deactivating their GameObjects, which also hides everything
            // beneath them. The catch below only re-enables the renderer, so these stay off even
            // when the build fails.
            foreach (ParticleSystem particle in attach.GetComponentsInChildren<ParticleSystem>(true))
                if (!UnderUpgradeGlow(particle.transform, attach))
                    particle.gameObject.SetActive(false);
            foreach (Light light in attach.GetComponentsInChildren<Light>(true))
                if (!UnderUpgradeGlow(light.transform, attach))
                    light.gameObject.SetActive(false);
            // The renderer is disabled rather than destroyed, so Build can still read its
            // transform, layer, material and shadow mode, and the catch can switch it back on.
            vanilla.enabled = false;
            // Any exception from parsing or building lands here, including reads past the end of a
            // truncated buffer.
            try
            {
                Build(bytes, vanilla, prefab.name);
            }
            catch (System.Exception e)
            {
                vanilla.enabled = true;
                Plugin.Log.LogWarning(prefab.name + ": model failed to load, keeping the vanilla look (" + e.Message + ")");
            }
        }

        /// <summary>
        /// Particles and lights under the upgrade glow stay on, so the upgrade level keeps showing.
        /// </summary>
        static bool UnderUpgradeGlow(Transform transform, Transform attach)
        {
            // Walks up from the component itself to, but not including, attach. A transform named
            // "UpgraderGlow" anywhere on that path counts, and if attach is never met the walk
            // ends at the root.
            for (Transform t = transform; t && t != attach; t = t.parent)
                if (t.name == "UpgraderGlow")
                    return true;
            return false;
        }

        static void Build(byte[] bytes, MeshRenderer vanilla, string name)
        {
            Model data = Parse(bytes);

            // Parenting to the vanilla renderer's transform makes the model follow that object's
            // position, rotation and swing.
            GameObject obj = new GameObject("RO_Model");
            obj.layer = vanilla.gameObject.layer;
            obj.transform.SetParent(vanilla.transform, false);
            Vector3 scale = vanilla.transform.localScale;
            // The reciprocal cancels the vanilla transform's own local scale, leaving model units
            // at the scale of its parent. For example, a localScale of (2, 2, 0.5) gives (0.5,
            // 0.5, 2).
            obj.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);

            obj.AddComponent<MeshFilter>().sharedMesh = MakeMesh(data, "RO_" + name);
            MeshRenderer renderer = obj.AddComponent<MeshRenderer>();
            // One material per submesh, each a copy of the vanilla renderer's first shared
            // material.
            renderer.sharedMaterials = Materials(data, vanilla.sharedMaterial, name);
            renderer.shadowCastingMode = vanilla.shadowCastingMode;

            // Each glow becomes a shadowless point light under the model, so its position is in
            // model space.
            foreach (Glow glow in data.Lights)
            {
                GameObject point = new GameObject("RO_Glow");
                point.transform.SetParent(obj.transform, false);
                point.transform.localPosition = glow.Position;
                Light light = point.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = glow.Colour;
                light.range = glow.Range;
                light.intensity = glow.Intensity;
                light.shadows = LightShadows.None;
            }
        }

        /// <summary>
        /// Load a shipped model by file name (without extension). Null when the file is missing or
        /// unreadable, so the caller keeps its own mesh.
        /// </summary>
        public static Model Load(string name)
        {
            // Uses the same resource path as Apply. A missing resource or a parse error yields
            // null, and parse errors are logged.
            byte[] bytes = Resource("Models/" + name + ".rjm");
            if (bytes == null)
                return null;
            try
            {
                return Parse(bytes);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning(name + ": model failed to load (" + e.Message + ")");
                return null;
            }
        }

        static Model Parse(byte[] bytes)
        {
            // The gzip magic bytes 0x1f 0x8b mark compressed data, which is expanded before the
            // format check.
            if (bytes.Length > 2 && bytes[0] == 0x1f && bytes[1] == 0x8b)
                bytes = Gunzip(bytes);
            // Only the fourth byte chooses the format, and ParseCompact then checks all four.
            // Anything else goes to the RJM1 reader, which throws unless the header matches.
            if (bytes.Length > 3 && bytes[3] == (byte)'2')
                return ParseCompact(bytes);
            // The RJM1 layout, read little-endian, is the vertex count followed by every position,
            // every normal and every UV as floats. Next come the submeshes, each with four colour
            // floats, metallic, gloss, three emission floats, a texture kind, an index count and
            // the indices. Last come the lights, each with three position floats, three colour
            // floats, range and intensity.
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes)))
            {
                if (new string(r.ReadChars(4)) != "RJM1")
                    throw new InvalidDataException("not an RJM1 model");
                Model m = new Model();
                int n = r.ReadInt32();
                m.Positions = new Vector3[n];
                m.Normals = new Vector3[n];
                m.Uvs = new Vector2[n];
                for (int i = 0; i < n; i++)
                    m.Positions[i] = ReadVector3(r);
                for (int i = 0; i < n; i++)
                    m.Normals[i] = ReadVector3(r);
                for (int i = 0; i < n; i++)
                    m.Uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
                int submeshes = r.ReadInt32();
                for (int s = 0; s < submeshes; s++)
                {
                    Submesh sub = new Submesh();
                    sub.Colour = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    sub.Metallic = r.ReadSingle();
                    sub.Gloss = r.ReadSingle();
                    sub.Emission = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    sub.Texture = (TextureKind)r.ReadInt32();
                    sub.Indices = new int[r.ReadInt32()];
                    for (int i = 0; i < sub.Indices.Length; i++)
                        sub.Indices[i] = r.ReadInt32();
                    m.Submeshes.Add(sub);
                }
                int lights = r.ReadInt32();
                for (int i = 0; i < lights; i++)
                    m.Lights.Add(new Glow{
                        Position = ReadVector3(r),
                        Colour = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                        Range = r.ReadSingle(),
                        Intensity = r.ReadSingle()
                    });
                return m;
            }
        }

        static byte[] Gunzip(byte[] bytes)
        {
            // The output buffer starts at four times the compressed size and grows if the data
            // expands further.
            using (GZipStream gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream(bytes.Length * 4))
            {
                gz.CopyTo(output);
                return output.ToArray();
            }
        }

        /// <summary>
        /// RJM2 stores positions as 16 bit deltas on a quantised grid, normals in two bytes
        /// (octahedral), half precision uvs and the triangle indices as deltas (16 bit, or 32 bit
        /// for larger meshes).
        /// </summary>
        static Model ParseCompact(byte[] b)
        {
            // The header is the magic, a vertex count, a flags int whose bit 0 means all normals
            // point up, then an origin and a step of three floats each. That is 36 bytes before
            // the positions.
            if (b[0] != 'R' || b[1] != 'J' || b[2] != 'M' || b[3] != '2')
                throw new InvalidDataException("not an RJM2 model");
            int at = 4;
            int count = System.BitConverter.ToInt32(b, at); at += 4;
            bool upward = (System.BitConverter.ToInt32(b, at) & 1) != 0; at += 4;
            Vector3 origin = new Vector3(System.BitConverter.ToSingle(b, at), System.BitConverter.ToSingle(b, at + 4), System.BitConverter.ToSingle(b, at + 8)); at += 12;
            Vector3 step = new Vector3(System.BitConverter.ToSingle(b, at), System.BitConverter.ToSingle(b, at + 4), System.BitConverter.ToSingle(b, at + 8)); at += 12;

            Model m = new Model();
            m.Positions = new Vector3[count];
            m.Normals = new Vector3[count];
            m.Uvs = new Vector2[count];
            // Positions are stored axis by axis, all x values then all y then all z. Each is a
            // little-endian unsigned 16-bit delta added to a running ushort that wraps at 65536,
            // so deltas 100 and 65535 give 100 and then 99.
            float[][] quantised = new float[3][];
            for (int axis = 0; axis < 3; axis++)
            {
                quantised[axis] = new float[count];
                ushort accumulated = 0;
                for (int i = 0; i < count; i++)
                {
                    accumulated += (ushort)(b[at] | (b[at + 1] << 8));
                    quantised[axis][i] = accumulated;
                    at += 2;
                }
            }
            // Grid value times step plus origin. With origin.x -0.5, step.x 0.001 and a grid value
            // of 1500, x is -0.5 + 1.5 = 1.0.
            for (int i = 0; i < count; i++)
                m.Positions[i] = new Vector3(origin.x + quantised[0][i] * step.x, origin.y + quantised[1][i] * step.y, origin.z + quantised[2][i] * step.z);

            // With the upward flag no normal or UV bytes follow, so every normal is up, the UVs
            // stay zero, and reading continues at the submesh count.
            if (upward)
            {
                for (int i = 0; i < count; i++)
                    m.Normals[i] = Vector3.up;
            }
            else
            {
                // Octahedral decode from two signed-byte planes (all first components, then all
                // second), each scaled to about -1..1, with Y as the folded axis. For example, x
                // 0.5 and y 0.25 give yy 0.25 and the normal (0.5, 0.25, 0.25) before normalising.
                for (int i = 0; i < count; i++)
                {
                    float x = (sbyte)b[at + i] / 127f, y = (sbyte)b[at + count + i] / 127f;
                    float yy = 1f - Mathf.Abs(x) - Mathf.Abs(y);
                    // A negative yy means the lower hemisphere, whose corners are folded back. For
                    // example, x 0.8 and y 0.6 give yy -0.4, then x 0.4 and y 0.2, so the normal
                    // is (0.4, -0.4, 0.2).
                    if (yy < 0f)
                    {
                        float wx = (1f - Mathf.Abs(y)) * (x >= 0 ? 1f : -1f), wy = (1f - Mathf.Abs(x)) * (y >= 0 ? 1f : -1f);
                        x = wx;
                        y = wy;
                    }
                    m.Normals[i] = new Vector3(x, yy, y).normalized;
                }
                // Skips both byte planes read above, which were indexed from at without advancing
                // it.
                at += count * 2;
                // UVs are two base floats followed by a pair of half-floats per vertex, each added
                // to its base.
                float minU = System.BitConverter.ToSingle(b, at), minV = System.BitConverter.ToSingle(b, at + 4);
                at += 8;
                for (int i = 0; i < count; i++)
                {
                    m.Uvs[i] = new Vector2(Mathf.HalfToFloat(System.BitConverter.ToUInt16(b, at)) + minU, Mathf.HalfToFloat(System.BitConverter.ToUInt16(b, at + 2)) + minV);
                    at += 4;
                }
            }

            // Index width follows the vertex count, with no flag in the file: 32768 or more
            // vertices means 32-bit deltas, otherwise signed 16-bit ones. Indices 0, 1, 2, 1 are
            // stored as 0, 1, 1, -1.
            bool wide = count >= 32768;
            int submeshes = System.BitConverter.ToInt32(b, at); at += 4;
            for (int s = 0; s < submeshes; s++)
            {
                // Each submesh begins with a fixed 40-byte material record in the same field order
                // as RJM1.
                Submesh sub = new Submesh();
                sub.Colour = new Color(System.BitConverter.ToSingle(b, at), System.BitConverter.ToSingle(b, at + 4), System.BitConverter.ToSingle(b, at + 8), System.BitConverter.ToSingle(b, at + 12));
                sub.Metallic = System.BitConverter.ToSingle(b, at + 16);
                sub.Gloss = System.BitConverter.ToSingle(b, at + 20);
                sub.Emission = new Color(System.BitConverter.ToSingle(b, at + 24), System.BitConverter.ToSingle(b, at + 28), System.BitConverter.ToSingle(b, at + 32));
                sub.Texture = (TextureKind)System.BitConverter.ToInt32(b, at + 36);
                at += 40;
                int indices = System.BitConverter.ToInt32(b, at); at += 4;
                sub.Indices = new int[indices];
                int accumulated = 0;
                for (int i = 0; i < indices; i++)
                {
                    if (wide)
                    { accumulated += System.BitConverter.ToInt32(b, at); at += 4; }
                    else
                    { accumulated += System.BitConverter.ToInt16(b, at); at += 2; }
                    sub.Indices[i] = accumulated;
                }
                m.Submeshes.Add(sub);
            }

            // Each light is a fixed 32-byte record: three position floats, three colour floats,
            // range and intensity.
            int lights = System.BitConverter.ToInt32(b, at); at += 4;
            for (int i = 0; i < lights; i++)
            {
                m.Lights.Add(new Glow{
                    Position = new Vector3(System.BitConverter.ToSingle(b, at), System.BitConverter.ToSingle(b, at + 4), System.BitConverter.ToSingle(b, at + 8)),
                    Colour = new Color(System.BitConverter.ToSingle(b, at + 12), System.BitConverter.ToSingle(b, at + 16), System.BitConverter.ToSingle(b, at + 20)),
                    Range = System.BitConverter.ToSingle(b, at + 24),
                    Intensity = System.BitConverter.ToSingle(b, at + 28)
                });
                at += 32;
            }
            return m;
        }

        public static Mesh MakeMesh(Model data, string name)
        {
            // The Positions, Normals and Uvs arrays must be the same length, since Unity checks
            // normals and uvs against the vertex count. Submesh i takes index list i, so it lines
            // up with material slot i from Materials.
            Mesh mesh = new Mesh{name = name};
            mesh.vertices = data.Positions;
            mesh.normals = data.Normals;
            mesh.uv = data.Uvs;
            mesh.subMeshCount = data.Submeshes.Count;
            for (int i = 0; i < data.Submeshes.Count; i++)
                mesh.SetTriangles(data.Submeshes[i].Indices, i);
            // Bounds are recalculated after every triangle list is set.
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Materials are copies of the vanilla renderer's, so they keep its shader, with colour,
        /// metal, gloss, emission and texture taken from the model.
        /// </summary>
        public static Material[] Materials(Model data, Material template, string name)
        {
            // Each material is named "RO_<name>_<index>" to match its submesh slot.
            Material[] materials = new Material[data.Submeshes.Count];
            for (int i = 0; i < materials.Length; i++)
            {
                Submesh sub = data.Submeshes[i];
                materials[i] = MakeMaterial(template, string.Format("RO_{0}_{1}", name, i), sub.Colour, sub.Metallic, sub.Gloss, sub.Emission, sub.Texture);
            }
            return materials;
        }

        static Vector3 ReadVector3(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        static Material MakeMaterial(Material template, string name, Color colour, float metallic, float gloss, Color emission, TextureKind texture)
        {
            // Copies the template and keeps its shader, falling back to Standard when the template
            // is null. Every property write below goes through a HasProperty guard, so names the
            // shader lacks are skipped silently.
            Material material = template
                ? new Material(template)
                : new Material(Shader.Find("Standard"));
            material.name = name;
            Set(material, "_MainTex", Texture(texture));
            // Clears the template's normal and metallic-gloss maps, so only the generated albedo
            // texture and the flat values below apply to the new mesh.
            Set(material, "_BumpMap", null);
            Set(material, "_MetallicGlossMap", null);
            SetFloat(material, "_UseGlossmap", 0f);
            SetColor(material, "_Color", colour);
            SetFloat(material, "_Metallic", metallic);
            SetFloat(material, "_Glossiness", gloss);
            SetFloat(material, "_MetalGloss", gloss);
            SetColor(material, "_MetalColor", Color.white);
            SetFloat(material, "_UseStyles", 0f);
            // Any positive emission channel turns emission on, with a white map so the colour
            // alone drives it. The colour is scaled by 1.4, so (0.5, 0.2, 0) becomes (0.7, 0.28,
            // 0).
            if (emission.maxColorComponent > 0f)
            {
                material.EnableKeyword("_EMISSION");
                Set(material, "_EmissionMap", Texture2D.whiteTexture);
                SetColor(material, "_EmissionColor", emission * 1.4f);
                material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }
            else
            {
                material.DisableKeyword("_EMISSION");
                SetColor(material, "_EmissionColor", Color.black);
            }
            return material;
        }

        static void Set(Material m, string property, Texture value)
        {
            if (m.HasProperty(property))
                m.SetTexture(property, value);
        }

        static void SetFloat(Material m, string property, float value)
        {
            if (m.HasProperty(property))
                m.SetFloat(property, value);
        }

        static void SetColor(Material m, string property, Color value)
        {
            if (m.HasProperty(property))
                m.SetColor(property, value);
        }

        static Texture2D Texture(TextureKind kind)
        {
            if (kind == TextureKind.Plain)
                return Texture2D.whiteTexture;
            Texture2D cached;
            // The second test uses Unity's object check, so a cached texture that has since been
            // destroyed is generated again.
            if (Textures.TryGetValue(kind, out cached) && cached)
                return cached;
            // Each texture is 64 by 256 with mipmaps and repeat wrapping. Apply(true, true) builds
            // the mip chain and drops the CPU copy, so these pixels cannot be changed afterwards.
            const int W = 64, H = 256;
            Texture2D texture = new Texture2D(W, H, TextureFormat.RGBA32, true) { name = "RO_Weapon_" + kind };
            texture.wrapMode = TextureWrapMode.Repeat;
            // Greyscale albedo only, with the sheen and specular left to the shader.
            Color[] pixels = new Color[W * H];
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // u and v run from 0 up to just under 1 across the tile, and every pattern is
                    // a grey level whose alpha is always 1.
                    float u = (float)x / W, v = (float)y / H, value;
                    switch (kind)
                    {
                        case TextureKind.Wood:
                            // Grain with darker knots.
                            value = 0.78f + 0.22f * Mathf.PerlinNoise(u * 14f + Mathf.PerlinNoise(v * 3f, 1.7f) * 2f, v * 2.5f);
                            value -= 0.12f * Mathf.Pow(Mathf.PerlinNoise(u * 30f, v * 6f), 4f);
                            break;
                        case TextureKind.Metal:
                            // Fine brushed streaks.
                            value = 0.9f + 0.1f * Mathf.PerlinNoise(u * 60f, v * 4f);
                            break;
                        case TextureKind.Bark:
                            // Mottled bark with deep ridges.
                            value = 0.55f + 0.45f * Mathf.PerlinNoise(u * 9f, v * 7f);
                            value -= 0.25f * Mathf.Pow(1f - Mathf.Abs(Mathf.PerlinNoise(u * 16f, v * 3f) - 0.5f) * 2f, 8f);
                            break;
                        case TextureKind.Stone:
                            // Speckled stone with thin cracks.
                            value = 0.74f + 0.2f * Mathf.PerlinNoise(u * 7f, v * 5f) + 0.08f * Mathf.PerlinNoise(u * 41f, v * 37f);
                            value -= 0.18f * Mathf.Pow(1f - Mathf.Abs(Mathf.PerlinNoise(u * 5f + 3.1f, v * 2.3f) - 0.5f) * 2f, 14f);
                            break;
                        case TextureKind.Jelly:
                            // Soft gradient along the length.
                            value = 0.8f + 0.2f * Mathf.SmoothStep(0f, 1f, v * 1.2f);
                            value += 0.05f * (Mathf.PerlinNoise(u * 7f, v * 5f) - 0.5f);
                            break;
                        case TextureKind.Wrap:
                            // Twine in spiral stitching; 32 twists over the tile so it meets cleanly.
                            float twist = Mathf.Repeat(u + v * 32f, 1f);
                            // A half sine over each twist gives 0.62 at a twist of 0 and 1.0 at a
                            // twist of 0.5.
                            value = 0.62f + 0.38f * Mathf.Sin(twist * Mathf.PI);
                            value *= 0.92f + 0.08f * Mathf.PerlinNoise(u * 40f, v * 90f);
                            break;
                        // Crystal and any kind without its own case use this soft noise.
                        default:
                            value = 0.88f + 0.12f * Mathf.PerlinNoise(u * 6f + v * 3f, v * 10f);
                            break;
                    }
                    // Pixels are laid out row by row, so index y * W + x.
                    pixels[y * W + x] = new Color(value, value, value, 1f);
                }
            texture.SetPixels(pixels);
            texture.Apply(true, true);
            Textures[kind] = texture;
            return texture;
        }

        /// <summary>
        /// Copies a stream into memory and unwraps it when it is gzip compressed.
        /// </summary>
        internal static Stream Unpacked(Stream stream)
        {
            // The input is read to its end but not closed, and the result is always a MemoryStream
            // positioned at 0.
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            copy.Position = 0;
            // GetBuffer returns the backing array, which can be longer than the data, so the
            // length is checked before the two magic bytes are read.
            byte[] head = copy.GetBuffer();
            if (copy.Length < 2 || head[0] != 0x1f || head[1] != 0x8b)
                return copy;
            MemoryStream output = new MemoryStream();
            // Disposing the gzip stream also disposes the in-memory copy it wraps, leaving only
            // the decompressed output.
            using (GZipStream gz = new GZipStream(copy, CompressionMode.Decompress))
                gz.CopyTo(output);
            output.Position = 0;
            return output;
        }

        static byte[] Resource(string name)
        {
            // Returns null when the assembly holds no resource with exactly this name.
            using (Stream s = typeof(WeaponModels).Assembly.GetManifestResourceStream(name))
            {
                if (s == null)
                    return null;
                byte[] data = new byte[s.Length];
                s.Read(data, 0, data.Length);
                return data;
            }
        }

        /// <summary>
        /// Positions, Normals and Uvs are parallel per-vertex arrays, and each submesh's Indices
        /// are triangle triples into them.
        /// </summary>
        public sealed class Model
        {
            public Vector3[] Positions;
            public Vector3[] Normals;
            public Vector2[] Uvs;
            public readonly List<Submesh> Submeshes = new List<Submesh>();
            public readonly List<Glow> Lights = new List<Glow>();
        }

        public sealed class Submesh
        {
            public int[] Indices;
            public Color Colour;
            public Color Emission;
            public float Metallic;
            public float Gloss;
            internal TextureKind Texture;
        }

        public sealed class Glow
        {
            public Vector3 Position;
            public Color Colour;
            public float Range;
            public float Intensity;
        }

        /// <summary>
        /// The numbers are cast directly from the int read from each submesh record, so they match
        /// the stored data and must keep these values.
        /// </summary>
        internal enum TextureKind
        {
            Plain = 0,
            Wood = 1,
            Metal = 2,
            Wrap = 3,
            Bark = 4,
            Crystal = 5,
            Stone = 6,
            Jelly = 7,
        }
    }
}
