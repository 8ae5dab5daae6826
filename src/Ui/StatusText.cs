/*
 * Builds the rich-text strings for the character status panels: identity and job, inherited job
 * bonuses, one card per job, vitals, attack, magic, defense and active effects. Each public method
 * reads a Player and the mod's job, skill, passive and buff data, then appends rows through Line
 * (a label and a value colored with Value) or MutedLine (smaller, Muted-colored notes). Only
 * strings and JobCard objects are returned, and nothing is stored between calls. The bonus helpers
 * FirstJobText and SecondJobText are shared by the inheritance text, the job cards and the
 * character summary.
 */
using System;
using System.Linq;
using System.Text;
using RagnarokJobs.Jobs;
using RagnarokJobs.SkillSystem;
using RagnarokJobs.Items;
using UnityEngine;

namespace RagnarokJobs.Ui
{
    public static class StatusText
    {
        /// <summary>
        /// Rich-text color strings: Value for figures, Good for bonuses and ready states, Bad for
        /// penalties and blockers, Muted for notes.
        /// </summary>
        private const string Value = "#FFB75E";
        private const string Good = "#8FD47A";
        private const string Bad = "#F0706A";
        private const string Muted = "#A39E8F";

        /// <summary>
        /// The eight damage types shown, in this order, as rows of the attack breakdown and of the
        /// defense modifiers; Amount maps each one to its field.
        /// </summary>
        private static readonly HitData.DamageType[] DamageTypes =
        {
            HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
            HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
            HitData.DamageType.Poison, HitData.DamageType.Spirit
        };

        // First jobs in horizontal row order, each with its second job below it.
        public static readonly Job[] FirstJobs =
        {
            Job.Swordman, Job.Archer, Job.Mage, Job.Thief, Job.Acolyte, Job.Merchant
        };

        /// <summary>
        /// Display data for one job card: Level is 0 while the job is not started, Exp is the 0–1
        /// bar fill, Max is the job's top level, Cap is the level it can reach now, and State,
        /// ExpText and Info are ready-made rich text.
        /// </summary>
        public sealed class JobCard
        {
            public Job Job;
            public string Name;
            public string State;
            public bool Current;
            public int Level;
            public int Max;
            public int Cap;
            public float Exp;
            public string ExpText;
            public string Info;
        }

        /// <summary>
        /// A Novice gets only the job-change row and returns early, so the skill point and job
        /// bonus rows appear only for real jobs.
        /// </summary>
        public static string Character(Player p)
        {
            var sb = new StringBuilder();
            Job job = JobData.GetJob(p);
            Line(sb, "Name", p.GetPlayerName());
            Line(sb, "Job", $"{job} <color={Muted}>Lv {JobData.GetJobLevel(p, job)}</color>");
            if (job == Job.Novice)
            {
                Line(sb, "Job change",
                    JobData.CanChangeJob(p) ? $"<color={Good}>ready: Job Altar</color>" : $"at Job Lv {JobInfo.NoviceMaxLevel}");
                return sb.ToString();
            }
            Line(sb, "Skill points", $"{SkillData.AvailablePoints(p, job)} free");
            MutedLine(sb, "Job bonus: " + JobBonusText(p, job));
            return sb.ToString();
        }

        // What the mastered jobs (50) you've carried along add on top of the
        // current job.
        public static string Inherited(Player p)
        {
            var sb = new StringBuilder();
            var current = JobData.GetJob(p);
            // Pairs each first job with its second job in FirstJobs order (Swordman, Knight,
            // Archer, Hunter, …) and keeps the mastered ones, so the list reads first job then its
            // second job.
            var carried = FirstJobs.SelectMany(j => new[] { j, JobInfo.SecondJobOf(j) })
                .Where(j => j != Job.Novice && JobInheritance.Mastered(p, j)).ToList();
            // With nothing mastered, a single hint line replaces the list and its closing note.
            if (carried.Count == 0)
            {
                MutedLine(sb, $"Take a job to Job Lv {JobInfo.FirstJobMaxLevel} and its bonuses stay with you in every job.");
                return sb.ToString();
            }
            foreach (Job j in carried)
            {
                string text = InheritedText(p, j);
                Line(sb, j == current
                    ? $"{j} <color={Muted}>(now)</color>" : j.ToString(),
                    text ?? $"<color={Muted}>no level bonus yet</color>");
            }
            MutedLine(sb, "Mastered jobs (Job Lv 50) keep these in every job. Skills aren't inherited.");
            return sb.ToString();
        }

