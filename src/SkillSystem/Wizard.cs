/*
 * Runs the Wizard skills, each one entered through a method that takes a SkillContext and returns
 * whether the cast went ahead. Most of them first need a staff, which means Matk above zero. A
 * cast then takes one of three paths: a staff attack through SkillAttacks.Spell, a cast motion
 * followed by a WizardArea spawn, or coroutines started on the caster that deal hits over time.
 * Jupitel Thunder is split in two: the cast puts the planned bolt count into the projectile's hit
 * marker, and JupitelLanded, called per bolt arrival, reads that count back and schedules the
 * follow-up bolts. Two static members are shared across all casts: the marker table and the list
 * of live Fire Pillars.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    public static class Wizard
    {

        /// <summary>
        /// The single distance limit for both aimed enemies and aimed ground; Ice Wall further caps
        /// its ground aim at 6 m.
        /// </summary>
        public const float Range = 10f;

        #region - spell math -

        /// <summary>
        /// Plain float factors are fractions of the caster's matk; for example, matk 40 times
        /// JupitelMatk 0.25 gives 10 lightning damage per bolt.
        /// </summary>
        public const float JupitelMatk = 0.25f;
        public const float VermilionRadius = 5f;
        public const int VermilionWaves = 4;
        public const float VermilionSlow = 0.4f;
        public const float VermilionSlowSeconds = 4f;
        public const float MeteorArea = 3.5f;
        public const float MeteorBlast = 2.5f;
        public const float MeteorMatk = 0.3f;
        public const float EarthSpikeMatk = 0.5f;
        public const float HeavensDriveRadius = 2.5f;
        public const float HeavensDriveMatk = 0.3f;
        public const float QuagmireRadius = 2.5f;
        public const float WaterBallMatk = 0.15f;
        public const int IceWallBlocks = 5;
        public const float FrostNovaRadius = 3.5f;
        public const float SightRasherRadius = 3.5f;
        public const float FirePillarMatk = 0.25f;
        public const float FirePillarRadius = 1.5f;
        public const float FirePillarTrigger = 1f;
        public const float FirePillarSeconds = 30f;
        public const int FirePillarMax = 5;
        public const int FireWallSegments = 3;
        public const float FireWallSpacing = 1.2f;
        public const float FireWallMatk = 0.3f;
        /// <summary>
        /// At level 5 this gives 7 bolts; JupitelThunder clamps the result to 1..12.
        /// </summary>
        public static int JupitelHits(int lv) => lv + 2;
        public static float VermilionMatk(int lv) => 0.5f + 0.1f * lv;
        public static float VermilionSlowChance(int lv) => 0.04f * lv;

        /// <summary>
        /// Integer division rounds down: levels 1, 2, 3 and 10 give 1, 2, 2 and 6 meteors, while
        /// MeteorHits gives 1, 1, 2 and 5.
        /// </summary>
        public static int Meteors(int lv) => (lv + 2) / 2;
        public static int MeteorHits(int lv) => (lv + 1) / 2;
        public static float MeteorStunChance(int lv) => 0.03f * lv;
        public static float QuagmireSeconds(int lv) => 5f * lv;
        public static float QuagmireSlow(int lv) => 0.1f * lv;
        private static readonly int[] WaterBallCounts = { 1, 9, 9, 25, 25 };
        /// <summary>
        /// Clamping the level keeps the array index in range, so level 0 or lower casts 1 ball and
        /// level 7 or higher casts 25.
        /// </summary>
        public static int WaterBalls(int lv) => WaterBallCounts[Mathf.Clamp(lv, 1, 5) - 1];
        /// <summary>
        /// The per-level factor is the FirePillarSeconds value of 30, so level 3 gives 100 + 90 =
        /// 190 health.
        /// </summary>
        public static float IceWallHealth(int lv) => 100f + FirePillarSeconds * lv;
        public static float IceWallSeconds(int lv) => 5f + lv;
        /// <summary>
        /// The base here is VermilionSlow (0.4), so level 5 gives 0.4 + 0.2 = 0.6 of matk.
        /// </summary>
        public static float FrostNovaMatk(int lv) => VermilionSlow + 0.04f * lv;                // RO: SPLASH_PER + (lv * 4)%
        public static float FrostNovaChance(int lv) => 0.33f + 0.03f * lv;                      //     33 + 3*lv
        /// <summary>
        /// Frost Nova freezes last 60% as long as the shared freeze duration for the same level.
        /// </summary>
        public static float FrostNovaSeconds(int lv) => SkillDb.FreezeSeconds(lv) * 0.6f;
        public static float SightRasherMatk(int lv) => 0.5f + 0.1f * lv;                        // RO: 100 + 20*lv
        public static int FirePillarHits(int lv) => lv + 2;                                     // RO: 3..7
        /// <summary>
        /// Level 5 gives a 0.4 success chance and, through StoneSeconds, 3.5 s of stone.
        /// </summary>
        public static float StoneChance(int lv) => 0.2f + 0.04f * lv;
        public static float StoneSeconds(int lv) => 2f + 0.3f * lv;
        public static float FireWallSeconds(int lv) => 4f + lv;
        public static int FireWallHits(int lv) => lv + 2;

        #endregion

        #region - helpers -

        /// <summary>
        /// Maps the game's elements onto the engine's damage channels: wind to lightning, water to
        /// frost, fire to fire and earth to blunt.
        /// </summary>
        private static HitData.DamageTypes Wind(float v) => new HitData.DamageTypes { m_lightning = v };
        private static HitData.DamageTypes Water(float v) => new HitData.DamageTypes { m_frost = v };
        private static HitData.DamageTypes Fire(float v) => new HitData.DamageTypes { m_fire = v };
        private static HitData.DamageTypes Earth(float v) => new HitData.DamageTypes { m_blunt = v };

        /// <summary>
        /// Lazy iterator that skips null, dead and player characters and keeps only those BaseAI
        /// treats as the caster's enemies. Distance is horizontal and grows by the target's own
        /// radius: with radius 3.5 and a target radius of 0.5, a target 3.9 m away still counts.
        /// Anything more than 4 m above or below the center is skipped.
        /// </summary>
        public static IEnumerable<Character> EnemiesNear(Player caster, Vector3 center, float radius)
        {
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character.IsDead() || character.IsPlayer()) continue;
                if (!BaseAI.IsEnemy(caster, character)) continue;
                // Ground-flat radius; ignore targets well above/below the blast.
                var delta = character.transform.position - center;
                if (Mathf.Abs(delta.y) > 4f) continue;
                delta.y = 0;
                if (delta.magnitude <= radius + character.GetRadius()) yield return character;
            }
        }

        // RO spell knockback (force 40 = 2 m at 20 m/s), boss resistant.
        public static void HitWithPush(Player p, Character target, HitData.DamageTypes damage,
            int marker, Vector3 from, float push, Skills.SkillType skill = Skills.SkillType.ElementalMagic)
        {
            // Targets without a valid network view are skipped silently rather than damaged.
            if (target == null || target.m_nview == null || !target.m_nview.IsValid()) return;
            var point = target.GetCenterPoint();
            // The push direction is flattened. If the target stands within 0.1 m of the origin,
            // the direction falls back to the caster's forward.
            var dir = point - from; dir.y = 0;
            var hit = new HitData
            {
                m_damage = damage,
                m_point = point,
                m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : p.transform.forward,
                m_skill = skill,
                m_statusEffectHash = marker,
                m_hitType = HitData.HitType.PlayerHit,
                m_pushForce = target.IsBoss() ? 0f : push,
            };
            // The attacker is set before Damage so the hit is credited to the caster.
            hit.SetAttacker(p);
            target.Damage(hit);
        }

        // Equipped weapons supply matk (staves ride the magic-skill scaling; a
        // staff swap does not re-bake live hits, so read it fresh per cast).
        private static float Matk(SkillContext c) => SkillAttacks.Matk(c.Player);

        // Staff cast motion with the projectile suppressed — the spell's own
        // triggered FX carry the visual, so no fireball death-burst fires.
        private static bool CastMotion(SkillContext c) => SkillAttacks.Spell(c, "StaffFireball", default, 1, 0f,
            null, a => { a.m_attackType = Attack.AttackType.None; a.m_attackProjectile = null; a.m_startEffect = new EffectList(); a.m_triggerEffect = new EffectList(); });

        /// <summary>
        /// Returns true without messaging when matk is positive; otherwise it returns whatever Fail
        /// returns after showing the staff hint, and callers read that as not allowed.
        /// </summary>
        private static bool NeedStaff(SkillContext c) =>
            Matk(c) > 0f || SkillAttacks.Fail(c.Player, "Equip a staff to cast");

        /// <summary>
        /// Callers test the result with !target; the failure message has already been shown by the
        /// time they see it.
        /// </summary>
        private static Character AimedTarget(SkillContext c)
        {
            var target = SkillAttacks.AimedEnemy(c.Player, Range, 12f);
            if (!target)
                SkillAttacks.Fail(c.Player, $"No enemy in range ({Range:0} m)");
            return target;
        }

        #endregion

        #region - Jupitel Thunder -

        /// <summary>
        /// Caps the planned bolt count and also fixes how many markers the lookup table holds.
        /// </summary>
        private const int MaxJupitelHits = 12;

        // One marker per planned bolt count, so the landing hit knows how many
        // bolts follow.
        private static readonly Dictionary<int, int> JupitelHitsByMarker = BuildJupitelMarkers();
        /// <summary>
        /// Maps the hash of each name "RO_Jupitel_n", for n from 1 to 12, back to n, so a landing
        /// hit's m_statusEffectHash tells how many bolts were planned.
        /// </summary>
        private static Dictionary<int, int> BuildJupitelMarkers()
        {
            var d = new Dictionary<int, int>();
            for (int n = 1; n <= MaxJupitelHits; ++n)
                d[$"RO_Jupitel_{n}".GetStableHashCode()] = n;
            return d;
        }
        public const float BoltGap = 0.15f;

        /// <summary>
        /// One projectile carries a single bolt's damage and the marker that encodes the full
        /// count. The stock "StaffLightning" attack is used when no custom staff visual is loaded,
        /// and both branches set the same marker and range.
        /// </summary>
        public static bool JupitelThunder(SkillContext c)
        {
            if (!NeedStaff(c)) return false;
            var hits = Mathf.Clamp(JupitelHits(c.Level), 1, MaxJupitelHits);
            var marker = $"RO_Jupitel_{hits}".GetStableHashCode();
            var staff = SpellVisuals.JupitelStaff;
            return staff == null
                ? SkillAttacks.Spell(c, "StaffLightning", Wind(Matk(c) * JupitelMatk), 1, 0f,
                    t => { t.HitMarker = marker; t.MaxRange = Range; })
                : SkillAttacks.Spell(c, staff, Wind(Matk(c) * JupitelMatk), 1, 0f,
                    t => { t.HitMarker = marker; t.MaxRange = Range; });
        }

        // Called from the FX-script trigger per bolt arrival; every bolt but
        // the first is a small separate follow-up.
        public static void JupitelLanded(Character target, HitData hit)
        {
            // Hits whose marker is not in the table leave here untouched.
            if (!JupitelHitsByMarker.TryGetValue(hit.m_statusEffectHash, out var bolt)) return;
            // After the marker is replaced, this hit and its clones no longer match the table, so
            // IsJupitelHit is false for them.
            hit.m_statusEffectHash = SkillDamage.Marker;
            hit.m_pushForce = target.IsBoss() ? 0f : 8f; // RO: force 8
            FxBuilder.Spawn(WizardVisuals.JupitelHit, target.GetCenterPoint());
            // Follow-ups need a local player to run the coroutine on. At level 5 this means 7
            // bolts: the landing hit plus 6 follow-ups.
            if (bolt > 1 && Player.m_localPlayer)
                Player.m_localPlayer.StartCoroutine(JupitelHits(target, hit.Clone(), bolt - 1));
        }

        // Even the last earlier bolt stays visible for a tenth of a second
        // before the final one lands.
        private static IEnumerator JupitelHits(Character target, HitData hit, int count)
        {
            // Each follow-up waits 0.1 s before landing, so 6 follow-ups span 0.6 s. They stop
            // early if the target is gone or dead, and each Damage call gets its own clone.
            for (int i = 0; i < count; ++i)
            {
                yield return new WaitForSeconds(0.1f);
                if (target == null || target.IsDead()) yield break;
                // Every other bolt gets a visible strike (RO shows several, not all).
                if (i % 2 == 1)
                    FxBuilder.Spawn(WizardVisuals.JupitelHit, target.GetCenterPoint());
                target.Damage(hit.Clone());
            }
        }

        public static bool IsJupitelHit(HitData hit) =>
            hit != null && JupitelHitsByMarker.ContainsKey(hit.m_statusEffectHash);

        #endregion

        #region - Lord of Vermilion -

        /// <summary>
        /// The center defaults to the aimed ground and is read before the cast motion; the rotation
        /// defaults to the caster's yaw only. If the motion fails, nothing spawns and the result is
        /// false. The level is passed on so WizardArea can apply the level-based numbers.
        /// </summary>
        private static bool Area(SkillContext c, WizardArea.Kind kind, float damage,
            Vector3? spot = null, Quaternion? rotation = null)
        {
            var p = c.Player;
            var center = spot ?? SkillAttacks.AimedGround(p, Range);
            if (!CastMotion(c)) return false;
            WizardArea.Spawn(kind, p, center,
                rotation ?? Quaternion.Euler(0f, p.transform.eulerAngles.y, 0f), damage, c.Level);
            // Each successful area cast trains ElementalMagic by 1.
            p.RaiseSkill(Skills.SkillType.ElementalMagic, 1f);
            return true;
        }

        /// <summary>
        /// With matk 40 at level 10 the area gets 40 * 1.5 = 60 damage.
        /// </summary>
        public static bool LordOfVermilion(SkillContext c) => NeedStaff(c) &&
            Area(c, WizardArea.Kind.Vermilion, Matk(c) * VermilionMatk(c.Level));

        #endregion

        #region - Meteor Storm -

        public static bool MeteorStorm(SkillContext c) => NeedStaff(c) &&
            Area(c, WizardArea.Kind.Meteor, Matk(c) * MeteorMatk);

        #endregion

        #region - Heaven's Drive -

        public static bool HeavensDrive(SkillContext c) => NeedStaff(c) &&
            Area(c, WizardArea.Kind.HeavensDrive, Matk(c) * HeavensDriveMatk);

        #endregion

        #region - Quagmire -

        /// <summary>
        /// Quagmire needs no staff and carries no damage; its effect comes from the area kind and
        /// the level.
        /// </summary>
        public static bool Quagmire(SkillContext c) => Area(c, WizardArea.Kind.Quagmire, 0f);

        #endregion

        #region - Fire Wall -

        public static bool FireWall(SkillContext c) => NeedStaff(c) &&
            Area(c, WizardArea.Kind.FireWall, Matk(c) * FireWallMatk);

        #endregion

        #region - Fire Pillar -

        /// <summary>
        /// Static across casts; holds the pillars placed so far so their number can be kept at
        /// FirePillarMax.
        /// </summary>
        private static readonly List<WizardArea> Pillars = new List<WizardArea>();

        public static bool FirePillar(SkillContext c)
        {
            if (!NeedStaff(c)) return false;
            var p = c.Player;
            var center = SkillAttacks.AimedGround(p, Range);
            // RO: can not be placed close to an enemy.
            foreach (var enemy in EnemiesNear(p, center, 2f))
                return SkillAttacks.Fail(p, "Too close to an enemy for a Fire Pillar");
            // Destroyed or no longer armed pillars are dropped before counting.
            Pillars.RemoveAll(a => !a || !a.IsArmed);
            // When 5 pillars are already armed, the oldest one (index 0) is removed to make room.
            if (Pillars.Count >= FirePillarMax)
            {
                Pillars[0].Remove();
                Pillars.RemoveAt(0);
            }
            if (!Area(c, WizardArea.Kind.FirePillar, Matk(c) * FirePillarMatk, center)) return false;
            // Relies on LastSpawned being the pillar that Area has just created.
            if (WizardArea.LastSpawned)
                Pillars.Add(WizardArea.LastSpawned);
            return true;
        }

        #endregion

        #region - Earth Spike -

        public static bool EarthSpike(SkillContext c)
        {
            if (!NeedStaff(c)) return false;
            // The spike count equals the level, and each spike deals half of matk as earth (blunt)
            // damage.
            var target = AimedTarget(c);
            if (!target || !CastMotion(c)) return false;
            c.Player.StartCoroutine(Spikes(c.Player, target, Earth(Matk(c) * EarthSpikeMatk), c.Level));
            return true;
        }

        private static IEnumerator Spikes(Player p, Character target, HitData.DamageTypes damage, int count)
        {
            // At level 5, spikes land at 0.25, 0.43, 0.61, 0.79 and 0.97 s; the loop ends once the
            // target dies or either side is gone.
            yield return new WaitForSeconds(0.25f);
            for (int i = 0; i < count; ++i)
            {
                if (target == null || target.IsDead() || p == null) yield break;
                FxBuilder.Spawn(WizardVisuals.EarthSpike, target.transform.position);
                SkillAttacks.SendHit(p, target, damage, Skills.SkillType.ElementalMagic, SkillDamage.EarthMarker);
                yield return new WaitForSeconds(0.18f);
            }
        }

        #endregion

        #region - bolt storms -

        /// <summary>
        /// Shared by the bolt-storm skills, which supply their own effect prefab and per-bolt
        /// damage; the bolt count is the level.
        /// </summary>
        public static bool Bolts(SkillContext c, GameObject fx, HitData.DamageTypes perBolt)
        {
            if (!NeedStaff(c)) return false;
            var target = AimedTarget(c);
            if (!target || !CastMotion(c)) return false;
            c.Player.StartCoroutine(DropBolts(c.Player, target, fx, perBolt, c.Level));
            return true;
        }

        /// <summary>
        /// A bolt starts every 0.15 s and lands 0.2 s later, so they overlap: level 3 hits at 0.2,
        /// 0.35 and 0.5 s.
        /// </summary>
        private static IEnumerator DropBolts(Player p, Character target, GameObject fx,
            HitData.DamageTypes damage, int count)
        {
            for (int i = 0; i < count; ++i)
            {
                if (target == null || target.IsDead() || p == null) yield break;
                p.StartCoroutine(DropBolt(p, target, fx, damage));
                yield return new WaitForSeconds(0.15f);
            }
        }

        private static IEnumerator DropBolt(Player p, Character target, GameObject fx, HitData.DamageTypes damage)
        {
            FxBuilder.Spawn(fx, target.transform.position);
            yield return new WaitForSeconds(0.2f);
            // Checked again after the delay because the target may have died while the effect
            // played.
            if (target == null || target.IsDead() || p == null) yield break;
            SkillAttacks.SendHit(p, target, damage, Skills.SkillType.ElementalMagic, SkillDamage.Marker);
        }

        #endregion

        #region - Stone Curse -

        /// <summary>
        /// No staff is needed. The sound and effect play before the roll, and a failed roll still
        /// returns true, so the cast counts as used.
        /// </summary>
        public static bool StoneCurse(SkillContext c)
        {
            var target = AimedTarget(c);
            if (!target || !CastMotion(c)) return false;
            RoClientAudio.Play(RoClientAudio.Get("data\\wav\\effect\\magician_storncurse_a.wav"), target.GetCenterPoint());
            FxBuilder.Spawn(WizardVisuals.StoneCurse, target.transform.position);
            // RO rolls per cast on the success chance.
            var roll = UnityEngine.Random.value;
            if (roll >= StoneChance(c.Level))
            {
                c.Player.Message(MessageHud.MessageType.TopLeft,
                    $"Stone Curse failed ({roll:P0} vs {StoneChance(c.Level):P0} chance)");
                return true;
            }
            // A zero-damage hit that exists only to carry the stone marker and its duration.
            SkillAttacks.SendHit(c.Player, target, default(HitData.DamageTypes),
                Skills.SkillType.ElementalMagic, SkillDamage.StoneMarker(StoneSeconds(c.Level)));
            return true;
        }

        #endregion

        #region - Water Ball -

        public static bool WaterBall(SkillContext c)
        {
            if (!NeedStaff(c)) return false;
            // The water check runs before anything is cast.
            if (!HasWater(c.Player))
                return SkillAttacks.Fail(c.Player, "Water Ball needs water nearby or rain");
            var staff = SpellVisuals.WaterBallStaff;
            var perBall = Water(Matk(c) * WaterBallMatk);
            return staff == null
                ? SkillAttacks.Spell(c, "StaffIceShards", perBall, WaterBalls(c.Level), 0.08f)
                : SkillAttacks.Spell(c, staff, perBall, WaterBalls(c.Level), 0.08f);
        }

        // RO: works "under rain conditions or close to a water source".
        public static bool HasWater(Player p)
        {
            // Standing in water or wet weather is enough without probing.
            if (p.InWater() || (EnvMan.instance && EnvMan.IsWet())) return true;
            var pos = p.transform.position;
            // Probes 12 directions 30° apart at distances 1.5 m and 4 m, which makes 24 points. A
            // point counts as water when a liquid level was found (above -10000) and its surface
            // sits more than 0.2 m above the ground there.
            for (int i = 0; i < 12; ++i)
            {
                var dir = i * Mathf.PI / 6f;
                for (float d = FirePillarRadius; d <= 4f; d += 2.5f)
                {
                    var probe = pos + new Vector3(Mathf.Cos(dir) * d, 0, Mathf.Sin(dir) * d);
                    float water = Floating.GetLiquidLevel(probe, 1f, LiquidType.All);
                    if (water > -10000 && ZoneSystem.instance &&
                        ZoneSystem.instance.GetGroundHeight(probe, out float ground) &&
                        water > ground + 0.2f) return true;
                }
            }
            return false;
        }

        #endregion

        #region - Frost Nova -

        /// <summary>
        /// Build pieces and characters both count as blocking an ice block's spot.
        /// </summary>
        private static readonly int PieceMask = LayerMask.GetMask("piece", "piece_nonsolid", "character", "character_net", "character_ghost");

        // Ice Wall: five ice blocks placed side by side across the aim; spots
        // that are already occupied are skipped.

        public static bool IceWall(SkillContext c)
        {
            var p = c.Player;
            if (!WizardVisuals.IceWallBlock)
                return SkillAttacks.Fail(p, "Ice Wall's ice is missing");
            // The wall is centered on ground aimed at up to 6 m. An aim closer than 0.5 m
            // horizontally falls back to the player's forward direction.
            var aim = SkillAttacks.AimedGround(p, Mathf.Min(Range, 6f));
            var toward = aim - p.transform.position; toward.y = 0;
            if (toward.sqrMagnitude < 0.25f) toward = p.transform.forward;
            var heading = Quaternion.LookRotation(toward.normalized);
            var side = heading * Vector3.right;
            var spots = new List<Vector3>();
            for (int i = 0; i < IceWallBlocks; ++i)
            {
                // The offsets across the aim are -2.4, -1.2, 0, 1.2 and 2.4 m, each snapped to the
                // floor when it is found.
                var pos = aim + side * ((i - (IceWallBlocks - 1) / 2f) * FireWallSpacing);
                if (SkillAttacks.Floor(pos, out float ground)) pos.y = ground;
                // Checks a box centered 1.1 m up, with half extents 0.54 by 0.99 by 0.405 and
                // turned to face the aim.
                bool blocked = Physics.CheckBox(
                    pos + Vector3.up * 2.2f / 2f,
                    new Vector3(FireWallSpacing, 2.2f, 0.9f) * 0.45f,
                    heading, PieceMask);
                if (!blocked) spots.Add(pos);
            }
            // Fails before the cast motion, so nothing is spent when every spot is blocked.
            if (spots.Count == 0)
                return SkillAttacks.Fail(p, "No room for an Ice Wall there");
            if (!CastMotion(c)) return false;
            RoClientAudio.Play(RoClientAudio.Get("data\\wav\\effect\\wizard_icewall.wav"), aim);
            foreach (var spot in spots)
                IceWallBlock.Spawn(spot, heading, IceWallHealth(c.Level), IceWallSeconds(c.Level));
            return true;
        }

        /// <summary>
        /// Centered on the caster. Every enemy nearby is hit, and each rolls its own freeze; at
        /// level 5 the chance is 0.48 and the damage is 0.6 of matk. Enemies that do not freeze get
        /// a zero freeze duration.
        /// </summary>
        public static bool FrostNova(SkillContext c)
        {
            if (!NeedStaff(c) || !CastMotion(c)) return false;
            var p = c.Player;
            FxBuilder.Spawn(WizardVisuals.FrostNova, p.transform.position);
            var damage = Water(Matk(c) * FrostNovaMatk(c.Level));
            foreach (var enemy in EnemiesNear(p, p.transform.position, FrostNovaRadius))
            {
                bool froze = UnityEngine.Random.value < FrostNovaChance(c.Level);
                SkillAttacks.SendHit(p, enemy, damage, Skills.SkillType.ElementalMagic,
                    SkillDamage.FreezeMarker(froze ? FrostNovaSeconds(c.Level) : 0f));
            }
            return true;
        }

        #endregion

        #region - Sight Rasher -

        public static bool SightRasher(SkillContext c)
        {
            if (!NeedStaff(c)) return false;
            // Needs the "sight" buff to be active; Sight is ended only after the cast motion
            // succeeds.
            if (!Buffs.IsActive("sight")) return SkillAttacks.Fail(c.Player, "Sight Rasher needs Sight (cast Sight first)");
            if (!CastMotion(c)) return false;
            var p = c.Player;
            Sight.End(p);
            FxBuilder.Spawn(WizardVisuals.SightRasher, p.transform.position);
            var damage = Fire(Matk(c) * SightRasherMatk(c.Level));
            foreach (var enemy in EnemiesNear(p, p.transform.position, SightRasherRadius))
                HitWithPush(p, enemy, damage, SkillDamage.Marker, p.transform.position, 40f);
            return true;
        }

        #endregion

        #region - Sense -

        /// <summary>
        /// The display name and attacking element that Sense checks against the target, kept in the
        /// order the report lists them.
        /// </summary>
        private static readonly (string name, Element element, string slug)[] AttackElements =
        {
            ("Fire", Element.Fire,       "fire"),
            ("Water", Element.Water,     "frost"),
            ("Wind", Element.Wind,       "lightning"),
            ("Earth", Element.Earth,     "earth"),
            ("Poison", Element.Poison,   "poison"),
            ("Ghost", Element.Ghost,     "spirit"),
            ("Neutral", Element.Neutral, "physical"),
        };

        /// <summary>
        /// Needs no staff and plays no cast motion, and it pays its costs here.
        /// </summary>
        public static bool Sense(SkillContext c)
        {
            var target = AimedTarget(c);
            if (!target) return false;
            SkillAttacks.PayCosts(c);
            var element = SkillDamage.ElementOf(target);
            var weak = new List<string>();
            var resist = new List<string>();
            // AttackElements ordered fire/water/wind/earth first, neutral last.
            foreach (var (name, attack, slug) in AttackElements)
            {
                float mul = SkillDamage.Multiplier(attack, element);
                // Multipliers between 0.99 and 1.01 count as neutral and are left out; a
                // multiplier of 1.5 is shown as "Fire 150%".
                if (mul > 1.01f) weak.Add($"{name} {mul * 100f:0}%");
                else if (mul < 0.99f) resist.Add($"{name} {mul * 100f:0}%");
            }
            // A level-3 creature shows two stars, and level 1 shows none.
            string lv = target.GetLevel() > 1 ? " " + new string('★', target.GetLevel() - 1) : "";
            string status = Freeze.IsFrozen(target) ? " (frozen)" :
                Stone.IsPetrified(target) ? " (stone)" : "";
            float resisted = SkillDamage.ElementResist(target);
            string info =
                $"{Localization.instance.Localize(target.m_name)}{lv}{(target.IsBoss() ? " — boss" : "")}\n" +
                $"HP {target.GetHealth():0} / {target.GetMaxHealth():0}   Element: {element}{status}" +
                (resisted > 0f ? $"   Element resist {resisted * 100f:0}%" : "") + "\n" +
                (weak.Count > 0 ? $"<color=#9fe870>Weak to: {string.Join(", ", weak)}</color>\n" : "") +
                (resist.Count > 0 ? $"<color=#ff9a7a>Resists: {string.Join(", ", resist)}</color>" : "");
            // The trim drops the trailing newline when the report has no resist line.
            c.Player.Message(MessageHud.MessageType.Center, info.TrimEnd('\n'));
            FxBuilder.Spawn(WizardVisuals.Sense, target.GetCenterPoint());
            return true;
        }

        #endregion
    }
}
