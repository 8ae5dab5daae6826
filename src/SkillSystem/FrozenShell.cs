/*
 * Builds and animates an ice shell of sixteen mesh crystals around a target box. Build places
 * three crossing slabs, seven ring crystals and six low fillers, each through Add, plus a bluish
 * point light, then runs Update once so every crystal starts at its collapsed scale. Until Burst
 * is called, Update grows each crystal every frame after that crystal's own delay. From then on
 * the same list drives the shatter, flinging crystals outward while they shrink. Burst also
 * detaches the shell, switches the light off and destroys the object shortly after the shatter
 * ends.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>
    /// Cosmetic "ice coffin" that trapped enemies are encased in — several crossing
    /// ice slabs sized to the target that grow up around them and shatter into
    /// shards when the freeze breaks (RO's Frost Diver break).
    /// </summary>
    public class FrozenShell : MonoBehaviour
    {
        /// <summary>
        /// Seconds a crystal takes, once its delay has passed, to reach full size.
        /// </summary>
        private const float GrowTime = 0.12f;
        /// <summary>
        /// Seconds over which burst crystals shrink to nothing; Burst destroys the object at 0.4 s,
        /// just after.
        /// </summary>
        private const float BurstTime = 0.35f;

        /// <summary>
        /// Per-crystal animation state: the pivot that is scaled and moved, its full (width,
        /// length, width) scale, its horizontal outward direction and its grow delay in seconds.
        /// </summary>
        private sealed class Shard
        {
            public Transform Pivot;
            public Vector3 Scale;
            public Vector3 Outward;
            public float Delay;
        }

        private readonly List<Shard> _shards = new List<Shard>();
        private float _start;
        /// <summary>
        /// Negative means not burst yet; Burst and Update both test for &gt;= 0.
        /// </summary>
        private float _burstStart = -1f;
        private Vector3 _size;

        /// <summary>
        /// Middle of the target box, half its height above the shell origin.
        /// </summary>
        public Vector3 Center => transform.position + Vector3.up * _size.y * 0.5f;
        public float Width => Mathf.Max(_size.x, _size.z) * 2f;

        public void Build(Vector3 size, Mesh mesh, Material material)
        {
            // Set before any Add call, since Add places crystals in proportion to _size.
            _size = size;
            _start = Time.time;
            // Follows the thinner horizontal side, e.g. a 1 by 3 footprint gives 0.9, held to
            // 0.15..1.6 for tiny or huge targets; it is passed to Add as crystal width, not
            // distance.
            float ringR = Mathf.Clamp(Mathf.Min(size.x, size.z) * 0.9f, 0.15f, 1.6f);
            float shellH = size.y * 1.1f;
            // 3 flat slabs crossing the body like ice dividers
            for (int i = 0; i < 3; i++)
                Add(mesh, material, Random.value * 360f, 0.3f, shellH * Random.Range(1.05f, 1.2f),
                    ringR * 1.2f, Random.Range(4f, 10f), 0f);
            // ring crystals squeezing the middle
            for (int i = 0; i < 7; i++)
            {
                // Seven even steps of about 51.4 degrees, each jittered up to 15 degrees either
                // way.
                float angle = i * 360f / 7f + Random.Range(-15f, 15f);
                Add(mesh, material, angle, 0.8f, shellH * Random.Range(0.8f, 1.05f), ringR,
                    Random.Range(10f, 24f), Random.Range(0f, 0.04f));
            }
            // small fillers low to the ground
            for (int i = 0; i < 6; i++)
            {
                // Fillers sit halfway between 60-degree steps, at 30, 90, 150 and so on, before
                // jitter.
                float angle = i * 60f + 30f + Random.Range(-15f, 15f);
                Add(mesh, material, angle, 1.15f, shellH * Random.Range(0.3f, 0.5f), ringR * 0.6f,
                    Random.Range(40f, 60f), Random.Range(0.1f, 0.18f));
            }
            var lightGo = new GameObject("Light");
            lightGo.transform.SetParent(transform, false);
            lightGo.transform.localPosition = Vector3.up * size.y * 0.5f;
            var l = lightGo.AddComponent<Light>();
            l.type = LightType.Point;
            l.color = new Color(0.55f, 0.8f, 1f);
            l.range = Mathf.Max(3f, size.y * 2f);
            l.intensity = 1.2f;
            l.shadows = LightShadows.None;
            // Runs one animation step now so crystals start tiny instead of showing at the mesh's
            // unit size for a frame.
            Update();
        }

        private void Add(Mesh mesh, Material material, float angle, float ring,
            float length, float width, float tilt, float delay)
        {
            // Horizontal unit vector for the yaw angle; it sets both the position on the ellipse
            // and the burst direction.
            Vector3 outward = Quaternion.Euler(0f, angle, 0f) * Vector3.forward;
            var pivot = new GameObject("Shard").transform;
            pivot.SetParent(transform, false);
            // Places the pivot on the ground on an ellipse scaled by the target's width and depth,
            // ring times out from the centre.
            pivot.localPosition = new Vector3(outward.x * _size.x * ring, 0f, outward.z * _size.z * ring);
            // A random spin about the crystal's own axis first, then a lean of tilt degrees about
            // the horizontal axis perpendicular to outward.
            pivot.localRotation = Quaternion.AngleAxis(tilt, Vector3.Cross(Vector3.up, outward)) *
                                  Quaternion.Euler(0f, Random.value * 360f, 0f);
            Bounds b = mesh.bounds;
            // Picks the mesh's longest bounds axis (0 x, 1 y, 2 z, ties going to the earlier one)
            // as the crystal's length.
            int axis = b.size.x >= b.size.y && b.size.x >= b.size.z ? 0 : (b.size.y >= b.size.z ? 1 : 2);
            var anchor = Vector3.zero;
            anchor[axis] = 1f;
            var align = new GameObject("Mesh").transform;
            align.SetParent(pivot, false);
            // Turns that axis to the pivot's up, so the pivot's Y scale becomes crystal length.
            align.localRotation = Quaternion.FromToRotation(anchor, Vector3.up);
            var go = new GameObject("Crystal");
            go.transform.SetParent(align, false);
            // Dividing by the bounds size makes the mesh one unit on every axis, so the pivot
            // scale set in Update is the crystal's real size.
            Vector3 s = new Vector3(1f / b.size.x, 1f / b.size.y, 1f / b.size.z);
            go.transform.localScale = s;
            // Moves the centre of the mesh's bottom face along the long axis onto the pivot, so
            // crystals grow from the ground upward.
            go.transform.localPosition = Vector3.Scale(-(b.center - anchor * b.extents[axis]), s);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            _shards.Add(new Shard { Pivot = pivot, Scale = new Vector3(width, length, width),
                                    Outward = outward, Delay = delay });
        }

        /// <summary>Called when the freeze breaks: shards spin outward, shrink, shatter.</summary>
        public void Burst()
        {
            // A second call is ignored, so the shatter and the destroy timer start only once.
            if (_burstStart >= 0f) return;
            _burstStart = Time.time;
            // Keeps the world pose but leaves the parent, so the shards fly from where the target
            // was even if it moves or is removed.
            transform.SetParent(null, true);
            var l = GetComponentInChildren<Light>();
            if (l) l.enabled = false;
            Destroy(gameObject, 0.4f);
        }

        private void Update()
        {
            if (_burstStart >= 0f)
            {
                // t runs from 0 to 1 over BurstTime after the burst.
                float t = Mathf.Clamp01((Time.time - _burstStart) / BurstTime);
                foreach (Shard s in _shards)
                {
                    // Each second a crystal drifts 5 units outward while its vertical speed falls
                    // from +2 to -10, a short hop then a drop, and its scale shrinks linearly to
                    // zero.
                    s.Pivot.localPosition += (s.Outward * 5f + Vector3.up * (2f - 12f * t)) * Time.deltaTime;
                    s.Pivot.localScale = s.Scale * (1f - t);
                }
            }
            else
            {
                foreach (Shard s in _shards)
                {
                    // Until a crystal's delay has passed, t is clamped to 0.
                    float t = Mathf.Clamp01((Time.time - _start - s.Delay) / GrowTime);
                    // Eased height: 0 at t=0, 1.025 at t=0.5, peaking near 1.05 at t=0.64 as a
                    // small spring, and settling at 1 at t=1.
                    float up = 1f + 2.2f * Mathf.Pow(t - 1f, 3f) + 1.2f * Mathf.Pow(t - 1f, 2f);
                    // Width starts at 30% and reaches full at t=1; height is kept above zero so
                    // the scale never collapses to a flat 0.
                    s.Pivot.localScale = new Vector3(s.Scale.x * Mathf.Max(0.3f, t),
                        s.Scale.y * Mathf.Max(0.001f, up), s.Scale.z * Mathf.Max(0.3f, t));
                }
            }
        }
    }
}
