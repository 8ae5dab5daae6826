/*
 * Places hunter traps as networked objects and springs them on the first enemy found at their
 * feet. Spawn writes caster id, kind, level, shot value and lifetime onto the new object's ZDO,
 * and whichever client owns the trap reads them back from there. Each instance joins a static list
 * in Awake and leaves it in OnDestroy. The owner polls for enemies once the arming delay is over.
 * Go fires the trap and Remove takes it away without firing; both set _done first, so a trap ends
 * only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>A hunter's trap, on the ground. The first enemy that steps on one springs it: damage plus
    /// the status. Removed when it times out.</summary>
    public class TrapArea : MonoBehaviour
    {
        /// <summary>
        /// Live traps of every hunter on this client, so AnyNear and Mine only ever see instances
        /// that exist right now.
        /// </summary>
        static readonly List<TrapArea> All = new List<TrapArea>();

        public static void Spawn(Player caster, Vector3 spot, Quaternion rot, TrapKind kind, int lv,
            float shot, float seconds)
        {
            var prefab = HunterVisuals.Trap(kind);
            if (!prefab) return;
            // If the prefab has no ZNetView, the object stays in the scene but gets none of its
            // settings.
            var zdo = UnityEngine.Object.Instantiate(prefab, spot, rot).GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null) return;
            zdo.Set(ByKey, caster.GetZDOID());
            zdo.Set(KindKey, (int)kind);
            zdo.Set(LvKey, lv);
            zdo.Set(ShotKey, shot);
            zdo.Set(SecKey, seconds);
        }

        /// <summary>Any hunter trap within radius, across every hunter's traps.</summary>
        public static bool AnyNear(Vector3 spot, float radius) =>
            All.Any(t => t && !t._done && Vector3.Distance(t.transform.position, spot) < radius);

        /// <summary>Your traps.</summary>
        public static IEnumerable<TrapArea> Mine()
        {
            // Keeps only traps this client owns whose stored caster id matches the local player.
            var me = Player.m_localPlayer; if (me == null) yield break;
            foreach (var t in All)
                if (t && !t._done && t._nview != null && t._nview.IsValid() && t._nview.IsOwner()
                    && t._nview.GetZDO().GetZDOID(ByKey) == me.GetZDOID())
                    yield return t;
        }

        const string ByKey = "RO_Trap_By", KindKey = "RO_Trap_Kind", LvKey = "RO_Trap_Lv",
                     ShotKey = "RO_Trap_Shot", SecKey = "RO_Trap_Sec";

        ZNetView _nview;
        float _start;
        float _nextCheck;
        Player _caster;
        bool _done;

        public float Placed => _start;

        /// <summary>
        /// _nextCheck starts 1.5 s out, the same delay Armed uses, so Update doesn't look for
        /// enemies until the trap is armed.
        /// </summary>
        void Awake() { _nview = GetComponent<ZNetView>(); _start = Time.time; _nextCheck = Time.time + 1.5f; All.Add(this); }
        void OnDestroy() => All.Remove(this);

        TrapKind Kind => (TrapKind)_nview.GetZDO().GetInt(KindKey);

        /// <summary>Arming takes a moment after placing.</summary>
        public bool Armed => Time.time - _start >= 1.5f;

        // Polls for enemies close to the trap and near its floor height.
        void Update()
        {
            // Only the owner polls. After the first check, polls run every 0.1 s.
            if (_done || _nview == null || !_nview.IsValid() || !_nview.IsOwner() || Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.1f;

            var zdo = _nview.GetZDO();
            // The caster is looked up from the stored id on each poll until it's found. If it
            // still isn't loaded 2 s after placing, the trap removes itself with no refund.
            if (!_caster)
            {
                var cgo = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo.GetZDOID(ByKey)) : null;
                _caster = cgo ? cgo.GetComponent<Player>() : null;
            }
            if (_caster == null) { if (Time.time - _start > 2f) Remove(false); return; }
            // Lifetime falls back to 120 s if it was never written. For example, seconds = 30
            // placed at time 10 is removed at the first poll at or after time 40.
            if (Time.time - _start >= zdo.GetFloat(SecKey, 120f)) { Remove(false); return; }

            float floorY = transform.position.y;
            // Looks for enemies within 1 m whose height is within 1.2 of the trap's base, so
            // something on a ledge above doesn't set it off. The first match wins.
            var hit = Hunter.Enemies(_caster, transform.position, 1f)
                .FirstOrDefault(e => Mathf.Abs(e.transform.position.y - floorY) < 1.2f);
            if (hit != null) Go(hit);
        }

        /// <summary>null = nobody in particular, eg. sprung by hand.</summary>
        void Go(Character stepped)
        {
            if (_done || _caster == null) return;
            // Setting _done before firing makes a later Update, Spring or Remove on this trap do
            // nothing.
            _done = true;
            var zdo = _nview.GetZDO();
            Hunter.Fire(_caster, Kind, zdo.GetInt(LvKey, 1), zdo.GetFloat(ShotKey, 0f),
                transform.position, stepped);
            _nview.Destroy();
        }

        /// <summary>Sets the trap off where it stands, with nobody on it. No refund.</summary>
        public void Spring()
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            // Falls back to the local player, who owns the trap here, so a trap sprung before
            // Update has found its caster still fires.
            if (!_caster) _caster = Player.m_localPlayer;
            Go(null);
        }

        public void Remove(bool refund)
        {
            if (_done || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            _done = true;
            // The refund goes to the local player, with the count given by Hunter.TrapsUsed for
            // this kind.
            if (refund && Player.m_localPlayer)
                Player.m_localPlayer.GetInventory().AddItem(
                    ObjectDB.instance.GetItemPrefab("RO_HuntersTrap"), Hunter.TrapsUsed(Kind));
            FxBuilder.Spawn(HunterVisuals.TrapGone, transform.position, default(Quaternion));
            _nview.Destroy();
        }
    }
}
