/*
 * Casts skills through TryCast, which checks the player's state, the skill's flags and learned
 * level, the shared after-cast delay and the per-skill cooldown, then the weapon, action, stamina
 * and eitr before running the skill and recording its timers. All timing state is static and
 * measured in Time.time seconds: one after-cast window shared by every skill, plus cooldowns and
 * charge recharges keyed by skill id. The Fraction-based getters turn those windows into progress
 * values for display.
 */
using System.Collections.Generic;
using RagnarokJobs.Items;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>Casts skills: per-skill cooldowns and charges, one shared after-cast delay (ACD).</summary>
    public static class SkillCaster
    {
        /// <summary>
        /// When set, TryCast skips the delay and cooldown checks, records no timers and marks the
        /// context as free.
        /// </summary>
        public static bool DevNoCooldown;
        public static string LastCast = "";
        public static float LastCastTime;

        /// <summary>
        /// Skill id to (start, end) of its cooldown; entries are overwritten but never removed, and
        /// an expired one reads as 0 remaining.
        /// </summary>
        private static readonly Dictionary<string, Vector2> Cooldowns = new Dictionary<string, Vector2>();
        // Charges recharge one at a time: skill id -> recharge-end times (sorted).
        private static readonly Dictionary<string, System.Collections.Generic.List<float>> Recharges = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<float>>();
        private static float _acdStart, _acdUntil;

        /// <summary>After-cast delay progress: >0 while the delay runs.</summary>
        public static float AcdFraction { get { return Fraction(_acdStart, _acdUntil); } }

        /// <summary>Cooldown progress of a skill: >0 while it is on cooldown.</summary>
        public static float CooldownFraction(string id)
        {
            Vector2 t;
            return !Cooldowns.TryGetValue(id, out t) ? 0f : Fraction(t.x, t.y);
        }

        /// <summary>Seconds left on a skill's cooldown, 0 when ready.</summary>
        public static float CooldownRemaining(string id)
        {
            Vector2 t;
            return Cooldowns.TryGetValue(id, out t) ? Mathf.Max(0f, t.y - Time.time) : 0f;
        }

        /// <summary>How many more times the skill can be cast before the full cooldown (charges).</summary>
        public static int ChargesLeft(SkillDef def, int level)
        {
            // At least one charge counts even if the skill reports zero or fewer.
            int max = Mathf.Max(1, def.Charges(level));
            List<float> r;
            if (!Recharges.TryGetValue(def.Id, out r)) { return max; }
            // Drops finished recharges, so the list length is the number of charges still
            // recharging: with 3 charges and two future end times, 1 is left.
            r.RemoveAll(t => t <= Time.time);
            return Mathf.Max(0, max - r.Count);
        }

        private static void SpendCharge(SkillDef def, int level, float cd)
        {
            List<float> r;
            if (!Recharges.TryGetValue(def.Id, out r)) { Recharges[def.Id] = r = new List<float>(); }
            r.RemoveAll(t => t <= Time.time);
            float now = Time.time;
            // Recharges run one after another: with a 10 s cooldown, spending at time 0 gives
            // [10], and spending again at time 2 gives [10, 20].
            float from = r.Count > 0 ? r[r.Count - 1] : now;
            r.Add(from + cd);
            // Once every charge is spent, the skill goes on cooldown until the earliest recharge
            // ends: with 2 charges and [10, 20] at time 2, the cooldown runs from 2 to 10.
            if (r.Count >= Mathf.Max(1, def.Charges(level))) { Cooldowns[def.Id] = new Vector2(now, r[0]); }
        }

        private static float Fraction(float start, float end)
        {
            float now = Time.time;
            // Goes from 1 at start down to 0 at end: start 0, end 10, now 4 gives 0.6; an empty or
            // reversed window gives 0.
            return now >= end || end <= start ? 0f : (end - now) / (end - start);
        }

        /// <summary>Fires a skill. Returns true when it went off.</summary>
        public static bool TryCast(Player p, SkillDef def)
        {
            if (p == null || p.IsDead() || Fallen.IsFallen(p) || Freeze.IsFrozen(p) || Stone.IsPetrified(p)) { return false; }
            if (!def.Active) { return SkillAttacks.Fail(p, def.Name + " is passive"); }
            if (!def.Implemented) { return SkillAttacks.Fail(p, def.Name + ": coming soon"); }
            int level = SkillData.EffectiveLevel(p, def);
            if (level <= 0) { return SkillAttacks.Fail(p, def.Name + " not learned"); }
            // Toggle skills: a second use switches them off instead of firing again.
            if (def.Id == "cloaking" && Thief.IsCloaked(p) || def.Id == "hiding" && Thief.IsHidden(p))
            { Thief.Reveal(p); return true; }
            float now = Time.time;
            if (!DevNoCooldown)
            {
                // The after-cast delay blocks every skill, not only the one that set it.
                if (now < _acdUntil) { return false; }
                if (CooldownRemaining(def.Id) > 0f) { return false; }
            }
            // Every skill needs its weapon.
            var w = p.GetCurrentWeapon();
            if (!SkillAttacks.WeaponOk(def.Weapon, w))
            { return SkillAttacks.Fail(p, def.Name + " needs " + SkillAttacks.WeaponName(def.Weapon)); }
            if (!SkillAttacks.CanStartAction(p)) { return false; }
            var ctx = new SkillContext { Player = p, Def = def, Level = level, Free = DevNoCooldown };
            if (ctx.Stamina > 0f && !p.HaveStamina(ctx.Stamina))
            { Hud.instance?.StaminaBarEmptyFlash(); return SkillAttacks.Fail(p, "Not enough stamina"); }
            if (ctx.Eitr > 0f && !p.HaveEitr(ctx.Eitr)) { return SkillAttacks.Fail(p, "Not enough eitr"); }
            // Any other skill breaks hiding or cloaking before it runs.
            if (def.Id != "hiding" && def.Id != "cloaking" && def.Id != "grimtooth") { Thief.Reveal(p); }
            // A failed Execute leaves no delay, cooldown or last-cast record.
            if (!def.Execute(ctx)) { return false; }
            if (!DevNoCooldown)
            {
                // After-cast delay and cooldown, shortened by Suffragium and the Beelzebub items.
                float cut = (1f - Priest.SuffragiumCut(AcolyteBuffs.Level(p, "suffragium")))
                            * (Items.BeelzebubItems.Worn(p) ? 0.5f : 1f);
                // Example: a Suffragium cut of 0.3 with a Beelzebub item worn gives 0.7 × 0.5 =
                // 0.35 of the base delay.
                float acd = def.AfterCastDelay(level) * cut;
                // Weapon skills shorten their delay by attack speed: a bonus of 0.25 divides it by
                // 1.25.
                if (def.Weapon != WeaponReq.None) { acd /= 1f + Passives.AttackSpeed(p, p.GetCurrentWeapon(), true); }
                if (acd > 0f) { _acdStart = now; _acdUntil = now + acd; }
                float cd = def.Cooldown(level) * cut;
                // Skills with several charges queue a recharge instead of a direct cooldown; a
                // cooldown of 0 records nothing.
                if (cd > 0f && def.Charges(level) > 1) { SpendCharge(def, level, cd); }
                else if (cd > 0f) { Cooldowns[def.Id] = new Vector2(now, now + cd); }
            }
            LastCast = def.Id;
            LastCastTime = Time.time;
            SkillShout.Send(p, def.Name + "!");
            return true;
        }
    }
}
