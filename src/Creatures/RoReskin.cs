/*
 * Reskins creatures that reuse a vanilla template body and plays custom rigged models read from
 * embedded "Rigs/" resources. RoReskin.Apply swaps matching body materials for copies carrying a
 * named skin texture and optional glow map, and BuildRagdoll clones the template's death ragdoll
 * and reskins it the same way. RigData.Load decodes a binary rig into a skinned mesh, a rest-pose
 * skeleton and per-bone sampled clips, caching the result per name. RigPlayer.Create builds bone
 * transforms and a SkinnedMeshRenderer from that data. Its LateUpdate then advances a crossfading
 * base clip and an optional one-shot action, blends their samples and writes the pose to the
 * bones.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    /// <summary>Repaints a Valheim template body's materials with another skin, so the
    /// animations and silhouette stay the template's.</summary>
    public static class RoReskin
    {
        /// <summary>
        /// Reskinned materials keyed by skin name plus the original material's name, so one
        /// template material reskinned with one skin becomes a single Material shared by every
        /// prefab that asks for it.
        /// </summary>
        static readonly Dictionary<string, Material> Skins = new Dictionary<string, Material>();

        /// <summary>
        /// True only when the mob reuses a template body and also names a skin; either alone leaves
        /// the template's look untouched.
        /// </summary>
        public static bool Has(RoMobDef def) => def.TemplateBody && !string.IsNullOrEmpty(def.Skin);

        /// <summary>Repaints the prefab's body materials and adds the definition's
        /// extra body component.</summary>
        public static void Apply(GameObject prefab, RoMobDef def)
        {
            // With a template material given, only slots whose main texture is that same texture
            // are repainted, so gear sharing the body's renderers keeps its own look. With none,
            // whose is null and every non-null slot on mesh renderers is repainted.
            var whose = def.TemplateMaterial ? def.TemplateMaterial.mainTexture : null;
            int n = 0;
            // The true argument includes inactive children, so body parts that start hidden are
            // repainted as well.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // Only mesh-based renderers carry body materials here; particle, line and other
                // renderers are skipped.
                if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                // Edits to this array take effect only once it is assigned back to the renderer
                // below.
                var mats = r.sharedMaterials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (!mats[i]) continue;
                    if (whose && mats[i].mainTexture != whose) continue;    // another piece's gear
                    mats[i] = Skin(mats[i], def);
                    n++;
                }
                r.sharedMaterials = mats;
            }
            // n counts repainted slots across all renderers. Zero means the texture filter matched
            // nothing; this only warns, and the prefab is still used with its template look.
            if (n == 0)
                Plugin.Log.LogWarning($"{def.Name}: no {def.Template} body material found to reskin");
            // The extra component is added at most once, so a prefab that already carries it is
            // left as it is.
            if (def.BodyExtra != null && !prefab.GetComponent(def.BodyExtra))
                prefab.AddComponent(def.BodyExtra);
        }

        /// <summary>
        /// Returns the cached copy for this skin and material name, rebuilding it when the cached
        /// one has been destroyed (the `&amp;&amp; mat` check).
        /// </summary>
        static Material Skin(Material original, RoMobDef def)
        {
            var key = def.Skin + "/" + original.name;
            if (Skins.TryGetValue(key, out var mat) && mat) return mat;
            // A copy is made so the template's own material stays unchanged for vanilla creatures.
            mat = new Material(original) { name = def.Skin };
            var face = RoHumanoid.Texture(def.Skin);
            // If the skin texture does not load, the copy keeps the original texture and is still
            // cached under the key.
            if (face) mat.mainTexture = face;
            // A glow map is used only when SkinGlow is non-empty and its texture loads.
            var glow = string.IsNullOrEmpty(def.SkinGlow) ? null : RoHumanoid.Texture(def.SkinGlow);
            if (glow)
            {
                mat.SetTexture("_EmissionMap", glow);
                // White emission colour lets the map show at its own brightness, and the keyword
                // turns on the emission variant of the shader.
                if (mat.HasProperty("_EmissionColor")) mat.SetColor("_EmissionColor", Color.white);
                mat.EnableKeyword("_EMISSION");
            }
            Skins[key] = mat;
            return mat;
        }

        /// <summary>A reskinned, rescaled copy of the template's death ragdoll, or null
        /// when the template has none.</summary>
        public static GameObject BuildRagdoll(RoMobDef def, GameObject template)
        {
            // The ragdoll is named after the mob prefab; an existing prefab under that name is
            // returned as it is, so repeated builds reuse one ragdoll.
            var path = def.Prefab + "_ragdoll";
            var existing = VanillaPrefabs.Existing(path);
            if (existing) return existing;

            GameObject vanilla = null;
            // Walks the template Humanoid's death effects; a missing Humanoid or effect list gives
            // an empty loop. When several effects carry a Ragdoll, the last one wins.
            foreach (var e in template.GetComponent<Humanoid>()?.m_deathEffects?.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>())
                if (e.m_prefab && e.m_prefab.GetComponent<Ragdoll>()) vanilla = e.m_prefab;
            if (!vanilla) return null;

            var prefab = PrefabManager.Instance.CreateClonedPrefab(path, vanilla);
            // Skin keys its cache by material name, so ragdoll slots whose materials share the
            // body's names reuse the same reskinned copies.
            Apply(prefab, def);   // after the clone, so the copy has the mesh and the rig
            // Scale multiplies the vanilla ragdoll's own scale, e.g. a vanilla scale of 1 with
            // Scale 1.3 gives 1.3 on each axis.
            prefab.transform.localScale = vanilla.transform.localScale * def.Scale;
            prefab.AddComponent<RoHumanoidDeath>();
            PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(prefab, false));
            return prefab;
        }
    }

    /// <summary>A rigged model read from an embedded resource: its skinned mesh, its
    /// skeleton at the rest pose and its animation clips. The bind poses are taken at
    /// the rest pose.</summary>
    public sealed class RigData
    {
        /// <summary>
        /// Built from Surfaces with the read bone weights and bind poses, ready for a
        /// SkinnedMeshRenderer.
        /// </summary>
        public Mesh Mesh;
        public Items.WeaponModels.Model Surfaces;   // vertices, faces and colours, as the gear keeps them
        /// <summary>
        /// One entry per submesh, true where the file stored a negative texture kind.
        /// </summary>
        public bool[] Painted;                      // the submesh takes the rig's own painting
        /// <summary>
        /// Names, Parents, RestPos and RestRot are parallel per-bone arrays. A negative parent
        /// marks a root, and each parent index must be lower than its child's, because BindPoses
        /// and RigPlayer.Create resolve parents in index order.
        /// </summary>
        public string[] Names;
        public int[] Parents;
        public Vector3[] RestPos;
        public Quaternion[] RestRot;
        public readonly Dictionary<string, RigClip> Clips = new Dictionary<string, RigClip>();

        /// <summary>
        /// Also stores null for missing or unreadable rigs, so a failure is warned about once and
        /// never retried.
        /// </summary>
        static readonly Dictionary<string, RigData> Cache = new Dictionary<string, RigData>();

        public static RigData Load(string name)
        {
            if (Cache.TryGetValue(name, out var c)) return c;
            try
            {
                // A missing resource gives a null stream and so a null rig without any warning;
                // otherwise the stream goes through Unpacked before decoding.
                using var s = typeof(RigData).Assembly.GetManifestResourceStream($"Rigs/{name}.rjc");
                c = s == null ? null : Read(new System.IO.BinaryReader(Items.WeaponModels.Unpacked(s)), name);
            }
            catch (Exception e)
            {
                // Any decode error, such as a bad header or a stream that ends early, is logged
                // and cached as null.
                Plugin.Log.LogWarning($"Rig {name}: can't read ({e.Message})");
                c = null;
            }
            return Cache[name] = c;
        }

        /// <summary>
        /// Strings are an Int32 byte count followed by that many UTF-8 bytes.
        /// </summary>
        static string Text(System.IO.BinaryReader r) => System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
        static Vector3 V3(System.IO.BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        /// <summary>
        /// Components are read in x, y, z, w order.
        /// </summary>
        static Quaternion Q(System.IO.BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

        /// <summary>
        /// Reads in a fixed order: a four-character tag, vertex data, bone weights, submeshes,
        /// bones, then clips. Each block is length-prefixed with an Int32, and any change must
        /// match the writer byte for byte.
        /// </summary>
        static RigData Read(System.IO.BinaryReader r, string name)
        {
            if (new string(r.ReadChars(4)) != "RJC1") throw new System.IO.InvalidDataException("not RJC1");
            int nv = r.ReadInt32();
            var surfaces = new Items.WeaponModels.Model { Positions = new Vector3[nv], Normals = new Vector3[nv], Uvs = new Vector2[nv] };
            for (int i = 0; i < nv; i++) surfaces.Positions[i] = V3(r);
            for (int i = 0; i < nv; i++) surfaces.Normals[i] = V3(r);
            for (int i = 0; i < nv; i++) surfaces.Uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
            var weights = new BoneWeight[nv];
            for (int i = 0; i < nv; i++)
            {
                // Each vertex stores its four bone indices as UInt16 first, then its four float
                // weights; the object initializer reads the weights in the order written.
                int a = r.ReadUInt16(), b = r.ReadUInt16(), c = r.ReadUInt16(), d = r.ReadUInt16();
                weights[i] = new BoneWeight { boneIndex0 = a, boneIndex1 = b, boneIndex2 = c, boneIndex3 = d,
                    weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle() };
            }
            int ns = r.ReadInt32();
            var painted = new List<bool>();
            for (int s = 0; s < ns; s++)
            {
                var sm = new Items.WeaponModels.Submesh
                {
                    Colour = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                    Metallic = r.ReadSingle(), Gloss = r.ReadSingle(),
                    Emission = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()),
                };
                // A negative texture kind marks a submesh painted with the rig's own image; it
                // then takes texture kind 0.
                int t = r.ReadInt32();
                painted.Add(t < 0);
                sm.Texture = t < 0 ? 0 : (Items.WeaponModels.TextureKind)t;
                // Index count, then that many Int32 vertex indices into the shared vertex arrays.
                sm.Indices = new int[r.ReadInt32()];
                for (int i = 0; i < sm.Indices.Length; i++) sm.Indices[i] = r.ReadInt32();
                surfaces.Submeshes.Add(sm);
            }

            // Painted holds one entry per submesh in file order, matching surfaces.Submeshes.
            var rig = new RigData { Surfaces = surfaces, Painted = painted.ToArray() };
            int nb = r.ReadInt32();
            rig.Names = new string[nb]; rig.Parents = new int[nb]; rig.RestPos = new Vector3[nb]; rig.RestRot = new Quaternion[nb];
            for (int i = 0; i < nb; i++)
            {
                rig.Names[i] = Text(r);
                rig.Parents[i] = r.ReadInt32();
                rig.RestPos[i] = V3(r);
                rig.RestRot[i] = Q(r);
            }
            int nc = r.ReadInt32();
            for (int c = 0; c < nc; c++)
            {
                var clip = new RigClip
                {
                    Name = Text(r), Fps = r.ReadSingle(), Frames = r.ReadInt32(), Loop = r.ReadInt32() != 0, Speed = r.ReadSingle(),
                };
                int nm = r.ReadInt32();
                clip.Markers = new (float, string)[nm];
                // Each marker is a time in seconds, compared against playback time in
                // RigPlayer.Advance, and a tag string.
                for (int i = 0; i < nm; i++) clip.Markers[i] = (r.ReadSingle(), Text(r));
                // Frames times bones samples, frame-major, each read as a position then a
                // rotation; e.g. 30 frames of a 40-bone rig read 1200 pairs.
                clip.Pos = new Vector3[clip.Frames * nb];
                clip.Rot = new Quaternion[clip.Frames * nb];
                for (int i = 0; i < clip.Pos.Length; i++) { clip.Pos[i] = V3(r); clip.Rot[i] = Q(r); }
                rig.Clips[clip.Name] = clip;
            }

            rig.Mesh = Items.WeaponModels.MakeMesh(surfaces, name);
            rig.Mesh.boneWeights = weights;
            rig.Mesh.bindposes = BindPoses(rig);
            rig.Mesh.RecalculateBounds();   // for the skinned renderer's own use
            return rig;
        }

        /// <summary>Unity's bind pose for a bone is its world transform at bind time,
        /// inverted; the mesh's vertices are skinned against that space.</summary>
        static Matrix4x4[] BindPoses(RigData rig)
        {
            // World matrices are built parent first, e.g. bone 2 with parent 1 gets world[1] times
            // its own local TRS. This only works because a parent's index is lower than its
            // child's.
            var world = new Matrix4x4[rig.Names.Length];
            var bind = new Matrix4x4[world.Length];
            for (int i = 0; i < world.Length; i++)
            {
                var local = Matrix4x4.TRS(rig.RestPos[i], rig.RestRot[i], Vector3.one);
                world[i] = rig.Parents[i] < 0 ? local : world[rig.Parents[i]] * local;
                bind[i] = world[i].inverse;
            }
            return bind;
        }
    }

    /// <summary>An animation clip read with the rig, sampled per bone at an even frame rate.</summary>
    public sealed class RigClip
    {
        public string Name;
        public float Fps;
        public int Frames;
        public bool Loop;
        public float Speed;
        public (float time, string tag)[] Markers;
        public Vector3[] Pos;   // frame-major: [frame * boneCount + bone]
        public Quaternion[] Rot;
        /// <summary>
        /// A looping clip wraps its last frame back to the first, so 30 frames at 30 fps last 1 s.
        /// A non-looping clip ends on its last frame, lasting 29/30 s.
        /// </summary>
        public float Length => Loop ? Frames / Fps : (Frames - 1) / Fps;
    }

    /// <summary>Plays rig clips on the skeleton: a looping base, crossfaded when it changes,
    /// with a one-shot action blended on top. Clip markers are raised as events.</summary>
    public class RigPlayer : MonoBehaviour
    {
        /// <summary>
        /// Fade times in seconds: a base change crossfades over 0.2 s, and an action fades in and
        /// out over 0.12 s.
        /// </summary>
        const float BaseFade = 0.2f;
        const float ActionFade = 0.12f;

        public RigData Rig { get; private set; }
        public Transform[] Bones { get; private set; }
        public string BaseName => _base?.Name;
        /// <summary>The clip being played, while its weight still counts; a released
        /// one-shot has finished as far as any caller needs to know.</summary>
        public string ActionName => _action != null && _actionWeight > 0f ? _action.Name : null;
        /// <summary>
        /// Stays true for a held action until another Play replaces it, and for a released one
        /// until its time reaches the clip's end.
        /// </summary>
        public bool Acting => _action != null;
        public event Action<string> Marker;

        /// <summary>
        /// _prevBase is kept only while a base crossfade runs, and is cleared once _baseFade
        /// reaches 1.
        /// </summary>
        RigClip _base, _prevBase, _action;
        float _baseT, _prevBaseT, _actionT;
        float _rate = 1f, _actionRate = 1f;
        /// <summary>
        /// _baseFade climbs from 0 to 1 after a base change; _actionWeight is the action's blend
        /// weight over the base pose.
        /// </summary>
        float _baseFade = 1f, _actionWeight;
        bool _hold;
        /// <summary>
        /// Scratch pose buffers, one slot per bone, reused every frame to build the pose before it
        /// is written to the bones.
        /// </summary>
        Vector3[] _pos;
        Quaternion[] _rot;
        /// <summary>
        /// Materials keyed by rig name, shared by every player built from that rig.
        /// </summary>
        static readonly Dictionary<string, Material[]> SharedMaterials = new Dictionary<string, Material[]>();

        /// <summary>Builds a skeleton under the parent, at the rig's rest pose, with its
        /// skinned mesh.</summary>
        public static RigPlayer Create(Transform parent, string name, Material template)
        {
            var rig = RigData.Load(name);
            // No rig means no player; callers get null.
            if (rig == null) return null;
            // The root takes the parent's layer, and the mesh object below takes the root's, so
            // the model renders on the same layer as its owner.
            var root = new GameObject($"{name}Rig") { layer = parent.gameObject.layer };
            root.transform.SetParent(parent, false);
            var player = root.AddComponent<RigPlayer>();
            player.Rig = rig;
            var bones = new Transform[rig.Names.Length];
            // Bones are created in index order, so each child's parent transform already exists
            // when it is attached.
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject(rig.Names[i]).transform;
                bones[i].SetParent(rig.Parents[i] < 0 ? root.transform : bones[rig.Parents[i]], false);
                bones[i].localPosition = rig.RestPos[i];
                bones[i].localRotation = rig.RestRot[i];
            }
            player.Bones = bones;
            player._pos = new Vector3[bones.Length];
            player._rot = new Quaternion[bones.Length];

            var mo = new GameObject("Mesh") { layer = root.layer };
            mo.transform.SetParent(root.transform, false);
            var smr = mo.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = rig.Mesh;
            smr.bones = bones;
            smr.rootBone = bones[0];
            smr.sharedMaterials = Materials(rig, template, name);
            // With off-screen updates off, culling uses the fixed local box below; it spans 1.2 ±
            // 1.75, from -0.55 to 2.95 in height, and 4 wide and deep.
            smr.updateWhenOffscreen = false;
            smr.localBounds = new Bounds(new Vector3(0f, 1.2f, 0f), new Vector3(4f, 3.5f, 4f));
            return player;
        }

        /// <summary>One material per submesh, built the way the ported gear's are; submeshes
        /// that take the rig's own painting get it, with a white tint. Shared per rig name.</summary>
        static Material[] Materials(RigData rig, Material template, string name)
        {
            // The cache is used only if it is non-empty and its first material has not been
            // destroyed; otherwise the set is rebuilt.
            if (SharedMaterials.TryGetValue(name, out var shared) && shared != null && shared.Length > 0 && shared[0]) return shared;
            var mats = Items.WeaponModels.Materials(rig.Surfaces, template, name);
            var paint = Painting(name);
            // Materials and Painted are indexed alike, one per submesh; painted slots get the
            // rig's image only when that image loaded.
            for (int i = 0; i < mats.Length; i++)
                if (rig.Painted[i] && paint)
                {
                    mats[i].SetTexture("_MainTex", paint);
                    if (mats[i].HasProperty("_Color")) mats[i].SetColor("_Color", Color.white);
                }
            return SharedMaterials[name] = mats;
        }

        static Texture2D Painting(string name)
        {
            var asm = typeof(RigData).Assembly;
            // A .jpg painting is preferred over a .png of the same name; with neither, no painting
            // is applied.
            using var s = asm.GetManifestResourceStream($"Rigs/{name}.jpg") ?? asm.GetManifestResourceStream($"Rigs/{name}.png");
            if (s == null) return null;
            var bytes = new byte[s.Length]; s.Read(bytes, 0, bytes.Length);
            // The 2×2 size is only a placeholder that LoadImage replaces with the image's own
            // size; mipmaps are kept and edges are clamped.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = name + "_Paint", wrapMode = TextureWrapMode.Clamp };
            return ImageConversion.LoadImage(tex, bytes) ? tex : null;
        }

        /// <summary>
        /// The rate is updated even when the clip is unchanged; asking for the current clip does
        /// not restart it, and an unknown name keeps the current base.
        /// </summary>
        public void SetBase(string clip, float rate = 1f)
        {
            _rate = rate;
            if (_base != null && _base.Name == clip) return;
            if (!Rig.Clips.TryGetValue(clip, out var c)) return;
            _prevBase = _base; _prevBaseT = _baseT;
            _base = c; _baseT = 0f;
            // The first base snaps in at full weight; later ones start at 0 and crossfade over
            // BaseFade from the previous clip.
            _baseFade = _prevBase == null ? 1f : 0f;
        }

        /// <summary>
        /// Restarts the named clip even if it is already playing. A held clip takes full weight at
        /// once; otherwise the weight carries over from any previous action and ramps up from
        /// there.
        /// </summary>
        public void Play(string clip, bool hold = false, float rate = 1f)
        {
            if (!Rig.Clips.TryGetValue(clip, out var c)) return;
            _action = c; _actionT = 0f; _actionRate = rate; _hold = hold;
            if (hold) _actionWeight = 1f;
        }

        public bool Has(string clip) => Rig.Clips.ContainsKey(clip);

        /// <summary>
        /// LateUpdate runs after all Update calls, so this frame's pose is written after the rest
        /// of the game's per-frame logic.
        /// </summary>
        void LateUpdate()
        {
            float dt = Time.deltaTime;
            if (_base != null)
            {
                Advance(_base, ref _baseT, dt * _rate);
                // The fading base's time advances without wrapping and without raising its
                // markers.
                if (_prevBase != null) _prevBaseT += dt * _rate;
                // e.g. with frames of dt 0.05, the fade gains 0.25 per frame and completes after
                // 0.2 s.
                _baseFade = Mathf.Min(1f, _baseFade + dt / BaseFade);
                if (_baseFade >= 1f) _prevBase = null;
            }
            if (_action != null)
            {
                Advance(_action, ref _actionT, dt * _actionRate);
                // In the last 0.12 s the weight follows the time left, e.g. 0.06 s left gives 0.5;
                // before that it climbs by dt/0.12 per frame up to 1.
                float toEnd = _action.Length - _actionT;
                if (_hold) _actionWeight = 1f;
                else if (toEnd <= ActionFade) _actionWeight = Mathf.Max(0f, toEnd / ActionFade);
                else _actionWeight = Mathf.Min(1f, _actionWeight + dt / ActionFade);
                // Held actions never release here, so they keep their last frame until another
                // Play call.
                if (!_hold && _actionT >= _action.Length) _action = null;
            }
            else _actionWeight = 0f;

            int n = Bones.Length;
            if (_base != null)
            {
                // The new base fills the buffers, and the fading one is blended over it at 1 -
                // fade, e.g. fade 0.25 leaves the old clip at 0.75 weight.
                Sample(_base, _baseT, _pos, _rot, 1f);
                if (_prevBase != null) Sample(_prevBase, _prevBaseT, _pos, _rot, 1f - _baseFade, replace: false);
            }
            else
            {
                // With no base the skeleton returns to its rest pose.
                for (int i = 0; i < n; i++) { _pos[i] = Rig.RestPos[i]; _rot[i] = Rig.RestRot[i]; }
            }
            if (_action != null && _actionWeight > 0f) Sample(_action, _actionT, _pos, _rot, _actionWeight, replace: false);
            for (int i = 0; i < n; i++)
            {
                Bones[i].localPosition = _pos[i];
                Bones[i].localRotation = _rot[i];
            }
        }

        /// <summary>
        /// Advances a clip's time and raises each marker whose time was crossed in this step.
        /// </summary>
        void Advance(RigClip clip, ref float t, float dt)
        {
            float before = t;
            t += dt;
            float len = clip.Length;
            foreach (var (time, tag) in clip.Markers)
                if ((before < time && t >= time) || (clip.Loop && t >= len && time < t - len)) Marker?.Invoke(tag);
            // Looping clips wrap by modulo; the length check avoids a modulo by zero. Non-looping
            // clips stop at their length.
            if (clip.Loop && len > 0f && t >= len) t %= len;
            else if (!clip.Loop) t = Mathf.Min(t, len);
        }

        void Sample(RigClip clip, float t, Vector3[] pos, Quaternion[] rot, float weight, bool replace = true)
        {
            int n = Bones.Length;
            // Finds the two frames around t and their blend, e.g. t 0.51 at 30 fps gives frame
            // 15.3, so frames 15 and 16 at fraction 0.3.
            float at = t * clip.Fps;
            int a = Mathf.Clamp(Mathf.FloorToInt(at), 0, clip.Frames - 1);
            // A looping clip blends its last frame toward frame 0, and a non-looping one holds its
            // last frame.
            int b = clip.Loop ? (a + 1) % clip.Frames : Mathf.Min(a + 1, clip.Frames - 1);
            float f = Mathf.Clamp01(at - a);
            for (int i = 0; i < n; i++)
            {
                var p = Vector3.LerpUnclamped(clip.Pos[a * n + i], clip.Pos[b * n + i], f);
                var q = Quaternion.Slerp(clip.Rot[a * n + i], clip.Rot[b * n + i], f);
                // Replace writes the sample directly, and a blend moves the existing pose toward
                // the sample by weight.
                if (replace) { pos[i] = p; rot[i] = q; }
                else { pos[i] = Vector3.LerpUnclamped(pos[i], p, weight); rot[i] = Quaternion.Slerp(rot[i], q, weight); }
            }
        }

        public Transform Bone(string name)
        {
            // Returns null for a bone name the rig does not have, and the first bone when names
            // repeat.
            int i = Array.IndexOf(Rig.Names, name);
            return i < 0 ? null : Bones[i];
        }
    }
}
