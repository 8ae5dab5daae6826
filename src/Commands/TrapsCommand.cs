/*
 * Passes the first argument, or 100 when it is missing or not a number, to CrowCommand.GiveTraps,
 * which clamps it to 1..500.
 */
using Jotunn.Entities;

namespace RagnarokJobs.Commands;

/// <summary>ro_traps [N]: shortcut for ro_crow traps N, with 100 traps by default.</summary>
public class TrapsCommand : ConsoleCommand
{
    public override string Name  => "ro_traps";
    public override string Help  => "[dev] ro_traps [N]: gives N Hunter's Traps (100 by default)";
    public override bool   IsCheat => true;

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player != null)
            CrowCommand.GiveTraps(player, args.Length > 0 && int.TryParse(args[0], out var amount) ? amount : 100);
    }
}
