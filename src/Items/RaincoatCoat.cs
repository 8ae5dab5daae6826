using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RagnarokJobs.Items
{
    /// <summary>
    /// Raincoat – a long coat fitted to the wearer's own skeleton and skinned
    /// to the body's bones.  Built once per body mesh and cached.
    ///
    ///   Outer – the coat surface with its sleeves.
    ///   Inner – the same surface pushed in along its normals, facing inward:
    ///     the inside that shows at the hem and sleeve ends.
    /// </summary>
    public static class RaincoatCoat
    {
        public sealed class Parts
        {
            public Mesh Outer;
            public Mesh Inner;
        }

        // Fitted parts per body mesh; null when the mesh could not be fitted.
        private static readonly Dictionary<Mesh, Parts> Built = new Dictionary<Mesh, Parts>();

        private const int Sides = 40;
        private const int Between = 3;
        private static Texture2D _texture;

        // Plain panel box on the texture (u, width, v, height).
        private const float PlainU = 0.30f;
        private const float PlainW = 0.15f;
        private const float PlainV = 0.58f, PlainH = 0.24f;

        private static readonly Vector2 HemUv = new Vector2(0.35f, 0.02f);     // sleeve ends take the dark hem band
        private static readonly Vector2 CollarUv = new Vector2(0.35f, 0.975f);

        public static Parts For(SkinnedMeshRenderer body)
        {
            Mesh key = body.sharedMesh;
            if (!key) return null;
            if (Built.TryGetValue(key, out var parts)) return parts;

            try { parts = Build(body); }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Raincoat: couldn't fit the coat to {key.name} ({e.Message})");
                parts = null;
            }
            // A failed fit is cached as null too, so that mesh is not rebuilt and the warning is
            // not logged again on every call.
            return Built[key] = parts;
        }

        // Everything per-mesh lives in the Fit builder.
        private static Parts Build(SkinnedMeshRenderer body)
        {
            BoneWeight On(int bone) => new BoneWeight { boneIndex0 = bone, weight0 = 1 };
            BoneWeight On2(int bone, int toward, float share) => new BoneWeight { boneIndex0 = bone, weight0 = 1 - share, boneIndex1 = toward, weight1 = share };

            var b = new Fit();
            b.bones = body.bones;
            b.bind = body.sharedMesh.bindposes;
            // BonePos indexes bind poses by bone index, so there must be exactly one bind pose per
            // bone.
            if (b.bind == null || b.bind.Length != b.bones.Length) throw new Exception("no bind poses");
            b.hips = b.Bone("Hips");
            int Spine = b.Bone("Spine"), Spine1 = b.Bone("Spine1"), Spine2 = b.Bone("Spine2"), Neck = b.Bone("Neck");
            int LeftArm = b.Bone("LeftArm"), RightArm = b.Bone("RightArm"), LeftUpLeg = b.Bone("LeftUpLeg"), RightUpLeg = b.Bone("RightUpLeg");
            int LeftLeg = b.Bone("LeftLeg"), RightLeg = b.Bone("RightLeg"), LeftFoot = b.Bone("LeftFoot"), LeftToeBase = b.Bone("LeftToeBase");

            // Directions and size come from the wearer's own bind pose: the
            // pelvis -> neck axis, the hip line and the foot, and the
            // shoulder span scales the coat.
            b.up = (b.BonePos(Neck) - b.BonePos(b.hips)).normalized;           // pelvis -> neck
            b.right = Vector3.ProjectOnPlane(b.BonePos(RightUpLeg) - b.BonePos(LeftUpLeg), b.up).normalized;
            b.fwd = Vector3.ProjectOnPlane(b.BonePos(LeftToeBase) - b.BonePos(LeftFoot), b.up).normalized;
            // This keeps the frame left-handed like the engine, with right × up pointing along fwd.
            // If the hip line came out reversed, right is flipped so the ellipse and the normals
            // wind consistently.
            if (Vector3.Dot(Vector3.Cross(b.right, b.up), b.fwd) < 0) b.right = -b.right;
            float shoulders = Vector3.ProjectOnPlane(b.BonePos(LeftArm) - b.BonePos(RightArm), b.up).magnitude * .5f;
            float pelvis = Vector3.ProjectOnPlane(b.BonePos(LeftUpLeg) - b.BonePos(RightUpLeg), b.up).magnitude * .5f;
            // A shoulder half-span of 0.19 gives s = 1, and 0.228 gives s = 1.2. Every fixed size
            // below is multiplied by s.
            float s = b.s = shoulders / .19f;                                    // relative to a 19 cm shoulder half-span
            Vector3 knee = b.knee = (b.BonePos(LeftLeg) + b.BonePos(RightLeg)) * .5f;

            // Rings top-down: neck and chest between Spine2 and Neck, then the
            // spine bones and hips, then leg rings placed along hips -> knee
            // (fractions past 1 reach below the knees).
            b.outer = new MeshData(); b.inner = new MeshData();
            b.rings = new List<Ring> {
                new Ring { Centre = Vector3.Lerp(b.BonePos(Spine2), b.BonePos(Neck), .95f),            Rx = .09f  * s, Rz = .09f  * s, Upper = Neck, Lower = Spine2, Blend = .6f },
                new Ring { Centre = Vector3.Lerp(b.BonePos(Spine2), b.BonePos(Neck), .6f),             Rx = shoulders * .66f, Rz = .145f * s, Upper = Spine2, Lower = -1 },
                new Ring { Centre = Vector3.Lerp(b.BonePos(Spine2), b.BonePos(Neck), .25f),            Rx = shoulders * .88f, Rz = .17f * s, Upper = Spine2, Lower = -1 },
                new Ring { Centre = b.BonePos(Spine2),            Rx = shoulders * .86f, Rz = .18f * s, Upper = Spine2, Lower = Spine1, Blend = PlainU },
                new Ring { Centre = b.BonePos(Spine1),            Rx = shoulders * .8f,  Rz = .175f * s, Upper = Spine1, Lower = -1 },
                new Ring { Centre = b.BonePos(Spine),             Rx = pelvis + .11f * s, Rz = .17f * s, Upper = Spine, Lower = b.hips, Blend = .3f },
                new Ring { Centre = b.BonePos(b.hips),            Rx = pelvis + .14f * s, Rz = .18f * s, Upper = b.hips, Lower = -1 },
                new Ring { Centre = b.LegPoint(PlainU) + b.fwd       * .02f * s, Rx = pelvis + PlainW * s,  Rz = .19f * s,   Leg = .5f },
                new Ring { Centre = b.LegPoint(.65f) + b.fwd * .03f * s, Rx = pelvis + .16f * s, Rz = .20f * s, Leg = .8f },
                new Ring { Centre = b.LegPoint(1.0f) + b.fwd * .035f * s, Rx = pelvis + .17f * s, Rz = .205f * s, Leg = .92f },
                new Ring { Centre = b.LegPoint(1.300f) + b.fwd * .040f * s, Rx = pelvis + .18f * s, Rz = .21f * s, Leg = .95f, Shin = .35f, Slit = true },
                new Ring { Centre = b.LegPoint(1.500f) + b.fwd * .04f * s, Rx = pelvis + .19f * s, Rz = .215f * s, Leg = .97f, Shin = .55f, Slit = true }};

            // Rows: each ring plus two Catmull-Rom rows to the next one.
            b.rows = new List<(int Ri, float T, Vector3 Centre, float Rx, float Rz)>();
            for (int ri = 0; ri < b.rings.Count; ri++)
                for (int sub = ri == b.rings.Count - 1 ? 1 : Between, k = 0; k < sub; k++)
                {
                    float t = k / (float) Between;
                    // Neighbours are clamped at both ends, so the first and last rings repeat
                    // themselves. The spline still passes through every ring centre.
                    Ring p0 = b.rings[Mathf.Max(ri - 1, 0)], p1 = b.rings[ri], p2 = b.rings[Mathf.Min(ri + 1, b.rings.Count - 1)], p3 = b.rings[Mathf.Min(ri + 2, b.rings.Count - 1)];
                    b.rows.Add((ri, t, Spline(p0.Centre, p1.Centre, p2.Centre, p3.Centre, t),
                        Mathf.Max(.02f * s, Spline(p0.Rx, p1.Rx, p2.Rx, p3.Rx, t)), Mathf.Max(.02f * s, Spline(p0.Rz, p1.Rz, p2.Rz, p3.Rz, t))));
                }
            // Path length to the hem per row, normalised: the texture's v
            // (1 at the top row, 0 at the hem).
            b.heights = new float[b.rows.Count];
            // Lengths are summed from the hem upward, so the last row stays 0 and the top row
            // holds the whole path length.
            for (int ri = b.rows.Count - 2; ri >= 0; ri--) b.heights[ri] = b.heights[ri + 1] + Vector3.Distance(b.rows[ri].Centre, b.rows[ri + 1].Centre);
            // Dividing by the top row's length puts the top at 1 and the hem at 0. This assumes
            // the rows are not all at one point.
            float topLength = b.heights[0];
            for (int ri = 0; ri < b.rows.Count; ri++) b.heights[ri] /= topLength;
            b.legs = (b.hips, LeftUpLeg, RightUpLeg, LeftLeg, RightLeg);

            // 41 columns with the back seam at 20/21 left open.
            b.AddSheet(b.rows.Count, b.BodyVertex, 41, skip: 20);

            foreach (string side in new[] { "Left", "Right" })
            {
                int arm = b.Bone(side + "Arm");
                int? forearm = b.FindBone(side + "ForeArm"); int? hand = b.FindBone(side + "Hand");
                if (forearm.HasValue && hand.HasValue) {
                    Vector3 fCentre = b.BonePos(forearm.Value);
                    // The sleeve starts 20 % of the way from the arm toward Spine2, so it overlaps
                    // the body at the shoulder.
                    Vector3 upper = Vector3.Lerp(b.BonePos(arm), b.BonePos(Spine2), .2f), elbow = b.BonePos(arm);
                    Vector3 wrist = Vector3.Lerp(fCentre, b.BonePos(hand.Value), .95f);
                    b.AddTube(new[] { upper, elbow,
                        Vector3.Lerp(elbow, fCentre, .5f), fCentre, Vector3.Lerp(fCentre, wrist, .5f), wrist },
                        new[] { .095f, .098f, .092f, .086f, .080f, .090f },
                        new[] { On2(arm, Spine2, .4f), On(arm), On(arm), On2(arm, forearm.Value, .5f), On(forearm.Value), On(forearm.Value) });
                }
                else Plugin.Log.LogWarning($"Raincoat: no {side}ForeArm / {side}Hand bone, no sleeve");
            }

            var outer = b.outer.ToMesh("RO_RaincoatCoat", b.bind);
            var inner = b.inner.ToMesh("RO_RaincoatCoatInside", b.bind);
            return new Parts { Outer = outer, Inner = inner };
        }

        // Reverse the winding of each triangle from start on.
        private static void Flip(List<int> tris, int start)
        {
            // Swapping the second and third index reverses the triangle's facing and leaves its
            // vertices unchanged.
            for (int t = start; t < tris.Count; t += 3) (tris[t + 1], tris[t + 2]) = (tris[t + 2], tris[t + 1]);
        }

        // Catmull-Rom position between two measure rings.
        private static Vector3 Spline(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t) =>
            .5f * (2 * p1 + (p2 - p0) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t * t + (3 * p1 - p0 - 3 * p2 + p3) * t * t * t);

        // Same blend on a scalar (radii).
        private static float Spline(float p0, float p1, float p2, float p3, float t) =>
            .5f * (2 * p1 + (p2 - p0) * t + (2 * p0 - 5 * p1 + 4 * p2 - p3) * t * t + (3 * p1 - p0 - 3 * p2 + p3) * t * t * t);

        // Bone weights for one ring vertex: plain rings blend Upper toward
        // Lower; leg rings split the leg share between thigh and shin of the
        // side the vertex lies on, the rest stays on the hips.
        private static BoneWeight Weight(Ring r, float side, float seam, (int Hips, int LeftUpLeg, int RightUpLeg, int LeftLeg, int RightLeg) legs)
        {
            // On slit rings the seam columns ignore their angle and take the seam's side. The two
            // edges of the open back therefore follow opposite legs.
            if (r.Slit && seam != 0) side = seam;
            if (r.Leg <= 0) return r.Lower < 0
                ? new BoneWeight { boneIndex0 = r.Upper, weight0 = 1 }
                : new BoneWeight { boneIndex0 = r.Upper, weight0 = 1 - r.Blend, boneIndex1 = r.Lower, weight1 = r.Blend };
            // o maps side from -1..1 to the right leg's share in 0..1. For Leg .95 and Shin .35,
            // the hips keep .05, the thighs share .6175 and the shins share .3325, each split o :
            // 1 - o.
            float o = .5f + .5f * side, thigh = r.Leg * (1 - r.Shin), shin = r.Leg * r.Shin;
            var hipsWeight = new BoneWeight { boneIndex0 = legs.Hips, weight0 = 1 - r.Leg };
            var rightWeight = new BoneWeight { boneIndex0 = legs.RightUpLeg, weight0 = thigh * o, boneIndex1 = legs.RightLeg, weight1 = shin * o };
            var leftWeight = new BoneWeight { boneIndex0 = legs.LeftUpLeg, weight0 = thigh * (1 - o), boneIndex1 = legs.LeftLeg, weight1 = shin * (1 - o) };
            return Sum(hipsWeight, rightWeight, leftWeight);
        }

        // Bone weights added up per bone, the four strongest kept and renormalised.
        private static BoneWeight Sum(params BoneWeight[] parts)
        {
            var sum = new Dictionary<int, float>();
            // Non-positive weights are skipped, so unused slots (bone 0 with weight 0) add no
            // entries.
            void Add(int bone, float w) { if (w <= 0) return; sum.TryGetValue(bone, out float cur); sum[bone] = cur + w; }
            foreach (var p in parts) { Add(p.boneIndex0, p.weight0); Add(p.boneIndex1, p.weight1); Add(p.boneIndex2, p.weight2); Add(p.boneIndex3, p.weight3); }
            // Skinning takes at most four influences, so only the four heaviest bones are kept and
            // renormalised to sum to 1.
            var top = sum.OrderByDescending(p => p.Value).Take(4).ToArray();
            float total = top.Sum(p => p.Value);
            var w = new BoneWeight();
            if (top.Length > 0) { w.boneIndex0 = top[0].Key; w.weight0 = top[0].Value / total; }
            if (top.Length > 1) { w.boneIndex1 = top[1].Key; w.weight1 = top[1].Value / total; }
            if (top.Length > 2) { w.boneIndex2 = top[2].Key; w.weight2 = top[2].Value / total; }
            if (top.Length > 3) { w.boneIndex3 = top[3].Key; w.weight3 = top[3].Value / total; }
            return w;
        }

        // Per-influence lerp of two weight sets.
        private static BoneWeight Mix(BoneWeight a, BoneWeight b, float t) => Sum(Scaled(a, 1 - t), Scaled(b, t));

        private static BoneWeight Scaled(BoneWeight w, float k) { w.weight0 *= k; w.weight1 *= k; w.weight2 *= k; w.weight3 *= k; return w; }

        // 512x1024: mottled orange, darker hem and top bands, stitched seams,
        // a lighter band near the top with a label, pocket slits with rivets
        // and a front button column. Built once.
        public static Texture2D Texture()
        {
            // With a pitch of .012, each dash is .0066 long and each gap .0054.
            bool Stitch(float along, float pitch) => Mathf.Repeat(along / pitch, 1) < .55f;  // dash over 55 % of each pitch
            // The texture is built once and shared by every coat.
            if (_texture) return _texture;
            var tex = new Texture2D(512, 1024, TextureFormat.RGBA32, true) { name = "RO_RaincoatCoat" };
            // Clamp keeps the u = 0 and u = 1 front edges from sampling across each other.
            tex.wrapMode = TextureWrapMode.Clamp;
            var orange = new Color(1f, 0.78f, 0.04f); var dark = new Color(0.88f, 0.52f, 0f);
            var stitch = new Color(0.58f, 0.36f, 0f);
            var ink = new Color(.16f, .14f, .12f); var grey = new Color(.55f, .52f, .48f); var paper = new Color(.95f, .93f, .85f);
            var px = new Color[512 * 1024];
            for (int y = 0; y < 1024; y++)
                for (int x = 0; x < 512; x++)
                {
                    float u = (x + .5f) / 512, v = (y + .5f) / 1024;
                    float n = Mathf.PerlinNoise(u * 16, v * 1.4f) * .7f + Mathf.PerlinNoise(u * 40, v * 3) * .3f;
                    Color c = Color.Lerp(orange, dark, .1f + n * .32f);
                    // u is the arc (0 = front), v the path to the hem (0 at the hem)
                    float d = Mathf.Min(u, 1 - u);
                    // This box is where the sleeves map their UVs. It gets no band, pockets or
                    // buttons, so the sleeves stay plain fabric.
                    bool plainish = u > PlainU - .01f && u < PlainU + PlainW + .01f && v > PlainV - .01f && v < PlainV + PlainH + .01f;  // the sleeves' box, kept plain
                    // These are the hem and collar bands. HemUv and CollarUv fall inside them.
                    if (v < .045f || v > .95f) c = Color.Lerp(c, dark, .4f);
                    if (Mathf.Abs(v - .045f) < .002f || Mathf.Abs(v - .95f) < .002f) c = stitch;
                    if (Mathf.Abs(v - .03f) < .0015f || Mathf.Abs(v - .962f) < .0015f) { if (Stitch(u, .012f)) c = stitch; }
                    if (!plainish)
                    {
                        if (v > .86f && v < .95f) c = Color.Lerp(c, orange, .25f);  // lighter band, with its stitched edges
                        if (Mathf.Abs(v - .86f) < .002f) c = stitch; else if (Mathf.Abs(v - .851f) < .0015f && Stitch(u, .012f)) c = stitch;
                        if (d < .024f && v < .95f) c = Color.Lerp(c, dark, .22f);   // front placket
                        if (Mathf.Abs(d - .024f) < .0022f && v < .95f) c = stitch;
                        if (Mathf.Abs(d - .017f) < .0012f && v < .95f && Stitch(v, .008f)) c = stitch;
                        // pocket slits with a rivet each
                        foreach (float o in new[] { .16f, .84f })
                        {
                            float from = Mathf.Abs(u - o), r = .075f;
                            // The pockets are centred at u .16 and .84, symmetric about the back
                            // at u .5, each .075 wide on either side.
                            if (from < r && v > .47f && v < .52f) c = Color.Lerp(c, dark, .35f);
                            if (from < r) {
                                if (Mathf.Abs(v - .47f) < .002f || Mathf.Abs(v - .52f) < .002f) c = stitch;
                            }
                            if (Mathf.Abs(from - r) < .002f && v > .38f && v < .52f) c = stitch;
                            if (from < r && Mathf.Abs(v - .38f) < .002f) c = stitch;
                            float rr = Mathf.Sqrt(from * from + (v - .485f) * (v - .485f));
                            if (rr < .009f) c = rr < .004f ? grey : ink;
                        }
                        // front buttons column
                        for (int i = 0; i < 7; i++)
                        {
                            // Seven buttons run on the front line from v .12 up to .81, spaced
                            // .115 apart.
                            float bd = Mathf.Sqrt(d * d + (v - (.12f + i * .115f)) * (v - (.12f + i * .115f)));
                            if (bd < .012f) c = bd < .005f ? grey : ink;
                        }
                        // label in the lighter band
                        if (Mathf.Abs(d - .04f) < .0035f && v > .86f && v < .95f) c = v < .875f ? ink : paper;
                    }
                    px[y * 512 + x] = c;
                }
            // Apply(true) also builds the mipmaps for the mip-chained texture.
            tex.SetPixels(px); tex.Apply(true);
            return _texture = tex;
        }

        private struct Ring
        {
            public Vector3 Centre;
            public float Rx, Rz;   // ring ellipse, side / depth
            public int Upper, Lower;  // bones to blend between; Lower < 0 = Upper only, Blend = share on Lower
            public float Blend;
            public float Leg;      // > 0 = leg ring: share on the leg bones, the rest on the hips
            public float Shin;     // share of the leg weight that goes to the lower leg bones
            public bool Slit;      // seam columns take their side from the seam instead of the angle
        }

        private struct Vertex
        {
            public Vector3 Pos, Normal;
            public Vector2 Uv;
            public BoneWeight Weight;
        }

        private sealed class MeshData
        {
            public readonly List<Vector3> Positions = new List<Vector3>(), Normals = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<BoneWeight> Weights = new List<BoneWeight>();
            public readonly List<int> Tris = new List<int>();

            public void Add(Vector3 pos, Vector3 normal, Vector2 uv, BoneWeight weight)
            {
                Positions.Add(pos); Normals.Add(normal); Uvs.Add(uv); Weights.Add(weight);
            }

            public Mesh ToMesh(string name, Matrix4x4[] bind)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(Positions); mesh.SetNormals(Normals); mesh.SetUVs(0, Uvs);
                mesh.boneWeights = Weights.ToArray(); mesh.bindposes = bind; mesh.SetTriangles(Tris, 0);
                mesh.RecalculateBounds(); mesh.RecalculateTangents();
                return mesh;
            }
        }

        // Per-mesh context for the builder: everything a rig's fit computes once.
        private sealed class Fit
        {
            public Transform[] bones;
            public Matrix4x4[] bind;
            public int hips;
            public Vector3 knee;
            public MeshData outer, inner;
            public float s;      // the per-rig size scale
            public List<(int Ri, float T, Vector3 Centre, float Rx, float Rz)> rows;
            public List<Ring> rings;
            public Vector3 fwd, right, up;
            public float[] heights;
            public (int Hips, int LeftUpLeg, int RightUpLeg, int LeftLeg, int RightLeg) legs;

            internal int? FindBone(string name) { for (int i = 0; i < bones.Length; i++) if (bones[i] && bones[i].name == name) return i; return null; }
            internal int Bone(string name) => FindBone(name) ?? throw new Exception($"no bone {name}");
            /// <summary>
            /// The inverse bind pose maps the bone's origin into mesh space, which gives the bone's
            /// bind-pose position on the body.
            /// </summary>
            internal Vector3 BonePos(int i) => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            /// <summary>
            /// This is unclamped on purpose. t = 1.5 lies half the hips-to-knee distance below the
            /// knee.
            /// </summary>
            internal Vector3 LegPoint(float t) => Vector3.LerpUnclamped(BonePos(hips), knee, t);

            internal void AddSheet(int rows, Func<int, int, Vertex> vertex, int cols = Sides, int skip = -1)
            {
                int oBase = outer.Positions.Count, iBase = inner.Positions.Count;
                for (int ri = 0; ri < rows; ri++)
                    for (int k = 0; k <= cols; k++)
                    {
                        var c = vertex(ri, k);
                        outer.Add(c.Pos, c.Normal, c.Uv, c.Weight);
                        // The inner copy is pushed 0.008 * s inward and faces the other way. It
                        // keeps the same UV and weight so both layers skin together.
                        inner.Add(c.Pos - c.Normal * .008f * s, -c.Normal, c.Uv, c.Weight);
                    }
                int fo = outer.Tris.Count, fi = inner.Tris.Count, row = cols + 1;
                for (int ri = 0; ri < rows - 1; ri++)
                    for (int k = 0; k < cols; k++)  // skip: leave that column open
                    {
                        if (k == skip) continue;
                        int c = ri * row + k, n = c + 1, d = c + row, dn = d + 1;
                        // Quads are split into two triangles. The outer and inner layers use
                        // opposite winding so each faces its own normal.
                        outer.Tris.AddRange(new[] { oBase + c, oBase + d, oBase + n, oBase + n, oBase + d, oBase + dn });
                        inner.Tris.AddRange(new[] { iBase + c, iBase + n, iBase + d, iBase + n, iBase + dn, iBase + d });
                    }
                var p = outer.Positions;
                // The winding is checked once on the first triangle of this sheet against its
                // normal. If it faces inward, every triangle added by this call is flipped, on
                // both layers. This needs at least two rows.
                if (Vector3.Dot(Vector3.Cross(p[outer.Tris[fo + 1]] - p[outer.Tris[fo]], p[outer.Tris[fo + 2]] - p[outer.Tris[fo]]), outer.Normals[outer.Tris[fo]]) < 0)
                { Flip(outer.Tris, fo); Flip(inner.Tris, fi); }
            }

            internal Vertex BodyVertex(int ri, int k)
            {
                var (ring, t, centre, rx, rz) = rows[ri];
                // Columns past 20 step back by one, so column 21 repeats column 20's angle (the
                // back) and column 41 reaches 2π (the front again).
                float a = ((k <= 20 ? k : k - 1) / (float) Sides) * Mathf.PI * 2;
                // Vertices within about 19.5° of front or back blend between the legs. Beyond sin
                // = 1/3, a vertex is fully on one side.
                float sin = Mathf.Sin(a), side = Mathf.Clamp(sin * 3, -1, 1);
                // seam columns: 0 and 20 on one side of their seam, 21 and 41 on the other
                float seam = k == 0 || k == 20 ? 1 : k == 21 || k == Sides + 1 ? -1 : 0;
                int nr = Mathf.Min(ring + 1, rings.Count - 1);
                return new Vertex
                {
                    Pos = centre + fwd * (Mathf.Cos(a) * rz) + right * (sin * rx),
                    Normal = (fwd * (Mathf.Cos(a) / rz) + right * (sin / rx)).normalized,
                    Uv = new Vector2(a / (Mathf.PI * 2), heights[ri]),
                    Weight = Mix(Weight(rings[ring], side, seam, legs), Weight(rings[nr], side, seam, legs), t),
                };
            }

            internal void AddTube(Vector3[] keys, float[] radii, BoneWeight[] keyWeights)
            {
                var ring = new List<(Vector3, float, BoneWeight)>();
                for (int i = 0; i < keys.Length; i++)
                    for (int sub = i == keys.Length - 1 ? 1 : Between, k = 0; k < sub; k++)
                    {
                        float t = k / (float) Between; int i0 = Mathf.Max(i - 1, 0), i2 = Mathf.Min(i + 1, keys.Length - 1), i3 = Mathf.Min(i + 2, keys.Length - 1);
                        // Positions and radii follow the spline, but weights are only linearly
                        // mixed between neighbouring keys.
                        ring.Add((Spline(keys[i0], keys[i], keys[i2], keys[i3], t), Spline(radii[i0], radii[i], radii[i2], radii[i3], t) * s, Mix(keyWeights[i], keyWeights[i2], t)));
                    }
                // normalised length along the tube, for the texture's v
                var along = new float[ring.Count];
                for (int i = 1; i < ring.Count; i++) along[i] = along[i - 1] + Vector3.Distance(ring[i].Item1, ring[i - 1].Item1);
                // This assumes the keys are not all at one point.
                for (int i = 0; i < ring.Count; i++) along[i] /= along[ring.Count - 1];
                AddSheet(ring.Count, (ri, k) => {
                    var tangent = (ring[Mathf.Min(ri + 1, ring.Count - 1)].Item1 - ring[Mathf.Max(ri - 1, 0)].Item1).normalized;
                    // When the tangent runs nearly along up, fwd is used as the reference so the
                    // cross product cannot degenerate.
                    var u = Vector3.Cross(tangent, Mathf.Abs(Vector3.Dot(tangent, up)) > .9f ? fwd : up).normalized;
                    var v = Vector3.Cross(tangent, u);
                    float a = k / (float) Sides * Mathf.PI * 2;
                    var normal = u * Mathf.Cos(a) + v * Mathf.Sin(a);
                    // past 94 % the sleeve end takes the hem colour, the rest maps onto the plain panel
                    var uv = along[ri] > .94f ? HemUv : new Vector2(PlainU + PlainW * k / Sides, PlainV + PlainH * along[ri] / .94f);
                    return new Vertex { Pos = ring[ri].Item1 + normal * ring[ri].Item2, Normal = normal, Uv = uv, Weight = ring[ri].Item3 }; }, Sides, -1);
            }
        }
    }
}
