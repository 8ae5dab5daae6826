/*
 * Console cheat that writes a job level straight into JobData and resets that job's EXP,
 * defaulting to the player's current job.
 */
using System;
using Jotunn.Entities;
using RagnarokJobs.Jobs;

namespace RagnarokJobs.Commands;

// Sets a job level directly, ignoring the boss caps.
public class SetJobLevelCommand : ConsoleCommand
{
    public override string Name => "ro_setlevel";
    public override string Help =>
        "[dev] Set a job's level, ignoring boss caps: ro_setlevel <level> [job] (default: your current job; e.g. ro_setlevel 10 for a Novice ready to change job)";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        // The current job is read first, so an omitted second argument keeps it; TryParse
        // overwrites it only when a job name is given.
        Job job = JobData.GetJob(p);
        if (args.Length < 1 || !int.TryParse(args[0], out int lv) || lv < 1
            || (args.Length > 1 && !JobInfo.TryParse(args[1], out job)))
        {
            Console.instance.Print("Usage: ro_setlevel <level> [novice|swordman|archer|mage|thief|acolyte|merchant|knight|hunter|wizard|assassin|priest|blacksmith]");
            return;
        }
        // Only the absolute maximum limits the level, e.g. "ro_setlevel 99" on a job whose
        // MaxLevel is 50 sets 50; levels below 1 already printed usage.
        lv = Math.Min(lv, JobInfo.MaxLevel(job));
        JobData.SetJobLevel(p, job, lv);
        // EXP restarts at zero for the new level.
        JobData.SetJobExp(p, job, 0);
        Console.instance.Print($"{job} job level set to {lv}");
    }
}
