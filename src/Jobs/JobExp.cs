/*
 * Works out job exp for kills from a creature's health, the exp each job level needs, and how
 * awarded exp raises the current job's level. Award takes the amount, keeps subtracting the cost
 * of the next level until exp runs short or the job's current cap is reached, then saves level and
 * exp and shows a message. Creature health is read from a name-to-health table built lazily from
 * ZNetScene the first time a kill is valued in a running world.
 */
using System;
using System.Collections.Generic;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Jobs
{
    /// <summary>
    /// Job exp from kills, scaled by the creature's base health, and the exp needed per job level.
    /// </summary>
    public static class JobExp
    {
        /// <summary>
        /// exp = creature's total health &times; this &times; Job EXP Rate.
        /// </summary>
        private const float ExpPerHealth = 1f;

        /// <summary>
        /// Stays null until a world with ZNetScene exists, so the build is tried again on each
        /// lookup until it succeeds.
        /// </summary>
        private static Dictionary<string, float> _healthByName;

        // Exp to the next level, indexed by level.
        private static readonly long[] FirstJob = Curve(40f,
            new[] { (10, 1.15f), (20, 1.11f), (30, 1.07f), (40, 1.06f), (50, 1.045f) },
            new[] { (30, 1.5f), (40, 1.2f) });
        /// <summary>
        /// 2nd jobs start at 150 exp per level instead of 40 and grow on their own brackets.
        /// </summary>
        private static readonly long[] SecondJob = Curve(150f,
            new[] { (15, 1.11f), (30, 1.09f), (40, 1.06f), (50, 1.045f) },
            new[] { (30, 1.05f), (40, 1.3f) });

        /// <summary>
        /// Novice grows linearly: level 1 needs 15, level 9 needs 55. Other jobs clamp the level
        /// into 1 to 49, so any level past 49 costs the same as level 49.
        /// </summary>
        public static long ExpToNext(Job job, int level)
        {
            if (job == Job.Novice) return 10 + 5 * level;
            var table = job.IsSecondJob() ? SecondJob : FirstJob;
            return table[Mathf.Clamp(level, 1, table.Length - 1)];
        }

        /// <summary>
        /// Only the first growth bracket whose upTo covers the level is applied, and steps multiply
        /// on top. For 1st jobs, level 2 is 40 × 1.15 = 46, and level 30 takes × 1.07 and then ×
        /// 1.5.
        /// </summary>
        private static long[] Curve(float first, (int upTo, float rate)[] growth, (int level, float rate)[] steps)
        {
            // Index 0 is never filled and is skipped by the clamp in ExpToNext.
            var table = new long[50];
            float exp = first;
            for (int level = 1; level < table.Length; level++)
            {
                if (level > 1)
                {
                    foreach (var (upTo, rate) in growth)
                    {
                        if (level <= upTo) { exp *= rate; break; }
                    }

                    foreach (var (at, rate) in steps)
                    {
                        if (at == level) exp *= rate;
                    }
                }

                // Only the stored value is rounded; the running float keeps its fraction, so
                // rounding errors do not compound.
                table[level] = Math.Max(1, (long)Math.Round(exp));
            }

            return table;
        }

        /// <summary>
        /// What one kill is worth: base health &times; Job EXP Rate, at least 1.
        /// </summary>
        public static long ExpForKill(string enemyName)
        {
            float health = GetBaseHealth(enemyName);
            // Creatures not in the table, or a table not yet built, give 1 exp.
            if (health <= 0f) return 1L;

            // For example, health 200 at a Job EXP Rate of 1.5 gives 300 exp.
            return Math.Max(1, (long)Mathf.Round(health * ExpPerHealth * ModConfig.JobExpRate.Value));
        }

        /// <summary>Adds job exp to the current job and levels it up as far as its current cap allows.</summary>
        public static void Award(Player player, long amount, string reason)
        {
            if (player == null || amount <= 0L) return;

            Job job = JobData.GetJob(player);
            int level = JobData.GetJobLevel(player, job);
            long exp = JobData.GetJobExp(player, job) + amount;
            int cap = job.CurrentCap();
            int gained = 0;

            // Several levels can be gained from one award. A 1st job at level 1 given 100 exp pays
            // 40 to reach level 2, then 46 to reach level 3, and keeps 14.
            while (level < cap && exp >= ExpToNext(job, level))
            {
                exp -= ExpToNext(job, level);
                level++;
                gained++;
            }

            // Exp past the cap is still saved, so it counts once the cap rises.
            JobData.SetJobExp(player, job, exp);
            JobData.SetJobLevel(player, job, level);

            player.Message(MessageHud.MessageType.TopLeft, string.Format("+{0} Job EXP ({1})", amount, reason));

            if (gained > 0)
            {
                FxBuilder.Spawn(LevelUpVisuals.JobLevelUp, player.transform.position, default(Quaternion));

                // Reaching the Novice change level takes precedence over the 2nd-job advance
                // message.
                player.Message(MessageHud.MessageType.Center, JobData.CanChangeJob(player)
                    ? string.Format("{0} Job Level {1}! You can now change job.", job, level)
                    : JobData.AdvanceBlocker(player) == null
                        ? string.Format("{0} Job Level {1}! You can advance to {2} at a Job Altar.", job, level, JobInfo.SecondJobName(job))
                        : string.Format("{0} Job Level {1}!", job, level));

                Plugin.Log.LogInfo(string.Format("{0} reached {1} job level {2}", player.GetPlayerName(), job, level));
            }
        }

        private static float GetBaseHealth(string enemyName)
        {
            if (_healthByName == null) BuildHealthTable();

            float health;
            return _healthByName != null && _healthByName.TryGetValue(enemyName, out health) ? health : 0f;
        }

        private static void BuildHealthTable()
        {
            // ZNetScene only exists in a running world.
            if (ZNetScene.instance == null) return;

            _healthByName = new Dictionary<string, float>();

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                Character character = prefab ? prefab.GetComponent<Character>() : null;
                if (character == null || string.IsNullOrEmpty(character.m_name)) continue;

                float known;
                // Several prefabs can share one display name; the highest health among them is
                // kept.
                if (!_healthByName.TryGetValue(character.m_name, out known) || character.m_health > known)
                    _healthByName[character.m_name] = character.m_health;
            }

            Plugin.Log.LogInfo(string.Format("Job exp table built from {0} creatures", _healthByName.Count));
        }
    }
}
