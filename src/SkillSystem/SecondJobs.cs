using System.Collections;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>
    /// The 2nd-job skills: Bowling Bash, Sonic Blow and Storm Gust.
    /// </summary>
    public static class SecondJobs
    {
        // ---------------------------------------------------------- Bowling Bash

        // A wide horizontal sweep.
        private const float BowlingBashArc = 160f;

        /// <summary>
        /// Level 1 gives 1.1×, level 10 gives 2×.
        /// </summary>
        public static float BowlingBashMultiplier(int lv) => 1f + 0.1f * lv;
        /// <summary>+4% damage per level when a two-handed sword is what hits.</summary>
        public static float BowlingBashTwoHandBonus(int lv) => 0.04f * lv;

        /// <summary>
        /// Bowling Bash: a wide sweep with a light push; landing a hit throws a faster follow-up swing
        /// with a heavy push and stagger that costs no stamina. With <paramref name="second"/> this is
        /// that follow-up, which chains no further.
        /// </summary>
        public static bool BowlingBash(SkillContext c, bool second)
        {
            // Runs from the first swing's hit callback, so the weapon and life have to be checked
            // again at that point.
            if (second && (!SkillAttacks.WeaponOk(WeaponReq.SwordOrSpear, c.Player.GetCurrentWeapon()) ||
                           c.Player.IsDead()))
                return false;
            var tag = new SkillHit
            {
                SkillId = "bowling_bash",
                AnimSpeed = second ? 2.2f : 1.3f,     // the follow-up swings faster
                // The first swing barely pushes; the follow-up pushes hard.
                PushMultiplier = second ? 4f : 0.1f,
                // Only the first swing chains, into one follow-up.
                OnHit = second ? null : () => BowlingBash(c, true)
            };
            return SkillAttacks.WeaponSkill(c, false, tag, a =>
            {
                // Level multiplier, raised further by a two-handed sword.
                float mult = BowlingBashMultiplier(c.Level);
                if (SkillAttacks.IsTwoHandSword(c.Player.GetCurrentWeapon()))
                    mult *= 1f + BowlingBashTwoHandBonus(c.Level);
                a.m_damageMultiplier = mult;
                // Widens the swing only; a weapon with a wider arc keeps it.
                a.m_attackAngle = Mathf.Max(a.m_attackAngle, BowlingBashArc);
                a.m_lowerDamagePerHit = false;
                a.m_attackRange += 0.5f;
                // The follow-up staggers hard.
                a.m_staggerMultiplier = second ? 3f : 1f;
                // Bowling Bash's own hit effect on top of the weapon's.
                a.m_hitEffect = SkillAttacks.Combine(a.m_hitEffect, SecondJobVisuals.BowlingHitEffect);
                // The follow-up costs no stamina.
                if (second) a.m_attackStamina = 0f;
            });
        }

        // ---------------------------------------------------------- Sonic Blow

        public static float SonicBlowMultiplier(int lv) => 0.3f + 0.03f * lv;
        /// <summary>10% + 2% per level, rolled for the eighth stab.</summary>
        public static float SonicBlowStunChance(int lv) => 0.1f + 0.02f * lv;

        /// <summary>Stabs in the chain; the 8th is able to stun.</summary>
        public const int SonicBlowStabs = 8;
        private const float SonicBlowSpeed = 3f;      // animation speed of the chained stabs.
        /// <summary>How far the target lock reaches.</summary>
        public const float SonicBlowReach = 8f;

        /// <summary>
        /// Sonic Blow: locks onto the aimed enemy, blinks to it and strikes eight stabs of the
        /// equipped weapon in a chain, the eighth able to stun.
        /// </summary>
        public static bool SonicBlow(SkillContext c)
        {
            Player p = c.Player;
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            // Lock onto the enemy under the crosshair within reach.
            Character sbTarget = SkillAttacks.AimedEnemy(p, SonicBlowReach, 15f);
            // Rolled once per cast. StabTag turns it into a certain stun on the last stab only.
            bool stun = UnityEngine.Random.value < SonicBlowStunChance(c.Level);
            var tag = StabTag(0, stun);
            // If the first stab cannot start, nothing blinks and no chain begins.
            if (!SkillAttacks.WeaponSkill(c, false, tag, a =>
            {
                a.m_damageMultiplier = SonicBlowMultiplier(c.Level);
                a.m_lowerDamagePerHit = false;    // every stab hits equally hard
            })) return false;

            // Blink to the locked target before the stabs land.
            if (sbTarget != null) Blink(p, sbTarget);

            // Effect on the enemy in front, or ahead of the player when there is none.
            Character inFront = Thief.TargetInFront(p, 3f);
            FxBuilder.Spawn(SecondJobVisuals.SonicBlow,
                inFront ? inFront.GetCenterPoint() : p.transform.position + p.transform.forward * 1.2f + Vector3.up * 1.1f,
                default(Quaternion));
            p.StartCoroutine(SonicBlowChain(p, weapon, c.Level, tag, stun));
            return true;
        }

        /// <summary>
        /// Moves the player toward the target, stopping just short of it or of anything in the way,
        /// settles on the ground there and faces the target.
        /// </summary>
        private static void Blink(Player p, Character target)
        {
            Vector3 from = p.transform.position;
            Vector3 to = target.transform.position;
            Vector3 flat = to - from; flat.y = 0f;
            // Subtracts the target's radius plus one metre, so the player lands in front of it and
            // not inside.
            float dist = flat.magnitude - (target.GetRadius() + 1f);   // land at the target's edge
            if (dist > 0.1f)
            {
                Vector3 dir = flat.normalized;
                if (Physics.SphereCast(from + Vector3.up * 1f, 0.35f, dir, out RaycastHit seen,
                        dist, Knight.BlockMask))
                    dist = Mathf.Max(0f, seen.distance - 0.4f);    // stop short of whatever is in the way
                Vector3 stop = from + dir * dist;
                if (SkillAttacks.Floor(stop, out float y)) stop.y = y;
                ThiefVisuals.Spawn(ThiefVisuals.HideDust, from);
                // Both the rigidbody and the transform are moved, velocity is cleared, and the
                // fall-start altitude is reset to the landing height so the blink does not
                // register as a fall.
                p.m_body.position = stop;
                p.transform.position = stop;
                p.m_body.velocity = Vector3.zero;
                p.m_maxAirAltitude = stop.y;
            }
            Knight.Face(p, target.transform.position);
        }

        /// <summary>Tag for one stab; only the last one can stun.</summary>
        private static SkillHit StabTag(int index, bool stun) => new SkillHit
        {
            SkillId = "sonic_blow",
            AnimSpeed = SonicBlowSpeed,
            StunChance = stun && index == SonicBlowStabs - 1 ? 1f : 0f
        };

        /// <summary>
        /// Each chained stab waits until the previous one has landed a hit, finished, or a second
        /// has passed, then throws the next one.
        /// </summary>
        private static IEnumerator SonicBlowChain(Player p, ItemDrop.ItemData weapon, int lv, SkillHit tag, bool stun)
        {
            for (int i = 1; i < SonicBlowStabs; i++)
            {
                // Each pass waits on the attack that is current at that moment, which is the stab
                // thrown on the previous pass.
                Attack attack = p.m_currentAttack;
                float waited = 0f;
                // The wait ends on a hit, when the attack finishes or is replaced, or after one
                // second at most.
                while (tag.Hits == 0 && attack != null && p.m_currentAttack == attack && !attack.IsDone() &&
                       waited < 1f)
                {
                    waited += Time.deltaTime;
                    yield return null;
                }
                // One more frame, so the finished attack has been cleared before the next one
                // starts.
                yield return null;
                if (!p || p.IsDead() || p.IsStaggering() || p.GetCurrentWeapon() != weapon) yield break;
                // Any other attack now in progress means the player started something new, so the
                // chain stops.
                if (p.m_currentAttack != null && p.m_currentAttack != attack) yield break;   // they moved on
                // Each stab gets a new tag with its own hit count, so the following wait watches
                // only that stab.
                tag = StabTag(i, stun);
                if (!SkillAttacks.StartAttack(p, weapon.m_shared.m_attack, weapon, tag,
                        a =>
                        {
                            a.m_damageMultiplier = SonicBlowMultiplier(lv);
                            a.m_lowerDamagePerHit = false;
                        }))
                    yield break;
            }
        }

        // ---------------------------------------------------------- Storm Gust

        public const float StormGustRadius = 5f;
        /// <summary>
        /// 10 pulses 0.45 s apart make a storm of about 4.5 s.
        /// </summary>
        public const int StormGustPulses = 10;
        public const float StormGustInterval = 0.45f;
        public const float StormGustRange = 10f;
        public const int StormGustFreezeOnHit = 3;

        public static float StormGustMatk(int lv) => 0.3f + 0.03f * lv;

        /// <summary>
        /// Storm Gust drops a freezing storm on the aimed ground. It needs a staff; the cast itself
        /// fires nothing, the storm area deals the damage.
        /// </summary>
        public static bool StormGust(SkillContext c)
        {
            Player p = c.Player;
            float matk = SkillAttacks.Matk(p) * StormGustMatk(c.Level);
            // Zero magic attack means no staff is equipped; the cast is refused before any stamina
            // or animation is spent.
            if (matk <= 0f)
                return SkillAttacks.Fail(p, "Equip a staff to cast");
            // The aim point is taken before the cast starts, so the storm lands where the player
            // was aiming at the moment of the press.
            Vector3 aim = SkillAttacks.AimedGround(p, StormGustRange);
            // The staff's fireball attack is borrowed just for the cast animation and its cost.
            if (!SkillAttacks.Spell(c, "StaffFireball", default, 1, 0f, null, a =>
                {
                    // The cast fires no projectile and shows no effects of its own.
                    a.m_attackType = Attack.AttackType.None;
                    a.m_attackProjectile = null;
                    a.m_startEffect = new EffectList();
                    a.m_triggerEffect = new EffectList();
                }))
                return false;
            // The area is spawned only once the cast has succeeded.
            StormGustArea.Spawn(p, aim, matk, SkillDb.FreezeSeconds(c.Level));
            p.RaiseSkill(Skills.SkillType.ElementalMagic, 1f);
            return true;
        }
    }
}