        // What a mastered job gives every job from now; a first job passes on
        // with its second job, a second job gives its own share and its first job's.
        private static string InheritedText(Player p, Job j)
        {
            // A first job's own share is not shown here; its line only reports whether its second
            // job is mastered too.
            if (!JobInfo.IsSecondJob(j))
            {
                Job second = JobInfo.SecondJobOf(j);
                return JobInheritance.Mastered(p, second)
                    ? $"<color={Muted}>with {second}</color>"
                    : $"<color={Muted}>passes on once {second} is Lv {JobInfo.SecondJobMaxLevel}</color>";
            }
            Job first = JobInfo.FirstJobOf(j);
            // A mastered second job counts at full bonus (1), followed by its first job's text at
            // that first job's current level.
            return $"{SecondJobText(j, 1f)}; {FirstJobText(first, JobData.GetJobLevel(p, first))}";
        }

        // Every job with its exp, progress and what it means — one card each.
        // The two rows of cards: first jobs, then each one's second job.
        public static (System.Collections.Generic.List<JobCard> first, System.Collections.Generic.List<JobCard> second) AllJobs(Player p)
        {
            var current = JobData.GetJob(p);
            // Both lists follow FirstJobs, so second[i] is always the second job of first[i],
            // which keeps the two card rows aligned.
            return (
                FirstJobs.Select(j => Card(p, j, current)).ToList(),
                FirstJobs.Select(j => Card(p, JobInfo.SecondJobOf(j), current)).ToList());
        }

        private static JobCard Card(Player p, Job j, Job current)
        {
            int level = JobData.GetJobLevel(p, j);
            long exp = JobData.GetJobExp(p, j);
            bool second = JobInfo.IsSecondJob(j);
            // A job counts as started when it is the current job, is Novice, or has any level
            // above 1 or any exp; otherwise its card shows level 0 and the unlock hint.
            bool started = j == current || j == Job.Novice || level > 1 || exp > 0;
            var c = new JobCard
            {
                Job = j,
                Name = j.ToString(),
                Current = j == current,
                Level = started ? level : 0,
                Max = JobInfo.MaxLevel(j),
                Cap = JobInfo.CurrentCap(j),
            };
            // State is chosen in order: Current wins over everything, then Locked (second job) or
            // Not started, then Mastered at the max level, else Kept.
            c.State = c.Current ? $"<color={Good}>Current</color>"
                : !started ? $"<color={Muted}>{(second ? "Locked" : "Not started")}</color>"
                : level >= c.Max ? $"<color={Value}>Mastered</color>"
                : $"<color={Muted}>Kept</color>";
            // ExpText has four cases: the unlock hint when not started, MAX at the max level, a
            // full bar with the next cap hint at the cap, else progress inside the current level.
            if (!started)
                c.ExpText = $"<color={Muted}>{(second ? $"From {JobInfo.FirstJobOf(j)} Lv {JobInfo.AdvanceLevel}, after Moder (Valkyrie)" : $"From Novice Lv {JobInfo.NoviceMaxLevel} at Freya's Job Altar")}</color>";
            else if (level >= c.Max)
            {
                c.Exp = 1f;
                c.ExpText = $"<color={Value}>MAX</color>";
            }
            else if (level >= c.Cap)
            {
                c.Exp = 1f;
                // NextCapHint may return null; the null-conditional then leaves the hint part of
                // the text empty.
                c.ExpText = $"<color={Muted}>At the cap · {JobInfo.NextCapHint(j, c.Cap)?.Replace("Job Lv cap rises to ", "Lv ")}</color>";
            }
            else
            {
                long next = JobExp.ExpToNext(j, level);
                // The bar is exp over the exp needed for the next level, with the divisor kept at
                // least 1 and the result clamped; for example exp 300 of 1200 gives 0.25.
                c.Exp = Mathf.Clamp01(exp / (float)Mathf.Max(1, next));
                // The remainder to the cap is the exp for every level from the current one up to
                // the cap, minus exp already earned; for level 10 and cap 12 that is ExpToNext(10)
                // + ExpToNext(11) − exp.
                c.ExpText = $"EXP {exp:N0} / {next:N0} <color={Muted}>· {ExpBetween(j, level, c.Cap) - exp:N0} to Lv {c.Cap}</color>";
            }
            var lines = new System.Collections.Generic.List<string>();
            if (j == Job.Novice)
            {
                lines.Add($"Lv {JobInfo.NoviceMaxLevel}: change job at the Job Altar");
                lines.Add("(after Eikthyr). No skill points.");
            }
            else if (!started)
            {
                // One point per level after the first: with Max 50 this reads "49 skill points by
                // Lv 50".
                lines.Add($"{c.Max - 1} skill points by Lv {c.Max}");
                lines.Add($"At Lv {c.Max}: " + Growth(p, j, c.Max, true));
            }
            else
            {
                int total = JobData.TotalSkillPoints(p, j);
                int spent = SkillData.SpentPoints(p, j);
                // Free points are highlighted only when above zero, and only first jobs get the
                // advance status, since second jobs have nothing to advance to.
                lines.Add($"Points {spent} spent · " + (total - spent > 0 ? $"<color={Value}>{total - spent} free</color>" : "0 free")
                    + (second ? "" : " · " + Advance(p, j, level, current)));
                lines.Add(Growth(p, j, level, false));
            }
            c.Info = $"<color={Muted}>{string.Join("\n", lines)}</color>";
            return c;
        }

