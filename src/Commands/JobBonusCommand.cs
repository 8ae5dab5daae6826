/*
 * Console cheat that sets the static JobData.BonusesOff switch and reports it back as on or off.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using RagnarokJobs.Jobs;

namespace RagnarokJobs.Commands;

public class JobBonusCommand : ConsoleCommand
{
    public override string Name => "ro_job_bonus";
    public override string Help => "[dev] Turn job bonuses off or on for testing: ro_job_bonus [off|on]";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        // With an argument, only an exact "off" turns bonuses off; any other word, including "on"
        // or "OFF", turns them on. No argument toggles the current state.
        JobData.BonusesOff = args.Length > 0 ? args[0] == "off" : !JobData.BonusesOff;
        Console.instance.Print("Job bonuses " + (JobData.BonusesOff ? "off" : "on"));
    }

    public override List<string> CommandOptionList() => new List<string> { "off", "on" };
}
