using UnityEngine;

namespace RagnarokJobs.Jobs
{
    public static partial class JobData
    {
        /// <summary>1st job's own 0–1 bonus — while on its line, or once its 2nd job is mastered.</summary>
        public static float FirstJobBonus(Player player, Job firstJob)
        {
            // Novice and a missing player give nothing; BonusesOff turns off every inherited
            // bonus.
            if (BonusesOff || player == null || firstJob == Job.Novice) return 0f;
            // Counts only while the current job is on this line, or once the line's 2nd job is
            // mastered.
            if (!(GetJob(player).FirstJobOf() == firstJob || JobInheritance.Mastered(player, firstJob.SecondJobOf())))
                return 0f;
            // Example: level 25 of a 50-level job gives 0.5.
            return Mathf.Clamp01((float)GetJobLevel(player, firstJob) / firstJob.MaxLevel());
        }

        /// <summary>2nd job’s own 0–1 bonus only.</summary>
        public static float JobBonus(Player player, Job firstJob)
        {
            if (BonusesOff) return 0f;
            // A mastered 2nd job gives the full bonus whatever the current job is.
            if (JobInheritance.Mastered(player, firstJob.SecondJobOf())) return 1f;

            Job job = GetJob(player);
            // Otherwise it scales with the current 2nd job's level over 50, e.g. level 10 gives
            // 0.2.
            return job.IsSecondJob() && job.FirstJobOf() == firstJob
                ? Mathf.Clamp01(GetJobLevel(player, job) / 50f)
                : 0f;
        }
    }
}
