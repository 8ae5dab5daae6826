using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RagnarokJobs.Jobs;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

// Per-player skill levels are kept in the character's custom data, one entry per job and skill.
// A missing entry means the skill is not learned.
public static class SkillData
{
    private static string Key(Job job, string id) => $"RO_{job}_Skill_{id}";

    public static int GetLevel(Player player, Job job, string id)
    {
        if (!player.m_customData.TryGetValue(Key(job, id), out string value) ||
            !int.TryParse(value, out int level))
        {
            return 0;
        }
        // Stored levels above the current MaxLevel are capped when read; the stored value itself
        // is left as is. Unknown ids return the stored level uncapped.
        return SkillDb.TryGet(id, out SkillDef def) ? Mathf.Min(level, def.MaxLevel) : level;
    }

    public static void SetLevel(Player player, Job job, string id, int level)
    {
        // Zero or below removes the entry instead of storing "0", matching the rule that a missing
        // entry means not learned.
        if (level <= 0)
        {
            player.m_customData.Remove(Key(job, id));
        }
        else
        {
            // Invariant culture keeps the stored text the same whatever the machine's locale, so
            // int.TryParse reads it back.
            player.m_customData[Key(job, id)] = level.ToString(CultureInfo.InvariantCulture);
        }
    }

    // What the skill is worth right now — zero if the player doesn't own it.
    public static int EffectiveLevel(Player player, SkillDef def)
    {
        if (BuffMacro.IsMacro(def))
        {
            // Macro skills are worth one level to any job except the one whose value is 0, with
            // nothing stored for them.
            return JobData.GetJob(player) == Job.Novice ? 0 : 1;
        }
        return Owns(JobData.GetJob(player), def) ? GetLevel(player, def.Job, def.Id) : 0;
    }

    // A job owns its own tree and the tree of the first job it comes from.
    public static bool Owns(Job job, SkillDef def) =>
        def.Job == job || def.Job == JobInfo.FirstJobOf(job);

    private static int LevelOf(Player player, string id) =>
        SkillDb.TryGet(id, out SkillDef def) ? GetLevel(player, def.Job, id) : 0;

    // For callers holding only an id.
    public static int EffectiveLevel(Player player, string id) =>
        SkillDb.TryGet(id, out SkillDef def) ? EffectiveLevel(player, def) : 0;

    public static int SpentPoints(Player player, Job job) =>
        SkillDb.ForJob(job).Sum(d => GetLevel(player, job, d.Id));

    public static int AvailablePoints(Player player, Job job) =>
        JobData.TotalSkillPoints(player, job) - SpentPoints(player, job);

    // For the player's current job.
    public static int AvailablePoints(Player player) =>
        AvailablePoints(player, JobData.GetJob(player));

    // Every skill the learn needs and the level each must reach (target and prereqs), or null
    // with reason set if it can't happen. A prereq may be in the other tree the player owns.
    public static Dictionary<SkillDef, int> PlanLearn(Player player, SkillDef def, out string reason)
    {
        Job job = JobData.GetJob(player);
        var plan = new Dictionary<SkillDef, int>();
        // Asks for one level above the current one.
        reason = Need(player, job, def, GetLevel(player, def.Job, def.Id) + 1, plan, asked: true);
        if (reason != null)
        {
            return null;
        }
        // Each prereq spends points in the tree it lives in: check each job's plan against
        // its own tree's balance.
        foreach (IGrouping<Job, KeyValuePair<SkillDef, int>> byJob in plan.GroupBy(x => x.Key.Job))
        {
            // Counts only the levels still to gain in this tree: a plan that takes a skill from 2
            // to 4 costs 2 points, and prereqs already met add nothing.
            int missing = byJob.Sum(x => x.Value - GetLevel(player, x.Key.Job, x.Key.Id));
            int have = AvailablePoints(player, byJob.Key);
            if (missing > have)
            {
                // A shortfall of exactly one point gets the shorter message.
                reason = missing == 1
                    ? $"No {byJob.Key} skill points"
                    : $"Needs {missing} {byJob.Key} skill points (have {have})";
                return null;
            }
        }
        return plan;
    }

    /// <summary>
    /// Walks the prereq chain depth-first, recording in plan the level each skill must reach. The
    /// first blocking reason wins, and asked picks wording for the clicked skill over wording for a
    /// prereq.
    /// </summary>
    private static string Need(Player player, Job job, SkillDef def, int level,
                               Dictionary<SkillDef, int> plan, bool asked)
    {
        // Nothing to do if the player already has the level or an earlier branch already planned
        // it at least that high. This also stops a prereq shared by two branches from being
        // counted twice.
        if (level <= GetLevel(player, def.Job, def.Id) ||
            (plan.TryGetValue(def, out int planned) && planned >= level))
        {
            return null;
        }
        if (!def.Implemented)
        {
            return asked ? "Not available yet" : "Needs " + def.Name + " (not available yet)";
        }
        if (!Owns(job, def))
        {
            return $"{def.Job} skill";
        }
        if (level > def.MaxLevel)
        {
            return asked ? "Max level" : $"Needs {def.Name} Lv {level}";
        }

        // Recorded before recursing, so a prereq chain that leads back here stops at the check
        // above instead of looping.
        plan[def] = level;
        foreach (Prereq prereq in def.Prereqs)
        {
            // Prereqs that are unknown or not implemented are skipped, not treated as blocking.
            if (!SkillDb.TryGet(prereq.Id, out SkillDef req) || !req.Implemented)
            {
                continue;
            }
            string why = Need(player, job, req, prereq.Level, plan, asked: false);
            if (why != null)
            {
                return why;
            }
        }
        return null;
    }

