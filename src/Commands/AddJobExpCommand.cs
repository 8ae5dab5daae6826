/*
 * Console cheat that gives the local player job EXP. It parses one positive whole amount and
 * passes it to JobExp.Award with the source tag "command".
 */
using Jotunn.Entities;
using RagnarokJobs.Jobs;

namespace RagnarokJobs.Commands;

public class AddJobExpCommand : ConsoleCommand
{
    public override string Name => "ro_addexp";
    public override string Help => "[dev] Add job exp to your current job: ro_addexp <amount>";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        // A missing, non-numeric, zero or negative amount prints the usage line and awards
        // nothing, e.g. "ro_addexp 0" or "ro_addexp abc".
        if (args.Length < 1 || !long.TryParse(args[0], out long amount) || amount <= 0)
        {
            Console.instance.Print("Usage: ro_addexp <amount>");
            return;
        }
        JobExp.Award(p, amount, "command");
    }
}
