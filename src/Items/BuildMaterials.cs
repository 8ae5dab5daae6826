/*
 * Finds the build pieces a player can make, tallies what nearby containers hold, and moves missing
 * recipe resources from those containers into the player's inventory. Survey and Take both call
 * AutoStore.Gather and then read AutoStore.Found, so the chests used are those within
 * ModConfig.TakeBuildRange. Survey fills a static tally keyed by item name, which Chests and
 * Enough read. The tally stays as it is until Survey runs again. Take calls Survey after moving
 * items, so the tally matches the emptier chests.
 */
using System.Collections.Generic;
using RagnarokJobs.Patches;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>
/// Pulls missing building resources from chests within range.
/// </summary>
public static class BuildMaterials
{
    /// <summary>
    /// Reused scratch list for one chest's matching stacks in Take, cleared before each chest.
    /// </summary>
    private static readonly List<ItemDrop.ItemData> Stacks = new();
    private static readonly Dictionary<string, int> InChests = new();

    /// <summary>Every build piece the player may currently construct, across known piece tables.</summary>
    public static List<Piece> Known(Player player)
    {
        var pieces = new List<Piece>();
        // A piece can sit in more than one tool's table, so prefab names already added are
        // skipped.
        var seen = new HashSet<string>();
        if (!player || !ObjectDB.instance)
        {
            return pieces;
        }
        foreach (var itemPrefab in ObjectDB.instance.m_items)
        {
            // Only item prefabs that have a build-piece table contribute pieces.
            var table = itemPrefab ? itemPrefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            if (table == null)
            {
                continue;
            }
            foreach (var pieceObj in table.m_pieces)
            {
                var piece = pieceObj ? pieceObj.GetComponent<Piece>() : null;
                // Pieces that are disabled, cost nothing or have a recipe the player hasn't
                // learned are left out.
                if (piece && piece.m_enabled && piece.m_resources is { Length: > 0 }
                    && player.IsRecipeKnown(piece.m_name) && seen.Add(pieceObj.name))
                {
                    pieces.Add(piece);
                }
            }
        }
        return pieces;
    }

    /// <summary>Catalogs, chest-side, what every container in range holds - so missing goals say what a chest can cover.</summary>
    public static void Survey(Player player)
    {
        InChests.Clear();
        if (!player)
        {
            return;
        }
        AutoStore.Gather(player.transform.position, ModConfig.TakeBuildRange.Value);
        foreach (var (chest, _) in AutoStore.Found)
        {
            foreach (var stack in chest.GetInventory().GetAllItems())
            {
                // Counts are keyed by the shared, unlocalised item name and summed across all
                // chests, so chests holding 30 and 20 of one item give 50.
                InChests.TryGetValue(stack.m_shared.m_name, out var have);
                InChests[stack.m_shared.m_name] = have + stack.m_stack;
            }
        }
    }

    public static int Chests(string name)
    {
        return InChests.GetValueOrDefault(name, 0);
    }

    /// <summary>Whether the player carries, or can fetch from chests in range, enough to build requested count.</summary>
    public static bool Enough(Player player, Piece piece, int count)
    {
        var inv = player.GetInventory();
        foreach (var req in piece.m_resources)
        {
            if (req?.m_resItem == null || req.m_amount <= 0)
            {
                continue;
            }
            var shared = req.m_resItem.m_itemData.m_shared;
            // Carried plus surveyed counts must cover the per-piece amount times count. At 4 per
            // piece for 3 pieces the need is 12, so 5 carried and 8 in chests passes.
            if (inv.CountItems(shared.m_name) + Chests(shared.m_name) < req.m_amount * count)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>Moves exactly what the build recipe requires into the player, for every resource, in one pass.</summary>
    public static string Take(Player player, Piece piece, int count)
    {
        if (!ModConfig.TakeBuildMaterials.Value)
        {
            return "Taking build materials from chests is off on this server.";
        }
        var inv = player.GetInventory();
        AutoStore.Gather(player.transform.position, ModConfig.TakeBuildRange.Value);
        var taken = new List<string>();
        var missing = new List<string>();
        var full = false;
        foreach (var req in piece.m_resources)
        {
            if (req?.m_resItem == null || req.m_amount <= 0)
            {
                continue;
            }
            var shared = req.m_resItem.m_itemData.m_shared;
            // Only the shortfall is fetched. At 4 per piece × 3 pieces with 5 carried, need is 7;
            // a requirement that is already covered is skipped.
            var need = req.m_amount * count - inv.CountItems(shared.m_name);
            if (need <= 0)
            {
                continue;
            }
            var got = 0;
            foreach (var (chest, _) in AutoStore.Found)
            {
                if (got >= need || full)
                {
                    break;
                }
                var chestInv = chest.GetInventory();
                // Matching stacks are copied out first, so removing from the chest below doesn't
                // change the list being enumerated.
                Stacks.Clear();
                foreach (var stack in chestInv.GetAllItems())
                {
                    if (stack.m_shared.m_name == shared.m_name)
                    {
                        Stacks.Add(stack);
                    }
                }
                foreach (var stack in Stacks)
                {
                    // A stack gives at most what is still needed. With need 7 and stacks of 5 and
                    // 10, first 5 and then 2 are moved.
                    var move = Mathf.Min(need - got, stack.m_stack);
                    var clone = stack.Clone();
                    clone.m_stack = move;
                    // Checked on a clone sized to the move, before the chest is touched. Once the
                    // inventory can't take it, full stops every remaining chest and resource.
                    if (!inv.CanAddItem(clone))
                    {
                        full = true;
                        break;
                    }
                    // The chest's network view is claimed before its inventory is changed.
                    if (!chest.m_nview.IsOwner())
                    {
                        chest.m_nview.ClaimOwnership();
                    }
                    // The item is added before it is removed, so a failed add leaves the chest
                    // unchanged.
                    if (!inv.AddItem(clone))
                    {
                        full = true;
                        break;
                    }
                    chestInv.RemoveItem(stack, move);
                    got += move;
                    if (got >= need)
                    {
                        break;
                    }
                }
            }
            var name = Localization.instance.Localize(shared.m_name);
            if (got > 0)
            {
                taken.Add($"{name} ×{got}");
            }
            if (got < need)
            {
                missing.Add($"{name} ×{need - got}");
            }
            // After the inventory fills, later resources are neither taken nor listed as missing.
            if (full)
            {
                break;
            }
        }
        Survey(player);
        var what = (count > 1 ? $"{count}× " : "") + Localization.instance.Localize(piece.m_name);
        // Both lists stay empty only when every requirement was already carried.
        if (taken.Count == 0 && missing.Count == 0)
        {
            return "You already carry enough for " + what + ".";
        }
        var msg = taken.Count > 0
            ? "Taken for " + what + ": " + string.Join(", ", taken) + "."
            : string.Format("Nothing for {0} in chests within {1:0} m.", what, ModConfig.TakeBuildRange.Value);
        // Inventory full is reported instead of the missing list, because that list is cut short
        // when the loop stops.
        if (full)
        {
            msg += " <color=#f98>Inventory full.</color>";
        }
        else if (missing.Count > 0)
        {
            msg += " <color=#f98>Still missing: " + string.Join(", ", missing) + ".</color>";
        }
        return msg;
    }
}