    public static bool CanLearn(Player player, SkillDef def, out string reason) =>
        PlanLearn(player, def, out reason) != null;

    // Learns the skill and any prereqs it needs. Returns what changed, for the caller to log.
    public static List<SkillDef> Learn(Player player, SkillDef def)
    {
        Dictionary<SkillDef, int> plan = PlanLearn(player, def, out string reason);
        if (plan == null)
        {
            return null;
        }
        foreach (KeyValuePair<SkillDef, int> entry in plan)
        {
            SetLevel(player, entry.Key.Job, entry.Key.Id, entry.Value);
        }
        // Prereqs first and the requested skill last, whatever order the dictionary holds.
        return plan.Keys.Where(d => d != def).Append(def).ToList();
    }

    // Another learned skill needing this level or more blocks the drop — the skill tree would
    // otherwise end up in a state that could never have been learned forward.
    public static bool CanUnlearn(Player player, SkillDef def, out string reason)
    {
        int level = GetLevel(player, def.Job, def.Id);
        if (!Owns(JobData.GetJob(player), def))
        {
            reason = $"{def.Job} skill";
            return false;
        }
        if (level <= 0)
        {
            reason = "Not learned";
            return false;
        }
        // Dependents can sit in this tree or in the tree of the second job built on it, so both
        // are scanned.
        foreach (SkillDef other in SkillDb.ForJob(def.Job).Concat(SkillDb.ForJob(JobInfo.SecondJobOf(def.Job))))
        {
            if (GetLevel(player, other.Job, other.Id) <= 0)
            {
                continue;
            }
            foreach (Prereq prereq in other.Prereqs)
            {
                // The drop leaves level - 1, so any learned skill asking for more than that blocks
                // it. At level 3, a prereq of Lv 3 blocks and one of Lv 2 does not.
                if (prereq.Id == def.Id && prereq.Level > level - 1)
                {
                    reason = $"{other.Name} needs {def.Name} Lv {prereq.Level}";
                    return false;
                }
            }
        }
        reason = null;
        return true;
    }

    public static bool Unlearn(Player player, SkillDef def, out string reason)
    {
        if (!CanUnlearn(player, def, out reason))
        {
            return false;
        }
        int level = GetLevel(player, def.Job, def.Id) - 1;
        SetLevel(player, def.Job, def.Id, level);
        // Only the drop to zero clears slots; a skill with a level left stays on the bar.
        if (level == 0)
        {
            // A skill with no level left comes off the bar.
            for (int stack = 1; stack <= SkillBar.Stacks; stack++)
            {
                // Each stack holds 8 slots.
                for (int i = 0; i < SkillBar.Slots; i++)
                {
                    if (SkillBar.Get(player, stack, i) == def)
                    {
                        SkillBar.Set(player, stack, i, null);
                    }
                }
            }
        }
        return true;
    }

    public static void Reset(Player player, Job job)
    {
        foreach (SkillDef def in SkillDb.ForJob(job))
        {
            SetLevel(player, job, def.Id, 0);
        }
        // Runs after the levels are cleared, so slots holding skills from the reset tree are
        // emptied too.
        ClearBar(player);
    }

    // Both trees and both bonus balances.
    public static void ResetAll(Player player)
    {
        Job first = JobInfo.FirstJobOf(JobData.GetJob(player));
        // A player still on the first job line has no trees to reset, so both trees and bonus
        // balances are left untouched.
        if (first == Job.Novice)
        {
            return;
        }
        foreach (Job job in new[] { first, JobInfo.SecondJobOf(first) })
        {
            // The second job of a first job can come back as Novice, which has no tree of its
            // own to reset.
            if (job == Job.Novice)
            {
                continue;
            }
            Reset(player, job);
            JobData.SetBonusPoints(player, job, 0);
        }
    }

    // Anything slotted whose skill no longer has a level would silently do nothing on click.
    private static void ClearBar(Player player)
    {
        for (int stack = 1; stack <= SkillBar.Stacks; stack++)
        {
            for (int i = 0; i < SkillBar.Slots; i++)
            {
                SkillDef def = SkillBar.Get(player, stack, i);
                if (def != null && GetLevel(player, def.Job, def.Id) <= 0)
                {
                    SkillBar.Set(player, stack, i, null);
                }
            }
        }
    }

    // The trees the UI offers, the 1st job's first.
    public static IEnumerable<SkillDef> Visible(Player player)
    {
        Job job = JobData.GetJob(player);
        return JobInfo.IsSecondJob(job)
            ? SkillDb.ForJob(JobInfo.FirstJobOf(job)).Concat(SkillDb.ForJob(job))
            : SkillDb.ForJob(job);
    }
}