        // Where a first job stands for the quests — or that it already did.
        private static string Advance(Player p, Job j, int lv, Job current)
        {
            // A first job counts as advanced if the player now holds its second job or the advance
            // is on record, before any level or boss check.
            if (JobInfo.SecondJobOf(j) == current || JobData.IsAdvanced(p, j))
                return $"<color={Good}>advanced</color>";
            // The boss check needs a ZoneSystem instance; without one it reads as not defeated, so
            // the text stops at "advance after Moder".
            bool moder = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.defeated_dragon);
            if (lv >= JobInfo.AdvanceLevel && moder)
                return $"<color={Good}>can advance</color>";
            if (lv >= JobInfo.AdvanceLevel)
                return "advance after Moder";
            return $"advance at Lv {JobInfo.AdvanceLevel}";
        }

        private static long ExpBetween(Job j, int from, int to)
        {
            long sum = 0;
            // Sums ExpToNext for levels from through to − 1; when from ≥ to the loop never runs
            // and the sum is 0.
            for (int l = from; l < to; l++) sum += JobExp.ExpToNext(j, l);
            return sum;
        }

        private static string Growth(Player p, Job j, int lv, bool ahead)
        {
            if (j == Job.Novice) return "Levels give skill points only";
            if (!JobInfo.IsSecondJob(j))
            {
                string b = FirstJobText(j, lv);
                if (j == Job.Archer)
                    b += $", Concentration draw up to {0.6f * Mathf.Clamp01(lv / 50f) * 100f:0}% faster";
                return b;
            }
            // A second job's bonus scales linearly to 1 at Lv 50 and stays there: Lv 25 gives 0.5,
            // shown as "Bonus 50%".
            float bonus = Mathf.Clamp01(lv / 50f);
            return $"Bonus {bonus * 100f:0}%: " + SecondJobText(j, bonus);
        }

        public static string Vitals(Player p)
        {
            var sb = new StringBuilder();
            p.GetTotalFoodValue(out float hp, out float stamina, out float eitr);

            Line(sb, "Health", $"{p.GetHealth():0} / {p.GetMaxHealth():0}");
            // Health regen is the sum of the eaten foods' regen values, scaled by a status-effect
            // multiplier that starts at 1 and is changed through ModifyHealthRegen.
            float regen = p.GetFoods().Sum(f => f.m_item.m_shared.m_foodRegen);
            float mult = 1f;
            p.m_seman.ModifyHealthRegen(ref mult);
            Line(sb, "Health regen", regen > 0f ? $"{regen * mult:0.#} every 10 s" + Percent(mult)
                : $"<color={Muted}>none (no food)</color>");
            // Extra healing from a passive is listed apart and only when above zero.
            float hpRecover = Passives.HpRecoveryHeal(p);
            if (hpRecover > 0f)
                MutedLine(sb, $"Increase HP Recovery +{hpRecover:0.#} every 10 s standing still (×2 sitting)");

            Line(sb, "Stamina", $"{p.GetStamina():0} / {p.GetMaxStamina():0}");
            float staminaMult = 1f;
            p.m_seman.ModifyStaminaRegen(ref staminaMult);
            // Base stamina regen times the status-effect multiplier times the game's global
            // stamina regen rate.
            float staminaRegen = p.m_staminaRegen * staminaMult * Game.m_staminaRegenRate;
            // The range runs from the base rate to the rate raised by
            // m_staminaRegenTimeMultiplier, the figures the closing note explains.
            Line(sb, "Stamina regen", $"{staminaRegen:0.#}–{staminaRegen * (1f + p.m_staminaRegenTimeMultiplier):0.#} /s" + Percent(staminaMult));

            float maxEitr = p.GetMaxEitr();
            Line(sb, "Eitr", $"{p.GetEitr():0} / {maxEitr:0}");
            float eitrBase = Passives.BaseEitr(p); // a staff/job, not food — shown apart
            if (eitrBase > 0f)
                MutedLine(sb, $"staff and job level +{eitrBase:0}, food +{eitr - eitrBase:0}");
            if (maxEitr > 0f)
            {
                float eitrMult = 1f;
                p.m_seman.ModifyEitrRegen(ref eitrMult);
                // The equipment modifier is added to the status-effect multiplier, not multiplied
                // into it.
                eitrMult += p.GetEquipmentEitrRegenModifier();
                // Shown as a range from the base rate to twice that rate.
                Line(sb, "Eitr regen", $"{p.m_eiterRegen * eitrMult:0.#}–{2f * p.m_eiterRegen * eitrMult:0.#} /s" + Percent(eitrMult));
                float zeal = Passives.EitrRegenBonus(p);
                if (zeal > 0f)
                    MutedLine(sb, $"Increase SP Recovery +{zeal * 100f:0}%");
            }
            MutedLine(sb, $"Regen is faster the emptier the bar; none while attacking.");

            Line(sb, "Carry weight", $"{p.GetInventory().GetTotalWeight():0} / {p.GetMaxCarryWeight():0}");

            float move = p.GetEquipmentMovementModifier();
            // No modifier shows a plain 100%; −0.1 shows 90% followed by "(-10%)" in the Bad
            // color.
            Line(sb, "Move speed", move == 0f ? "100%" : $"{100f * (1f + move):0}%" + Signed(move));
            return sb.ToString();
        }

