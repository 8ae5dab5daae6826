/*
 * Runs timed spell zones as networked objects. Spawn instantiates the prefab for a kind and writes
 * the caster id, damage and level into its shared data. SpawnFx writes only a lifetime, which
 * makes the zone purely visual. On the owning peer, Update reads these values each frame and
 * resolves the caster. It then advances a per-kind schedule paced by the zone's age and by _ticks,
 * the count of waves already fired. End marks the zone finished so Update stops, then removes it
 * at once or after a delay.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    // A spell zone is a networked object in the world: the owner's copy deals the damage on a timer.
    public class WizardArea : MonoBehaviour
    {
        /// <summary>
        /// Spawn never sets AreaKind, so Update switches on whatever value the instantiated prefab
        /// carries.
        /// </summary>
        public enum Kind { Vermilion, Meteor, HeavensDrive, Quagmire, FireWall, FirePillar }
        public Kind AreaKind;

        /// <summary>
        /// These keys live in the networked object data, so any peer that becomes owner reads the
        /// same values.
        /// </summary>
        private const string ByKey = "RO_WA_By";
        private const string DamageKey = "RO_WA_Dmg";
        private const string LevelKey = "RO_WA_Lv";
        private const string FxKey = "RO_WA_Fx";

        private ZNetView _nview;
        private float _start;
        /// <summary>
        /// Counts the waves, hits, drops or pulses already fired, depending on the kind.
        /// </summary>
        private int _ticks;
        private Player _caster;
        private bool _ended;
        /// <summary>
        /// Remaining hits per fire wall segment; it is created on the first FireWall frame.
        /// </summary>
        private int[] _segmentHits;
        /// <summary>
        /// Pending meteor impacts as (time of next hit, position, hits left, may stun).
        /// </summary>
        private readonly List<(float, Vector3, int, bool)> _impacts = new List<(float, Vector3, int, bool)>();
        /// <summary>
        /// Time of each target's last fire wall hit, used for a 0.3 second per-target cooldown.
        /// </summary>
        private readonly Dictionary<ZDOID, float> _lastBurn = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Stays -1 until a fire pillar erupts; the other kinds never change it.
        /// </summary>
        private float _eruptAt = -1f;

        // Set by Spawn, so the caller can reach the fresh zone.
        public static WizardArea LastSpawned { get; private set; }

        /// <summary>
        /// For a fire pillar this turns false once it has erupted; for other kinds it only means
        /// the zone is valid and not ended.
        /// </summary>
        public bool IsArmed => _nview && _nview.IsValid() && !_ended && _eruptAt < 0f;

        public static void Spawn(Kind kind, Player caster, Vector3 spot, Quaternion rotation,
            float damage, int level)
        {
            GameObject prefab = WizardVisuals.Area(kind);
            if (!prefab)
            {
                return;
            }
            GameObject go = GameObject.Instantiate(prefab, spot, rotation);
            ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
            if (zdo == null)
            {
                return;
            }
            zdo.Set(ByKey, caster.GetZDOID());
            zdo.Set(DamageKey, damage);
            zdo.Set(LevelKey, level);
            // When either early return is taken, LastSpawned keeps pointing at the previously
            // spawned zone.
            LastSpawned = go.GetComponent<WizardArea>();
        }

        // A purely visual zone that removes itself after the given seconds.
        public static void SpawnFx(Kind kind, Vector3 spot, Quaternion rotation, float seconds)
        {
            GameObject prefab = WizardVisuals.Area(kind);
            if (!prefab)
            {
                return;
            }
            GameObject go = GameObject.Instantiate(prefab, spot, rotation);
            // A positive lifetime sends Update down the visual-only path; caster, damage and level
            // are not written.
            go.GetComponent<ZNetView>()?.GetZDO()?.Set(FxKey, seconds);
        }

        public void Remove()
        {
            // Only the owner may destroy it, so on other peers this does nothing.
            if (_nview && _nview.IsValid() && _nview.IsOwner())
            {
                _nview.Destroy();
            }
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Age is measured from this peer's own Awake, not from a networked start time.
            _start = Time.time;
        }

        private Player Caster()
        {
            if (_caster)
            {
                return _caster;
            }
            // The caster is looked up through the id stored under ByKey, and the lookup is null
            // when that instance does not exist on this peer. A miss is not cached, so the lookup
            // repeats each frame.
            GameObject go = ZNetScene.instance
                ? ZNetScene.instance.FindInstance(_nview.GetZDO().GetZDOID(ByKey)) : null;
            _caster = go ? go.GetComponent<Player>() : null;
            return _caster;
        }

        private void Update()
        {
            if (_ended || _nview == null || !_nview.IsValid() || !_nview.IsOwner())
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            float fxFor = zdo.GetFloat(FxKey, 0f);
            // A visual zone only waits out its lifetime and deals no damage.
            if (fxFor > 0f)
            {
                if (Time.time - _start > fxFor)
                {
                    End();
                }
                return;
            }
            // A missing level reads as 0 and is raised to 1.
            int level = Mathf.Max(1, zdo.GetInt(LevelKey, 0));
            float damage = zdo.GetFloat(DamageKey, 0f);
            Player caster = Caster();
            float age = Time.time - _start;
            if (caster == null)
            {
                // The caster's instance has up to 2 seconds to be found before the zone gives up.
                if (age > 2f)
                {
                    End();
                }
                return;
            }
            switch (AreaKind)
            {
                case Kind.Vermilion:
                    // Waves fire at the ages listed in VermilionBeats, which needs at least
                    // VermilionWaves entries. The loop catches up several beats in one slow frame.
                    while (_ticks < Wizard.VermilionWaves && age >= WizardVisuals.VermilionBeats[_ticks])
                    {
                        _ticks++;
                        foreach (Character enemy in Wizard.EnemiesNear(caster, transform.position, Wizard.VermilionRadius))
                        {
                            // The slow is rolled separately for each enemy in each wave.
                            bool slow = UnityEngine.Random.value < Wizard.VermilionSlowChance(level);
                            SkillAttacks.SendHit(caster, enemy, new HitData.DamageTypes { m_lightning = damage },
                                Skills.SkillType.ElementalMagic,
                                slow ? SkillDamage.SlowMarker(Wizard.VermilionSlow, Wizard.VermilionSlowSeconds) : SkillDamage.Marker);
                        }
                    }
                    // The zone lingers until age 5 even after the last wave.
                    if (_ticks >= Wizard.VermilionWaves && age > 5f)
                    {
                        End();
                    }
                    break;

                case Kind.FireWall:
                    if (_segmentHits == null)
                    {
                        _segmentHits = new int[Wizard.FireWallSegments];
                        for (int s = 0; s < _segmentHits.Length; s++)
                        {
                            _segmentHits[s] = Wizard.FireWallHits(level);
                        }
                    }
                    for (int seg = 0; seg < _segmentHits.Length; seg++)
                    {
                        if (_segmentHits[seg] <= 0)
                        {
                            continue;
                        }
                        // Segments sit at offsets of (seg - 1) times the spacing along the zone's
                        // right axis; for example, segment 0 is one spacing left of centre and
                        // segment 2 one spacing right.
                        Vector3 spot = transform.position + transform.right * ((seg - 1f) * Wizard.FireWallSpacing);
                        foreach (Character enemy in Wizard.EnemiesNear(caster, spot, 0.72f))
                        {
                            ZDOID id = enemy.GetZDOID();
                            // The cooldown is keyed only by target, so an enemy touching two
                            // segments is still hit at most once per 0.3 seconds.
                            if (_lastBurn.TryGetValue(id, out float t) && Time.time - t < 0.3f)
                            {
                                continue;
                            }
                            _lastBurn[id] = Time.time;
                            // The push origin is placed one unit on the other side of the wall
                            // from the enemy.
                            float dir = Vector3.Dot(enemy.transform.position - transform.position,
                                transform.forward) >= 0f ? 1f : -1f;
                            Wizard.HitWithPush(caster, enemy,
                                new HitData.DamageTypes { m_fire = damage }, SkillDamage.Marker,
                                spot - transform.forward * dir, 30f, Skills.SkillType.ElementalMagic);
                            // Once a segment's hits run out, it skips its remaining enemies.
                            if (--_segmentHits[seg] <= 0)
                            {
                                break;
                            }
                        }
                    }
                    // The wall ends at its duration, or earlier once every segment is spent.
                    if (age >= Wizard.FireWallSeconds(level)
                        || Array.TrueForAll(_segmentHits, h => h <= 0))
                    {
                        End();
                    }
                    break;

                case Kind.FirePillar:
                    if (_eruptAt < 0f)
                    {
                        // An untriggered pillar expires after FirePillarSeconds.
                        if (age >= Wizard.FirePillarSeconds)
                        {
                            End();
                            break;
                        }
                        // The loop only tests whether any enemy is in trigger range; the first one
                        // found sets the eruption time.
                        foreach (Character enemy in Wizard.EnemiesNear(caster, transform.position, Wizard.FirePillarTrigger))
                        {
                            _eruptAt = Time.time;
                            FxBuilder.Spawn(WizardVisuals.FirePillarBlast, transform.position,
                                default(Quaternion));
                            break;
                        }
                    }
                    else
                    {
                        // Hits land 0.2 seconds after eruption and then every 0.1 seconds; with 3
                        // hits they land at 0.2, 0.3 and 0.4.
                        while (_ticks < Wizard.FirePillarHits(level)
                            && Time.time >= _eruptAt + 0.2f + _ticks * 0.1f)
                        {
                            _ticks++;
                            foreach (Character enemy in Wizard.EnemiesNear(caster, transform.position, Wizard.FirePillarRadius))
                            {
                                SkillAttacks.SendHit(caster, enemy,
                                    new HitData.DamageTypes { m_fire = damage },
                                    Skills.SkillType.ElementalMagic, SkillDamage.Marker);
                            }
                        }
                        if (_ticks >= Wizard.FirePillarHits(level))
                        {
                            // The zone stays for another 0.5 seconds before removal.
                            End(0.5f);
                        }
                    }
                    break;

                case Kind.Meteor:
                    int count = Wizard.Meteors(level);
                    // Meteors drop at ages 0.2, 0.65, 1.1 and so on, each at a random point within
                    // MeteorArea of the centre.
                    while (_ticks < count && age >= 0.2f + _ticks * 0.45f)
                    {
                        _ticks++;
                        Vector2 offset = UnityEngine.Random.insideUnitCircle * Wizard.MeteorArea;
                        Vector3 spot = transform.position + new Vector3(offset.x, 0f, offset.y);
                        // The drop point is moved to the ground height when Floor finds it;
                        // otherwise it keeps the zone's height.
                        if (SkillAttacks.Floor(spot, out float ground))
                        {
                            spot.y = ground;
                        }
                        FxBuilder.Spawn(WizardVisuals.Meteor, spot, default(Quaternion));
                        // Each impact first hits 0.6 seconds after its drop and keeps its own stun
                        // roll.
                        _impacts.Add((Time.time + 0.6f, spot,
                            Wizard.MeteorHits(level),
                            UnityEngine.Random.value < Wizard.MeteorStunChance(level)));
                    }
                    // Iterating backwards keeps RemoveAt from skipping entries.
                    for (int i = _impacts.Count - 1; i >= 0; i--)
                    {
                        (float when, Vector3 spot, int left, bool stun) = _impacts[i];
                        if (Time.time < when)
                        {
                            continue;
                        }
                        // Only the first wave of an impact may stun.
                        foreach (Character enemy in Wizard.EnemiesNear(caster, spot, Wizard.MeteorBlast))
                        {
                            SkillAttacks.SendHit(caster, enemy,
                                new HitData.DamageTypes { m_fire = damage },
                                Skills.SkillType.ElementalMagic,
                                stun ? SkillDamage.StunMarker : SkillDamage.Marker);
                        }
                        if (left <= 1)
                        {
                            _impacts.RemoveAt(i);
                        }
                        else
                        {
                            // Later waves come every 0.15 seconds; with 3 hits, an impact at time
                            // t hits at t, t + 0.15 and t + 0.3.
                            _impacts[i] = (when + 0.15f, spot, left - 1, false);
                        }
                    }
                    // The zone ends only after all drops are made and every pending impact is
                    // spent.
                    if (_ticks >= count && _impacts.Count == 0)
                    {
                        End(1.5f);
                    }
                    break;

                case Kind.HeavensDrive:
                    // It fires one wave per level at ages 0.15, 0.35, 0.55 and so on; level 3
                    // finishes by 0.55.
                    while (_ticks < level && age >= 0.15f + _ticks * 0.2f)
                    {
                        _ticks++;
                        foreach (Character enemy in Wizard.EnemiesNear(caster, transform.position, Wizard.HeavensDriveRadius))
                        {
                            SkillAttacks.SendHit(caster, enemy,
                                new HitData.DamageTypes { m_blunt = damage }, Skills.SkillType.ElementalMagic,
                                SkillDamage.EarthMarker);
                        }
                    }
                    if (_ticks >= level)
                    {
                        End(1f);
                    }
                    break;

                case Kind.Quagmire:
                    // It pulses at age 0 and then every 0.5 seconds while under the duration; each
                    // pulse deals no damage and applies a 1 second slow.
                    while (age >= _ticks * 0.5f
                        && age < Wizard.QuagmireSeconds(level))
                    {
                        _ticks++;
                        foreach (Character enemy in Wizard.EnemiesNear(caster, transform.position, Wizard.QuagmireRadius))
                        {
                            SkillAttacks.SendHit(caster, enemy, new HitData.DamageTypes(),
                                Skills.SkillType.ElementalMagic,
                                SkillDamage.SlowMarker(Wizard.QuagmireSlow(level), 1f));
                        }
                    }
                    if (age >= Wizard.QuagmireSeconds(level))
                    {
                        End();
                    }
                    break;
            }
        }

        private void End(float delay = 0f)
        {
            // Setting the flag first stops Update during a delay. Remove checks ownership again
            // when it finally runs.
            _ended = true;
            if (delay <= 0f)
            {
                Remove();
            }
            else
            {
                Invoke(nameof(Remove), delay);
            }
        }
    }
}
