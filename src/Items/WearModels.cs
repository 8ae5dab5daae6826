/*
 * Loads body-wear models from embedded resources, turns each one into an outer shell and an
 * inward-facing inner shell, and places both beside a body's skinned renderer. Load reads a
 * resource through Read, which parses the binary layout and calls Build twice, and the result is
 * cached by name, null included. Attach takes a loaded wear, matches its bone names to the body's
 * bones, gets per-submesh materials from MaterialsFor and creates the two renderers through
 * Skinned, starting cloth on the outer one when asked. Both caches are static dictionaries shared
 * by every caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace RagnarokJobs.Items
{
    // Body wear - boots, arm pieces - stored with its own bind poses, weighted by body bone
    // name, and bound to the body's own bones.
    public static class WearModels
    {
        /// <summary>
        /// Outer and Inner share vertex order, bone weights and bind poses, so one bone array
        /// drives both renderers.
        /// </summary>
        public sealed class Wear
        {
            public Mesh Outer;
            public Mesh Inner;
            public string[] Bones;          // bind order, by name
            public Sub[] Subs;              // one per submesh, both meshes index alike
            public bool OnHead;
        }

        // Material settings of one submesh.
        public sealed class Sub
        {
            public Color Colour;
            public float Metallic;
            public float Gloss;
            public Texture2D Texture;
        }

        /// <summary>
        /// Keyed by resource name. A failed or missing load is stored as null, so it is not read
        /// again and later Load calls for that name keep returning null.
        /// </summary>
        private static readonly Dictionary<string, Wear> Cache
            = new Dictionary<string, Wear>();

        public static bool Has(string name)
        {
            // True when the assembly embeds a resource named Wear/<name>.rjs. Nothing is read or
            // cached.
            return typeof(WearModels).Assembly.GetManifestResourceInfo("Wear/" + name + ".rjs") != null;
        }

        public static Wear Load(string name)
        {
            if (Cache.TryGetValue(name, out var cached))
            {
                return cached;
            }
            Wear wear;
            try
            {
                using (var stream = typeof(WearModels).Assembly.GetManifestResourceStream("Wear/" + name + ".rjs"))
                {
                    // A missing resource gives a null stream and so a null wear without an
                    // exception. The stream goes through WeaponModels.Unpacked before parsing.
                    wear = stream == null ? null : Read(new BinaryReader(WeaponModels.Unpacked(stream)), name);
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Wear " + name + ": can't read (" + e.Message + ")");
                wear = null;
            }
            return Cache[name] = wear;
        }

        private static Wear Read(BinaryReader r, string name)
        {
            // The first four characters must be RJS1. Anything else aborts the read, and Load then
            // logs the failure and caches null.
            if (new string(r.ReadChars(4)) != "RJS1")
            {
                throw new InvalidDataException("not RJS1");
            }
            // One vertex count sizes every per-vertex array: positions, normals, UVs and bone
            // weights. They are read in that order, with no count of their own.
            int count = r.ReadInt32();
            Vector3[] Floats3()
            {
                var a = new Vector3[count];
                for (var i = 0; i < count; i++)
                {
                    a[i] = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                }
                return a;
            }
            var positions = Floats3();
            var normals = Floats3();
            var uvs = new Vector2[count];
            for (var i = 0; i < count; i++)
            {
                uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            }
            int bone_count = r.ReadInt32();
            var bones = new string[bone_count];
            var bind = new Matrix4x4[bone_count];
            for (var i = 0; i < bone_count; i++)
            {
                // Each bone name is a 32-bit byte length followed by that many UTF-8 bytes, and
                // then its 16-float bind pose.
                bones[i] = Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
                var m = new Matrix4x4();
                for (var n = 0; n < 16; n++)
                {
                    // Floats fill the matrix by rows, with n / 4 as the row and n % 4 as the
                    // column, so n = 6 lands at row 1, column 2.
                    m[n / 4, n % 4] = r.ReadSingle();
                }
                bind[i] = m;
            }
            var weights = new BoneWeight[count];
            for (var i = 0; i < count; i++)
            {
                // Each weight record is four 16-bit bone indices and then four single weights. The
                // indices point into the bind order read above.
                var a = r.ReadUInt16();
                var b = r.ReadUInt16();
                var c = r.ReadUInt16();
                var d = r.ReadUInt16();
                weights[i] = new BoneWeight
                {
                    boneIndex0 = a,
                    boneIndex1 = b,
                    boneIndex2 = c,
                    boneIndex3 = d,
                    weight0 = r.ReadSingle(),
                    weight1 = r.ReadSingle(),
                    weight2 = r.ReadSingle(),
                    weight3 = r.ReadSingle()
                };
            }
            // For each submesh: RGBA colour, metallic, gloss, a length-prefixed image, then a
            // count and that many triangle indices into the shared vertex arrays.
            int subs = r.ReadInt32();
            var subsets = new Sub[subs];
            var triangles = new int[subs][];
            for (var i = 0; i < subs; i++)
            {
                var s = new Sub();
                s.Colour = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                s.Metallic = r.ReadSingle();
                s.Gloss = r.ReadSingle();
                var bytes = r.ReadBytes(r.ReadInt32());
                // A zero-length image leaves Texture null, and MaterialsFor then uses a white
                // texture instead.
                if (bytes.Length != 0)
                {
                    // LoadImage resizes this texture to the decoded image and fills it. The name
                    // joins the wear name and the submesh index, so submesh 0 of wear X becomes
                    // X_0.
                    s.Texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
                    {
                        name = string.Format("{0}_{1}", name, i),
                        wrapMode = TextureWrapMode.Repeat
                    };
                    ImageConversion.LoadImage(s.Texture, bytes);
                }
                subsets[i] = s;
                int t = r.ReadInt32();
                triangles[i] = new int[t];
                for (var j = 0; j < t; j++)
                {
                    triangles[i][j] = r.ReadInt32();
                }
            }
            // A wear mostly weighted to the Head counts as worn on the head.
            int head = Array.IndexOf(bones, "Head");
            // Only the first two influence slots are checked, and each needs more than half the
            // weight: boneIndex0 on Head with weight0 0.6 counts, but 0.5 does not. One such
            // vertex is enough. When there is no Head bone, head is -1 and OnHead stays false.
            bool Caps(BoneWeight w)
            {
                return w.boneIndex0 == head && w.weight0 > 0.5f || w.boneIndex1 == head && w.weight1 > 0.5f;
            }
            // The inner shell sits inside the outer along the normals, by a small fraction of the
            // model's extent.
            var span = positions.Length != 0
                ? (positions.Aggregate(Vector3.Max) - positions.Aggregate(Vector3.Min)).magnitude : 1.0f;
            // The span is the diagonal of the bounding box, or 1 for an empty model. A span of 2
            // gives an inset of 0.006.
            var inset = span * 0.003f;
            // Both shells take the same weights, bind poses and triangle lists. A null name gives
            // an outer shell named with an empty string and an inner shell named _inside.
            return new Wear
            {
                Outer = Build(name ?? "", positions, normals, uvs, weights, bind, triangles, false, 0.0f),
                Inner = Build(name + "_inside", positions, normals, uvs, weights, bind, triangles, true, inset),
                Bones = bones,
                Subs = subsets,
                OnHead = head >= 0 && weights.Any(Caps)
            };
        }

        // Triangles and normals flip for the inner shell, so it faces inward.
        private static Mesh Build(string name, Vector3[] positions, Vector3[] normals, Vector2[] uvs,
            BoneWeight[] weights, Matrix4x4[] bind, int[][] triangles, bool inside, float inset)
        {
            var mesh = new Mesh { name = name };
            // Above 65000 vertices the mesh switches to 32-bit indices, because 16-bit indices
            // cannot address more than 65535 vertices.
            if (positions.Length > 65000)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }
            // The inner shell moves each vertex against its normal by inset. The outer shell takes
            // the positions array itself, unchanged.
            mesh.vertices = inside ? positions.Select((p, i) => p - normals[i] * inset).ToArray() : positions;
            mesh.normals = inside ? normals.Select(n => -n).ToArray() : normals;
            mesh.uv = uvs;
            mesh.boneWeights = weights;
            mesh.bindposes = bind;
            mesh.subMeshCount = triangles.Length;
            for (var i = 0; i < triangles.Length; i++)
            {
                var t = triangles[i];
                if (inside)
                {
                    // The clone leaves the shared triangle arrays untouched for the outer shell,
                    // which uses them as they are.
                    t = (int[])t.Clone();
                    // Swapping the second and third index of each triangle reverses its winding,
                    // so (0,1,2) becomes (0,2,1). A trailing partial triangle is left as it is.
                    for (var j = 0; j + 2 < t.Length; j += 3)
                    {
                        var middle = t[j + 1];
                        t[j + 1] = t[j + 2];
                        t[j + 2] = middle;
                    }
                }
                mesh.SetTriangles(t, i);
            }
            // Bounds and tangents are computed after every submesh is set, from the final
            // positions and normals.
            mesh.RecalculateBounds();
            mesh.RecalculateTangents();
            return mesh;
        }

        // Materials per wear and template, copied from the template with the submesh's own settings.
        private static readonly Dictionary<(string, Material), Material[]> Materials
            = new Dictionary<(string, Material), Material[]>();

        private static Material[] MaterialsFor(string name, Wear wear, Material template)
        {
            // The cache key is the wear name and the template together. If any cached material has
            // been destroyed, the whole array is built again and replaces the entry.
            if (Materials.TryGetValue((name, template), out var made)
                && made.All(m => m))            // destroyed materials are rebuilt
            {
                return made;
            }
            return Materials[(name, template)] = wear.Subs.Select((sub, i) =>
            {
                // Each submesh gets its own copy of the template, in submesh order, so entry i
                // matches submesh i. Each property is set only when the template's shader has it.
                var m = new Material(template) { name = string.Format("{0}_{1}", name, i) };
                if (m.HasProperty("_MainTex"))
                {
                    m.SetTexture("_MainTex", sub.Texture ? sub.Texture : Texture2D.whiteTexture);
                    m.SetTextureScale("_MainTex", Vector2.one);
                    m.SetTextureOffset("_MainTex", Vector2.zero);
                }
                if (m.HasProperty("_Color"))
                {
                    // The stored colour is converted with Color.gamma before it is set.
                    m.SetColor("_Color", sub.Colour.gamma);
                }
                // Normal and metallic-gloss maps copied from the template are cleared, and
                // emission is turned off. Only the submesh's texture, colour, gloss and metallic
                // remain.
                if (m.HasProperty("_BumpMap"))
                {
                    m.SetTexture("_BumpMap", null);
                }
                if (m.HasProperty("_MetallicGlossMap"))
                {
                    m.SetTexture("_MetallicGlossMap", null);
                }
                if (m.HasProperty("_Glossiness"))
                {
                    m.SetFloat("_Glossiness", sub.Gloss);
                }
                if (m.HasProperty("_Metallic"))
                {
                    m.SetFloat("_Metallic", sub.Metallic);
                }
                if (m.HasProperty("_EmissionColor"))
                {
                    m.SetColor("_EmissionColor", Color.black);
                }
                m.DisableKeyword("_EMISSION");
                return m;
            }).ToArray();
        }

        // Builds the outer and inner shells beside the body, skinned to its bones.  Returns null
        // when the wear, the body or the template is missing.
        public static GameObject Attach(VisEquipment vis, string name, Material template, string objectName,
            bool cloth = false)
        {
            // Load returns a cached wear or null. A null wear, or a body or template that is
            // absent or destroyed, ends the call here without creating any objects.
            var wear = Load(name);
            var body = vis.m_bodyModel;
            if (wear == null || !body || !template)
            {
                return null;
            }
            // A bone name that appears twice on the body keeps the last transform. Null bone slots
            // are skipped.
            var byName = new Dictionary<string, Transform>();
            foreach (var bone in body.bones)
            {
                if (bone)
                {
                    byName[bone.name] = bone;
                }
            }
            // Bones missing from this body are reported and fall back to the root bone.
            var missing = wear.Bones.Where(b => !byName.ContainsKey(b)).ToArray();
            if (missing.Length != 0)
            {
                Plugin.Log.LogWarning("Wear " + name + ": bones not on this body: " + string.Join(", ", missing));
            }
            // The array follows the wear's bind order, so the mesh's bone indices resolve by name.
            // Each missing name gets the body's root bone instead.
            var bones = wear.Bones.Select(b => byName.TryGetValue(b, out var t) ? t : body.rootBone).ToArray();
            var materials = MaterialsFor(name, wear, template);
            // The outer shell becomes a sibling of the body and copies its local position,
            // rotation and scale, so both sit in the same frame. The inner shell is a child of the
            // outer shell and follows it.
            var parent = body.transform.parent;        // beside the body
            var outer = Skinned(objectName, parent, body, wear.Outer, bones, materials);
            outer.transform.localPosition = body.transform.localPosition;
            outer.transform.localRotation = body.transform.localRotation;
            outer.transform.localScale = body.transform.localScale;
            // The inner shell casts no shadow.
            var inner = Skinned("inside", outer.transform, body, wear.Inner, bones, materials);
            inner.GetComponent<SkinnedMeshRenderer>().shadowCastingMode
                = UnityEngine.Rendering.ShadowCastingMode.Off;
            // The skinned shells come down only once the simulated copy is running, so a body that
            // cannot simulate keeps its wear.
            if (cloth)
            {
                outer.AddComponent<WearCloth>().Begin(vis, wear);
            }
            // The caller gets only the outer object. Destroying it also destroys the inner shell,
            // which is its child.
            return outer;
        }

        private static GameObject Skinned(string name, Transform parent, SkinnedMeshRenderer body,
            Mesh mesh, Transform[] bones, Material[] materials)
        {
            // The holder takes the body's layer. updateWhenOffscreen keeps the mesh skinning even
            // while it is off screen.
            var holder = new GameObject(name) { layer = body.gameObject.layer };
            holder.transform.SetParent(parent, false);
            var skin = holder.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh;
            skin.bones = bones;
            skin.rootBone = body.rootBone;
            skin.sharedMaterials = materials;
            skin.updateWhenOffscreen = true;
            return holder;
        }
    }
}