        public static string Attack(Player p)
        {
            var sb = new StringBuilder();
            var weapon = p.GetCurrentWeapon();
            if (weapon == null)
            {
                MutedLine(sb, "No weapon");
                return sb.ToString();
            }

            var d = weapon.m_shared;
            Skills.SkillType skill = d.m_skillType;
            // Holds the off-hand knife when dual wielding, else null; it changes the weapon label,
            // the damage split and the power attack row below.
            var left = Assassin.LeftKnife(p);
            Line(sb, "Weapon", Localize(d.m_name)
                + (weapon.m_quality > 1 ? $" <color={Muted}>★{weapon.m_quality}</color>" : "")
                + (left != null ? " + " + Localize(left.m_shared.m_name)
                    + (left.m_quality > 1 ? $" <color={Muted}>★{left.m_quality}</color>" : "") : ""));
            if (skill != Skills.SkillType.None)
                Line(sb, "Skill", $"{Localize("$skill_" + skill.ToString().ToLowerInvariant())} {p.GetSkillLevel(skill):0}");
            var dt = weapon.GetDamage();
            // Only bows pick up the loaded ammo; other weapons keep ammo null and show no "with"
            // suffix.
            var ammo = SkillAttacks.IsBow(weapon) ? p.GetAmmoItem() : null;
            // A shot's damage is this bow plus the arrow's.
            if (ammo != null) dt.Add(ammo.GetDamage());
            float mult = Passives.WeaponDamageMultiplier(p, weapon);
            dt.Modify(mult);
            // auto and max are the low and high skill roll factors; each damage row below is
            // amount × auto to amount × max.
            p.GetSkills().GetRandomSkillRange(out float auto, out float max, skill);

            // A staff without its own strike shows its spell shot instead of
            // the weapon's damage.
            if (Staffs.IsStaff(weapon) && !Staffs.OwnAttack(weapon))
            {
                // The staff shot is MATK × ShotMatk, and the splash is that shot × SplashShare;
                // the weapon's own damage rows are skipped by the early return.
                float matk = SkillAttacks.Matk(p);
                Line(sb, "Staff shot", $"{matk * Staffs.ShotMatk:0} Neutral <color={Muted}>({Staffs.ShotMatk:0.#} × MATK {matk:0})</color>");
                Line(sb, "  Splash", $"{matk * Staffs.ShotMatk * Staffs.SplashShare:0} <color={Muted}>(within {Staffs.SplashRadius:0.#} m)</color>");
                return sb.ToString();
            }

            // Righthand Mastery sets the right knife's share of the strike.
            float rightShare = Assassin.RightShare(SkillData.EffectiveLevel(p, "righthand_mastery"));
            if (left != null)
            {
                // With two knives the right hand deals only its share, so every damage row and the
                // Total below cover the right knife alone.
                dt.Modify(rightShare);
                MutedLine(sb, $"Right knife hit ({rightShare * 100f:0}%, Righthand Mastery):");
            }
            foreach (var type in DamageTypes)
            {
                float a = Amount(dt, type);
                if (a > 0f) Line(sb, "  " + type, $"{a * auto:0}–{a * max:0}");
            }
            Line(sb, "  Total", $"{dt.GetTotalDamage() * auto:0}–{dt.GetTotalDamage() * max:0}"
                + (ammo != null ? " <color=#A39E8F>with " + Localize(ammo.m_shared.m_name) + "</color>" : ""));
            // Both knives strike on every swing — shown per hand, then combined.
            if (left != null)
            {
                float leftShare = Assassin.LeftShare(SkillData.EffectiveLevel(p, "lefthand_mastery"));
                var ld = left.GetDamage();
                ld.m_chop = ld.m_pickaxe = 0f; // its chop never counts
                // The left knife gets its Lefthand Mastery share and its own passive multiplier,
                // separately from the right hand.
                ld.Modify(leftShare * Passives.WeaponDamageMultiplier(p, left));
                float lTotal = ld.GetTotalDamage();
                Line(sb, "  Left knife", $"{lTotal * auto:0}–{lTotal * max:0} <color={Muted}>({leftShare * 100f:0}%, Lefthand Mastery)</color>");
                // The right total already carries its share, so this is the full damage of one
                // swing with both hands.
                float sum = dt.GetTotalDamage() + lTotal;
                Line(sb, "  Per swing", $"<color={Good}>{sum * auto:0}–{sum * max:0}</color> <color={Muted}>(both knives)</color>");
                Line(sb, "Attack speed", $"<color={Bad}>{50f:0}%</color> <color={Muted}>(Dual Wield)</color>");
            }
            // Shown only for a net gain; a multiplier of 1 or less adds no row.
            if (mult > 1f) Line(sb, "Passive bonus", $"<color={Good}>+{(mult - 1f) * 100f:0.#}%</color>");
            float fireBonus = Passives.MagnumFireBonus();
            if (fireBonus > 0f)
                Line(sb, "Magnum Break", $"<color={Good}>+{fireBonus * 100f:0}% as Fire</color> "
                    + $"({Buffs.Remaining("magnum_fire"):0} s)");

            var secondary = d.m_secondaryAttack;
            var attack = d.m_attack;
            if (attack.m_bowDraw)
            {
                Line(sb, "Draw", $"{attack.m_drawDurationMin:0.#} s, {attack.m_drawStaminaDrain:0.#} stamina/s");
                // Full draw time moves from the weapon's minimum toward 20% of it as the skill
                // factor grows: a 2 s minimum at factor 0.5 gives 1.2 s.
                float drawAt100 = Mathf.Lerp(attack.m_drawDurationMin, attack.m_drawDurationMin * 0.2f, p.GetSkillFactor(skill));
                Line(sb, "Full draw", $"{drawAt100:0.0#} s <color={Muted}>(Bows skill)</color>");
                float concentration = Passives.ConcentrationDrawShare(p);
                if (concentration < 1f)
                    Line(sb, "Concentration", $"<color={Good}>full draw {Mathf.Min(drawAt100, attack.m_drawDurationMin * concentration):0.0#} s</color> "
                        + $"({Buffs.Remaining("concentration"):0} s left)");
                int vulture = Passives.VulturesEye(p);
                if (vulture > 0)
                    Line(sb, "Vulture's Eye", $"<color={Good}>arrows +{4 * vulture}% speed, {Mathf.Min(70, 5 * vulture)}% tighter</color>");
            }
            else if (attack.m_attackEitr > 0)
            {
                // Only one cost row shows: bows show draw data, otherwise eitr wins over stamina.
                Line(sb, "Cost", $"{attack.m_attackEitr:0} eitr");
            }
            else if (attack.m_attackStamina > 0)
            {
                Line(sb, "Cost", $"{attack.m_attackStamina:0} stamina");
            }
            if (left != null)
            {
                // When dual wielding, the power attack multiplier comes from one fixed knife
                // prefab looked up in ObjectDB, and its stamina is shown as three times the
                // primary attack cost.
                var knife = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("KnifeSkollAndHati")?.GetComponent<ItemDrop>() : null;
                if (knife != null)
                    Line(sb, "Power attack", $"×{knife.m_itemData.m_shared.m_secondaryAttack.m_damageMultiplier:0.#} both knives, "
                        + $"{attack.m_attackStamina * 3f:0} stamina");
                // Clearing secondary keeps the generic power attack row below from adding a
                // second, conflicting line for dual knives.
                secondary = null;
            }
            // The generic row appears only when the secondary attack has an animation and a
            // multiplier other than 1.
            if (secondary != null && !string.IsNullOrEmpty(secondary.m_attackAnimation) && secondary.m_damageMultiplier != 1f)
                Line(sb, "Power attack", $"×{secondary.m_damageMultiplier:0.#}, {secondary.m_attackStamina:0} stamina");
            if (d.m_backstabBonus > 1f) Line(sb, "Backstab", $"×{d.m_backstabBonus:0.#}");
            MutedLine(sb, "Range = your skill (40% at 0 → 100% at 100, ±15%).");
            return sb.ToString();
        }

