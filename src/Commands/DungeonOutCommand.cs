using Jotunn.Entities;
using RagnarokJobs.Dungeons;

namespace RagnarokJobs.Commands;

/// <summary>
/// Leave the dungeon the hard way: dev only, for testing the way out from anywhere.
/// Lands on the prefab's "OutsideArrival" marker.
/// </summary>
public class DungeonOutCommand : ConsoleCommand
{
    public override string Name => "ro_dungeon_out";
    public override string Help => "[dev] Leave the dungeon, to the front of its gate";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        RoDungeonState state = RoDungeonState.Of(player.transform.position);
        // Needs both a dungeon state and a height above 4000 m, the interior level.
        if (!state || player.transform.position.y < 4000f)
        {
            Console.instance.Print("Not inside a dungeon");
            return;
        }
        UnityEngine.Transform arrival = state.transform.Find("OutsideArrival");
        // A gate prefab without an OutsideArrival child cannot be left this way.
        if (!arrival)
        {
            Console.instance.Print("This dungeon has no way out");
            return;
        }
        // Not a distant teleport, since the arrival point sits in the same zone as the gate.
        player.TeleportTo(arrival.position, arrival.rotation, distantTeleport: false);
        Console.instance.Print($"Left the {state.Def.Name}");
    }
}
