using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace RagnarokJobs.Commands;

/// <summary>Gives a stack of an arrow or bolt type, by prefab name: ro_arrows fire gives ArrowFire, ro_arrows needle ArrowNeedle, ro_arrows BoltCarapace, ro_arrows list shows the types.</summary>
public class ArrowsCommand : ConsoleCommand
{
    public override string Name  => "ro_arrows";
    public override string Help  => "[dev] ro_arrows [type] [N]: gives N arrows (200 by default) of a type, e.g. fire, needle, BoltCarapace (flint by default); ro_arrows list";
    public override bool   IsCheat => true;

    // The same list the command prints (arrows AND bolts): ro_arrows <TAB> shows what you can ask for.
    public override List<string> CommandOptionList() => Ammo().Select(p => p.name).ToList();

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null) return;

        var type = "ArrowFlint";
        var amount = 200;
        // Arguments can come in any order: the last number sets the amount and the last non-number
        // sets the type.
        foreach (var arg in args)
        {
            // Amounts are clamped to 1-1000, so "ro_arrows fire 0" gives one arrow.
            if (int.TryParse(arg, out var n)) amount = Mathf.Clamp(n, 1, 1000);
            else type = arg;
        }

        var all = Ammo().ToList();
        // "list" is checked after parsing, so "ro_arrows list 5" still lists.
        if (type.ToLowerInvariant() == "list")
        {
            Console.instance.Print("Arrows and bolts: " + string.Join(", ", all.Select(p => p.name)));
            return;
        }

        // Full arrow/bolt names first (ArrowFire, BoltSilver, BoltCarapace...), then the type against Arrow*/Bolt* (flint, needle, fire...).
        var prefab = all.FirstOrDefault(p => Matches(p.name, type, ""))
                  ?? all.FirstOrDefault(p => Matches(p.name, type, "Arrow"))
                  ?? all.FirstOrDefault(p => Matches(p.name, type, "Bolt"));
        if (prefab == null) { Console.instance.Print($"No arrow or bolt called {type} (ro_arrows list)"); return; }

        // The shown name comes from the localized shared name, not the prefab name.
        var name = Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        Console.instance.Print(player.GetInventory().AddItem(prefab, amount) ? $"Gave {name} x{amount}" : "Inventory full");
    }

    static bool Matches(string prefab, string type, string prefix) =>
        string.Equals(prefab, prefix + type, System.StringComparison.OrdinalIgnoreCase);

    // Every ammo item in the ObjectDB whose ammo type is arrows or bolts, sorted by prefab name.
    static IEnumerable<GameObject> Ammo()
    {
        if (ObjectDB.instance == null) return Enumerable.Empty<GameObject>();
        return ObjectDB.instance.m_items
            .Where(go =>
            {
                // Items whose GameObject was destroyed or that lack an ItemDrop are skipped
                // instead of throwing.
                ItemDrop.ItemData.SharedData s = go && go.GetComponent<ItemDrop>() != null ? go.GetComponent<ItemDrop>().m_itemData.m_shared : null;
                // Only ammo whose type is arrows or bolts is kept; other ammo is left out.
                return s != null && s.m_itemType == ItemDrop.ItemData.ItemType.Ammo
                    && (s.m_ammoType == "$ammo_arrows" || s.m_ammoType == "$ammo_bolts");
            })
            .OrderBy(go => go.name);
    }
}
