using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace RagnarokJobs.Jobs
{
    /// <summary>
    /// Job, job level, job exp and bonus points — all saved on the player (Player.m_customData).
    /// </summary>
    public static partial class JobData
    {
        /// <summary>
        /// Every key starts with this prefix, which ResetProgression depends on to find what to
        /// delete.
        /// </summary>
        private const string Prefix = "RO_";
        private const string KeyJob = "RO_Job";

        /// <summary>Turns off the inherited job bonuses.</summary>
        public static bool BonusesOff;

        /// <summary>
        /// Each job keeps its own level and exp, so leaving a job keeps its progress.
        /// </summary>
        private static string KeyLevel(Job job) { return Prefix + job + "_JobLv"; }
        private static string KeyExp(Job job) { return Prefix + job + "_JobExp"; }

        /// <summary>Saved job. Novice if never chosen.</summary>
        public static Job GetJob(Player player)
        {
            string saved;
            Job job;
            // An unknown or unparsable saved value falls back to Novice instead of throwing.
            return player.m_customData.TryGetValue(KeyJob, out saved) && JobInfo.TryParse(saved, out job)
                ? job
                : Job.Novice;
        }

        public static void SetJob(Player player, Job job)
        {
            player.m_customData[KeyJob] = job.ToString();
        }

        /// <summary>A job's own level; 1 if nothing valid is saved.</summary>
        public static int GetJobLevel(Player player, Job job)
        {
            string saved;
            int level;
            // Zero, negative or unparsable levels read as 1, so a job never saved counts as level
            // 1.
            return player.m_customData.TryGetValue(KeyLevel(job), out saved)
                   && int.TryParse(saved, out level)
                   && level > 0
                ? level
                : 1;
        }

        public static void SetJobLevel(Player player, Job job, int level)
        {
            // The invariant culture keeps the saved text parsable on any locale.
            player.m_customData[KeyLevel(job)] = level.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Job exp toward the next level of that job.</summary>
        public static long GetJobExp(Player player, Job job)
        {
            string saved;
            long exp;
            return player.m_customData.TryGetValue(KeyExp(job), out saved) && long.TryParse(saved, out exp)
                ? exp
                : 0;
        }

        public static void SetJobExp(Player player, Job job, long exp)
        {
            player.m_customData[KeyExp(job)] = exp.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Skill points earned in one 1st job = level - 1 + bonus points.</summary>
        public static int TotalSkillPoints(Player player, Job job)
        {
            // Example: a level 20 job with 3 bonus points has 20 - 1 + 3 = 22 points. 2nd jobs and
            // Novice always give 0.
            return job.IsFirstJob() ? GetJobLevel(player, job) - 1 + GetBonusPoints(player, job) : 0;
        }

        private static string KeyBonus(Job job) { return Prefix + job + "_BonusPoints"; }

        /// <summary>Extra skill points saved for a job.</summary>
        public static int GetBonusPoints(Player player, Job job)
        {
            string saved;
            int points;
            return player.m_customData.TryGetValue(KeyBonus(job), out saved) && int.TryParse(saved, out points)
                ? points
                : 0;
        }

        public static void SetBonusPoints(Player player, Job job, int points)
        {
            // Zero or negative points remove the key instead of saving them, so reads fall back to
            // 0.
            if (points > 0)
                player.m_customData[KeyBonus(job)] = points.ToString(CultureInfo.InvariantCulture);
            else
                player.m_customData.Remove(KeyBonus(job));
        }

        /// <summary>A Novice can take a 1st job from Novice Job Lv 10.</summary>
        public static bool CanChangeJob(Player player)
        {
            // True only while still a Novice; having a 1st job already makes it false whatever the
            // Novice level.
            return GetJob(player) == Job.Novice && GetJobLevel(player, Job.Novice) >= 10;
        }

        private static string KeyAdvanced(Job firstJob) { return Prefix + firstJob + "_Advanced"; }

        /// <summary>Is this line on its 2nd job now.</summary>
        public static bool IsAdvanced(Player player, Job firstJob)
        {
            // The key comes from the line's 1st job, so passing either job of a line gives the
            // same answer.
            return player.m_customData.ContainsKey(KeyAdvanced(firstJob.FirstJobOf()));
        }

        public static void SetAdvanced(Player player, Job firstJob, bool advanced)
        {
            // Only the key's presence counts; its value is never read.
            if (advanced)
                player.m_customData[KeyAdvanced(firstJob.FirstJobOf())] = "1";
            else
                player.m_customData.Remove(KeyAdvanced(firstJob.FirstJobOf()));
        }

        /// <summary>
        /// Deletes everything the mod saved — jobs, job levels and exp, bonus points, 2nd-job marks,
        /// and the learned skills, skill bars, and auto-cast macros of all jobs.
        /// </summary>
        public static void ResetProgression(Player player)
        {
            var suffixes = new[] { "_JobLv", "_JobExp", "_BonusPoints", "_Advanced" };
            var parts = new[] { "_Skill_", "_Bar_", "_Macro_" };
            // The key names are built from every Job value, so a job added later is covered too.
            var jobs = ((Job[])Enum.GetValues(typeof(Job))).Select(j => Prefix + j).ToList();

            // Matches exact suffix keys or prefixed skill, bar and macro keys only, so other mods'
            // data and unrelated "RO_" keys are kept.
            foreach (string key in player.m_customData.Keys.Where(k => k == KeyJob
                         || jobs.Any(j => k.StartsWith(j, StringComparison.Ordinal) && (
                             suffixes.Any(x => k == j + x) || parts.Any(x => k.StartsWith(j + x, StringComparison.Ordinal))))).ToList())
            {
                player.m_customData.Remove(key);
            }
        }

        /// <summary>Null if advancing is possible now, else why not.</summary>
        public static string AdvanceBlocker(Player player)
        {
            Job job = GetJob(player);
            if (job.Tier() != 1)
                return job.IsSecondJob() ? "Already a 2nd job" : "Only a 1st job can advance";
            // A 1st job with no 2nd job defined returns Novice here.
            if (job.SecondJobOf() == Job.Novice)
                return string.Format("{0}'s 2nd job comes in a later update", job);

            // Every unmet need is gathered so one message lists all of them.
            var unmet = new List<string>();
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.defeated_dragon))
                unmet.Add("Defeat Moder");
            int level = GetJobLevel(player, job);
            if (level < JobInfo.AdvanceLevel)
                unmet.Add(string.Format("Reach {0} Job Lv {1} (now {2})", job, JobInfo.AdvanceLevel, level));

            return unmet.Count == 0 ? null : "Needs: " + string.Join(" · ", unmet);
        }
    }
}
