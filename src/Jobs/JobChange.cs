/*
 * Checks and carries out job changes at the Altar and the Valkyrie Statue: taking a 1st job,
 * advancing to and returning from a 2nd job, switching straight to a job, and replacing a lost job
 * weapon. Each Try method first asks its matching Blocker method, shows any non-null reason in the
 * centre of the screen and returns false, so the Blocker methods can also be called alone to
 * explain why a choice is unavailable. On success the Try methods set or clear the line's 2nd-job
 * mark through JobData.SetAdvanced and then call Change, which saves the new job and hands out the
 * job weapon.
 */
using RagnarokJobs.Items;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Jobs
{
    public static class JobChange
    {
        /// <summary>Hard Antler: what the Altar takes for a replacement job weapon.</summary>
        public const string ReplaceCostItem = "HardAntler";

        /// <summary>Why the chosen job cannot be taken now, or null.</summary>
        public static string Blocker(Player player, Job job)
        {
            Job current = JobData.GetJob(player);
            // Checks run in order and the first match wins, so a 2nd-job player picking another
            // 1st job is told to return first rather than to bring a weapon.
            if (JobInfo.Tier(job) != 1) return "Only 1st jobs can be chosen";
            // This also catches a 2nd job whose line is the chosen job, since FirstJobOf maps it
            // back to its 1st job.
            if (JobInfo.FirstJobOf(current) == job) return "Your current job";
            if (JobInfo.IsSecondJob(current))
            {
                return string.Format("Return to {0} first", JobInfo.FirstJobOf(current));
            }

            // A Novice has no job weapon to trade, so only the Novice Job Lv 10 check from
            // JobData.CanChangeJob applies.
            if (current == Job.Novice)
            {
                return JobData.CanChangeJob(player)
                    ? null
                    : string.Format("Reach Novice Job Lv {0} first", 10);
            }

            // rule: bring your job's weapon along to swap
            if (JobWeapons.Find(player, current) == null)
                return "Bring your " + JobWeapons.Name(current) + " to trade it in";
            return null;
        }

        public static bool TryChange(Player player, Job job)
        {
            string blocker = Blocker(player, job);
            if (blocker != null)
            {
                player.Message(MessageHud.MessageType.Center, blocker);
                return false;
            }

            Job previous = JobData.GetJob(player);
            // The old 1st job's weapon is taken here, which is why Blocker requires it to be
            // carried.
            if (previous.IsFirstJob()) JobWeapons.Take(player, previous);

            // The saved job is read before Change overwrites it; the new line's 2nd-job mark is
            // then cleared, since SetAdvanced keys the mark by the 1st job of its argument.
            JobData.SetAdvanced(player, job, false);
            Change(player, job);
            return true;
        }

        /// <summary>Advances to the line's 2nd job. The job weapon is kept.</summary>
        public static bool TryAdvance(Player player)
        {
            string blocker = JobData.AdvanceBlocker(player);
            if (blocker != null)
            {
                player.Message(MessageHud.MessageType.Center, blocker);
                return false;
            }

            // SecondJobOf must be read from the saved job before Change replaces it with the 2nd
            // job.
            Job second = JobInfo.SecondJobOf(JobData.GetJob(player));
            JobData.SetAdvanced(player, second, true);
            Change(player, second);
            return true;
        }

        /// <summary>Why returning to the 1st job is not possible, or null.</summary>
        public static string RevertBlocker(Player player)
        {
            Job current = JobData.GetJob(player);
            return current.IsSecondJob() ? null : "Only a 2nd job can return";
        }

        /// <summary>Returns from a 2nd job to its 1st job. No job level is lost.</summary>
        public static bool TryRevert(Player player)
        {
            string blocker = RevertBlocker(player);
            if (blocker != null)
            {
                player.Message(MessageHud.MessageType.Center, blocker);
                return false;
            }

            Job first = JobInfo.FirstJobOf(JobData.GetJob(player));
            JobData.SetAdvanced(player, first, false);
            Change(player, first);
            return true;
        }

        /// <summary>Why switching to this job is not possible, or null.</summary>
        public static string SwitchBlocker(Player player, Job job)
        {
            if (job == Job.Novice) return "Not a job the Valkyrie grants";
            if (JobData.GetJob(player) == job) return "Your current job";
            // The cheat skips every requirement below except the Novice and current-job checks.
            if (player.NoCostCheat()) return null;
            // A job already at its maximum level can always be switched back to, with no boss or
            // level requirement.
            if (JobData.GetJobLevel(player, job) >= job.MaxLevel()) return null;

            if (!job.IsSecondJob())
                return string.Format("Reach {0} Job Lv {1} first", job, JobInfo.FirstJobMaxLevel);

            // A 2nd job needs its own 1st job at JobInfo.FirstJobMaxLevel before Moder is checked.
            Job first = JobInfo.FirstJobOf(job);
            if (JobData.GetJobLevel(player, first) < JobInfo.FirstJobMaxLevel)
            {
                return string.Format("Reach {0} Job Lv {1} (or {2} Lv {1}) first", first.ToString(), 50, job.ToString());
            }

            // With no ZoneSystem, such as outside a running world, the boss key cannot be read and
            // the switch stays blocked.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.defeated_dragon)
                ? null
                : "Defeat Moder first";
        }

        /// <summary>Switches straight to this job. No job weapon is needed.</summary>
        public static bool TrySwitch(Player player, Job job)
        {
            string blocker = SwitchBlocker(player, job);
            if (blocker != null)
            {
                player.Message(MessageHud.MessageType.Center, blocker);
                return false;
            }

            // The 2nd-job mark follows the target's tier, so switching to a 1st job clears any
            // mark left on its line.
            JobData.SetAdvanced(player, job, job.IsSecondJob());
            Change(player, job);
            return true;
        }

        public static void Change(Player player, Job job, bool anyMissing = false)
        {
            // Buffs are reset before the new job is saved, so nothing granted under the old job
            // carries over.
            Buffs.ResetAll(player);
            JobData.SetJob(player, job);
            FxBuilder.Spawn(LevelUpVisuals.JobChange, player.transform.position, default(Quaternion));

            // A null result from Give means no weapon was handed out, and the shorter message is
            // shown.
            string gave = JobWeapons.Give(player, job, false, anyMissing);
            player.Message(MessageHud.MessageType.Center,
                gave == null
                    ? string.Format("You are now a {0}", job)
                    : string.Format("You are now a {0}!\nReceived: {1}", job, gave));
        }

        /// <summary>Why the job weapon cannot be replaced now, or null.</summary>
        public static string ReplaceBlocker(Player player)
        {
            Job job = JobData.GetJob(player);
            if (!job.IsFirstJob()) return "Novices have no job weapon";
            // Compares the weapons held with the job's full set; a job with two weapons holding
            // only one passes on to the cost check.
            if (JobWeapons.FindAll(player, job).Count >= JobWeapons.All(job).Length)
                return JobWeapons.All(job).Length <= 1 ? "You still have it" : "You still have them";
            if (player.GetInventory().CountItems(ItemName(ReplaceCostItem)) < 1 && !player.NoCostCheat())
                return "Needs 1 Hard antler";
            return null;
        }

        /// <summary>Swordman has two: when lost, the Altar gives back whichever is missing.</summary>
        public static bool TryReplace(Player player)
        {
            string blocker = ReplaceBlocker(player);
            if (blocker != null)
            {
                player.Message(MessageHud.MessageType.Center, blocker);
                return false;
            }

            // The Hard Antler is removed before the weapon is given, and not at all under the
            // no-cost cheat.
            if (!player.NoCostCheat()) player.GetInventory().RemoveItem(ItemName(ReplaceCostItem), 1);
            string gave = JobWeapons.Give(player, JobData.GetJob(player), true, false);
            player.Message(MessageHud.MessageType.Center, "Received: " + gave);
            return true;
        }

        private static string ItemName(string prefab)
        {
            // Inventory counts and removes items by their shared display name, so the prefab name
            // is resolved to it through ObjectDB.
            return ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        }
    }
}
