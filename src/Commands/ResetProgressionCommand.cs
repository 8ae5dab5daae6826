using System.Collections.Generic;
using Jotunn.Entities;
using RagnarokJobs.Jobs;
using RagnarokJobs.SkillSystem;

namespace RagnarokJobs.Commands;

// Hard reset to a fresh Novice Lv 1. Confirm-gated: every job's level, EXP and
// skills go, the skill bar and buff macros with them. Items stay.
public class ResetProgressionCommand : ConsoleCommand
{
    public override string Name => "ro_resetall";
    public override string Help => "[dev] Back to a fresh Novice Lv 1: every job's level, EXP and skills, the skill bar and buff macros go (items stay). Type: ro_resetall confirm";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        // The confirm word is case-insensitive; anything else only prints a warning and changes
        // nothing.
        if (args.Length < 1 || args[0].ToLowerInvariant() != "confirm")
        {
            Console.instance.Print("This wipes every job's level, EXP and skills on this character. Type: ro_resetall confirm");
            return;
        }
        // Buffs are reset before the job data.
        Buffs.ResetAll(p);
        JobData.ResetProgression(p);
        // The centre message is shown on top of the console print.
        p.Message(MessageHud.MessageType.Center, "You are a Novice again");
        Console.instance.Print("Progression reset: Novice Lv 1, no jobs, no skills. Items and Memo spots kept.");
    }

    public override List<string> CommandOptionList() => new List<string> { "confirm" };
}
