using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    /// <summary>
    /// An MVP's summons: in a fight (or on spawn, where configured) it calls its adds around itself.
    /// The adds' ids are kept in the MVP's ZDO, so they survive an owner change and can be
    /// counted, handed over to another brain or dismissed later.
    /// </summary>
    public class RoMvpBrain : MonoBehaviour
    {
        internal const string SlaveKey = "ro_mvp_slave";
        private const string CountKey = "ro_mvp_slaves";
        private const string SummonedKey = "ro_mvp_summoned"; // the initial calling-down has happened
        private Character _character;
        private MonsterAI _ai;
        private ZNetView _nview;
        private RoMvpDef _mvp;
        private float _next;
        private float _allDeadSince = -1f;

        private void Awake()
        {
            _character = GetComponent<Character>();
            _ai = GetComponent<MonsterAI>();
            _nview = GetComponent<ZNetView>();
            _mvp = RoMvps.Of(this);
        }

        private void Update()
        {
            // Bail out cheaply for MVPs with no adds configured, before the half-second throttle
            // is even armed.
            if (Time.time < _next || _mvp == null || ((_mvp.SummonGroup == null || _mvp.SummonGroup.Length == 0) && string.IsNullOrEmpty(_mvp.Summon)))
                return;
            _next = Time.time + 0.5f;
            // Only the ZDO owner summons, so peers never each spawn a wave for the same MVP.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || !_character || _character.IsDead())
                return;
            var target = _ai ? _ai.m_targetCreature : null;
            var fighting = target && !target.IsDead();
            var zdo = _nview.GetZDO();
            var started = zdo.GetBool(SummonedKey);
            // Any living add resets the all-dead clock, so the summon delay counts from when the
            // last add died.
            if (AnySlaveAlive(zdo)) { _allDeadSince = -1f; return; }
            if (_allDeadSince < 0f) _allDeadSince = Time.time;

            // Before the first summon, an MVP set to summon on spawn calls its adds without waiting for a fight.
            var opening = !started && _mvp.SummonOnSpawn;
            if (!fighting && !opening) return;

            // First wave: on spawn if configured, else once health drops to SummonBelow; later
            // waves wait SummonDelay after all adds are dead.
            if (started
                // After the first wave, a new one comes only once all adds have been dead for the summon delay.
                ? Time.time - _allDeadSince >= _mvp.SummonDelay
                : opening || _character.GetHealthPercentage() <= _mvp.SummonBelow)
                Summon(zdo, target);
        }

        private static bool AnySlaveAlive(ZDO zdo)
        {
            var count = zdo.GetInt(CountKey);
            for (var i = 0; i < count; i++)
            {
                var id = zdo.GetZDOID(SlaveKey + i);
                // An empty slot or a ZDO that no longer exists counts as gone.
                if (id.IsNone() || ZDOMan.instance.GetZDO(id) == null) continue;
                var go = ZNetScene.instance.FindInstance(id);
                var c = go ? go.GetComponent<Character>() : null;
                // An add whose ZDO exists but is not loaded here counts as alive, since its state
                // can't be seen.
                if (!go || (c && !c.IsDead())) return true;
            }
            return false;
        }

        private void Summon(ZDO zdo, Character target)
        {
            var group = _mvp.SummonGroup;
            // A non-empty SummonGroup wins: one add per entry; otherwise SummonCount copies of
            // Summon.
            var count = group != null && group.Length > 0 ? group.Length : _mvp.SummonCount;
            if (count <= 0) return;
            SummonWave(Enumerable.Range(0, count).Select(i => group != null && group.Length > 0 ? group[i] : _mvp.Summon).ToArray(), target);
        }

        /// <summary>The adds that are loaded and still alive.</summary>
        internal IEnumerable<Character> Slaves()
        {
            if (!_nview || !_nview.IsValid()) yield break;
            var zdo = _nview.GetZDO();
            var count = zdo.GetInt(CountKey);
            for (var i = 0; i < count; i++)
            {
                var go = ZNetScene.instance.FindInstance(zdo.GetZDOID(SlaveKey + i));
                var c = go ? go.GetComponent<Character>() : null;
                if (c && !c.IsDead()) yield return c;
            }
        }

        /// <summary>How many of the current wave-set are still alive.</summary>
        internal int SlavesAlive()
        {
            if (!_nview || !_nview.IsValid()) return 0;
            var zdo = _nview.GetZDO();
            var count = zdo.GetInt(CountKey);
            var alive = 0;
            for (var i = 0; i < count; i++)
            {
                var id = zdo.GetZDOID(SlaveKey + i);
                if (id.IsNone() || ZDOMan.instance.GetZDO(id) == null) continue;
                var go = ZNetScene.instance.FindInstance(id);
                var c = go ? go.GetComponent<Character>() : null;
                if (!go || (c && !c.IsDead())) alive++;
            }
            return alive;
        }

        /// <summary>Call down a wave of the given adds around the MVP.</summary>
        internal void SummonWave(string[] names, Character target)
        {
            if (!_nview || !_nview.IsValid() || names == null || names.Length == 0) return;
            var zdo = _nview.GetZDO();
            var prefabs = names.Select(n => PrefabManager.Instance.GetPrefab(n)).ToArray();
            // One missing prefab cancels the whole wave, so no partial wave is recorded.
            if (prefabs.Any(p => !p)) return;
            // Keep the earlier (still living) wave-sets' ids at the front of the list.
            var live = new List<ZDOID>();
            for (var i = 0; i < zdo.GetInt(CountKey); i++)
            {
                var id = zdo.GetZDOID(SlaveKey + i);
                var old = id.IsNone() ? null : ZNetScene.instance.FindInstance(id);
                var c = old ? old.GetComponent<Character>() : null;
                // Drops empty, deleted and loaded-but-dead adds; unloaded ones are kept as still
                // alive.
                if (id.IsNone() || ZDOMan.instance.GetZDO(id) == null || (old && (!c || c.IsDead()))) continue;
                live.Add(id);
            }
            // Compacts survivors to slots 0..live.Count-1; stale slots above are overwritten by
            // the new wave or fall beyond the new count.
            for (var i = 0; i < live.Count; i++) zdo.Set(SlaveKey + i, live[i]);

            var n = prefabs.Length;
            _character.m_zanim.SetTrigger("ro_summon");
            for (var i = 0; i < n; i++)
            {
                // Spreads adds evenly round the MVP with ±30° jitter; with 4 adds the base angles
                // are 0, 90, 180, 270.
                var ang = 360f * i / n + Random.Range(-30f, 30f);
                var pos = transform.position + Quaternion.Euler(0f, ang, 0f) * Vector3.forward * Random.Range(3f, 5f);
                pos.y = Floor(pos);
                var toward = target ? target.transform.position - pos : transform.forward;
                toward.y = 0f;
                // Faces the add toward the target; a near-zero direction falls back to the MVP's
                // own rotation.
                var go = Object.Instantiate(prefabs[i], pos, toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward) : transform.rotation);
                var c = go.GetComponent<Character>();
                var nv = go.GetComponent<ZNetView>();
                if (nv && nv.GetZDO() != null)
                {
                    // Flags the add itself, so drops and the pack check can recognise it from its
                    // own ZDO.
                    nv.GetZDO().Set(SlaveKey, true);
                    zdo.Set(SlaveKey + (live.Count + i), nv.GetZDO().m_uid);
                }
                var ai = go.GetComponent<MonsterAI>();
                if (ai)
                {
                    if (target) ai.m_targetCreature = target;
                    ai.SetAlerted(true);
                }
                if (c) c.SetLevel(_mvp?.SummonLevel ?? 1);
            }
            // Example: 2 survivors plus a 3-add wave gives a count of 5.
            zdo.Set(CountKey, live.Count + n);
            zdo.Set(SummonedKey, true);
            _allDeadSince = -1f;
        }

        /// <summary>Floor height for an add: the ground height below the sky arena, there a
        /// raycast onto the platform, falling back to the MVP's own height.</summary>
        internal float Floor(Vector3 p)
        {
            // Below y 4000 the add stands on terrain; above it, a short raycast finds the arena
            // platform.
            if (transform.position.y < 4000f)
                return ZoneSystem.instance.GetGroundHeight(p);
            var mask = LayerMask.GetMask("static_solid", "Default", "terrain");
            return Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out var hit, 6f, mask)
                ? hit.point.y
                : transform.position.y;
        }

        /// <summary>Hand the whole crew — their ids and the summoned flag — to another brain, so a handoff keeps them.</summary>
        internal void HandOver(RoMvpBrain to)
        {
            if (!to || !_nview || !_nview.IsValid() || !to._nview || !to._nview.IsValid()) return;
            var from = _nview.GetZDO(); var dest = to._nview.GetZDO();
            var count = from.GetInt(CountKey);
            // Overwrites the destination's list wholesale; the source's own entries are left as
            // they are.
            for (var i = 0; i < count; i++) dest.Set(SlaveKey + i, from.GetZDOID(SlaveKey + i));
            dest.Set(CountKey, count); dest.Set(SummonedKey, from.GetBool(SummonedKey));
        }

        internal void DismissSlaves()
        {
            if (!_nview || !_nview.IsValid()) return;
            var zdo = _nview.GetZDO();
            var count = zdo.GetInt(CountKey);
            for (var i = 0; i < count; i++)
            {
                var go = ZNetScene.instance.FindInstance(zdo.GetZDOID(SlaveKey + i));
                var nv = go ? go.GetComponent<ZNetView>() : null;
                // Only adds owned by this peer are destroyed; others are left alone.
                if (nv && nv.IsOwner()) ZNetScene.instance.Destroy(go);
            }
        }
    }
}
