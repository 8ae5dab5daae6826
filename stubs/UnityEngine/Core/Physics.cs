// Stand-in for Unity's UnityEngine physics (Physics, colliders, Rigidbody, RaycastHit, LayerMask): queries answer from the colliders that exist; nothing is simulated.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table, not from project settings as in Unity.
        /// NameToLayer answers -1 for any name not in it.
        /// </summary>
        private static readonly string[] s_names =
        {
            "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "effect", "character", "piece", "terrain",
            "item", "ghost", "character_trigger", "static_solid", "piece_nonsolid", "character_ghost", "hitbox", "skybox",
            "Default_small", "WaterVolume", "weapon", "blocker", "pathblocker", "viewblock", "character_net", "character_noenv",
            "vehicle", "", "", "smoke"
        };

        private int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask m) => m.m_Mask;
        public static implicit operator LayerMask(int i) => new LayerMask { m_Mask = i };
        public static int NameToLayer(string layerName) => string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(s_names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) m |= 1 << l;
            }
            return m;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collision
    {
        public Collider collider { get; internal set; }
    }

    public class Collider : Component
    {
        private bool m_enabled = true;
        public bool enabled { get => m_enabled; set => m_enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        internal bool Live => Object.Alive(this) && m_enabled && gameObject.activeInHierarchy;

        /// <summary>
        /// A plain Collider with no derived shape is never hit by casts in this stub.
        /// </summary>
        internal virtual bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            return false;
        }

        public virtual Vector3 ClosestPoint(Vector3 p) => bounds.ClosestPoint(p);

        internal float Scale
        {
            get
            {
                Vector3 s = transform.lossyScale;
                return Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z)));
            }
        }

        internal static bool SphereHit(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            t = 0f;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (b > 0f || disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        private float R => radius * Scale;
        public override Bounds bounds => new Bounds(transform.TransformPoint(center), Vector3.one * 2f * R);
        public override Vector3 ClosestPoint(Vector3 p)
        {
            Vector3 c = transform.TransformPoint(center), v = p - c;
            return v.magnitude <= R ? p : c + v.normalized * R;
        }
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center);
            bool hit = SphereHit(o, d, c, R + radius, out t);
            normal = hit ? (o + d * t - c).normalized : Vector3.zero;
            return hit;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        private void Ends(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            int i = direction;
            float axisScale = Math.Abs(s[i]), side = Math.Max(Math.Abs(s[(i + 1) % 3]), Math.Abs(s[(i + 2) % 3]));
            r = radius * side;
            float half = Math.Max(0f, height * axisScale / 2f - r);
            Vector3 axis = Vector3.zero;
            axis[i] = 1f;
            Vector3 c = transform.TransformPoint(center), w = transform.TransformDirection(axis);
            a = c - w * half;
            b = c + w * half;
        }

        private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l = ab.sqrMagnitude;
            return l < 1E-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        public override Bounds bounds
        {
            get
            {
                Ends(out Vector3 a, out Vector3 b, out float r);
                var bb = new Bounds(a, Vector3.one * 2f * r);
                bb.Encapsulate(new Bounds(b, Vector3.one * 2f * r));
                return bb;
            }
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Ends(out Vector3 a, out Vector3 b, out float r);
            Vector3 q = OnSegment(a, b, p), v = p - q;
            return v.magnitude <= r ? p : q + v.normalized * r;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            Ends(out Vector3 a, out Vector3 b, out float r);
            r += radius;
            t = float.MaxValue;
            normal = Vector3.zero;
            if ((o - OnSegment(a, b, o)).sqrMagnitude <= r * r) return false;
            if (SphereHit(o, d, a, r, out float ta)) t = ta;
            if (SphereHit(o, d, b, r, out float tb) && tb < t) t = tb;
            Vector3 ab = b - a;
            float len = ab.magnitude;
            if (len > 1E-6f)
            {
                Vector3 w = ab / len, m = o - a;
                Vector3 dp = d - w * Vector3.Dot(d, w), mp = m - w * Vector3.Dot(m, w);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, mp), qc = Vector3.Dot(mp, mp) - r * r, disc = qb * qb - 4f * qa * qc;
                if (qa > 1E-9f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(m + d * tc, w);
                    if (tc >= 0f && along >= 0f && along <= len && tc < t) t = tc;
                }
            }
            if (t == float.MaxValue) return false;
            Vector3 p = o + d * t;
            normal = (p - OnSegment(a, b, p)).normalized;
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal virtual Bounds Local => new Bounds(center, size);
        public override Bounds bounds => Mesh.WorldBounds(Local, transform);

        public override Vector3 ClosestPoint(Vector3 p)
            => transform.TransformPoint(Local.ClosestPoint(transform.InverseTransformPoint(p)));

        /// <summary>
        /// A positive radius grows the box by that much on each axis. Sphere casts therefore meet
        /// its edges and corners as if they were square, whereas Unity sweeps a real sphere with
        /// rounded corners.
        /// </summary>
        internal override bool Cast(Vector3 o, Vector3 d, float radius, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 lo = transform.InverseTransformPoint(o), ld = transform.InverseTransformPoint(o + d) - lo;
            Bounds b = Local;
            if (radius > 0f)
            {
                Vector3 s = transform.lossyScale;
                b.extents += new Vector3(radius / Math.Max(Math.Abs(s.x), 1E-6f), radius / Math.Max(Math.Abs(s.y), 1E-6f), radius / Math.Max(Math.Abs(s.z), 1E-6f));
            }
            if (b.Contains(lo) || !b.IntersectRay(lo, ld.normalized, out float lt)) return false;
            Vector3 lp = lo + ld.normalized * lt;
            Vector3 wp = transform.TransformPoint(lp);
            t = (wp - o).magnitude;
            Vector3 rel = lp - b.center, ext = b.extents, ln = Vector3.zero;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float gap = Math.Abs(Math.Abs(rel[i]) - ext[i]);
                if (gap < best)
                {
                    best = gap;
                    ln = Vector3.zero;
                    ln[i] = Math.Sign(rel[i]);
                }
            }
            normal = transform.TransformDirection(ln).normalized;
            return true;
        }
    }

    /// <summary>
    /// Unlike Unity, MeshCollider derives from BoxCollider here. It collides as the box of
    /// sharedMesh.bounds rather than its triangles, and as a zero-size box when there is no mesh.
    /// </summary>
    public class MeshCollider : BoxCollider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        internal override Bounds Local => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public float mass { get; set; } = 1f;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Moves the transform at once, whereas Unity applies MovePosition during the next physics
        /// step. Nothing here ever moves by velocity.
        /// </summary>
        public void MovePosition(Vector3 p) => transform.position = p;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        /// <summary>
        /// Empty, since queries here read transforms directly.
        /// </summary>
        public static void SyncTransforms() { }

        private static IEnumerable<Collider> Colliders(int mask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            return Object.FindAll<Collider>(false).Where(c => c.Live && ((1 << c.gameObject.layer) & mask) != 0 && (triggers || !c.isTrigger)).ToList();
        }

        private static List<RaycastHit> Cast(Vector3 o, Vector3 dir, float radius, float max, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = dir.normalized;
            if (d == Vector3.zero) return hits;
            foreach (Collider c in Colliders(mask, q))
            {
                if (c.Cast(o, d, radius, out float t, out Vector3 n) && t <= max)
                {
                    hits.Add(new RaycastHit { point = o + d * t - n * radius, normal = n, distance = t, collider = c });
                }
            }
            // Hits are sorted nearest first, so RaycastAll and RaycastNonAlloc return ordered
            // results, whereas Unity gives no order.
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Colliders(layerMask, queryTriggerInteraction).Where(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius).ToArray();


        /// <summary>
        /// Tests only two points per collider: its closest point to center, and one aimed toward
        /// its bounds center. This can miss overlaps that Unity's exact box test finds.
        /// </summary>
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Quaternion inv = Quaternion.Inverse(orientation);
            var box = new Bounds(Vector3.zero, halfExtents * 2f);
            return Colliders(layermask, queryTriggerInteraction).Any(c => box.Contains(inv * (c.ClosestPoint(center) - center))
                || box.Contains(inv * (c.ClosestPoint(center + orientation * box.ClosestPoint(inv * (c.bounds.center - center))) - center)));
        }
    }
}
