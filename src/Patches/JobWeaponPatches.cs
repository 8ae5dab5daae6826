using HarmonyLib;
using RagnarokJobs.Jobs;
using RagnarokJobs.Items;

namespace RagnarokJobs.Patches;

/// <summary>
/// Job Weapons cannot be crafted new: only upgrading one the player already has goes through.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
public static class JobWeaponCraftPatch
{
    private static bool Prefix(InventoryGui __instance)
    {
        Recipe recipe = __instance.m_craftRecipe;
        // Upgrades, which set m_craftUpgradeItem, and non-job items go through to normal crafting.
        if (recipe?.m_item == null || __instance.m_craftUpgradeItem != null ||
            !JobWeapons.IsUpgradable(recipe.m_item.gameObject.name))
            return true;

        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
            "Only Freya hands these out: you can upgrade yours, not forge a new one");
        return false;
    }
}

/// <summary>
/// A repairable Job Weapon can also be repaired at the Workbench.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CanRepair))]
public static class JobWeaponRepairPatch
{
    private static void Postfix(ItemDrop.ItemData item, ref bool __result)
    {
        // Only fills in where the game said no; an item that cannot be repaired at all stays that
        // way.
        if (__result || !JobWeapons.IsJobWeapon(item) || !item.m_shared.m_canBeReparied)
            return;

        CraftingStation station = Player.m_localPlayer ? Player.m_localPlayer.GetCurrentCraftingStation() : null;
        // The match is on the station's localization token, so only the Workbench is added.
        if (station != null && station.m_name == "$piece_workbench")
            __result = true;
    }
}