        public static string Magic(Player p)
        {
            bool mage = JobInfo.IsFamily(JobData.GetJob(p), Job.Mage);
            bool acolyte = Acolyte.IsAcolyte(p);
            var held = Staffs.Held(p);
            if (!mage && !acolyte && held == null)
                return null; // a player who never asked for magic sees none

            var sb = new StringBuilder();
            var magic = SkillAttacks.MagicSkill(p);
            string school = magic == Skills.SkillType.BloodMagic ? "Blood Magic" : "Elemental Magic";
            // A staff whose stats cannot be read is treated the same as no staff.
            if (held == null || !Staffs.TryGetStats(held, out var stats))
            {
                // No staff: spells cast at MATK 0, and Holy Light needs one
                // outright — either way the panel shows why.
                Line(sb, "MATK", acolyte
                    ? $"<color={Muted}>0: a staff gives MATK (Heal stays small, no Holy Light)</color>"
                    : $"<color={Bad}>0: hold a staff to cast</color>");
                if (acolyte)
                {
                    float eitr = Acolyte.WeaponEitr(p.GetCurrentWeapon());
                    Line(sb, "Weapon eitr", eitr > 0f
                        ? $"+{eitr:0} (+{Passives.MagicJobLevel(p)} job Lv)"
                        : $"<color={Bad}>0: hold a staff or mace to cast</color>");
                }
                return sb.ToString();
            }

            Line(sb, "MATK", $"{SkillAttacks.Matk(p, stats):0.#}");
            // The skill factor maps to 0.4–1.0 of the staff's MATK: skill factor 0.5 gives 0.70.
            float factor = 0.4f + 0.6f * p.GetSkillFactor(magic);
            int jobLv = Passives.MagicJobLevel(p);
            MutedLine(sb, $"staff {stats.Matk:0} × {school} {factor:0.00} × job {1f + SkillAttacks.MatkGrowth(p) + JobInheritance.Matk(p):0.00}");
            Line(sb, school, $"{p.GetSkillLevel(magic):0}");
            float carried = JobInheritance.Eitr(p);
            // The job level part of staff eitr is listed only for Mage-family and Acolyte players;
            // others see only what mastered jobs carry.
            if (mage || acolyte)
                Line(sb, "Staff eitr", $"+{stats.Eitr:0} (+{jobLv} job Lv"
                    + (carried > 0f ? $", +{carried:0} mastered jobs)" : ")"));
            else if (carried > 0f)
                Line(sb, "Staff eitr", $"+{stats.Eitr:0} (+{carried:0} mastered jobs)");
            else
                MutedLine(sb, $"Spells and the staff's eitr need the Mage, Wizard or Acolyte job.");
            return sb.ToString();
        }

