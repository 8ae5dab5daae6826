/*
 * Gives taming lures for one tier or for every prefab in TamingLures.Prefabs; numbers set the
 * count and any other argument the tier, and each chosen prefab is looked up and added on its own.
 */
using System.Linq;
using Jotunn.Entities;
using RagnarokJobs.Items;
using UnityEngine;

namespace RagnarokJobs.Commands;

/// <summary>Gives taming lures by tier: ro_lures plains 10, or ro_lures all for every tier (10 each by default).</summary>
public class LuresCommand : ConsoleCommand
{
    public override string Name  => "ro_lures";
    public override string Help  => "[dev] ro_lures [meadows|mountain|plains|ashlands|all] [N]: gives N taming lures (all tiers, 10 each by default)";
    public override bool   IsCheat => true;

    public override System.Collections.Generic.List<string> CommandOptionList() =>
        new() { "meadows", "mountain", "plains", "ashlands", "all" };

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null) return;

        var which = "all";
        var amount = 10;
        // Later arguments win: ro_lures 5 plains 20 gives 20 lures of the plains tier, and counts
        // are clamped to 1..200.
        foreach (var arg in args)
        {
            if (int.TryParse(arg, out var n)) amount = Mathf.Clamp(n, 1, 200);
            else which = arg.ToLowerInvariant();
        }

        // A tier matches the prefab named "RO_Lure" plus the tier, case ignored; an unknown tier
        // matches nothing and the help text is printed.
        var prefabs = TamingLures.Prefabs.Where(p => which == "all" || string.Equals(p, "RO_Lure" + which, System.StringComparison.OrdinalIgnoreCase)).ToList();
        if (prefabs.Count == 0) { Console.instance.Print(Help); return; }

        foreach (var prefab in prefabs)
        {
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            // A missing prefab is reported and skipped, so the other tiers are still given.
            if (go == null) { Console.instance.Print(prefab + " isn't registered (restart the game after updating the mod)"); continue; }
            var name = Localization.instance.Localize(go.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            Console.instance.Print(player.GetInventory().AddItem(go, amount)
                ? $"Gave {name} x{amount}"
                : "Inventory full");
        }
    }
}
