using System.Linq;
using RagnarokJobs.Dungeons;
using Jotunn.Entities;

namespace RagnarokJobs.Commands;

/// <summary>
/// Top every dungeon up to 15 gates now, as a world load does: ro_dungeon_topup. Host or single
/// player only. This only fills gaps; gates already in the world stay.
/// </summary>
public class DungeonTopUpCommand : ConsoleCommand
{
    public override string Name => "ro_dungeon_topup";
    public override string Help => "[dev] Top every dungeon up to 15 gates now, as a world load does (never near a home)";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        if (!ZNet.instance || !ZNet.instance.IsServer())
        {
            Console.instance.Print("Only the host or single player can do that");
            return;
        }
        // Only missing gates are added; the result lists them, and is empty when nothing was
        // needed.
        var added = RoDungeonBackfill.Run();
        Console.instance.Print((added.Count == 0
            ? "Every dungeon has its gates already"
            : "Dungeon gates added:\n  " + string.Join("\n  ", added))
            + $"\n  {RoDungeonBackfill.PendingCount} wait in explored land until a player comes near (ro_dungeon_map shows them)");
    }
}