        public static string Defense(Player p)
        {
            var sb = new StringBuilder();
            float armourBonus = Passives.EndureArmor();
            float jobArmour = Passives.JobArmor(p);
            // The two armor sources are joined with a comma only when both are above zero; with
            // neither, no parenthesis is added.
            string bonus = (armourBonus > 0f ? $"Endure +{armourBonus:0}" : "")
                + (armourBonus > 0f && jobArmour > 0f ? ", " : "")
                + (jobArmour > 0f ? $"Swordman +{jobArmour:0.#}" : "");
            Line(sb, "Armor", $"{p.GetBodyArmor():0}" + (bonus != "" ? $" <color={Good}>({bonus})</color>" : ""));

            var blocker = p.GetCurrentBlocker();
            if (blocker != null)
            {
                // Block power is computed from the Blocking skill factor alone, before any armor
                // bonus.
                float block = blocker.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking)); // no armour bonus
                Line(sb, "Block", $"{block:0} <color={Muted}>({Localize(blocker.m_shared.m_name)})</color>");
                if (blocker.m_shared.m_timedBlockBonus > 1f)
                    Line(sb, "Parry", $"×{blocker.m_shared.m_timedBlockBonus:0.#}");
            }
            // The immunity row names Endure with its time left when that buff is active, otherwise
            // the pipe.
            if (Passives.NoStagger())
                Line(sb, "Stagger", Buffs.IsActive("endure")
                    ? $"<color={Good}>immune (Endure {Buffs.Remaining("endure"):0} s)</color>"
                    : $"<color=#8FD47A>immune (Eddga's Pipe)</color>");

            var mods = p.GetDamageModifiers();
            bool any = false;
            foreach (var type in DamageTypes)
            {
                // Only types whose modifier is not Normal get a row; if none qualifies, one note
                // line says so.
                var mod = mods.GetModifier(type);
                if (mod != HitData.DamageModifier.Normal)
                {
                    any = true;
                    Line(sb, type.ToString(), Modifier(mod));
                }
            }
            if (!any) MutedLine(sb, "No resistances or weaknesses.");
            return sb.ToString();
        }

        // The passives learned and the bonuses in force — everything the skill
        // tree promises, as numbers.
        public static string Effects(Player p)
        {
            var sb = new StringBuilder();
            var job = JobData.GetJob(p);
            var learned = SkillData.Visible(p);
            // Only the passives of the tree are listed here.
            foreach (var def in learned.Where(d => !d.Active))
            {
                // Passives at effective level 0 are left out, so unlearned passives add no rows.
                int lv = SkillData.EffectiveLevel(p, def);
                if (lv > 0) Line(sb, $"{def.Name} {lv}", $"<color={Muted}>{def.Describe(lv)}</color>");
            }
            Buff(sb, "endure", "Endure");
            Buff(sb, "concentration", "Improve Concentration");
            Buff(sb, "magnum_fire", "Magnum Break fire");
            foreach (var se in p.m_seman.GetStatusEffects()) // the game's own effects — potions, food, sets
            {
                // Null effects, unnamed ones and those whose object name starts with "RO_Buff_"
                // are skipped; an effect with no time left shows an empty value.
                if (se == null || string.IsNullOrEmpty(se.m_name) || se.name.StartsWith("RO_Buff_")) continue;
                float t = se.GetRemaningTime();
                Line(sb, Localize(se.m_name), t > 0f ? $"{t:0} s" : "");
            }
            // The fallback shows only when no passive, buff or status effect wrote a row.
            if (sb.Length == 0) MutedLine(sb, "No passives learned, no effects.");
            return sb.ToString();
        }

        private static void Line(StringBuilder sb, string label, string value)
        {
            // The <pos=46%> tag starts every value at the same column, so labels and values line
            // up as two columns.
            sb.Append(label).Append("<pos=46%><color=").Append(Value).Append('>').Append(value).Append("</color>\n");
        }

        private static void MutedLine(StringBuilder sb, string text)
        {
            sb.Append("<size=85%><color=").Append(Muted).Append('>').Append(text).Append("</color></size>\n");
        }

        private static void Buff(StringBuilder sb, string id, string name)
        {
            if (Buffs.IsActive(id))
                Line(sb, name, $"<color={Good}>{Buffs.Remaining(id):0} s</color>");
        }

        private static string Percent(float mult)
        {
            // A multiplier of about 1 adds nothing; 1.2 adds "(+20%)" in the Good color and 0.8
            // adds "(-20%)" in the Bad color.
            return Mathf.Approximately(mult, 1f) ? "" : $" <color={(mult > 1f ? Good : Bad)}>({(mult - 1f) * 100f:+0;-0}%)</color>";
        }

        // An equipment modifier, given as a fraction (-0.1 = -10%).
        private static string Signed(float delta)
        {
            return $" <color={(delta > 0f ? Good : Bad)}>({delta * 100f:+0;-0}%)</color>";
        }

        /// <summary>
        /// Falls back to the raw token when no Localization instance exists.
        /// </summary>
        private static string Localize(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;

        private static float Amount(HitData.DamageTypes d, HitData.DamageType type)
        {
            // Maps each shown damage type to its field; any other type yields 0, so it never gets
            // a row.
            switch (type)
            {
                case HitData.DamageType.Blunt: return d.m_blunt;
                case HitData.DamageType.Slash: return d.m_slash;
                case HitData.DamageType.Pierce: return d.m_pierce;
                case HitData.DamageType.Fire: return d.m_fire;
                case HitData.DamageType.Frost: return d.m_frost;
                case HitData.DamageType.Lightning: return d.m_lightning;
                case HitData.DamageType.Poison: return d.m_poison;
                case HitData.DamageType.Spirit: return d.m_spirit;
                default: return 0f;
            }
        }

        private static string Modifier(HitData.DamageModifier mod)
        {
            // Normal and any modifier not listed here read as "normal".
            switch (mod)
            {
                case HitData.DamageModifier.SlightlyResistant: return $"<color=#8FD47A>slightly resistant (−25%)</color>";
                case HitData.DamageModifier.Resistant: return $"<color=#8FD47A>resistant (−50%)</color>";
                case HitData.DamageModifier.VeryResistant: return $"<color=#8FD47A>very resistant (−75%)</color>";
                case HitData.DamageModifier.Immune: return $"<color=#8FD47A>immune</color>";
                case HitData.DamageModifier.Ignore: return $"<color=#8FD47A>ignored</color>";
                case HitData.DamageModifier.SlightlyWeak: return $"<color=#F0706A>slightly weak (+25%)</color>";
                case HitData.DamageModifier.Weak: return $"<color=#F0706A>weak (+50%)</color>";
                case HitData.DamageModifier.VeryWeak: return $"<color=#F0706A>very weak (+100%)</color>";
                default: return "normal";
            }
        }

        // A first job's own text; for a second job, its share followed by
        // its first job's text.
        private static string JobBonusText(Player p, Job job)
        {
            // A second job's share is scaled by JobData.JobBonus for its first job, then that
            // first job's own text follows.
            var first = JobInfo.FirstJobOf(job);
            string firstText = FirstJobText(first, JobData.GetJobLevel(p, first));
            return !JobInfo.IsSecondJob(job)
                ? firstText
                : SecondJobText(job, JobData.JobBonus(p, first)) + $"; {first}: " + firstText;
        }

        // One line per first job.
        public static string FirstJobText(Job j, int lv)
        {
            // Most first jobs scale their bonus by level over max level (Lv 25 of 50 gives 0.5);
            // the Mage and Acolyte rows use the level itself, so Acolyte Lv 30 reads MATK +30% and
            // eitr +30.
            float s = Mathf.Clamp01(lv / (float)JobInfo.MaxLevel(j));
            switch (j)
            {
                case Job.Swordman: return $"armour +{JobBonuses.SwordmanArmor * s:0.#}, health +{JobBonuses.SwordmanHealth * s:0}";
                case Job.Archer: return $"bow +{JobBonuses.ArcherBowDamage * s * 100f:0.#}%, stamina +{JobBonuses.ArcherStamina * s:0}, health +{JobBonuses.ArcherHealth * s:0}";
                case Job.Thief: return $"attack speed +{JobBonuses.ThiefSpeed * s * 100f:0.#}%, evade +{JobBonuses.ThiefEvade * s * 100f:0.#}%, health +{JobBonuses.ThiefHealth * s:0}";
                case Job.Merchant: return $"axe/mace +{JobBonuses.MerchantDamage * s * 100f:0.#}%, carry +{JobBonuses.MerchantCarry * s:0}, health +{JobBonuses.MerchantHealth * s:0}";
                case Job.Mage: return $"MATK +{JobBonuses.MageMatkPerLevel * lv * 100f:0.#}%, eitr +{lv} (staff)";
                case Job.Acolyte: return $"MATK +{0.01f * lv * 100f:0.#}% (staff), eitr +{lv} (staff or mace), heal +{JobBonuses.AcolyteHeal * s * 100f:0.#}%, health +{JobBonuses.AcolyteHealth * s:0}";
                default: return "";
            }
        }

        // What a second job adds at bonus b (1 at max) — one line per second job.
        public static string SecondJobText(Job j, float b)
        {
            // Any job that is not a second job returns an empty string.
            switch (j)
            {
                case Job.Knight: return $"melee +{0.15f * b * 100f:0.#}%, health +{50f * b:0}";
                case Job.Hunter: return $"bow +{0.15f * b * 100f:0.#}%, stamina +{40f * b:0}, health +{JobBonuses.HunterHealth * b:0}";
                case Job.Assassin: return $"knife +{0.1f * b * 100f:0.#}%, attack speed +{0.2f * b * 100f:0.#}%, evade +{0.05f * b * 100f:0.#}%, health +{JobBonuses.AssassinHealth * b:0}";
                case Job.Blacksmith: return $"axe/mace +{0.15f * b * 100f:0.#}%, carry +{100f * b:0}, health +{JobBonuses.BlacksmithHealth * b:0}";
                case Job.Wizard: return $"MATK +{JobBonuses.WizardMatk * b * 100f:0.#}% (and +{0.4f:0.#}% per Wizard Lv), health +{JobBonuses.WizardHealth * b:0}";
                case Job.Priest: return $"heal +{0.15f * b * 100f:0.#}%, eitr +{50f * b:0}, health +{JobBonuses.PriestHealth * b:0}";
                default: return "";
            }
        }
    }
}
