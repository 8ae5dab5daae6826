/*
 * Removes items for testing. With 'chest' it empties the container open in the inventory screen;
 * otherwise it empties the player's own inventory, keeping equipped items unless 'all' is given.
 */
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;

namespace RagnarokJobs.Commands;

/// <summary>Dev tool: empty your inventory (keep worn items) or the open chest: ro_empty [all|chest]</summary>
public class EmptyCommand : ConsoleCommand
{
    public override string Name => "ro_empty";
    public override string Help => "[dev] [all|chest] Empty your inventory (keeps worn items; 'all' too) or the open chest";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        string which = args.Length > 0 ? args[0].ToLowerInvariant() : "";

        if (which == "chest")
        {
            // The open container is read from InventoryGui's private m_currentContainer field
            // through Harmony's Traverse; the !chest check below covers both a missing GUI and an
            // empty value.
            Container chest = InventoryGui.instance
                ? Traverse.Create(InventoryGui.instance).Field("m_currentContainer").GetValue<Container>()
                : null;
            if (!chest)
            {
                Console.instance.Print("Open a chest first, then run ro_empty chest");
                return;
            }
            // The stack count is taken before RemoveAll, since afterwards the list is empty.
            int n = chest.GetInventory().GetAllItems().Count;
            chest.GetInventory().RemoveAll();
            Console.instance.Print($"Emptied the chest ({n} stacks)");
            return;
        }

        Inventory inv = player.GetInventory();
        bool all = which == "all";
        if (all)
        {
            // Worn items are taken off first, so none is removed while still equipped.
            player.UnequipAllItems();
        }
        // ToList copies the selection first, because RemoveItem changes the inventory's item list,
        // which would otherwise still be enumerated.
        var doomed = inv.GetAllItems().Where(i => all || !i.m_equipped).ToList();
        foreach (ItemDrop.ItemData item in doomed)
        {
            inv.RemoveItem(item);
        }
        Console.instance.Print($"Removed {doomed.Count} stacks from your inventory" + (all ? "" : " (worn items kept)"));
    }

    public override System.Collections.Generic.List<string> CommandOptionList() => new() { "all", "chest" };
}
