/*
 * Drops the three endgame feast items in front of the player, reporting any that has no item
 * prefab.
 */
using Jotunn.Entities;
using UnityEngine;

namespace RagnarokJobs.Commands;

/// <summary>Dev tool: drop the three endgame feasts at your feet: ro_feast</summary>
public class FeastCommand : ConsoleCommand
{
    private static readonly string[] Feasts = { "FeastDeepNorth", "FeastAshlands", "FeastMistlands" };

    public override string Name => "ro_feast";
    public override string Help => "[dev] Drop the Deep North, Ashlands and Mistlands feasts at your feet";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null || ObjectDB.instance == null)
        {
            return;
        }
        // The spot is 1.5 m ahead of and 1 m above the player's position; each drop is then
        // jittered within a 0.4 m sphere.
        Vector3 pos = player.transform.position + player.transform.forward * 1.5f + Vector3.up;
        foreach (string feast in Feasts)
        {
            // The feast name plus _Material is tried first, then the bare name; a feast with
            // neither is reported and skipped.
            GameObject prefab = ObjectDB.instance.GetItemPrefab(feast + "_Material") ?? ObjectDB.instance.GetItemPrefab(feast);
            if (!prefab)
            {
                Console.instance.Print($"{feast}: no such item");
                continue;
            }
            Object.Instantiate(prefab, pos + Random.insideUnitSphere * 0.4f, Quaternion.identity);
            // The printed name is the item's localized shared name.
            Console.instance.Print($"Dropped {Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name)}");
        }
    }
}
