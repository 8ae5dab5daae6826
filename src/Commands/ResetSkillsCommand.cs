using Jotunn.Entities;
using RagnarokJobs.Jobs;
using RagnarokJobs.SkillSystem;

namespace RagnarokJobs.Commands;

/// <summary>Refunds every skill of 1st and 2nd job and drops ro_testjob's bonus points, so what is left to spend is exactly what the job levels have earned.</summary>
public class ResetSkillsCommand : ConsoleCommand
{
    public override string Name  => "ro_resetskills";
    public override string Help  => "[dev] Refund every skill of your 1st and 2nd job, and drop ro_testjob's bonus points: the points left are the ones your job levels earn";
    public override bool   IsCheat => true;

    public override void Run(string[] args)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;

        // FirstJobOf maps a second job back to its first, so a Knight or Hunter is judged by its
        // base job and only a Novice is turned away.
        var job = JobInfo.FirstJobOf(JobData.GetJob(player));
        if (job == Job.Novice) { Console.instance.Print("A Novice has no skills."); return; }

        // The printed total is read after the reset, so it shows the points the job levels earn
        // with no skill spent.
        SkillData.ResetAll(player);
        Console.instance.Print($"Skills reset; {job} has {SkillData.AvailablePoints(player, job)} points");
    }
}
