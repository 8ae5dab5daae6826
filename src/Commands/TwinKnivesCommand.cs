/*
 * Adds one Twinknives of Naught variant, or every prefab from TwinKnives.All, at a chosen quality;
 * each prefab is checked in the ObjectDB, then added by name with the player's id and name.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using RagnarokJobs.Items;
using UnityEngine;

namespace RagnarokJobs.Commands;

/// <summary>Gives Twinknives of Naught by prefab, for eyeballing: ro_twinknives all, or ro_twinknives blood/lightning/nature [quality].</summary>
public class TwinKnivesCommand : ConsoleCommand
{
    public override string Name  => "ro_twinknives";
    public override string Help  => "[dev] Give Twinknives of Naught: ro_twinknives [blood|lightning|nature|all] [quality 1-4]";
    public override bool   IsCheat => true;

    public override List<string> CommandOptionList() => new() { "blood", "lightning", "nature", "all" };

    public override void Run(string[] args)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;

        // No first argument gives the plain knives; the mode is lowercased, so Blood works like
        // blood.
        var mode = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        // Quality is clamped to 1..4, so 9 becomes 4; a missing or non-numeric value gives 1.
        var quality = args.Length > 1 && int.TryParse(args[1], out var q) ? Mathf.Clamp(q, 1, 4) : 1;

        var prefabs = new List<string>();
        switch (mode)
        {
            case "":          prefabs.Add("RO_TwinknivesNaught");          break;
            case "blood":     prefabs.Add("RO_TwinknivesNaughtBlood");     break;
            case "lightning": prefabs.Add("RO_TwinknivesNaughtLightning"); break;
            case "nature":    prefabs.Add("RO_TwinknivesNaughtNature");    break;
            case "all":       prefabs.AddRange(TwinKnives.All());          break;
            // An unknown mode prints the help text and gives nothing.
            default:          Console.instance.Print(Help);                return;
        }

        foreach (var prefab in prefabs)
        {
            // An unregistered prefab is reported and skipped, so the rest of an all list is still
            // given.
            if (ObjectDB.instance.GetItemPrefab(prefab) == null) { Console.instance.Print($"{prefab} isn't registered"); continue; }
            ItemDrop.ItemData item = player.GetInventory().AddItem(prefab, 1, quality, 0, player.GetPlayerID(), player.GetPlayerName(), true, false);
            // A null result from AddItem is reported as a full inventory.
            Console.instance.Print(item != null ? $"Gave {Localization.instance.Localize(item.m_shared.m_name)} (quality {quality})" : "Inventory full");
        }
    }
}
