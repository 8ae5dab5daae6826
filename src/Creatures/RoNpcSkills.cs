/*
 * Supplies the skill actions that monster brains cast, plus the status effects and hit helpers
 * those actions use. Each skill builder returns an Action taking the casting RoMobSkillBrain and
 * its current target. The action checks its inputs, spawns effects, may pass a wait length to
 * b.Channel, and hands a coroutine to b.Run that damages targets over time. Damage goes through
 * shared helpers such as Enemies, ElementHit, FireHit, SpiritHit and EarthHit. Timed buffs are
 * kept as expiry times, either in the caster's ZDO (read back by Active) or in brain fields. The
 * Register methods build the status effects the actions apply, skipping the work when ObjectDB
 * already holds the effect they check for.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.SkillSystem;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    public static class RoNpcSkills
    {
        /// <summary>
        /// Fire wall footprint is a rectangle 5.2 wide (twice the half length, across the cast
        /// direction) and 2.4 deep (along it), burning every half second.
        /// </summary>
        private const float FireWallHalfLength = 2.6f, FireWallHalfDepth = 1.2f, FireWallTick = 0.5f;
        public const string DispellEffect = "RO_MobDispell";
        public const string EnergyDrainEffect = "RO_MobEnergyDrain";
        /// <summary>
        /// EnergyDrainEitr through MammoniteBonus are public tuning numbers read outside the code
        /// shown here; within it only SoulStrikeMatk and SoulStrikeGap are used, by SoulStrike.
        /// </summary>
        public const float EnergyDrainEitr = 40f;
        public const float SoulStrikeMatk = 0.3f;
        public const float SoulStrikeGap = 0.1f;
        private const float SoulStrikeSpeed = 30f;
        public const string MammoniteName = "Mammonite";
        public const float MammoniteBonus = 2f;
        /// <summary>
        /// ZDO keys that hold a network-time expiry written by Until and compared by Active; a
        /// stored value greater than the current network time means the buff is still on.
        /// </summary>
        public const string ReflectKey = "ro_reflect_until";
        public const string AssumptioKey = "ro_assumptio_until";
        public const float ReflectShare = 0.3f;
        public const float AssumptioTaken = 0.5f;
        public const string FullStripEffect = "RO_MobFullStrip";
        public const float FullStripChance = 0.35f;
        public const float FullStripSeconds = 8f;
        /// <summary>
        /// Delay between the eight Sonic Blow hits, so the whole flurry spans about 8 × 0.09 = 0.72
        /// seconds.
        /// </summary>
        private const float SonicGap = 0.09f;
        public const int BreathTicks = 4;
        public const float BreathGap = 0.25f;
        public const float BreathRange = 5f;
        public const float BreathAngle = 35f;
        public const string FireAttackName = "fire";
        public const float FireAttackBonus = 1.5f;
        public const float FireAttackFire = 20f;
        public const string WaterAttackName = "water";
        public const string GuidedAttackName = "guided";
        public const string BreakArmorName = "breakarmor";
        public const float MaximizePowerBonus = 1.25f;
        public const float AgilityUpSpeed = 1.5f;
        public const float BreakArmorChance = 0.15f;
        public const string DecreaseAgiEffect = "RO_MobDecreaseAgi";
        public const string ArmorBreakEffect = "RO_MobArmorBreak";
        /// <summary>
        /// Seconds from the Hammer Fall swing to its impact; MeteorStorm, HellJudgement and
        /// HolyCross reuse it as their channel time and the meteor fall delay.
        /// </summary>
        private const float HammerFallImpact = 0.6f;
        public const string SoulDrainEffect = "RO_MobSoulDrain";
        public const float SoulDrainStamina = 60f;
        public const float SoulDrainEitr = 60f;
        public const float DarkBreathRange = 6f;
        public const string ProvokeEffect = "RO_MobProvoke";
        public const float ProvokeArmor = -0.3f;
        public const float ProvokeSeconds = 30f;
        private const string SlamTrigger = "swing_sledge";
        /// <summary>
        /// Seconds from the slam animation trigger to the first Earthquake effect; also the channel
        /// time for both breath skills.
        /// </summary>
        private const float SlamImpact = 1.3f;
        private const float SlamReach = 1.2f;
        private const float ChargeWindup = 0.2f;
        private const float ChargeTime = 0.25f;
        /// <summary>
        /// Charge covers at most ChargeDash × scale metres within ChargeTime seconds, giving 3 /
        /// 0.25 = 12 m/s at scale 1.
        /// </summary>
        private const float ChargeDash = 3f;
        public const float BoltMatk = 0.25f;
        public const string PoisonAttackName = "PoisonAttack";
        public const string BashName = "Bash";
        public const string UndeadAttackName = "UndeadAttack";
        public const string ComboAttackName = "ComboAttack";
        public const string StoneCurseEffect = "RO_MobStoneCurse";
        public const float PoisonAttackPoison = 30f;
        public const float BashBonus = 1.5f;
        public const float UndeadAttackSpirit = 15f;
        public const float ComboAttackBonus = 2f;
        public const float StoneCurseSeconds = 2.5f;
        private const float MobVenomRadius = 3f;
        private const float MobQuagmireRadius = 4f;
        public const string HolyAttackName = "holy";
        public const float HolyAttackBonus = 1.5f;
        public const float HolyAttackSpirit = 20f;
        /// <summary>
        /// ZDO key under which kin spawned by CallKin store the ZDOID of the mob that called them;
        /// a mob carrying this key cannot call kin of its own.
        /// </summary>
        internal const string KinOfKey = "ro_kin_of";

        /// <summary>
        /// Replaces the caster with a fresh copy of the King prefab at the same spot, grounded by
        /// the MVP brain if there is one, and facing the target. The copy takes over the caster's
        /// current health, its AI is aimed at the target and alerted, and the MVP brain hands over
        /// to the new body's brain. The old object is then destroyed through ZNetScene, so both the
        /// new body and the handover must be set up first.
        /// </summary>
        public static void Metamorphosis(RoMobSkillBrain b, Character target)
        {
            GameObject king = Beelzebub.King.Built;
            if (!king || !b.Character) return;
            RoMvpBrain brain = b.GetComponent<RoMvpBrain>();
            Vector3 at = b.transform.position;
            if (brain) at.y = brain.Floor(at);
            // Facing is flattened to the ground plane; when the target stands almost exactly at
            // the spawn point (squared length 0.01 or less) the caster's own rotation is kept,
            // because LookRotation of a near-zero vector gives no usable direction.
            Vector3 look = target ? target.transform.position - at : b.transform.forward;
            look.y = 0f;
            GameObject spawned = Object.Instantiate(king, at,
                look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look) : b.transform.rotation);
            Character body = spawned.GetComponent<Character>();
            if (body) body.SetHealth(b.Character.GetHealth());
            MonsterAI ai = spawned.GetComponent<MonsterAI>();
            if (ai)
            {
                if (target) ai.m_targetCreature = target;
                ai.SetAlerted(true);
            }
            if (brain) brain.HandOver(spawned.GetComponent<RoMvpBrain>());
            FxBuilder.Spawn(RoMobSkillFx.SummonRing, at + Vector3.up * 0.05f, default(Quaternion));
            if (GameCamera.instance) GameCamera.instance.AddShake(at, 30f, 2f, false);
            ZNetScene.instance.Destroy(b.gameObject);
        }

        /// <summary>
        /// Applies Stone Curse to every enemy of the caster within radius of the caster's position,
        /// with a stone effect spawned on each; the target argument is ignored.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> WideStoneCurse(float radius) =>
            (b, _) =>
            {
                foreach (Character c in Enemies(b.Character, b.transform.position, radius))
                {
                    FxBuilder.Spawn(WizardVisuals.StoneCurse, c.transform.position, default(Quaternion));
                    c.GetSEMan()?.AddStatusEffect(StoneCurseEffect.GetStableHashCode(), true, 0, 0f, -1);
                }
            };

        /// <summary>
        /// Places the wall 2 metres from the target on the caster's side, across the line from
        /// caster to target, and burns for the given seconds with fire equal to the caster's Matk
        /// times share. Example: Matk 100 and share 0.4 give 40 fire per tick.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> FireWall(float share, float seconds) =>
            (b, target) =>
            {
                if (!target) return;
                Vector3 toward = target.transform.position - b.transform.position;
                toward.y = 0f;
                // If caster and target overlap on the ground plane, the caster's forward direction
                // stands in for the cast direction so the wall still has an orientation.
                Vector3 dir = toward.sqrMagnitude > 0.01f ? toward.normalized : b.transform.forward;
                Vector3 at = target.transform.position - dir * 2f;
                Quaternion face = Quaternion.LookRotation(dir);
                WizardArea.SpawnFx(WizardArea.Kind.FireWall, at, face, seconds);
                b.Run(Burn(b, at, dir, seconds, b.Def.Matk * share));
            };

        /// <summary>
        /// Ticks every FireWallTick seconds, waiting before the first hit, until the elapsed count
        /// reaches seconds; 3 seconds gives six ticks at 0.5, 1.0 … 3.0. It stops early once the
        /// caster is gone or dead. Candidates come from a circle slightly larger than the wall and
        /// are then clipped to the rectangle by projecting their offset onto the wall's side and
        /// depth axes.
        /// </summary>
        private static IEnumerator Burn(RoMobSkillBrain b, Vector3 at, Vector3 dir, float seconds, float fire)
        {
            // Side axis lies along the wall, perpendicular to the cast direction on the ground
            // plane.
            Vector3 side = Vector3.Cross(Vector3.up, dir);
            float t = 0f;
            while (t < seconds)
            {
                yield return new WaitForSeconds(FireWallTick);
                if (!b || !b.Character || b.Character.IsDead()) yield break;
                foreach (Character c in Enemies(b.Character, at, FireWallHalfLength + 1f))
                {
                    Vector3 rel = c.transform.position - at;
                    // Offset along the wall beyond 2.6 metres, or through it beyond 1.2 metres, is
                    // outside the footprint and is skipped.
                    if (Mathf.Abs(Vector3.Dot(rel, side)) > FireWallHalfLength) continue;
                    if (Mathf.Abs(Vector3.Dot(rel, dir)) > FireWallHalfDepth) continue;
                    ElementHit(b.Character, c, new HitData.DamageTypes { m_fire = fire }, 5f);
                }
                t += FireWallTick;
            }
        }

        /// <summary>
        /// The Dispell effect is spawned on any target, but only players receive the Dispell status
        /// effect.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> Dispell =>
            (b, target) =>
            {
                if (!target) return;
                FxBuilder.Spawn(MorrocFx.Dispell, target.GetCenterPoint(), default(Quaternion));
                if (target is Player)
                    target.GetSEMan()?.AddStatusEffect(DispellEffect.GetStableHashCode(), true, 0, 0f, -1);
            };

        /// <summary>
        /// Creates and registers the Dispell status effect once; the guard skips creation when
        /// ObjectDB already knows the hash, so repeated calls do not add duplicates.
        /// </summary>
        internal static void RegisterDispell()
        {
            if (ObjectDB.instance && ObjectDB.instance.GetStatusEffect(DispellEffect.GetStableHashCode())) return;
            SE_RoDispell se = ScriptableObject.CreateInstance<SE_RoDispell>();
            se.name = DispellEffect;
            se.m_name = "Dispell";
            se.m_tooltip = "Your buffs were stripped away.";
            se.m_ttl = 3f;
            se.m_icon = ModIcons.Skill("soul_strike");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        /// <summary>
        /// Summons enough copies of prefab to bring the MVP's living slave count back up to most.
        /// Example: most 4 with 1 alive summons 3; at or above the cap nothing happens. Casters
        /// without an RoMvpBrain do nothing.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> TopUpSlaves(string prefab, int most) =>
            (b, target) =>
            {
                RoMvpBrain brain = b.GetComponent<RoMvpBrain>();
                if (!brain) return;
                int spots = most - brain.SlavesAlive();
                if (spots <= 0) return;
                brain.SummonWave(Enumerable.Repeat(prefab, spots).ToArray(), target);
                FxBuilder.Spawn(RoMobSkillFx.SummonRing, b.transform.position, default(Quaternion));
            };

        /// <summary>
        /// Like Dispell: the drain effect shows on any target, and the Energy Drain status effect
        /// is applied only to players.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> EnergyDrain =>
            (b, target) =>
            {
                if (!target) return;
                FxBuilder.Spawn(MorrocFx.Drain, target.GetCenterPoint(), default(Quaternion));
                if (target is Player)
                    target.GetSEMan()?.AddStatusEffect(EnergyDrainEffect.GetStableHashCode(), true, 0, 0f, -1);
            };

        /// <summary>
        /// Borrows the projectile prefab from the Soul Strike staff and gives up if it or the
        /// target is missing. Channel time is count × 0.1 + 0.2, so 5 bolts give 0.7 seconds. Each
        /// bolt carries spirit damage of Matk × 0.3.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> SoulStrike(int count) =>
            (b, target) =>
            {
                GameObject bolt = SpellVisuals.SoulStrikeStaff?.m_shared.m_attack.m_attackProjectile;
                if (!target || !bolt) return;
                b.Channel(count * SoulStrikeGap + ChargeWindup);
                b.Run(SoulBolts(b, target, bolt, count, b.Def.Matk * SoulStrikeMatk));
            };

        /// <summary>
        /// Fires one bolt every SoulStrikeGap seconds until count is reached or either side dies or
        /// vanishes. Each bolt starts 0.8 of the caster's height up and 1.2 metres ahead, jittered
        /// within 0.3, and is aimed at the target's current centre, so later bolts follow a moving
        /// target.
        /// </summary>
        private static IEnumerator SoulBolts(RoMobSkillBrain b, Character target, GameObject prefab, int count, float spirit)
        {
            for (int i = 0; i < count && target && !target.IsDead() && b && b.Character && !b.Character.IsDead(); i++)
            {
                Character caster = b.Character;
                Vector3 from = caster.transform.position + Vector3.up * (caster.GetHeight() * 0.8f)
                    + caster.transform.forward * 1.2f + UnityEngine.Random.insideUnitSphere * 0.3f;
                Vector3 dir = (target.GetCenterPoint() - from).normalized;
                Projectile projectile = Object.Instantiate(prefab, from, Quaternion.LookRotation(dir)).GetComponent<Projectile>();
                if (projectile)
                {
                    // Bolts are dodgeable and tagged with SkillDamage.Marker in the status-effect
                    // hash slot, which the other skill hits here also use.
                    HitData hit = new HitData { m_pushForce = 2f, m_dodgeable = true, m_statusEffectHash = SkillDamage.Marker };
                    hit.m_damage.m_spirit = spirit;
                    hit.SetAttacker(caster);
                    projectile.Setup(caster, dir * SoulStrikeSpeed, -1f, hit, null, null);
                }
                yield return new WaitForSeconds(SoulStrikeGap);
            }
        }

        /// <summary>
        /// Registers the Energy Drain status effect with the same one-time guard and 3-second
        /// duration as Dispell.
        /// </summary>
        internal static void RegisterDracula()
        {
            if (ObjectDB.instance && ObjectDB.instance.GetStatusEffect(EnergyDrainEffect.GetStableHashCode())) return;
            SE_RoEnergyDrain se = ScriptableObject.CreateInstance<SE_RoEnergyDrain>();
            se.name = EnergyDrainEffect;
            se.m_name = "Energy Drain";
            se.m_tooltip = "Your magic was drunk away.";
            se.m_ttl = 3f;
            se.m_icon = ModIcons.Skill("soul_strike");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        public static System.Action<RoMobSkillBrain, Character> ReflectShield(float seconds) =>
            (b, _) => Until(b, ReflectKey, seconds);

        public static System.Action<RoMobSkillBrain, Character> Assumptio(float seconds) =>
            (b, _) => Until(b, AssumptioKey, seconds);

        /// <summary>
        /// Writes an expiry time of current network time plus seconds into the caster's ZDO under
        /// key. Without a ZNetView nothing is written, so the buff silently does not start.
        /// </summary>
        private static void Until(RoMobSkillBrain b, string key, float seconds)
        {
            ZDO z = b.View ? b.View.GetZDO() : null;
            if (z != null) z.Set(key, (float)(ZNet.instance.GetTimeSeconds() + seconds));
        }

        /// <summary>
        /// True while the float stored under key is later than the current network time. A missing
        /// view, an invalid view or no stored value makes it false, since an unset float reads as
        /// zero.
        /// </summary>
        public static bool Active(Character c, string key)
        {
            ZNetView nv = c ? c.m_nview : null;
            ZDO z = nv && nv.IsValid() ? nv.GetZDO() : null;
            return z != null && z.GetFloat(key) > ZNet.instance.GetTimeSeconds();
        }

        /// <summary>
        /// Mammonite only marks the next melee hit through NextHit; it does no damage itself.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> Mammonite => NextHit(MammoniteName);

        /// <summary>
        /// Spawns the blast at the caster and at four points a quarter of the radius's double (half
        /// the radius) away, spaced 90 degrees apart. Every living enemy in radius then takes the
        /// given fire damage pushed outward with force 40.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> MagnumBreak(float radius, float fire) =>
            (b, _) =>
            {
                Vector3 at = b.transform.position;
                FxBuilder.Spawn(SwordmanVisuals.MagnumBreak, at, default(Quaternion));
                for (int i = 0; i < 4; i++)
                    FxBuilder.Spawn(SwordmanVisuals.MagnumBreak,
                        at + Quaternion.Euler(0f, 90f * i, 0f) * Vector3.forward * (radius * 0.5f), default(Quaternion));
                var near = new List<Character>();
                Character.GetCharactersInRange(at, radius, near);
                foreach (Character c in near)
                {
                    if (!c || c.IsDead() || c == b.Character || !BaseAI.IsEnemy(b.Character, c)) continue;
                    Vector3 d = c.transform.position - at;
                    d.y = 0f;
                    HitData hit = new HitData
                    {
                        m_point = c.GetCenterPoint(),
                        m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward,
                        m_pushForce = 40f,
                        m_statusEffectHash = SkillDamage.Marker
                    };
                    hit.m_damage.m_fire = fire;
                    hit.SetAttacker(b.Character);
                    c.Damage(hit);
                }
            };

        /// <summary>
        /// Channel time is count × 0.12 + 0.2, matching the 0.12-second spacing of the shots. Fire
        /// damage per ball is Matk × share and is dealt as a splash of the given radius where each
        /// ball ends up.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> FireBallMatk(int count, float share, float radius) =>
            (b, target) =>
            {
                GameObject ball = FireBallProjectile();
                if (!target || !ball) return;
                b.Channel(count * 0.12f + ChargeWindup);
                b.Run(ShootBalls(b, target, ball, count, b.Def.Matk * share, radius));
            };

        /// <summary>
        /// Launches the balls one by one at the target's current centre, stopping once either side
        /// is gone or dead. The projectile's own hit carries only push force. The fire damage comes
        /// from a separate BurstWhereItLands coroutine per ball, run on the caster, so the burst
        /// still lands if the ball outlives this loop.
        /// </summary>
        private static IEnumerator<object> ShootBalls(RoMobSkillBrain b, Character target, GameObject prefab, int count, float fire, float radius)
        {
            for (int i = 0; i < count && target && !target.IsDead() && b && b.Character && !b.Character.IsDead(); i++)
            {
                Character caster = b.Character;
                Vector3 from = caster.transform.position + Vector3.up * (caster.GetHeight() * 0.8f)
                    + caster.transform.forward * 1.2f + UnityEngine.Random.insideUnitSphere * 0.4f;
                Vector3 dir = (target.GetCenterPoint() - from).normalized;
                GameObject ball = Object.Instantiate(prefab, from, Quaternion.LookRotation(dir));
                Projectile projectile = ball.GetComponent<Projectile>();
                if (projectile)
                {
                    HitData hit = new HitData { m_pushForce = 5f };
                    hit.SetAttacker(caster);
                    projectile.Setup(caster, dir * 30f, -1f, hit, null, null);
                }
                caster.StartCoroutine(BurstWhereItLands(caster, ball, fire, radius));
                yield return new WaitForSeconds(0.12f);
            }
        }

        /// <summary>
        /// Tracks the ball every frame until it is destroyed or 5 seconds pass, keeping its last
        /// known position. A ball that explodes on impact therefore bursts where it hit, and one
        /// that never hits bursts where it was after 5 seconds. If the caster no longer exists, no
        /// damage is dealt.
        /// </summary>
        private static IEnumerator<object> BurstWhereItLands(Character caster, GameObject ball, float fire, float radius)
        {
            Vector3 at = ball.transform.position;
            for (float t = 0f; ball && t < 5f; t += Time.deltaTime)
            {
                at = ball.transform.position;
                yield return null;
            }
            if (!caster) yield break;
            var near = new List<Character>();
            Character.GetCharactersInRange(at, radius, near);
            foreach (Character c in near)
            {
                if (!c || c.IsDead() || c == caster || !BaseAI.IsEnemy(caster, c)) continue;
                Vector3 d = c.transform.position - at;
                d.y = 0f;
                HitData hit = new HitData
                {
                    m_point = c.GetCenterPoint(),
                    m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward,
                    m_pushForce = 10f,
                    m_statusEffectHash = SkillDamage.Marker
                };
                hit.m_damage.m_fire = fire;
                hit.SetAttacker(caster);
                c.Damage(hit);
            }
        }

        /// <summary>
        /// Takes the projectile prefab from the StaffFireball item's attack; any missing link in
        /// that chain yields null, which makes FireBallMatk do nothing.
        /// </summary>
        public static GameObject FireBallProjectile() =>
            PrefabManager.Instance.GetPrefab("StaffFireball")?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack.m_attackProjectile;

        /// <summary>
        /// Drops a Pneuma zone at the caster's feet and flags its ZDO with ro_pneuma_hostile, so
        /// the zone can tell a monster's zone from a player's.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> MobPneuma =>
            (b, _) =>
            {
                if (!AcolyteVisuals.PneumaZone) return;
                ZNetView nv = Object.Instantiate(AcolyteVisuals.PneumaZone, b.transform.position, Quaternion.identity).GetComponent<ZNetView>();
                if (nv && nv.IsValid()) nv.GetZDO().Set("ro_pneuma_hostile", true);
            };

        /// <summary>
        /// Only players are affected. The steal effect always plays, then the strip applies only
        /// when the random roll is at or below FullStripChance, about 35% of casts.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> FullStrip =>
            (b, target) =>
            {
                if (!(target is Player)) return;
                FxBuilder.Spawn(ThiefVisuals.Steal, target.transform.position, default(Quaternion));
                if (UnityEngine.Random.value > FullStripChance) return;
                target.GetSEMan()?.AddStatusEffect(FullStripEffect.GetStableHashCode(), true, 0, 0f, -1);
            };

        /// <summary>
        /// Requires a target. Channels for 1.02 seconds, which covers the 0.72 seconds of hits, and
        /// starts the eight blunt blows.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> SonicBlow(float blunt) =>
            (b, target) =>
            {
                if (!target) return;
                b.Channel(1.02f);
                FxBuilder.Spawn(SecondJobVisuals.SonicBlow, target.GetCenterPoint(), default(Quaternion));
                b.Run(Blows(b, target, blunt));
            };

        /// <summary>
        /// Up to eight hits, each of the given blunt damage, SonicGap apart. Reach is 3.5 metres
        /// scaled by the caster's size, and the flurry ends as soon as the target steps outside it.
        /// Only the eighth hit knocks back hard (push 30); the first seven push 2.
        /// </summary>
        private static IEnumerator Blows(RoMobSkillBrain b, Character target, float blunt)
        {
            float reach = 3.5f * b.transform.lossyScale.x;
            for (int i = 0; i < 8 && target && !target.IsDead() && b && b.Character && !b.Character.IsDead(); i++)
            {
                if (Vector3.Distance(target.transform.position, b.transform.position) > reach) yield break;
                Vector3 dir = (target.transform.position - b.transform.position).normalized;
                HitData hit = new HitData
                {
                    m_point = target.GetCenterPoint(),
                    m_dir = dir,
                    m_pushForce = i == 7 ? 30f : 2f,
                    m_statusEffectHash = SkillDamage.Marker
                };
                hit.m_damage.m_blunt = blunt;
                hit.SetAttacker(b.Character);
                target.Damage(hit);
                yield return new WaitForSeconds(SonicGap);
            }
        }

        /// <summary>
        /// Fire per tick is Matk × share; the breath is channelled for SlamImpact seconds while the
        /// four ticks, 0.25 apart, run for about 1 second.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> FireBreath(float share) =>
            (b, target) =>
            {
                if (!target) return;
                b.Channel(SlamImpact);
                b.Run(Breathe(b, target, b.Def.Matk * share));
            };

        /// <summary>
        /// Turns the caster to the target once, then uses the Head bone (or the eye point if there
        /// is none) to place the breath effect. Damage ignores that mouth point. Each tick hits
        /// enemies within 5 × scale metres of the caster whose flat direction lies within 35
        /// degrees of the caster's forward, and anyone hugging the caster within its radius plus 1
        /// is hit regardless of angle.
        /// </summary>
        private static IEnumerator Breathe(RoMobSkillBrain b, Character target, float fire)
        {
            Character wielder = b.Character;
            Face(wielder, target);
            Transform head = Utils.FindChild(wielder.transform, "Head", Utils.IterativeSearchType.DepthFirst);
            Vector3 mouth = head
                ? head.position + wielder.transform.forward * 0.25f * wielder.transform.lossyScale.x
                : wielder.GetEyePoint();
            Vector3 dir = (target.GetCenterPoint() - mouth).normalized;
            FxBuilder.Spawn(IfritFx.Breath, mouth, Quaternion.LookRotation(dir));
            float range = BreathRange * wielder.transform.lossyScale.x;
            for (int i = 0; i < BreathTicks && wielder && !wielder.IsDead(); i++)
            {
                yield return new WaitForSeconds(BreathGap);
                foreach (Character c in Enemies(wielder, wielder.transform.position, range))
                {
                    Vector3 rel = c.transform.position - wielder.transform.position;
                    rel.y = 0f;
                    if (Vector3.Angle(wielder.transform.forward, rel) <= BreathAngle || rel.magnitude <= wielder.GetRadius() + 1f)
                        FireHit(wielder, c, fire, 6f);
                }
            }
        }

        /// <summary>
        /// Places the Land Protector object at the target's position, snapped to the floor when
        /// SkillAttacks.Floor finds one; no damage or status is applied here.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> LandProtector =>
            (b, target) =>
            {
                if (!target || !IfritFx.LandProtector) return;
                Vector3 at = target.transform.position;
                if (SkillAttacks.Floor(at, out float y)) at.y = y;
                Object.Instantiate(IfritFx.LandProtector, at, Quaternion.identity);
            };

        /// <summary>
        /// Channels for the meteor fall time and rains count meteors around the target's position
        /// at cast time, each dealing Matk × share fire.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> MeteorStorm(int count, float share) =>
            (b, target) =>
            {
                if (!target || !WizardVisuals.Meteor) return;
                b.Channel(HammerFallImpact);
                b.Run(Meteors(b, target.transform.position, count, b.Def.Matk * share));
            };

        /// <summary>
        /// Every 0.3 seconds picks a random point up to 3.5 metres from the original centre,
        /// grounds it, shows the meteor and starts a separate impact. Impacts already started still
        /// land if the caster dies, but their own check stops them if the caster object is gone.
        /// </summary>
        private static IEnumerator Meteors(RoMobSkillBrain b, Vector3 center, int count, float fire)
        {
            Character caster = b.Character;
            for (int i = 0; i < count && caster && !caster.IsDead(); i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 3.5f;
                Vector3 spot = center + new Vector3(offset.x, 0f, offset.y);
                if (SkillAttacks.Floor(spot, out float y)) spot.y = y;
                FxBuilder.Spawn(WizardVisuals.Meteor, spot, default(Quaternion));
                b.Run(Impact(caster, spot, fire));
                yield return new WaitForSeconds(0.3f);
            }
        }

        /// <summary>
        /// Waits the fall time, then deals fire to every enemy within 2.5 metres of the spot,
        /// pushed away from the spot with force 20.
        /// </summary>
        private static IEnumerator Impact(Character caster, Vector3 spot, float fire)
        {
            yield return new WaitForSeconds(HammerFallImpact);
            if (!caster) yield break;
            foreach (Character c in Enemies(caster, spot, 2.5f))
                FireHit(caster, c, fire, 20f, spot);
        }

        /// <summary>
        /// Plays the effect always, but the attack speedup only runs when the brain has a
        /// MonsterAI.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> TwoHandQuicken(float share, float seconds) =>
            (b, _) =>
            {
                FxBuilder.Spawn(KnightVisuals.Quicken, b.transform.position, default(Quaternion));
                if (b.Ai) b.Run(Quick(b, share, seconds));
            };

        /// <summary>
        /// Multiplies the AI's minimum attack interval by share for the given seconds, then
        /// restores the value saved at start. Example: interval 2 and share 0.5 give 1 second
        /// between attacks. If the AI is destroyed meanwhile, nothing is restored.
        /// </summary>
        private static IEnumerator Quick(RoMobSkillBrain b, float share, float seconds)
        {
            MonsterAI ai = b.Ai;
            float normal = ai.m_minAttackInterval;
            ai.m_minAttackInterval = normal * share;
            yield return new WaitForSeconds(seconds);
            if (ai) ai.m_minAttackInterval = normal;
        }

        /// <summary>
        /// Channel time is pulses × 0.4 + 0.2, matching the 0.4-second spacing of the pulses.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> PulseStrike(float radius, float blunt, int pulses) =>
            (b, _) =>
            {
                b.Channel(pulses * 0.4f + ChargeWindup);
                b.Run(Pulses(b, radius, blunt, pulses));
            };

        /// <summary>
        /// Each pulse is centred on the caster's current position, so the pulses move with it, and
        /// hits every enemy in radius with blunt damage and a strong outward push of 60.
        /// </summary>
        private static IEnumerator Pulses(RoMobSkillBrain b, float radius, float blunt, int pulses)
        {
            for (int i = 0; i < pulses && b && b.Character && !b.Character.IsDead(); i++)
            {
                Vector3 at = b.transform.position;
                FxBuilder.Spawn(IfritFx.Pulse, at, default(Quaternion));
                foreach (Character c in Enemies(b.Character, at, radius))
                {
                    Vector3 d = c.transform.position - at;
                    d.y = 0f;
                    HitData hit = new HitData
                    {
                        m_point = c.GetCenterPoint(),
                        m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward,
                        m_pushForce = 60f,
                        m_statusEffectHash = SkillDamage.Marker
                    };
                    hit.m_damage.m_blunt = blunt;
                    hit.SetAttacker(b.Character);
                    c.Damage(hit);
                }
                yield return new WaitForSeconds(0.4f);
            }
        }

        /// <summary>
        /// Plays a roar animation if the caster has a ZSyncAnimation, then stuns every enemy in
        /// radius with a token 1 point of generic damage, push 15 and a tenfold stagger multiplier.
        /// On each victim it applies Decrease AGI or Provoke with a 50/50 roll.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> DragonFear(float radius) =>
            (b, _) =>
            {
                Vector3 at = b.transform.position;
                FxBuilder.Spawn(IfritFx.Fear, at, default(Quaternion));
                if (b.Character.m_zanim) b.Character.m_zanim.SetTrigger("emote_roar");
                foreach (Character c in Enemies(b.Character, at, radius))
                {
                    Vector3 d = c.transform.position - at;
                    d.y = 0f;
                    HitData hit = new HitData
                    {
                        m_point = c.GetCenterPoint(),
                        m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward,
                        m_pushForce = 15f,
                        m_staggerMultiplier = 10f
                    };
                    hit.m_damage.m_damage = 1f;
                    hit.SetAttacker(b.Character);
                    c.Damage(hit);
                    string effect = UnityEngine.Random.value < 0.5f ? DecreaseAgiEffect : ProvokeEffect;
                    c.GetSEMan()?.AddStatusEffect(effect.GetStableHashCode(), true, 0, 0f, -1);
                }
            };

        /// <summary>
        /// Shared fire hit pushed away from from, or from the caster when from is null, on the
        /// ground plane; overlapping positions fall back to world forward.
        /// </summary>
        private static void FireHit(Character caster, Character c, float fire, float push, Vector3? from = null)
        {
            Vector3 d = c.transform.position - (from ?? caster.transform.position);
            d.y = 0f;
            HitData hit = new HitData
            {
                m_point = c.GetCenterPoint(),
                m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward,
                m_pushForce = push,
                m_statusEffectHash = SkillDamage.Marker
            };
            hit.m_damage.m_fire = fire;
            hit.SetAttacker(caster);
            c.Damage(hit);
        }

        /// <summary>
        /// Registers the Full Strip effect, lasting FullStripSeconds, behind the usual ObjectDB
        /// guard.
        /// </summary>
        internal static void RegisterIfrit()
        {
            if (ObjectDB.instance && ObjectDB.instance.GetStatusEffect(FullStripEffect.GetStableHashCode())) return;
            SE_RoFullStrip se = ScriptableObject.CreateInstance<SE_RoFullStrip>();
            se.name = FullStripEffect;
            se.m_name = "Full Strip";
            se.m_tooltip = "Stripped by a monster: no weapon, shield, chest armour or helmet until it wears off.";
            se.m_ttl = FullStripSeconds;
            se.m_icon = ModIcons.Skill("steal");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        /// <summary>
        /// Stable hash of the Armor Break effect name, exposed so other code can look the effect
        /// up.
        /// </summary>
        public static int ArmorBreakHash => ArmorBreakEffect.GetStableHashCode();

        /// <summary>
        /// Channel time is count × 0.15 + 0.2, matching the 0.15-second spacing of the balls.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> WaterBall(int count, float blunt, float frost) =>
            (b, target) =>
            {
                if (!target) return;
                b.Channel(count * 0.15f + ChargeWindup);
                b.Run(Volley(b, target, count, blunt, frost));
            };

        /// <summary>
        /// Splits Matk × share into one third blunt and two thirds frost. Example: Matk 90 and
        /// share 1 give 30 blunt and 60 frost per ball.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> WaterBallMatk(int count, float share) =>
            (b, target) => WaterBall(count, b.Def.Matk * share / 3f, b.Def.Matk * share * 2f / 3f)(b, target);

        /// <summary>
        /// Each ball starts at a random point up to 1.6 metres around the caster, 0.4 up, and aims
        /// at the target's centre jittered by up to 0.25; RoMobSkillFx.WaterBall handles the flight
        /// and damage.
        /// </summary>
        private static IEnumerator Volley(RoMobSkillBrain b, Character target, int count, float blunt, float frost)
        {
            for (int i = 0; i < count && target && !target.IsDead() && b.Character && !b.Character.IsDead(); i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 1.6f;
                Vector3 from = b.transform.position + new Vector3(offset.x, 0.4f, offset.y);
                Vector3 to = target.GetCenterPoint() + UnityEngine.Random.insideUnitSphere * 0.25f;
                RoMobSkillFx.WaterBall(from, to, b.Character, blunt, frost);
                yield return new WaitForSeconds(0.15f);
            }
        }

        /// <summary>
        /// Stores kind on the brain as the pending hit type; the water kind also plays a splash on
        /// the caster. Humanoid casters with an AI and a target then attack straight away, so the
        /// marked hit comes out at once instead of waiting for the next normal attack.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> NextHit(string kind) =>
            (b, target) =>
            {
                b.NextHit = kind;
                if (kind == WaterAttackName)
                    FxBuilder.Spawn(RoMobSkillFx.Splash, b.Character.GetCenterPoint(), default(Quaternion));
                if (target && b.Character is Humanoid && b.Ai)
                    b.Ai.DoAttack(target, false);
            };

        /// <summary>
        /// Applies the Decrease AGI slow registered in Register to any target, player or not.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> DecreaseAgi =>
            (b, target) =>
            {
                if (!target) return;
                FxBuilder.Spawn(AcolyteVisuals.DecreaseAgi, target.transform.position, default(Quaternion));
                target.GetSEMan()?.AddStatusEffect(DecreaseAgiEffect.GetStableHashCode(), true, 0, 0f, -1);
            };

        /// <summary>
        /// Power and speed buffs are stored as Time.time expiries on the brain: 10 seconds for
        /// Maximize Power, 30 for Agility Up. These are local clock times, unlike the ZDO
        /// network-time buffs above.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> MaximizePower =>
            (b, _) =>
            {
                b.PowerUntil = Time.time + 10f;
                FxBuilder.Spawn(BlacksmithVisuals.MaximizePower, b.transform.position, default(Quaternion));
            };

        public static System.Action<RoMobSkillBrain, Character> AgilityUp =>
            (b, _) =>
            {
                b.FastUntil = Time.time + 30f;
                FxBuilder.Spawn(AcolyteVisuals.IncreaseAgi, b.transform.position, default(Quaternion));
            };

        /// <summary>
        /// Spawns the frost nova at the caster and at four points 0.55 × radius away, rotated 45
        /// degrees from the Magnum Break layout. Enemies in radius take frost with push 12 and a
        /// freeze marker.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> WideFreeze(float radius, float frost) =>
            (b, _) =>
            {
                Vector3 at = b.transform.position;
                FxBuilder.Spawn(WizardVisuals.FrostNova, at, default(Quaternion));
                for (int i = 0; i < 4; i++)
                    FxBuilder.Spawn(WizardVisuals.FrostNova,
                        at + Quaternion.Euler(0f, 45f + 90f * i, 0f) * Vector3.forward * (radius * 0.55f), default(Quaternion));
                FrostAround(b.Character, at, radius, frost, 12f, true);
            };

        /// <summary>
        /// Drops the storm object at the target's position at cast time and pulses frost there; the
        /// storm does not follow a moving target.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> StormGust(int pulses, float frost) =>
            (b, target) =>
            {
                if (!target || !SecondJobVisuals.StormGust) return;
                Vector3 at = target.transform.position;
                Object.Instantiate(SecondJobVisuals.StormGust, at, Quaternion.identity);
                b.Run(Gust(b, at, pulses, frost));
            };

        public static System.Action<RoMobSkillBrain, Character> StormGustMatk(int pulses, float share) =>
            (b, target) => StormGust(pulses, b.Def.Matk * share)(b, target);

        public static System.Action<RoMobSkillBrain, Character> WideFreezeMatk(float radius, float share) =>
            (b, target) => WideFreeze(radius, b.Def.Matk * share)(b, target);

        /// <summary>
        /// Starts after 0.3 seconds, then pulses every 0.45 seconds within 5 metres of the spot.
        /// Only the third pulse (index 2) carries the freezing marker, so a gust of fewer than
        /// three pulses never freezes.
        /// </summary>
        private static IEnumerator Gust(RoMobSkillBrain b, Vector3 spot, int pulses, float frost)
        {
            yield return new WaitForSeconds(0.3f);
            for (int i = 0; i < pulses && b && b.Character && !b.Character.IsDead(); i++)
            {
                FrostAround(b.Character, spot, 5f, frost, 0f, i == 2);
                yield return new WaitForSeconds(0.45f);
            }
        }

        /// <summary>
        /// Hits every living character in radius except the caster, keeping only enemies when a
        /// caster exists; with a null caster every character is hit and no attacker is set. The
        /// marker carries a 3-second freeze value when freezes is true, and 0 otherwise. Player
        /// hits are logged with the pre-resist frost amount.
        /// </summary>
        private static void FrostAround(Character caster, Vector3 center, float radius, float frost, float push, bool freezes)
        {
            var near = new List<Character>();
            Character.GetCharactersInRange(center, radius, near);
            foreach (Character c in near)
            {
                if (!c || c.IsDead() || c == caster) continue;
                if (caster && !BaseAI.IsEnemy(caster, c)) continue;
                HitData hit = new HitData
                {
                    m_point = c.GetCenterPoint(),
                    m_dir = (c.transform.position - center).normalized,
                    m_pushForce = push,
                    m_statusEffectHash = SkillDamage.FreezeMarker(freezes ? 3f : 0f)
                };
                hit.m_damage.m_frost = frost;
                if (caster) hit.SetAttacker(caster);
                c.Damage(hit);
                if (c is Player player)
                    Plugin.Log.LogInfo($"{caster?.m_name} frost skill hit {player.GetPlayerName()}: {frost} frost (before resists)");
            }
        }

        /// <summary>
        /// Tries up to 12 random spots 15–30 metres away in any direction and takes the first with
        /// solid ground at least 0.1 above water level. If all 12 fail, the caster stays put and no
        /// effect plays.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> Teleport =>
            (b, _) =>
            {
                for (int i = 0; i < 12; i++)
                {
                    Vector3 spot = b.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                        * Vector3.forward * UnityEngine.Random.Range(15f, 30f);
                    if (!ZoneSystem.instance.GetSolidHeight(spot, out float height, 1000)
                        || height < ZoneSystem.instance.m_waterLevel + 0.1f) continue;
                    spot.y = height;
                    FxBuilder.Spawn(AcolyteVisuals.Teleport, b.transform.position, default(Quaternion));
                    Move(b.Character, spot);
                    FxBuilder.Spawn(AcolyteVisuals.Teleport, spot, default(Quaternion));
                    return;
                }
            };

        /// <summary>
        /// Pulls MVP slaves that have strayed 10 metres or more back to random spots 2.5 metres
        /// around the caster; nearer slaves stay. Ownership is claimed first so this client's
        /// position write is the one that sticks.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> CallSlaves =>
            (b, _) =>
            {
                RoMvpBrain brain = b.GetComponent<RoMvpBrain>();
                if (!brain) return;
                foreach (Character slave in brain.Slaves())
                {
                    if (Vector3.Distance(slave.transform.position, b.transform.position) < 10f) continue;
                    ZNetView nv = slave.GetComponent<ZNetView>();
                    if (!nv || !nv.IsValid()) continue;
                    nv.ClaimOwnership();
                    Vector3 spot = b.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                        * Vector3.forward * 2.5f;
                    if (SkillAttacks.Floor(spot, out float y)) spot.y = y;
                    FxBuilder.Spawn(AcolyteVisuals.Teleport, slave.transform.position, default(Quaternion));
                    Move(slave, spot);
                }
            };

        /// <summary>
        /// Summons one of each listed prefab through the MVP brain regardless of how many already
        /// live; casters without an RoMvpBrain do nothing.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> Summon(params string[] prefabs) =>
            (b, target) =>
            {
                RoMvpBrain brain = b.GetComponent<RoMvpBrain>();
                if (!brain) return;
                brain.SummonWave(prefabs, target);
                FxBuilder.Spawn(RoMobSkillFx.SummonRing, b.transform.position, default(Quaternion));
            };

        /// <summary>
        /// Moves transform, rigidbody and ZDO together so physics does not drag the body back and
        /// other clients see the new position.
        /// </summary>
        private static void Move(Character c, Vector3 p)
        {
            c.transform.position = p;
            if (c.m_body) c.m_body.position = p;
            c.m_nview.GetZDO()?.SetPosition(p);
        }

        /// <summary>
        /// Deferred until vanilla prefabs are ready. Only the Decrease AGI hash is checked, and
        /// when it is missing both Decrease AGI (30 seconds, 25% slower) and Armor Break are
        /// registered. Armor Break's 0.1-second lifetime makes it a near-instant marker effect.
        /// </summary>
        public static void Register()
        {
            VanillaPrefabs.WhenReady(() =>
            {
                if (ObjectDB.instance && ObjectDB.instance.GetStatusEffect(DecreaseAgiEffect.GetStableHashCode())) return;
                SE_Stats slow = ScriptableObject.CreateInstance<SE_Stats>();
                slow.name = DecreaseAgiEffect;
                slow.m_name = "Decrease AGI";
                slow.m_tooltip = "Slowed by a monster's curse: 25% slower.";
                slow.m_ttl = 30f;
                slow.m_speedModifier = -0.25f;
                slow.m_icon = ModIcons.Skill("decrease_agi");
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(slow, false));
                SE_RoArmorBreak armorBreak = ScriptableObject.CreateInstance<SE_RoArmorBreak>();
                armorBreak.name = ArmorBreakEffect;
                armorBreak.m_name = "Armor Break";
                armorBreak.m_ttl = 0.1f;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(armorBreak, false));
            });
        }

        /// <summary>
        /// Each bolt deals lightning equal to Matk × BoltMatk (a quarter of Matk); channel time is
        /// count × 0.15 + 0.2.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> LightningBoltsMatk(int count) =>
            (b, target) =>
            {
                GameObject fx = BoltVisuals.Lightning;
                if (!target || !fx) return;
                HitData.DamageTypes damage = new HitData.DamageTypes { m_lightning = b.Def.Matk * BoltMatk };
                b.Channel(count * 0.15f + ChargeWindup);
                b.Run(DropBolts(b, target, fx, count, damage));
            };

        /// <summary>
        /// Channels slightly past the impact time, 0.6 + 0.3 seconds.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> HammerFall(float radius, float blunt) =>
            (b, _) =>
            {
                b.Channel(HammerFallImpact + 0.3f);
                b.Run(HammerFallLand(b, radius, blunt));
            };

        /// <summary>
        /// Starts the swing animation and cast effect at once, then after the impact delay strikes
        /// a point one scale-length in front of the caster. Every enemy within radius × scale is
        /// hit with blunt damage, push 30 and a tenfold stagger. A caster that died during the
        /// wind-up deals nothing.
        /// </summary>
        private static IEnumerator HammerFallLand(RoMobSkillBrain b, float radius, float blunt)
        {
            Character me = b.Character;
            if (me && me.m_zanim) me.m_zanim.SetTrigger("mace_secondary");
            if (BlacksmithVisuals.HammerFallCast)
                FxBuilder.Spawn(BlacksmithVisuals.HammerFallCast, me.transform.position, default(Quaternion));
            yield return new WaitForSeconds(HammerFallImpact);
            if (!me || me.IsDead()) yield break;
            Vector3 at = me.transform.position + me.transform.forward * me.transform.lossyScale.x;
            if (BlacksmithVisuals.HammerFallHit)
                FxBuilder.Spawn(BlacksmithVisuals.HammerFallHit, at, default(Quaternion));
            foreach (Character c in Enemies(me, at, radius * me.transform.lossyScale.x))
            {
                Vector3 d = c.transform.position - at;
                d.y = 0f;
                HitData hit = new HitData
                {
                    m_point = c.GetCenterPoint(),
                    m_dir = d.normalized,
                    m_pushForce = 30f,
                    m_staggerMultiplier = 10f,
                    m_statusEffectHash = SkillDamage.Marker
                };
                hit.m_damage.m_blunt = blunt;
                hit.SetAttacker(me);
                c.Damage(hit);
            }
        }

        /// <summary>
        /// Same shape as FireBreath but the damage is spirit and the reach uses DarkBreathRange.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> DarkBreath(float share) =>
            (b, target) =>
            {
                if (!target) return;
                b.Channel(SlamImpact);
                b.Run(DarkBreathe(b, target, b.Def.Matk * share));
            };

        /// <summary>
        /// Prefers a Jaw bone and falls back to Head, then to the eye point. Hits reach 6 × scale
        /// metres within the 35-degree cone, plus anyone within the caster's radius + 1, on each of
        /// four ticks.
        /// </summary>
        private static IEnumerator DarkBreathe(RoMobSkillBrain b, Character target, float spirit)
        {
            Character wielder = b.Character;
            Face(wielder, target);
            Transform head = Utils.FindChild(wielder.transform, "Jaw", Utils.IterativeSearchType.DepthFirst)
                ?? Utils.FindChild(wielder.transform, "Head", Utils.IterativeSearchType.DepthFirst);
            Vector3 mouth = head
                ? head.position + wielder.transform.forward * 0.5f * wielder.transform.lossyScale.x
                : wielder.GetEyePoint();
            Vector3 dir = (target.GetCenterPoint() - mouth).normalized;
            FxBuilder.Spawn(MorrocFx.Breath, mouth, Quaternion.LookRotation(dir));
            float range = DarkBreathRange * wielder.transform.lossyScale.x;
            for (int i = 0; i < BreathTicks && wielder && !wielder.IsDead(); i++)
            {
                yield return new WaitForSeconds(BreathGap);
                foreach (Character c in Enemies(wielder, wielder.transform.position, range))
                {
                    Vector3 rel = c.transform.position - wielder.transform.position;
                    rel.y = 0f;
                    if (Vector3.Angle(wielder.transform.forward, rel) <= BreathAngle || rel.magnitude <= wielder.GetRadius() + 1f)
                        SpiritHit(wielder, c, spirit, 6f);
                }
            }
        }

        /// <summary>
        /// The judgement centre is fixed at the caster's position when cast; Matk × share spirit
        /// lands there 0.35 seconds later.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> HellJudgement(float radius, float share) =>
            (b, _) =>
            {
                Vector3 at = b.transform.position;
                FxBuilder.Spawn(MorrocFx.Judgement, at, default(Quaternion));
                b.Channel(HammerFallImpact);
                b.Run(Judge(b, at, radius, b.Def.Matk * share));
            };

        /// <summary>
        /// Enemies in radius are thrown outward from the centre with a heavy push of 70.
        /// </summary>
        private static IEnumerator Judge(RoMobSkillBrain b, Vector3 at, float radius, float spirit)
        {
            yield return new WaitForSeconds(0.35f);
            if (!b || !b.Character || b.Character.IsDead()) yield break;
            foreach (Character c in Enemies(b.Character, at, radius))
                SpiritHit(b.Character, c, spirit, 70f, at);
        }

        /// <summary>
        /// Hits the target with Matk × share spirit and heals the caster by that amount times heal,
        /// before any resistance. Example: Matk 80, share 0.5 and heal 2 deal 40 spirit and heal
        /// 80.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> VampireGift(float share, float heal) =>
            (b, target) =>
            {
                if (!target) return;
                float spirit = b.Def.Matk * share;
                FxBuilder.Spawn(MorrocFx.Drain, target.GetCenterPoint(), default(Quaternion));
                SpiritHit(b.Character, target, spirit, 2f);
                b.Character.Heal(spirit * heal, true);
            };

        /// <summary>
        /// Soul Drain is applied only to players among the enemies in radius; other enemies are
        /// unaffected.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> WideSoulDrain(float radius) =>
            (b, _) =>
            {
                Vector3 at = b.transform.position;
                FxBuilder.Spawn(MorrocFx.SoulDrain, at, default(Quaternion));
                foreach (Character c in Enemies(b.Character, at, radius))
                {
                    if (c is Player)
                        c.GetSEMan()?.AddStatusEffect(SoulDrainEffect.GetStableHashCode(), true, 0, 0f, -1);
                }
            };

        /// <summary>
        /// Same stun hit as DragonFear (1 generic damage, tenfold stagger) but with push 20 and no
        /// status effect.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> WideStun(float radius) =>
            (b, _) =>
            {
                Vector3 at = b.transform.position;
                FxBuilder.Spawn(MorrocFx.Stun, at, default(Quaternion));
                foreach (Character c in Enemies(b.Character, at, radius))
                {
                    Vector3 d = c.transform.position - at;
                    d.y = 0f;
                    HitData hit = new HitData
                    {
                        m_point = c.GetCenterPoint(),
                        m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward,
                        m_pushForce = 20f,
                        m_staggerMultiplier = 10f
                    };
                    hit.m_damage.m_damage = 1f;
                    hit.SetAttacker(b.Character);
                    c.Damage(hit);
                }
            };

        /// <summary>
        /// Spirit counterpart of FireHit: pushes away from from, or the caster, on the ground
        /// plane.
        /// </summary>
        private static void SpiritHit(Character caster, Character c, float spirit, float push, Vector3? from = null)
        {
            Vector3 d = c.transform.position - (from ?? caster.transform.position);
            d.y = 0f;
            HitData hit = new HitData
            {
                m_point = c.GetCenterPoint(),
                m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward,
                m_pushForce = push,
                m_statusEffectHash = SkillDamage.Marker
            };
            hit.m_damage.m_spirit = spirit;
            hit.SetAttacker(caster);
            c.Damage(hit);
        }

        /// <summary>
        /// Registers Soul Drain with the shared one-time guard and a 3-second duration.
        /// </summary>
        internal static void RegisterMorroc()
        {
            if (ObjectDB.instance && ObjectDB.instance.GetStatusEffect(SoulDrainEffect.GetStableHashCode())) return;
            SE_RoSoulDrain se = ScriptableObject.CreateInstance<SE_RoSoulDrain>();
            se.name = SoulDrainEffect;
            se.m_name = "Soul Drain";
            se.m_tooltip = "Your strength and magic were torn out of you.";
            se.m_ttl = 3f;
            se.m_icon = ModIcons.Skill("soul_strike");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        /// <summary>
        /// Channel covers the slam delay plus 0.3 seconds per wave plus 0.3 spare: 3 waves give 1.3
        /// + 0.9 + 0.3 = 2.5 seconds.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> Earthquake(float radius, float damage, int waves)
        {
            return (b, _) =>
            {
                b.Channel(SlamImpact + waves * 0.3f + 0.3f);
                b.Run(Quake(b, radius, damage, waves));
            };
        }

        /// <summary>
        /// Triggers the slam animation, and after SlamImpact plays the front smash if the caster
        /// lives. Each wave then centres on the caster's current position. The damage value is
        /// shared among all enemies caught in that wave: 120 damage and 3 enemies give 40 each, one
        /// enemy takes all 120, and an empty wave hits no one.
        /// </summary>
        private static IEnumerator Quake(RoMobSkillBrain b, float radius, float damage, int waves)
        {
            Character wielder = b.Character;
            if (wielder && wielder.m_zanim) wielder.m_zanim.SetTrigger(SlamTrigger);
            yield return new WaitForSeconds(SlamImpact);
            if (wielder && !wielder.IsDead())
            {
                Vector3 front = wielder.transform.position + wielder.transform.forward * (1.2f * wielder.transform.lossyScale.x);
                FxBuilder.Spawn(RoOrcFx.QuakeFront, front, default(Quaternion));
                FxBuilder.Spawn(RoOrcFx.Smash, front, default(Quaternion));
            }
            for (int wave = 0; wave < waves && b && b.Character && !b.Character.IsDead(); wave++)
            {
                Vector3 at = b.transform.position;
                FxBuilder.Spawn(wave == 0 ? RoOrcFx.QuakeFirst : RoOrcFx.Quake, at, default(Quaternion));
                List<Character> near = Enemies(b.Character, at, radius);
                foreach (Character c in near) EarthHit(b.Character, c, at, damage / near.Count, 25f);
                yield return new WaitForSeconds(0.3f);
            }
        }

        /// <summary>
        /// One instant blunt smash at the target's position; every enemy in radius takes the full
        /// damage with push 15.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> GroundAttack(float radius, float damage) =>
            (b, target) =>
            {
                if (!target) return;
                Vector3 at = target.transform.position;
                FxBuilder.Spawn(RoOrcFx.Smash, at, default(Quaternion));
                foreach (Character c in Enemies(b.Character, at, radius))
                    EarthHit(b.Character, c, at, damage, 15f);
            };

        /// <summary>
        /// Only starts when the target is within 6 × scale metres. The channel covers wind-up, dash
        /// and a 0.3-second strike window.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> ShieldCharge(float blunt)
        {
            return (b, target) =>
            {
                if (!target || Vector3.Distance(target.transform.position, b.transform.position) > 6f * b.transform.lossyScale.x)
                    return;
                b.Channel(ChargeWindup + ChargeTime + 0.3f);
                b.Run(Charge(b, target, blunt));
            };
        }

        /// <summary>
        /// Faces the target, plays the wind-up, then dashes over ChargeTime in fixed steps,
        /// re-aiming every step. Each step is capped both by the remaining gap to contact range and
        /// by the dash speed. Example at scale 1 with a fixed step of 0.02: 3 / 0.25 × 0.02 = 0.24
        /// metres. The strike lands only if the target is still within contact range plus SlamReach
        /// × scale.
        /// </summary>
        private static IEnumerator Charge(RoMobSkillBrain b, Character target, float blunt)
        {
            Character wielder = b.Character;
            Face(wielder, target);
            if (wielder.m_zanim)
                wielder.m_zanim.SetTrigger("knife_secondary");
            yield return new WaitForSeconds(ChargeWindup);
            float scale = wielder.transform.lossyScale.x;
            // Contact range is the two bodies' radii summed plus 10%, so the dash stops short of
            // overlapping.
            float reach = (wielder.GetRadius() + target.GetRadius()) * 1.1f;
            Rigidbody body = wielder.m_body;
            for (float t = 0f; t < ChargeTime && target && wielder && !wielder.IsDead(); t += Time.fixedDeltaTime)
            {
                Face(wielder, target);
                Vector3 toward = target.transform.position - wielder.transform.position;
                toward.y = 0f;
                if (toward.magnitude <= reach) break; // close enough: stop, strike
                float step = Mathf.Min(toward.magnitude - reach, ChargeDash * scale / ChargeTime * Time.fixedDeltaTime);
                Vector3 ahead = wielder.transform.position + toward.normalized * step;
                // The rigidbody is moved with MovePosition inside fixed-step waits so physics
                // keeps track of it; without a body the transform is moved directly.
                if (body) body.MovePosition(ahead);
                else wielder.transform.position = ahead;
                yield return new WaitForFixedUpdate();
            }
            if (!target || !wielder || wielder.IsDead() || target.IsDead()) yield break;
            if (Vector3.Distance(target.transform.position, wielder.transform.position) > reach + SlamReach * scale)
                yield break;
            Vector3 dir = (target.transform.position - wielder.transform.position).normalized;
            FxBuilder.Spawn(SwordmanVisuals.BashHit, target.GetCenterPoint(), default(Quaternion));
            HitData hit = new HitData
            {
                m_point = target.GetCenterPoint(), m_dir = dir, m_pushForce = 120f,
                m_staggerMultiplier = 10f
            };
            hit.m_damage.m_blunt = blunt;
            hit.SetAttacker(wielder);
            target.Damage(hit);
        }

        /// <summary>
        /// Turns c toward target on the ground plane only; nearly coincident positions keep the
        /// current rotation.
        /// </summary>
        private static void Face(Character c, Character target)
        {
            Vector3 toward = target.transform.position - c.transform.position;
            toward.y = 0f;
            if (toward.sqrMagnitude > 0.01f) c.transform.rotation = Quaternion.LookRotation(toward);
        }

        /// <summary>
        /// Heals the caster by share of its maximum health, so 0.2 on a 5000-health monster
        /// restores 1000.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> Heal(float share) =>
            (b, _) =>
            {
                FxBuilder.Spawn(AcolyteVisuals.Heal, b.transform.position, default(Quaternion));
                b.Character.Heal(b.Character.GetMaxHealth() * share, true);
            };

        /// <summary>
        /// Bolt effect comes from a factory, such as FireBoltFx or ColdBoltFx, called at cast time.
        /// Each bolt deals Matk × BoltMatk as fire when fire is true and as frost otherwise.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> BoltsMatk(System.Func<GameObject> fx, int count, bool fire) =>
            (b, target) =>
            {
                GameObject bolt = fx();
                if (!target || !bolt) return;
                float amount = b.Def.Matk * BoltMatk;
                HitData.DamageTypes damage = fire
                    ? new HitData.DamageTypes { m_fire = amount }
                    : new HitData.DamageTypes { m_frost = amount };
                b.Channel(count * 0.15f + ChargeWindup);
                b.Run(DropBolts(b, target, bolt, count, damage));
            };

        /// <summary>
        /// Starts one DropBolt every 0.15 seconds, each running on its own, so bolts already
        /// falling still land after this loop stops.
        /// </summary>
        private static IEnumerator DropBolts(RoMobSkillBrain b, Character target, GameObject fx, int count, HitData.DamageTypes damage)
        {
            for (int i = 0; i < count && target && !target.IsDead() && b && b.Character && !b.Character.IsDead(); i++)
            {
                b.Run(DropBolt(b.Character, target, fx, damage));
                yield return new WaitForSeconds(0.15f);
            }
        }

        /// <summary>
        /// Shows the bolt where the target stands, then after ChargeWindup hits the target wherever
        /// it is by then, so moving away does not avoid it. The hit has no direction set and push
        /// 5.
        /// </summary>
        private static IEnumerator DropBolt(Character caster, Character target, GameObject fx, HitData.DamageTypes damage)
        {
            FxBuilder.Spawn(fx, target.transform.position, default(Quaternion));
            yield return new WaitForSeconds(ChargeWindup);
            if (!target || target.IsDead() || !caster) yield break;
            HitData hit = new HitData
            {
                m_damage = damage,
                m_point = target.GetCenterPoint(),
                m_pushForce = 5f,
                m_statusEffectHash = SkillDamage.Marker
            };
            hit.SetAttacker(caster);
            target.Damage(hit);
        }

        public static GameObject FireBoltFx() => BoltVisuals.Fire;

        public static GameObject ColdBoltFx() => BoltVisuals.Cold;

        /// <summary>
        /// Taunts any target: Provoke lowers armour by 30% for 30 seconds, with the jester effect
        /// floating 0.4 above the target's head.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> Provoke =>
            (b, target) =>
            {
                if (!target) return;
                FxBuilder.Spawn(ProvokeVisuals.Jester, target.transform.position + Vector3.up * (target.GetHeight() + 0.4f), default(Quaternion));
                target.GetSEMan()?.AddStatusEffect(ProvokeEffect.GetStableHashCode(), true, 0, 0f, -1);
            };

        /// <summary>
        /// Same buff field as MaximizePower but with a caller-chosen duration.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> PowerUp(float seconds) =>
            (b, _) =>
            {
                b.PowerUntil = Time.time + seconds;
                FxBuilder.Spawn(BlacksmithVisuals.MaximizePower, b.transform.position, default(Quaternion));
            };

        /// <summary>
        /// Living characters within radius of at, excluding the caster itself and, when a caster
        /// exists, anyone it does not count as an enemy. With a null caster every living character
        /// in range is returned.
        /// </summary>
        private static List<Character> Enemies(Character caster, Vector3 at, float radius)
        {
            var found = new List<Character>();
            Character.GetCharactersInRange(at, radius, found);
            found.RemoveAll(c => !c || c.IsDead() || c == caster || (caster && !BaseAI.IsEnemy(caster, c)));
            return found;
        }

        /// <summary>
        /// Blunt hit tagged with the earth marker instead of the plain skill marker; the attacker
        /// is set only when caster still exists.
        /// </summary>
        private static void EarthHit(Character caster, Character c, Vector3 from, float damage, float push)
        {
            Vector3 d = c.transform.position - from;
            d.y = 0f;
            HitData h = new HitData
            {
                m_point = c.GetCenterPoint(),
                m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward,
                m_pushForce = push,
                m_statusEffectHash = SkillDamage.EarthMarker
            };
            h.m_damage.m_blunt = damage;
            if (caster) h.SetAttacker(caster);
            c.Damage(h);
        }

        /// <summary>
        /// Registers Provoke as a stat effect with ProvokeArmor as the armour multiplier for
        /// ProvokeSeconds.
        /// </summary>
        internal static void RegisterOrc()
        {
            if (ObjectDB.instance && ObjectDB.instance.GetStatusEffect(ProvokeEffect.GetStableHashCode())) return;
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = ProvokeEffect;
            se.m_name = "Provoked";
            se.m_tooltip = "Taunted by a monster: 30% less armour.";
            se.m_ttl = ProvokeSeconds;
            se.m_armorMultiplier = ProvokeArmor;
            se.m_icon = ModIcons.Skill("provoke");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        public static System.Action<RoMobSkillBrain, Character> PoisonAttack => NextHit(PoisonAttackName);

        public static System.Action<RoMobSkillBrain, Character> Bash => NextHit(BashName);

        public static System.Action<RoMobSkillBrain, Character> UndeadAttack => NextHit(UndeadAttackName);

        public static System.Action<RoMobSkillBrain, Character> ComboAttack => NextHit(ComboAttackName);

        /// <summary>
        /// Applies a pending NextHit kind to an outgoing hit: poison adds 30 poison, undead adds 15
        /// spirit, Bash scales the damage by 1.5 and Combo by 2. Any other kind, including holy,
        /// water and Mammonite, leaves the hit unchanged here.
        /// </summary>
        internal static void OsirisHit(string kind, HitData hit)
        {
            switch (kind)
            {
                case PoisonAttackName:
                    hit.m_damage.m_poison += PoisonAttackPoison;
                    break;
                case BashName:
                    hit.m_damage.Modify(BashBonus);
                    break;
                case UndeadAttackName:
                    hit.m_damage.m_spirit += UndeadAttackSpirit;
                    break;
                case ComboAttackName:
                    hit.m_damage.Modify(ComboAttackBonus);
                    break;
            }
        }

        /// <summary>
        /// Single-target Stone Curse; the same status effect WideStoneCurse spreads over an area.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> StoneCurse =>
            (b, target) =>
            {
                if (!target) return;
                FxBuilder.Spawn(WizardVisuals.StoneCurse, target.transform.position, default(Quaternion));
                target.GetSEMan()?.AddStatusEffect(StoneCurseEffect.GetStableHashCode(), true, 0, 0f, -1);
            };

        /// <summary>
        /// Marks a 3-metre venom area at the target's position for the given seconds, poisoning
        /// each enemy inside once per second for Matk × share.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> VenomDust(float share, float seconds) =>
            (b, target) =>
            {
                if (!target) return;
                Vector3 at = target.transform.position;
                VenomDustArea.SpawnLook(at, seconds);
                b.Run(Zone(b, at, MobVenomRadius, seconds, c => PoisonHit(b.Character, c, b.Def.Matk * share)));
            };

        /// <summary>
        /// A 4-metre quagmire that reapplies the Decrease AGI slow every second to each enemy
        /// standing in it.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> Quagmire(float seconds) =>
            (b, target) =>
            {
                if (!target) return;
                Vector3 at = target.transform.position;
                WizardArea.SpawnFx(WizardArea.Kind.Quagmire, at, Quaternion.identity, seconds);
                b.Run(Zone(b, at, MobQuagmireRadius, seconds,
                    c => c.GetSEMan()?.AddStatusEffect(DecreaseAgiEffect.GetStableHashCode(), true, 0, 0f, -1)));
            };

        /// <summary>
        /// Reuses the lightning bolt drop, but each bolt deals spirit equal to Matk × share.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> DarkThunder(int count, float share) =>
            (b, target) =>
            {
                GameObject fx = BoltVisuals.Lightning;
                if (!target || !fx) return;
                HitData.DamageTypes damage = new HitData.DamageTypes { m_spirit = b.Def.Matk * share };
                b.Channel(count * 0.15f + ChargeWindup);
                b.Run(DropBolts(b, target, fx, count, damage));
            };

        /// <summary>
        /// Calls touch on each enemy in radius right away and then once per second. The count of
        /// ticks equals seconds rounded up, so 5 seconds gives 5 ticks and 2.5 gives 3. Ticking
        /// stops once the caster dies or is removed.
        /// </summary>
        private static IEnumerator Zone(RoMobSkillBrain b, Vector3 at, float radius, float seconds, System.Action<Character> touch)
        {
            for (float t = 0f; t < seconds && b && b.Character && !b.Character.IsDead(); t++)
            {
                foreach (Character c in Enemies(b.Character, at, radius)) touch(c);
                yield return new WaitForSeconds(1f);
            }
        }

        /// <summary>
        /// Straight poison hit with no skill marker and no push; direction is set to up.
        /// </summary>
        private static void PoisonHit(Character caster, Character c, float poison)
        {
            HitData hit = new HitData { m_point = c.GetCenterPoint(), m_dir = Vector3.up };
            hit.m_damage.m_poison = poison;
            hit.SetAttacker(caster);
            c.Damage(hit);
        }

        /// <summary>
        /// Registers Stone Curse, lasting StoneCurseSeconds, behind the ObjectDB guard.
        /// </summary>
        internal static void RegisterOsiris()
        {
            if (ObjectDB.instance && ObjectDB.instance.GetStatusEffect(StoneCurseEffect.GetStableHashCode())) return;
            SE_RoStoneCurse se = ScriptableObject.CreateInstance<SE_RoStoneCurse>();
            se.name = StoneCurseEffect;
            se.m_name = "Stone Curse";
            se.m_tooltip = "You are stone.";
            se.m_ttl = StoneCurseSeconds;
            se.m_icon = ModIcons.Skill("stone_curse");
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        }

        public static System.Action<RoMobSkillBrain, Character> HolyAttack => NextHit(HolyAttackName);

        /// <summary>
        /// Only casts when the target is within 4 metres × scale plus the target's radius; two
        /// spirit hits follow, 0.25 seconds apart.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> HolyCross(float spirit) =>
            (b, target) =>
            {
                if (!target || !InReach(b, target, 4f)) return;
                b.Channel(HammerFallImpact);
                b.Run(Cross(b, target, spirit));
            };

        private static IEnumerator Cross(RoMobSkillBrain b, Character target, float spirit)
        {
            for (int i = 0; i < 2; i++)
            {
                if (!target || target.IsDead() || !b || !b.Character || b.Character.IsDead()) yield break;
                FxBuilder.Spawn(AcolyteVisuals.HolyCross, target.GetCenterPoint(), default(Quaternion));
                ElementHit(b.Character, target, new HitData.DamageTypes { m_spirit = spirit }, 10f);
                yield return new WaitForSeconds(0.25f);
            }
        }

        /// <summary>
        /// Turns the caster toward the target if there is one, then pierces every enemy within
        /// radius × scale in the forward half-circle (90 degrees either side) with push 50. With no
        /// target it strikes in whatever direction the caster already faces.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> BrandishSpear(float radius, float pierce) =>
            (b, target) =>
            {
                Character wielder = b.Character;
                float reach = radius * wielder.transform.lossyScale.x;
                if (target)
                {
                    Vector3 toward = target.transform.position - wielder.transform.position;
                    toward.y = 0f;
                    if (toward.sqrMagnitude > 0.01f) wielder.transform.rotation = Quaternion.LookRotation(toward);
                }
                FxBuilder.Spawn(KnightVisuals.Brandish,
                    wielder.transform.position + wielder.transform.forward * reach * 0.5f, wielder.transform.rotation);
                foreach (Character c in Enemies(wielder, wielder.transform.position, reach))
                {
                    Vector3 rel = c.transform.position - wielder.transform.position;
                    rel.y = 0f;
                    if (Vector3.Angle(wielder.transform.forward, rel) > 90f) continue;
                    ElementHit(wielder, c, new HitData.DamageTypes { m_pierce = pierce }, 50f);
                }
            };

        /// <summary>
        /// Strikes around the target's grounded position at cast time; the storm stays there if the
        /// target moves.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> Thunderstorm(int strikes, float share) =>
            (b, target) =>
            {
                if (!target) return;
                b.Run(Storm(b, Ground(target.transform.position), strikes, b.Def.Matk * share));
            };

        /// <summary>
        /// Every 0.3 seconds the first strike effect falls on the centre and later ones up to 2.4
        /// metres off it. Damage does not follow the offsets: every strike hits all enemies within
        /// 3 metres of the centre with the full lightning amount.
        /// </summary>
        private static IEnumerator Storm(RoMobSkillBrain b, Vector3 center, int strikes, float lightning)
        {
            for (int i = 0; i < strikes; i++)
            {
                if (!b || !b.Character || b.Character.IsDead()) yield break;
                Vector2 offset = i == 0 ? Vector2.zero : UnityEngine.Random.insideUnitCircle * 2.4f;
                FxBuilder.Spawn(ThunderstormVisuals.Strike, Ground(center + new Vector3(offset.x, 0f, offset.y)), default(Quaternion));
                foreach (Character c in Enemies(b.Character, center, 3f))
                    ElementHit(b.Character, c, new HitData.DamageTypes { m_lightning = lightning }, 0f);
                yield return new WaitForSeconds(0.3f);
            }
        }

        /// <summary>
        /// Places the Vermilion effect on the ground at the target, if the prefab exists, and deals
        /// damage in waves timed to the effect.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> Vermilion(float share) =>
            (b, target) =>
            {
                if (!target) return;
                Vector3 at = Ground(target.transform.position);
                if (WizardVisuals.MobVermilion)
                    FxBuilder.Spawn(WizardVisuals.MobVermilion, at, default(Quaternion));
                b.Run(Waves(b, at, b.Def.Matk * share));
            };

        /// <summary>
        /// VermilionBeats are treated as times since the cast, and each wait is the gap from the
        /// previous beat. Example: beats 0.5 and 1.2 give waits of 0.5 and 0.7. Each beat hits
        /// enemies within 5 metres of the spot.
        /// </summary>
        private static IEnumerator Waves(RoMobSkillBrain b, Vector3 at, float lightning)
        {
            float done = 0f;
            foreach (float beat in WizardVisuals.VermilionBeats)
            {
                yield return new WaitForSeconds(beat - done);
                done = beat;
                if (!b || !b.Character || b.Character.IsDead()) yield break;
                foreach (Character c in Enemies(b.Character, at, 5f))
                    ElementHit(b.Character, c, new HitData.DamageTypes { m_lightning = lightning }, 0f);
            }
        }

        /// <summary>
        /// Hits the single target hits times, 0.15 seconds apart, with Matk × share lightning each.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> Jupitel(int hits, float share) =>
            (b, target) =>
            {
                if (!target) return;
                b.Run(Jupitels(b, target, hits, b.Def.Matk * share));
            };

        private static IEnumerator Jupitels(RoMobSkillBrain b, Character target, int hits, float lightning)
        {
            for (int i = 0; i < hits; i++)
            {
                if (!target || target.IsDead() || !b || !b.Character || b.Character.IsDead()) yield break;
                FxBuilder.Spawn(WizardVisuals.JupitelHit, target.GetCenterPoint(), default(Quaternion));
                // Only the final hit carries push 80, throwing the target back once the series
                // ends.
                ElementHit(b.Character, target, new HitData.DamageTypes { m_lightning = lightning }, i == hits - 1 ? 80f : 0f);
                yield return new WaitForSeconds(0.15f);
            }
        }

        /// <summary>
        /// Heals the most hurt matching friend by share of its maximum health; nothing happens when
        /// no friend qualifies.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> HealFriend(float share, float below, params string[] kinds) =>
            (b, _) =>
            {
                Character friend = HurtFriend(b, below, kinds);
                if (!friend) return;
                FxBuilder.Spawn(AcolyteVisuals.Heal, friend.transform.position, default(Quaternion));
                friend.Heal(friend.GetMaxHealth() * share, true);
            };

        /// <summary>
        /// A usable foe is the AI's current living target within 8 metres up or down and within
        /// reach metres on the ground plane, with no static solid or terrain between the two centre
        /// points.
        /// </summary>
        public static bool FoeInSight(RoMobSkillBrain b, float reach)
        {
            Character target = b.Ai ? b.Ai.m_targetCreature : null;
            if (!target || target.IsDead() || !b.Character) return false;
            Vector3 d = target.transform.position - b.transform.position;
            if (Mathf.Abs(d.y) > 8f || new Vector3(d.x, 0f, d.z).magnitude > reach) return false;
            return !Physics.Linecast(b.Character.GetCenterPoint(), target.GetCenterPoint(),
                LayerMask.GetMask("static_solid", "terrain"));
        }

        /// <summary>
        /// Condition form of HurtFriend, true when any matching friend is at or below the
        /// threshold.
        /// </summary>
        public static System.Func<RoMobSkillBrain, bool> FriendHurt(float below, params string[] kinds) =>
            b => HurtFriend(b, below, kinds);

        /// <summary>
        /// Searches 15 metres around the caster for living non-player characters that are not its
        /// enemies. They must match one of kinds by prefab name, or the two Valkyrie prefabs when
        /// kinds is null or empty, and have a health fraction at or below below. The lowest
        /// fraction wins, and on a tie the first found is kept.
        /// </summary>
        private static Character HurtFriend(RoMobSkillBrain b, float below, string[] kinds)
        {
            var near = new List<Character>();
            Character.GetCharactersInRange(b.transform.position, 15f, near);
            Character hurt = null;
            foreach (Character c in near)
            {
                if (!c || c.IsDead() || c.IsPlayer() || c == b.Character || BaseAI.IsEnemy(b.Character, c)) continue;
                string prefab = Utils.GetPrefabName(c.gameObject);
                bool wanted = kinds != null && kinds.Length != 0
                    ? kinds.Contains(prefab)
                    : prefab == "RO_Randgris" || prefab == "RO_Valkyrie";
                if (!wanted || c.GetHealthPercentage() > below) continue;
                if (!hurt || c.GetHealthPercentage() < hurt.GetHealthPercentage()) hurt = c;
            }
            return hurt;
        }

        /// <summary>
        /// Flat distance check allowing metres × caster scale plus the target's radius, so a larger
        /// target is reached from further away.
        /// </summary>
        private static bool InReach(RoMobSkillBrain b, Character target, float metres)
        {
            Vector3 d = target.transform.position - b.transform.position;
            d.y = 0f;
            return d.magnitude <= metres * b.transform.lossyScale.x + target.GetRadius();
        }

        /// <summary>
        /// Snaps at to the floor height when SkillAttacks.Floor finds one; otherwise the point is
        /// returned unchanged.
        /// </summary>
        private static Vector3 Ground(Vector3 at)
        {
            if (SkillAttacks.Floor(at, out float y)) at.y = y;
            return at;
        }

        /// <summary>
        /// Generic skill hit carrying whatever damage mix is passed, always pushed away from the
        /// caster's position.
        /// </summary>
        private static void ElementHit(Character caster, Character c, HitData.DamageTypes damage, float push)
        {
            Vector3 d = c.transform.position - caster.transform.position;
            d.y = 0f;
            HitData hit = new HitData
            {
                m_point = c.GetCenterPoint(),
                m_dir = d.sqrMagnitude > 0.01f ? d.normalized : Vector3.forward,
                m_pushForce = push,
                m_statusEffectHash = SkillDamage.Marker,
                m_damage = damage
            };
            hit.SetAttacker(caster);
            c.Damage(hit);
        }

        /// <summary>
        /// Tops up kin of the given prefab to most. Kin are counted by scanning every living
        /// character whose ZDO points back at this caster's ZDOID. Example: most 3 with 1 alive
        /// spawns 2, each 2 to 3.5 metres away and aimed at the target. A caster that is itself
        /// kin, has no ZDO, or names an unknown prefab does nothing.
        /// </summary>
        public static System.Action<RoMobSkillBrain, Character> CallKin(string prefab, int most) =>
            (b, target) =>
            {
                ZDO zdo = b.View ? b.View.GetZDO() : null;
                if (zdo == null || !ZNetScene.instance || !zdo.GetZDOID(KinOfKey).IsNone()) return;
                ZDOID me = zdo.m_uid;
                int alive = Character.GetAllCharacters().Count(c =>
                    c && !c.IsDead() && c.m_nview && c.m_nview.IsValid() && c.m_nview.GetZDO().GetZDOID(KinOfKey) == me);
                int spots = most - alive;
                GameObject kin = ZNetScene.instance.GetPrefab(prefab);
                if (spots <= 0 || !kin) return;
                bool dungeon = zdo.GetBool("RO_DungeonMob", false);
                FxBuilder.Spawn(RoMobSkillFx.SummonRing, b.transform.position, default(Quaternion));
                for (int i = 0; i < spots; i++)
                {
                    Vector3 spot = b.transform.position + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f)
                        * Vector3.forward * UnityEngine.Random.Range(2f, 3.5f);
                    spot.y = KinFloor(b.transform.position, spot);
                    GameObject spawned = Object.Instantiate(kin, spot, b.transform.rotation);
                    ZNetView nv = spawned.GetComponent<ZNetView>();
                    ZDO kinZdo = nv ? nv.GetZDO() : null;
                    if (kinZdo == null) continue;
                    kinZdo.Set(KinOfKey, me);
                    // Kin of a dungeon mob are marked as dungeon mobs too, but with zero points
                    // and no coin.
                    if (dungeon)
                    {
                        kinZdo.Set("RO_DungeonMob", true);
                        kinZdo.Set("ro_dungeon_points", 0);
                        kinZdo.Set("ro_dungeon_coin", "none");
                    }
                    MonsterAI ai = spawned.GetComponent<MonsterAI>();
                    if (ai)
                    {
                        ai.SetPatrolPoint();
                        if (target) ai.m_targetCreature = target;
                        ai.SetAlerted(true);
                    }
                }
            };

        /// <summary>
        /// Below a height of 4000 the terrain ground height at p is used. At or above it, a 6-metre
        /// ray is cast down from 3 metres above p against static_solid, Default and terrain. When
        /// that misses, the caller's own height is used.
        /// </summary>
        private static float KinFloor(Vector3 from, Vector3 p)
        {
            if (from.y < 4000f) return ZoneSystem.instance.GetGroundHeight(p);
            int mask = LayerMask.GetMask("static_solid", "Default", "terrain");
            if (!Physics.Raycast(p + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 6f, mask)) return from.y;
            return hit.point.y;
        }
    }
}
