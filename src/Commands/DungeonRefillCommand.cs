using Jotunn.Entities;
using RagnarokJobs.Dungeons;

namespace RagnarokJobs.Commands;

/// <summary>
/// Refill a dungeon now: Andvari restocks and the monsters respawn. Dev only. Marks the refill
/// as due by moving the dungeon's last fill day back.
/// </summary>
public class DungeonRefillCommand : ConsoleCommand
{
    public override string Name => "ro_dungeon_refill";
    public override string Help => "[dev] Make the nearest dungeon refill now (monsters and Andvari's stock; once nobody is inside)";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null || !EnvMan.instance)
        {
            return;
        }

        RoDungeonState state = RoDungeonState.Of(player.transform.position);
        // Record may return null when the gate has no ZDO, which is handled as no dungeon.
        ZDO gate = state ? state.Record() : null;
        if (gate == null)
        {
            Console.instance.Print("No dungeon near (stand by its gate, or inside it)");
            return;
        }

        // The ZDO is written only after ownership is claimed, so the change is not lost to another
        // owner.
        ZNetView znv = state.GetComponentInParent<ZNetView>();
        if (!znv.IsOwner())
        {
            znv.ClaimOwnership();
        }
        // Three days back, so the refill is due whatever day it is
        gate.Set("ro_dungeon_fill_day", EnvMan.instance.GetDay() - 3);
        // From inside the refill waits until nobody is in the dungeon.
        Console.instance.Print(player.transform.position.y > 4000f
            ? "Refill due: it happens within 10 s of everyone leaving the dungeon"
            : "Refill due: it happens within 10 s");
    }
}
