/*
 * Defines seven Dead Branch consumables, one per biome, each crafted at the workbench from that
 * biome's trophies and materials once vanilla prefabs are ready. MvpOf maps a branch prefab, or
 * the RO_SealOfMorroc item, to the MVP it summons and gives null for anything else.
 * DeadBranchUsePatch uses that null to tell summon items from food. For a summon item it skips
 * Player.ConsumeItem and, for the local player only, passes the MVP to RoMvps.Call. UseUp removes
 * one matching item from the local inventory.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using RagnarokJobs.Creatures;

namespace RagnarokJobs.Items;

/// <summary>
/// A Dead Branch per forest, made at any workbench from that forest's vanilla trophies and materials - the branch is the item,
/// breaking it is what summons that forest's MVP.
/// </summary>
public static class DeadBranches
{
    public const string BlackForest = "RO_DeadBranchBlackForest";
    public const string Swamp = "RO_DeadBranchSwamp";
    public const string Mountain = "RO_DeadBranchMountain";
    public const string Plains = "RO_DeadBranchPlains";
    public const string Mistlands = "RO_DeadBranchMistlands";
    public const string Ashlands = "RO_DeadBranchAshlands";
    public const string DeepNorth = "RO_DeadBranchDeepNorth";

    public static void Register()
    {
        VanillaPrefabs.WhenReady(AddItems);
    }

    private static void AddItems()
    {
        Add(BlackForest, "Dead Branch: Black Forest",
            "A withered branch from the Black Forest, gnarled and cold to the touch. Something old sleeps in its dead wood. Break it in the Black Forest to wake it.",
            new[]
            {
                new RequirementConfig(Trophy("Bjorn", "TrophyBjorn"), 1, 0, false),
                new RequirementConfig("TrophyGreydwarfShaman", 1, 0, false),
                new RequirementConfig("RoundLog", 3, 0, false),
                new RequirementConfig("FineWood", 3, 0, false)
            });
        Add(Swamp, "Dead Branch: Swamp",
            "A drowned branch from the Swamp, black with bog water and never dry. Something that went down with its ship sleeps in it. Break it in the Swamp to wake it.",
            new[]
            {
                new RequirementConfig("TrophyDraugr", 1, 0, false),
                new RequirementConfig("TrophyWraith", 1, 0, false),
                new RequirementConfig("ElderBark", 3, 0, false),
                new RequirementConfig("FineWood", 3, 0, false)
            });
        Add(Mountain, "Dead Branch: Mountains",
            "A frozen branch from the Mountains, rimed white and colder than the snow round it. Something hungry howls in it when the wind dies. Break it in the Mountains to wake it.",
            new[]
            {
                new RequirementConfig(Trophy("Wolf", "TrophyWolf"), 1, 0, false),
                new RequirementConfig("TrophyCultist", 1, 0, false),
                new RequirementConfig("FreezeGland", 3, 0, false),
                new RequirementConfig("FineWood", 3, 0, false)
            });
        Add(Plains, "Dead Branch: Plains",
            "A sun-bleached branch from the Plains, hung with Fuling charms and scored by tusks. War drums beat in it when the grass is still. Break it in the Plains to wake it.",
            new[]
            {
                new RequirementConfig("TrophyGoblin", 1, 0, false),
                new RequirementConfig("TrophyGoblinShaman", 1, 0, false),
                new RequirementConfig("BlackMetal", 3, 0, false),
                new RequirementConfig("FineWood", 3, 0, false)
            });
        Add(Mistlands, "Dead Branch: Mistlands",
            "A blue-grey branch from the Mistlands, flecked with gold where something crawled over it. A chittering comes from inside when you hold it to your ear. Break it in the Mistlands to wake it.",
            new[]
            {
                new RequirementConfig("TrophySeeker", 1, 0, false),
                new RequirementConfig("TrophySeekerBrute", 1, 0, false),
                new RequirementConfig("YggdrasilWood", 3, 0, false),
                new RequirementConfig("FineWood", 3, 0, false)
            });
        Add(Ashlands, "Dead Branch: Ashlands",
            "A charred branch from the Ashlands, black as coal, embers still glowing in its cracks. It never cools, and something vast gnaws at it from within. Break it in the Ashlands to wake it.",
            new[]
            {
                new RequirementConfig("TrophyAsksvin", 1, 0, false),
                new RequirementConfig("TrophyCharredMage", 1, 0, false),
                new RequirementConfig("Blackwood", 3, 0, false),
                new RequirementConfig("FineWood", 3, 0, false)
            });
        Add(DeepNorth, "Dead Branch: Deep North",
            "A frozen branch from the Deep North, white with frost and humming like a struck shield. Somewhere in it a gale is howling and wolves answer. Break it in the Deep North to wake it.",
            new[]
            {
                new RequirementConfig("TrophyFallenValkyrie", 1, 0, false),
                new RequirementConfig("FreezeGland", 5, 0, false),
                new RequirementConfig("FlametalNew", 3, 0, false),
                new RequirementConfig("FineWood", 3, 0, false)
            });
    }

    private static void Add(string prefab, string name, string description, RequirementConfig[] recipe)
    {
        // A prefab that VanillaPrefabs.Existing reports is not registered a second time.
        if (VanillaPrefabs.Existing(prefab))
        {
            return;
        }
        var item = new CustomItem(prefab, "Resin", new ItemConfig
        {
            Name = name,
            Description = description,
            CraftingStation = "piece_workbench",
            Requirements = recipe
        });
        var data = item.ItemDrop.m_itemData.m_shared;
        // Marked consumable so that using the item goes through Player.ConsumeItem, where
        // DeadBranchUsePatch takes over.
        data.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        data.m_maxStackSize = 5;
        data.m_weight = 1f;
        data.m_teleportable = true;
        JobWeapons.SetIcon(item);
        EddgaItems.ShowModel(item.ItemPrefab, prefab);
        ItemManager.Instance.AddItem(item);
    }

    /// <summary>A creature's own trophy drop, picked off its prefab rather than hardcoded against it - if none is found, the fallback is used.</summary>
    private static string Trophy(string creature, string fallback)
    {
        // Any missing link (prefab, CharacterDrop or drop list) leaves drops null and leads to the
        // fallback.
        var drops = PrefabManager.Instance.GetPrefab(creature)?.GetComponent<CharacterDrop>()?.m_drops;
        // The first drop whose prefab name starts with Trophy is taken. A creature with several
        // such drops yields the earliest in its list.
        var found = drops?.Find(d => d.m_prefab && d.m_prefab.name.StartsWith("Trophy"))?.m_prefab.name;
        if (found == null)
        {
            Plugin.Log.LogWarning($"{creature}'s trophy not found among its drops: the Dead Branch asks for {fallback}");
        }
        return found ?? fallback;
    }

    /// <summary>The MVP a Dead Branch summons here, by its prefab - null for anything that is not a Dead Branch,
    /// so the use-patch leaves normal consumable eating alone.</summary>
    public static RoMvpDef MvpOf(ItemDrop.ItemData item)
    {
        // A null item, or one with no drop prefab, gives a null name that falls through the switch
        // to null.
        var prefab = item?.m_dropPrefab ? item.m_dropPrefab.name : null;
        // The seal is checked before the switch. It is not one of the seven branches registered
        // here but summons in the same way.
        if (prefab == "RO_SealOfMorroc")
        {
            return SatanMorroc.Mvp;
        }
        return prefab switch
        {
            BlackForest => Eddga.Mvp,
            Swamp => Drake.Mvp,
            Mountain => Garm.Mvp,
            Plains => OrcLord.Mvp,
            Mistlands => GoldenThiefBug.Mvp,
            Ashlands => Nidhoggr.Mvp,
            DeepNorth => StormyKnight.Mvp,
            _ => null
        };
    }

    /// <summary>Removes one item that summons the given MVP from the local player's inventory.</summary>
    public static void UseUp(RoMvpDef mvp)
    {
        var inv = Player.m_localPlayer ? Player.m_localPlayer.GetInventory() : null;
        // Takes the first item in the inventory whose MvpOf compares equal to the given MVP, so
        // each summon item is matched by its MVP.
        var item = inv?.GetAllItems().Find(i => MvpOf(i) == mvp);
        if (item != null)
        {
            // Only one is removed, even from a stack; with no match nothing happens.
            inv.RemoveItem(item, 1);
        }
    }
}

/// <summary>Dead Branches behave differently from every other consumable on right-click: they do not eat, they summon.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
public static class DeadBranchUsePatch
{
    /// <summary>
    /// Returning true leaves every non-summon item to the game's own consume logic.
    /// </summary>
    private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
    {
        var mvp = DeadBranches.MvpOf(item);
        if (mvp == null)
        {
            return true;
        }
        // Setting __result to false tells the caller nothing was consumed, and returning false
        // skips the original method, so the item isn't eaten here.
        __result = false;
        // Only the local player starts a summon; for any other player the item is still not
        // consumed.
        if (__instance == Player.m_localPlayer)
        {
            RoMvps.Call(mvp, __instance);
        }
        return false;
    }
}
