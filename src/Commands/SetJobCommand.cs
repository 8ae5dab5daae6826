using Jotunn.Entities;
using RagnarokJobs.Jobs;

namespace RagnarokJobs.Commands;

public class SetJobCommand : ConsoleCommand
{
    public override string Name => "ro_setjob";
    public override string Help => "[dev] Switch job: ro_setjob <novice|swordman|archer|mage|thief|acolyte|merchant|knight|hunter|wizard|assassin|priest|blacksmith>";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        // Job names are checked by JobInfo.TryParse; when the job is missing or not recognised,
        // usage is printed and nothing changes.
        if (args.Length < 1 || !JobInfo.TryParse(args[0], out Job job))
        {
            Console.instance.Print("Usage: ro_setjob <novice|swordman|archer|mage|thief|acolyte|merchant|knight|hunter|wizard|assassin|priest|blacksmith>");
            return;
        }
        // IsFirstJob holds for every job but the Novice: a second job marks its line advanced before
        // the change, a first job clears the mark.
        if (JobInfo.IsFirstJob(job)) JobData.SetAdvanced(p, job, JobInfo.IsSecondJob(job));
        // anyMissing: true is passed to JobChange.Change.
        JobChange.Change(p, job, anyMissing: true);
        // The level shown is read back after the change.
        Console.instance.Print($"Job set to {job} (Job Lv {JobData.GetJobLevel(p, job)})");
    }

    public override System.Collections.Generic.List<string> CommandOptionList()
    {
        return new System.Collections.Generic.List<string>
        {
            "novice", "swordman", "archer", "mage", "thief", "acolyte", "merchant", "knight",
            "hunter", "wizard", "assassin", "priest", "blacksmith"
        };
    }
}
