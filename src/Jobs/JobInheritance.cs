using RagnarokJobs.Items;
using RagnarokJobs.SkillSystem;

namespace RagnarokJobs.Jobs
{
    /// <summary>Levels a mastered job lends to the player's other jobs, and the MATK and Eitr bonuses they give.</summary>
    public static class JobInheritance
    {
        public static bool Mastered(Player p, Job job)
        {
            // Novice is never counted as mastered.
            return p != null && job != Job.Novice && JobData.GetJobLevel(p, job) >= job.MaxLevel();
        }

        private static int Lent(Player p, Job job)
        {
            return Mastered(p, job) ? job.MaxLevel() : 0;
        }

        /// <summary>Your own Mage levels, lent while off the Mage line once Wizard is mastered.</summary>
        private static int LentMage(Player p)
        {
            // Mage levels count only once Wizard is mastered and while the current job is outside
            // the Mage line.
            return p != null && !JobInfo.IsFamily(JobData.GetJob(p), Job.Mage) && Mastered(p, Job.Wizard)
                ? JobData.GetJobLevel(p, Job.Mage)
                : 0;
        }

        /// <summary>
        /// Lent Mage levels plus Wizard's full levels; 0 when no Mage levels are lent.
        /// </summary>
        public static int MageLevels(Player p)
        {
            // Wizard's full levels are added only when Mage levels are lent as well.
            return LentMage(p) > 0 ? LentMage(p) + Lent(p, Job.Wizard) : 0;
        }

        /// <summary>Your own Acolyte levels, lent while not an Acolyte once Priest is mastered.</summary>
        public static int AcolyteMatkLevels(Player p)
        {
            return p != null && !Acolyte.IsAcolyte(p) && Mastered(p, Job.Priest) ? JobData.GetJobLevel(p, Job.Acolyte) : 0;
        }

        /// <summary>Lent Acolyte levels plus Priest's full levels, while not an Acolyte once Priest is mastered.</summary>
        public static int AcolyteEitrLevels(Player p)
        {
            // Same condition as AcolyteMatkLevels, plus Priest's full levels.
            return p != null && !Acolyte.IsAcolyte(p) && Mastered(p, Job.Priest)
                ? JobData.GetJobLevel(p, Job.Acolyte) + Lent(p, Job.Priest)
                : 0;
        }

        /// <summary>MATK bonus: 0.6% per lent Mage level, 0.4% per lent Wizard level, 1% per lent Acolyte level.</summary>
        public static float Matk(Player p)
        {
            // Example: a level 50 Mage and a mastered Wizard give 0.006×50 + 0.004 × Wizard's max
            // level.
            return JobData.BonusesOff ? 0f : 0.006f * LentMage(p) + 0.004f * (LentMage(p) > 0 ? Lent(p, Job.Wizard) : 0) + 0.01f * AcolyteMatkLevels(p);
        }

        /// <summary>Eitr bonus in levels: lent Mage levels with a staff; lent Acolyte levels (+50 with Priest mastered) with a staff or mace.</summary>
        public static float Eitr(Player p)
        {
            if (JobData.BonusesOff) return 0f;
            // Assumes the player is not null, unlike the other methods here.
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            bool staff = Staffs.TryGetStats(weapon, out _);
            float levels = 0f;
            if (staff) levels += MageLevels(p);

            if (staff || Acolyte.IsMace(weapon))
            {
                levels += AcolyteEitrLevels(p);
                // The extra 50 applies with the same condition as AcolyteEitrLevels, so a staff or
                // mace adds both.
                if (!Acolyte.IsAcolyte(p) && Mastered(p, Job.Priest)) levels += 50f;
            }

            return levels;
        }
    }
}
