/*
 * Reshapes a humanoid body into Satan Morroc once, on Awake. It hides the renderer named "Hair"
 * and takes the first "Body" skinned renderer. It swaps that renderer's mesh for a bulked copy,
 * whose vertices are pushed outward from rest-pose bone segments. It redirects most finger bones
 * to a near-zero-scale child of the wrist and parents extra model pieces onto named bones. Without
 * a Ragdoll, LateUpdate then adds fixed hunch rotations on top of whatever the animation set that
 * frame. Bulked meshes are cached statically per source mesh, so many Morrocs share one inflated
 * mesh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    public class MorrocBody : MonoBehaviour
    {
        /// <summary>
        /// Child names double as markers: finding one under a bone means that bone was already
        /// handled, so a repeat Awake adds nothing twice.
        /// </summary>
        const string Piece = "RO_MorrocPiece";
        const string Folded = "RO_MorrocFold";

        /// <summary>
        /// Stripping the "RO_SatanMorroc_" prefix gives the bone a piece hangs on, e.g.
        /// "RO_SatanMorroc_LeftHand" goes on bone "LeftHand".
        /// </summary>
        public static readonly string[] Models =
        {
            "RO_SatanMorroc_Head",
            "RO_SatanMorroc_Jaw",
            "RO_SatanMorroc_Spine0",
            "RO_SatanMorroc_Spine1",
            "RO_SatanMorroc_Spine2",
            "RO_SatanMorroc_LeftArm",
            "RO_SatanMorroc_LeftForeArm",
            "RO_SatanMorroc_LeftHand",
            "RO_SatanMorroc_LeftUpLeg",
            "RO_SatanMorroc_RightArm",
            "RO_SatanMorroc_RightForeArm",
            "RO_SatanMorroc_RightHand",
            "RO_SatanMorroc_RightUpLeg",
        };

        /// <summary>
        /// Local Euler offsets in degrees, multiplied onto the animated rotation every LateUpdate.
        /// </summary>
        static readonly (string, Vector3)[] Hunch =
        {
            ("Spine1", new Vector3(-26, 0, 0)),
            ("Spine2", new Vector3(-24, 0, 0)),
            ("Head", new Vector3(30, 0, 0)),
            ("LeftArm", new Vector3(-51.962f, 11.852f, 38.932f)),
            ("RightArm", new Vector3(-51.962f, -11.852f, -38.932f)),
            ("LeftForeArm", new Vector3(-8, 0, 0)),
            ("RightForeArm", new Vector3(-8, 0, 0)),
        };

        /// <summary>
        /// Per hunched bone: the transform, the offset rotation, the rotation last written, and the
        /// rotation last measured from animation.
        /// </summary>
        readonly List<(Transform, Quaternion, Quaternion, Quaternion)> _hunch = new List<(Transform, Quaternion, Quaternion, Quaternion)>();
        bool _ragdoll;

        /// <summary>
        /// Bone name mapped to (tail bone ending its segment, bulk factor, tapered). For example,
        /// "LeftForeArm" spans to "LeftHand" and is scaled 1.85, tapered.
        /// </summary>
        static readonly Dictionary<string, (string, float, bool)> Bulk = new Dictionary<string, (string, float, bool)>
        {
            { "Spine0", ("Spine1", 1.22f, false) },
            { "Spine1", ("Spine2", 1.32f, false) },
            { "Spine2", ("Head", 1.42f, false) },
            { "LeftShoulder", ("LeftArm", 1.55f, false) },
            { "RightShoulder", ("RightArm", 1.55f, false) },
            { "LeftArm", ("LeftForeArm", 1.6f, true) },
            { "RightArm", ("RightForeArm", 1.6f, true) },
            { "LeftForeArm", ("LeftHand", 1.85f, true) },
            { "RightForeArm", ("RightHand", 1.85f, true) },
            { "LeftHand", ("LeftHandMiddle1", 1.38f, false) },
            { "RightHand", ("RightHandMiddle1", 1.38f, false) },
            { "LeftHip", ("LeftUpLeg", 1.2f, false) },
            { "RightHip", ("RightUpLeg", 1.2f, false) },
            { "LeftUpLeg", ("LeftLeg", 1.22f, true) },
            { "RightUpLeg", ("RightLeg", 1.22f, true) },
            { "LeftLeg", ("LeftFoot", 1.1f, true) },
            { "RightLeg", ("RightFoot", 1.1f, true) },
        };

        /// <summary>
        /// Only fingers whose names start with side plus one of these prefixes are folded; other
        /// hand bones keep their own transform.
        /// </summary>
        static readonly string[] Fingers = { "Thumb", "Index", "Middle", "Ring" };

        void Awake()
        {
            _ragdoll = GetComponent<Ragdoll>();
            SkinnedMeshRenderer body = null;
            foreach (var r in gameObject.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name == "Hair")
                    r.enabled = false;
                else if (r.name == "Body" && !body)
                    body = r;
            if (!body || !body.sharedMesh)
                return;

            var bones = body.bones;
            var index = new Dictionary<string, int>();
            // Null bones are skipped and the first bone with a given name wins.
            for (var i = 0; i < bones.Length; i++)
                if (bones[i] && !index.ContainsKey(bones[i].name))
                    index[bones[i].name] = i;

            // If the renderer already holds an inflated mesh, the reverse lookup recovers its
            // source, so bulk is never applied on top of bulk. With no match, the default pair's
            // Key is null and the current mesh is used.
            var source = Bulked.FirstOrDefault(p => p.Value == body.sharedMesh).Key
                ?? body.sharedMesh;
            body.sharedMesh = Inflate(source, index);

            Fold(body, bones);

            foreach (var name in Models)
            {
                var bone = name.Substring("RO_SatanMorroc_".Length);
                // Skips missing bones and bones that already carry a piece.
                if (!index.TryGetValue(bone, out var b) || !bones[b] || bones[b].Find(Piece))
                    continue;
                var (mesh, materials) = RoMobs.Model(name);
                if (!mesh)
                    continue;

                var piece = new GameObject(Piece);
                piece.transform.SetParent(bones[b], false);
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                piece.AddComponent<MeshRenderer>().sharedMaterials = materials;
            }

            // A ragdolled body gets no hunch, and LateUpdate does nothing for it.
            if (_ragdoll)
                return;
            foreach (var (bone, euler) in Hunch)
                if (index.TryGetValue(bone, out var b) && bones[b])
                    _hunch.Add((bones[b], Quaternion.Euler(euler), Quaternion.identity, bones[b].localRotation));
        }

        static readonly Dictionary<Mesh, Mesh> Bulked = new Dictionary<Mesh, Mesh>();

        /// <summary>
        /// Returns a cached result when one exists. Unreadable meshes are returned unchanged with a
        /// warning. Otherwise each vertex is pushed away from the segment of every bone it is
        /// weighted to.
        /// </summary>
        static Mesh Inflate(Mesh mesh, Dictionary<string, int> index)
        {
            if (Bulked.TryGetValue(mesh, out var made) && made)
                return made;
            if (!mesh.isReadable)
            {
                Plugin.Log.LogWarning($"Satan Morroc: {mesh.name} isn't readable, his body stays the Troll's build");
                return mesh;
            }
            var bind = mesh.bindposes;
            // An inverse bind pose maps bone space to mesh space, so the bone's origin gives its
            // rest position in mesh coordinates.
            Vector3 Rest(int bone) => bind[bone].inverse.MultiplyPoint3x4(Vector3.zero);
            // Indexed by bone index. A slot stays null unless both the bone and its tail bone
            // exist and the bone has a Bulk entry.
            var segs = new (Vector3 head, Vector3 tail, float factor, bool tapered)?[bind.Length];
            foreach (var pair in index)
                if (pair.Value < bind.Length && Bulk.TryGetValue(pair.Key, out var seg)
                    && index.TryGetValue(seg.Item1, out var next) && next < bind.Length)
                    segs[pair.Value] = (Rest(pair.Value), Rest(next), seg.Item2, seg.Item3);

            var vertices = mesh.vertices;
            var weights = mesh.boneWeights;
            var bulked = new Vector3[vertices.Length];
            for (var i = 0; i < vertices.Length; i++)
            {
                var v = vertices[i];
                var w = weights[i];
                var move = Vector3.zero;
                void Push(int bone, float weight)
                {
                    if (weight <= 0 || bone < 0 || bone >= segs.Length || !segs[bone].HasValue)
                        return;
                    var (head, tail, factor, tapered) = segs[bone].Value;
                    var axis = tail - head;
                    // t is the vertex's projection along the segment, clamped to [0,1], so
                    // vertices past an end are measured from that end point.
                    var t = Mathf.Clamp01(Vector3.Dot(v - head, axis) / axis.sqrMagnitude);

                    // A tapered factor runs from 1+0.55(f−1) at the ends to f at the middle. For a
                    // forearm with f=1.85 that is 1.4675 at wrist and elbow and 1.85 mid-bone.
                    var q = tapered ? 1f + (factor - 1f) * (0.55f + 0.45f * Mathf.Sin(Mathf.PI * t)) : factor;
                    // The offset from the nearest axis point is scaled by q−1 and by the weight. A
                    // vertex 0.1 from a Spine0 axis with full weight moves 0.022 outward.
                    move += weight * (v - (head + axis * t)) * (q - 1f);
                }
                Push(w.boneIndex0, w.weight0);
                Push(w.boneIndex1, w.weight1);
                Push(w.boneIndex2, w.weight2);
                Push(w.boneIndex3, w.weight3);
                bulked[i] = v + move;
            }

            // The source mesh stays untouched. Normals are recomputed for the new shape and bounds
            // are refreshed to cover the larger body.
            var body = UnityEngine.Object.Instantiate(mesh);
            body.name = mesh.name + "_SatanMorroc";
            body.vertices = bulked;
            body.RecalculateNormals();
            body.RecalculateBounds();
            return Bulked[mesh] = body;
        }

        /// <summary>
        /// Works on a clone, so the caller's bones array still indexes the real bones. The renderer
        /// is only reassigned if at least one finger was redirected. One fold child per wrist is
        /// created or reused.
        /// </summary>
        static void Fold(SkinnedMeshRenderer body, Transform[] bones)
        {
            var borrowed = (Transform[])bones.Clone();
            var any = false;
            for (var c = 0; c < borrowed.Length; c++)
            {
                var bone = borrowed[c];
                if (!bone)
                    continue;
                string side = bone.name.StartsWith("LeftHand") ? "LeftHand"
                    : bone.name.StartsWith("RightHand") ? "RightHand" : null;
                // Skips the wrist itself and non-finger names. "LeftHandIndex1" folds, but
                // "LeftHandPinky1" does not.
                if (side == null || bone.name == side
                    || !Fingers.Any(f => bone.name.StartsWith(side + f)))
                    continue;
                var wrist = bones.FirstOrDefault(x => x && x.name == side);
                if (!wrist)
                    continue;
                var fold = wrist.Find(Folded);
                if (!fold)
                {
                    fold = new GameObject(Folded).transform;
                    fold.SetParent(wrist, false);
                    // At 0.001 scale, vertices bound to the fold collapse onto the wrist, so those
                    // fingers vanish visually.
                    fold.localScale = Vector3.one * 0.001f;
                }
                borrowed[c] = fold;
                any = true;
            }
            if (any)
                body.bones = borrowed;
        }

        /// <summary>
        /// If the bone's rotation differs from what was written last frame, the animation set it
        /// anew and it becomes the new measurement. Otherwise the old measurement is reused, so the
        /// offset is never stacked frame after frame.
        /// </summary>
        void LateUpdate()
        {
            if (_ragdoll)
                return;
            for (var i = 0; i < _hunch.Count; i++)
            {
                var (bone, rest, last, measured) = _hunch[i];
                if (!bone)
                    continue;
                var lean = bone.localRotation;
                if (lean != last)
                    measured = lean;
                var set = measured * rest;
                bone.localRotation = set;
                _hunch[i] = (bone, rest, set, measured);
            }
        }
    }
}
