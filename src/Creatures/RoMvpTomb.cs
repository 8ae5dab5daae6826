/*
 * Shows a synced tombstone where an MVP fell, reading the MVP key, killer name and birth time from
 * its ZDO. On each peer, a tomb younger than RiseTime raises its model out of the ground. Every
 * two seconds the owner keeps the tomb only while RoMvps still records this MVP's tomb near here,
 * and destroys it otherwise. Hover text gives the MVP's title, its killer and when or how it can
 * return.
 */
using Splatform;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    /// <summary>
    /// Tombstone left where an MVP fell. Hoverable and synced; a fresh tomb rises out of the
    /// ground, and the owner removes it once the MVP's tomb record no longer points here.
    /// </summary>
    public class RoMvpTomb : MonoBehaviour, Hoverable
    {
        internal const string MvpKey = "ro_mvp";
        internal const string KillerKey = "ro_mvp_killer";
        internal const string BornKey = "ro_mvp_born";
        private const float RiseTime = 1.6f;
        private const float Grace = 60f;
        private ZNetView _nview;
        private Transform _model;
        private float _rise = -1f;
        private float _next;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            var (mesh, mats) = RoMobs.Model("RO_MvpTomb");
            _model = new GameObject("Model").transform;
            _model.SetParent(transform, false);
            // With no mesh the Model child stays empty, so the rise animation moves nothing
            // visible.
            if (mesh)
            {
                _model.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
                _model.gameObject.AddComponent<MeshRenderer>().sharedMaterials = mats;
            }
        }

        private void Start()
        {
            if (_nview && _nview.IsValid() && Age() < RiseTime) _rise = Age(); // fresh on every peer: the animation runs where it's seen
        }

        private float Age()
        {
            // An invalid view counts as long past RiseTime, so no rise animation starts.
            if (!_nview || !_nview.IsValid()) return 999f;
            return (float)(ZNet.instance.GetTimeSeconds() - _nview.GetZDO().GetFloat(BornKey));
        }

        private RoMvpDef Mvp
        {
            get
            {
                if (!_nview || !_nview.IsValid()) return null;
                return RoMvps.ByKey(_nview.GetZDO().GetString(MvpKey));
            }
        }

        /// <summary>The tomb rises up out of the dirt instead of popping in.</summary>
        private void Update()
        {
            if (_rise >= 0f)
            {
                _rise += Time.deltaTime;
                var k = Mathf.Clamp01(_rise / RiseTime);
                // The model starts 1.3 below the tomb and eases up; at k = 0.5 SmoothStep gives
                // 0.5, so it sits at -0.65, while the sideways shake fades to zero as k reaches 1.
                _model.localPosition = new Vector3(0.03f * Mathf.Sin(_rise * 60f) * (1f - k), -1.3f * (1f - Mathf.SmoothStep(0f, 1f, k)), 0f);
                // At k = 1 the model rests at the local origin, and -1 stops further animation.
                if (k >= 1f) _rise = -1f;
            }

            if (Time.time < _next) return;
            _next = Time.time + 2f;
            // A tomb younger than the 60-second grace is never removed, whatever the record says.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || Age() < Grace) return;
            var mvp = Mvp;
            // A record elsewhere (3 or more apart on the ground plane), no record, or an unknown
            // MVP key all lead to destruction.
            if (mvp != null && RoMvps.TombInfo(mvp, out _, out var pos) && Utils.DistanceXZ(pos, transform.position) < 3f)
                return;
            _nview.Destroy();
        }

        public float GetHoverOffset() => 0f;

        public string GetHoverName()
        {
            var mvp = Mvp;
            return mvp == null ? "Tomb" : mvp.Mob.Name + "'s Tomb";
        }

        public string GetHoverText()
        {
            var mvp = Mvp;
            if (mvp == null) return "Tomb";
            // The killer falls back to "someone" when the tomb has no killer stored.
            var killer = _nview.GetZDO().GetString(KillerKey, "someone");
            var left = RoMvps.Remaining(mvp);
            var when = left > 0 ? $"It can return in <color=orange>{RoMvps.Duration(left)}</color>."
                : mvp.Summoned ? $"<color=orange>It stirs again:</color> a {mvp.CallItemName} can call it back."
                : $"<color=orange>It stirs again:</color> it may appear in the {mvp.BiomeName} at any time.";
            return $"<color=yellow><b>{mvp.Mob.Name}'s Tomb</b></color>\n{mvp.Title} fell here to {killer}.\n{when}";
        }
    }
}
