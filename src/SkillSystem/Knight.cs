using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    // Knight's attack skills: Pierce, Spear Stab, Brandish Spear, Spear Boomerang, Two-Hand
    // Quicken, Auto Counter and Charge Attack.
    public static class Knight
    {
        /// <summary>
        /// Also reused as Auto Counter's stagger multiplier.
        /// </summary>
        public const float RidingCarryWeight = 100f;
        /// <summary>
        /// Also reused as the per-level damage step for Spear Stab, Brandish and Auto Counter.
        /// </summary>
        public const float RidingSpeed = 0.1f; // damage multiplier added per skill level
        public const float BrandishArc = 180f; // its m_attackAngle
        public const float CriticalBonus = 1.4f; // Auto Counter's critical factor

        // Counter strikes back with the melee weapon in hand; CounterRange is how far away (plus
        // the attacker's radius) the hit may have come from.
        public const float CounterBonus = 2f;
        public const float CounterRange = 4f;
        public const float ChargeRange = 12f;
        private const float ChargeSpeed = 24f; // m/s while rushing

        /// <summary>
        /// Per level: 2.5% on foot, 3% riding, so level 10 gives 25% or 30%.
        /// </summary>
        public static float SpearMasteryBonus(int lv, bool riding) => (riding ? 0.03f : 0.025f) * lv;

        // 8% a level.
        public static float CavalierRunStaminaCut(int lv) => 0.08f * lv;

        // 1.5 + 0.05 per level — 2.0 at 10.
        public static float PierceMultiplier(int lv) => 1.5f + 0.05f * lv;

        // How many times a Pierce thrust hits one target, by size: 1 below 0.45 m radius, 2 below
        // 0.9, 3 above and on bosses.
        public static int SizeHits(Character c)
        {
            if (c.IsBoss()) return 3;
            float r = c.GetRadius();
            // The radius bands are exclusive at the top: exactly 0.45 m counts as 2 hits and
            // exactly 0.9 m as 3.
            return r < 0.45f ? 1 : r < 0.9f ? 2 : 3;
        }

        public static readonly int PierceMarker = "RO_SkillHit_Pierce".GetStableHashCode();

        public static bool Pierce(SkillContext c) => SkillAttacks.WeaponSkill(c, false,
            new SkillHit { SkillId = "pierce", HitMarker = PierceMarker, AnimSpeed = 1.3f },
            a =>
            {
                a.m_damageMultiplier = PierceMultiplier(c.Level);
                a.m_multiHit = false; // no engine passthrough — the extra hits are sent instead
                a.m_hitEffect = SkillAttacks.Combine(a.m_hitEffect, KnightVisuals.Effect(KnightVisuals.PierceHit));
            }, false);

        // The extra hits a Pierce thrust lands on one target after its first, by size, spaced
        // 0.12 s apart and without push.
        public static void SendPierceHits(Character target, HitData hit)
        {
            // The marker is applied to the original hit even when no extra hits follow.
            hit.m_statusEffectHash = SkillDamage.Marker;
            int extra = SizeHits(target) - 1;
            // Extra hits are scheduled on the local player, so with no local player only the first
            // hit lands.
            if (extra <= 0 || Player.m_localPlayer == null) return;
            var follow = hit.Clone();
            // Follow-ups carry no push, so they land on a target that has not been shoved away.
            follow.m_pushForce = 0f;
            Player.m_localPlayer.StartCoroutine(ExtraHits(target, follow, extra));
        }

        private static IEnumerator ExtraHits(Character target, HitData hit, int count)
        {
            for (int i = 0; i < count; i++)
            {
                yield return new WaitForSeconds(0.12f);
                // Stops once the target is destroyed or dead; remaining hits are dropped.
                if (target == null || target.IsDead()) yield break;
                // Each hit is a fresh clone, so changes made by Damage to one do not carry into
                // the next.
                target.Damage(hit.Clone());
            }
        }

        // A narrow, longer thrust that hits everything along it.
        public static float SpearStabMultiplier(int lv) => 2f + RidingSpeed * lv;
        public static bool SpearStab(SkillContext c) => SkillAttacks.WeaponSkill(c, false,
            new SkillHit { SkillId = "spear_stab", PushMultiplier = 6f, AnimSpeed = 1.2f },
            a =>
            {
                a.m_damageMultiplier = SpearStabMultiplier(c.Level);
                a.m_attackRange += 2f;
                // The angle is capped at 25 degrees but never widened when the weapon's own angle
                // is narrower.
                a.m_attackAngle = Mathf.Min(a.m_attackAngle, 25f);
                a.m_multiHit = true;
                a.m_lowerDamagePerHit = false;
                a.m_staggerMultiplier = 2f;
                a.m_hitEffect = SkillAttacks.Combine(a.m_hitEffect, KnightVisuals.Effect(KnightVisuals.SpearStabHit));
            }, false);

        public static float BrandishMultiplier(int lv) => 2f + RidingSpeed * lv;

        // A wide sweep swung with a borrowed bronze atgeir's attack.
        public static bool BrandishSpear(SkillContext c)
        {
            bool cast = SkillAttacks.BorrowedAttack(c, "AtgeirBronze",
                new SkillHit { SkillId = "brandish_spear", PushMultiplier = 2f, AnimSpeed = 1.2f },
                a =>
                {
                    a.m_damageMultiplier = BrandishMultiplier(c.Level);
                    a.m_attackAngle = BrandishArc;
                    a.m_attackRange += 1.5f;
                    a.m_multiHit = true;
                    a.m_lowerDamagePerHit = false;
                    a.m_staggerMultiplier = 1.5f;
                }, false);
            if (cast)
                FxBuilder.Spawn(KnightVisuals.Brandish, c.Player.transform.position + c.Player.transform.forward * 2,
                    c.Player.transform.rotation);
            return cast;
        }

        public static float BoomerangMultiplier(int lv) => 3f + 0.2f * lv;

        // Throws the weapon in hand, or a borrowed bronze spear when an atgeir is held; the thrown
        // weapon is never used up.
        public static bool SpearBoomerang(SkillContext c)
        {
            var hit = new SkillHit { SkillId = "spear_boomerang", NoItemDrop = true };
            // An atgeir cannot be thrown, so a bronze spear's attack is borrowed in its place.
            if (!SkillAttacks.IsAtgeir(c.Player.GetCurrentWeapon()))
                return SkillAttacks.WeaponSkill(c, true, hit,
                    a =>
                    {
                        a.m_damageMultiplier = BoomerangMultiplier(c.Level);
                        // With m_consumeItem off and NoItemDrop set, the thrown weapon neither
                        // leaves the inventory nor lands as a pickup.
                        a.m_consumeItem = false;
                        a.m_projectileVel *= 1.3f;
                        a.m_projectileVelMin *= 1.3f;
                    }, false);
            return SkillAttacks.BorrowedAttack(c, "SpearBronze", hit,
                a =>
                {
                    a.m_damageMultiplier = BoomerangMultiplier(c.Level);
                    a.m_consumeItem = false;
                    a.m_projectileVel *= 1.3f;
                    a.m_projectileVelMin *= 1.3f;
                }, true);
        }

        // 20 s + 4 s per level; +3% attack speed per level.
        public static float QuickenSeconds(int lv) => 20f + 4f * lv;
        public static float QuickenSpeed(int lv) => 1f + 0.03f * lv;

        // Two-Hand Quicken: a timed buff whose speed applies only while a two-handed sword is held.
        public static bool TwoHandQuicken(SkillContext c)
        {
            // The speed bonus is only granted through QuickenSpeedFor, which looks at the held
            // weapon each time.
            SkillAttacks.PayCosts(c);
            Buffs.Start("quicken", c.Level, QuickenSeconds(c.Level));
            FxBuilder.Spawn(KnightVisuals.Quicken, c.Player.transform.position, default);
            return true;
        }

        // The Quicken speed for this weapon, 0 when the buff is off or it isn't a two-handed sword.
        public static float QuickenSpeedFor(ItemDrop.ItemData weapon)
        {
            int lv = Buffs.Level("quicken");
            // A result of 0 means no bonus at all, not a speed of zero.
            return lv > 0 && SkillAttacks.IsTwoHandSword(weapon) ? QuickenSpeed(lv) : 0f;
        }

        // Auto Counter: arms a buff that turns the next enemy melee hit taken into a critical
        // counter swing.
        public static float CounterMultiplier(int lv) => 1f + RidingSpeed * lv;

        // The arm time by level: 1.0 / 1.4 / 1.8 / 2.2 / 2.6 s at levels 0-4.
        public static float CounterSeconds(int lv) => 1 + 0.4f * lv;

        /// <summary>
        /// At level 5: (1 + 0.5) × 1.4 × 2 = 4.2 times the weapon's damage.
        /// </summary>
        public static float CounterTotal(int lv) => CounterMultiplier(lv) * CriticalBonus * CounterBonus;

        public static bool AutoCounter(SkillContext c)
        {
            SkillAttacks.PayCosts(c);
            Buffs.Start("auto_counter", c.Level, CounterSeconds(c.Level));
            return true;
        }

        // Fires the armed counter on a hit from a living non-player attacker within range, if a
        // melee weapon is in hand.
        public static void OnHitTaken(Player p, Character attacker)
        {
            int lv = Buffs.Level("auto_counter");
            // Counters never fire against other players.
            if (lv <= 0 || p.IsDead() || attacker == null || attacker.IsDead() || attacker.IsPlayer()) return;
            if (Vector3.Distance(p.transform.position, attacker.transform.position)
                > CounterRange + attacker.GetRadius()) return;
            // When any check fails, the buff stays armed for a later hit.
            if (!SkillAttacks.IsMeleeWeapon(p.GetCurrentWeapon())) return; // a bow, a staff or a shield is not a counter

            // The buff ends before the swing, so one armed counter strikes back only once.
            Buffs.Stop("auto_counter");
            p.StartCoroutine(StrikeBack(p, attacker, lv));
        }

        // The counter swing, a frame after the hit: faces the attacker and swings the weapon in
        // hand at the counter's damage.
        private static IEnumerator StrikeBack(Player p, Character target, int lv)
        {
            // Waiting one frame keeps the swing out of the damage call that triggered it.
            yield return null;

            // A target destroyed in that frame ends the counter, but a dead one that still exists
            // does not.
            if (p == null || p.IsDead() || target == null) yield break;

            var weapon = p.GetCurrentWeapon();
            // The weapon is checked again because it could have been swapped during that frame.
            if (!SkillAttacks.IsMeleeWeapon(weapon)) yield break;

            Knight.Face(p, target.transform.position);

            var hit = new SkillHit { SkillId = "auto_counter", AnimSpeed = 2.2f, PushMultiplier = 2f };
            hit.OnHit = () =>
            {
                // When the target is gone by the time the hit lands, the text appears two metres
                // ahead at head height.
                var anchor = target != null ? target.GetTopPoint() : p.transform.position + p.transform.forward * 2 + Vector3.up * 1.5f;
                DamageText.instance?.ShowText(DamageText.TextType.Bonus, anchor, "Counter! Critical");
                FxBuilder.Spawn(KnightVisuals.Counter, anchor, default);
                return true;
            };
            SkillAttacks.StartAttack(p, weapon.m_shared.m_attack, weapon, hit, a =>
            {
                a.m_damageMultiplier = CounterTotal(lv);
                a.m_lowerDamagePerHit = false;
                a.m_staggerMultiplier = RidingCarryWeight;
            }, false);

            SkillShout.Send(p, "Auto Counter!");
        }

        // Charge Attack: rush to the aimed enemy and hit it with a multiplier of 1 + 0.25 per metre
        // travelled, clamped to 1-4.
        public static float ChargeMultiplier(float distance) => Mathf.Clamp(1 + 0.25f * distance, 1, 4);

        // What stops the rush short.
        public static readonly int BlockMask =
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle");

        public static bool ChargeAttack(SkillContext c)
        {
            var p = c.Player;
            var target = SkillAttacks.AimedEnemy(p, ChargeRange, 15f);
            if (target == null) return SkillAttacks.Fail(p, "Charge Attack: aim at an enemy");

            var dir = target.transform.position - p.transform.position;
            dir.y = 0;
            // Stops 1.2 m beyond the target's radius so the swing lands in reach instead of
            // overlapping.
            float stop = target.GetRadius() + 1.2f;
            float distance = Mathf.Max(0, dir.magnitude - stop);
            var flat = dir.normalized;

            // Stop short of anything solid between the player and the target.
            if (distance > .5f && Physics.SphereCast(p.transform.position + Vector3.up, .35f, flat,
                out var clear, distance, BlockMask))
                distance = Mathf.Max(0, clear.distance - .4f);

            // Costs are paid only once a target is found, so failing to aim costs nothing.
            SkillAttacks.PayCosts(c);
            Face(p, target.transform.position);

            FxBuilder.Spawn(KnightVisuals.Charge, p.transform.position, Quaternion.LookRotation(flat));
            p.StartCoroutine(Rush(c, target, flat, distance));
            return true;
        }

        // Moves the player along the line each physics step, following the ground without
        // dropping more than 0.3 m a step, then swings at the target.
        private static IEnumerator Rush(SkillContext c, Character target, Vector3 dir, float distance)
        {
            var p = c.Player;
            var start = p.transform.position;
            float travelled = 0;
            while (travelled < distance)
            {
                // Waiting for the fixed update makes each step move 24 m/s × fixedDeltaTime.
                yield return new WaitForFixedUpdate(); // after the physics step, so the position it sets sticks
                // Gone — death, despawn, or staggered out of the rush.
                if (p == null || p.IsDead() || p.IsStaggering()) yield break;

                travelled = Mathf.Min(distance, travelled + ChargeSpeed * Time.fixedDeltaTime);
                var pos = start + dir * travelled;
                // Height never drops below the start, and the ground step allows only 0.3 m down
                // per step.
                pos.y = Mathf.Max(p.transform.position.y, start.y);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground))
                    pos.y = Mathf.Max(ground, pos.y - .3f);
                p.m_body.position = pos;
                p.transform.position = pos;

                p.m_body.velocity = Vector3.zero;
                // Resetting the peak air altitude each step keeps the rush from counting as a
                // fall.
                p.m_maxAirAltitude = pos.y;
            }

            if (p == null || p.IsDead()) yield break;

            if (target != null && !target.IsDead()) Face(p, target.transform.position);

            // The damage uses the planned distance, not the distance actually travelled.
            var multi = ChargeMultiplier(distance);
            // Free is set because the costs were already paid when the rush began.
            var cast = new SkillContext { Player = p, Def = c.Def, Level = c.Level, Free = true };
            SkillAttacks.WeaponSkill(cast, false,
                new SkillHit { SkillId = "charge_attack", PushMultiplier = 2, AnimSpeed = 1.5f },
                a =>
                {
                    a.m_damageMultiplier = multi;
                    a.m_lowerDamagePerHit = false;
                    a.m_staggerMultiplier = 2;
                }, false);
        }

        // Turns the player flat onto the point: transform, body and look direction.
        public static void Face(Player p, Vector3 point)
        {
            var flat = point - p.transform.position;
            flat.y = 0;
            // A point within 0.1 m horizontally has no usable direction, so the facing is left
            // unchanged.
            if (flat.sqrMagnitude < .01f) return;
            var rot = Quaternion.LookRotation(flat.normalized);
            p.transform.rotation = rot;
            p.m_body.rotation = rot;
            p.SetLookDir(flat.normalized);
        }
    }
}
