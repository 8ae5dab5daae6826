/*
 * Raises every inventory item that uses durability and is below its maximum to that maximum,
 * counting how many changed.
 */
using Jotunn.Entities;

namespace RagnarokJobs.Commands;

/// <summary>Sets the durability of every equipped or carried item to its maximum.</summary>
public class RepairCommand : ConsoleCommand
{
    public override string Name  => "ro_repair";
    public override string Help  => "[dev] Repair all your equipment and items to full durability";
    public override bool   IsCheat => true;

    public override void Run(string[] args)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;

        var repaired = 0;
        foreach (var item in player.GetInventory().GetAllItems())
        {
            if (!item.m_shared.m_useDurability) continue;
            // Skipping full items keeps the count to real repairs, so the message can say nothing
            // needed repairing.
            if (item.m_durability >= item.GetMaxDurability()) continue;
            item.m_durability = item.GetMaxDurability();
            repaired++;
        }

        // The inventory is marked changed once, after all edits.
        player.GetInventory().Changed();
        Console.instance.Print(repaired > 0 ? $"Repaired {repaired} item(s)" : "Nothing needs repairing");
    }
}
