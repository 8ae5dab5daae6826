/*
 * Prints the local player's current job, its level against the current and absolute caps, EXP
 * toward the next level, and total skill points.
 */
using Jotunn.Entities;
using RagnarokJobs.Jobs;

namespace RagnarokJobs.Commands;

public class JobStatusCommand : ConsoleCommand
{
    public override string Name => "ro_job";
    public override string Help => "Show your job, job level and exp";

    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        Job job = JobData.GetJob(p);
        int lv = JobData.GetJobLevel(p, job);
        int cap = JobInfo.CurrentCap(job);
        // At or above the current cap there is no next level, so MAX is shown instead of calling
        // ExpToNext.
        string toNext = lv < cap ? JobExp.ExpToNext(job, lv).ToString() : "MAX";
        Console.instance.Print($"{job}  Job Lv {lv}/{cap} (max {JobInfo.MaxLevel(job)})  EXP {JobData.GetJobExp(p, job)}/{toNext}  " +
              $"Skill points {JobData.TotalSkillPoints(p, job)}");
    }
}
