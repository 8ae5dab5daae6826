using HarmonyLib;

namespace RagnarokJobs.Ui;

/// <summary>
/// Skips InventoryGui's own key handling while the loot filter is being typed in, so the
/// letters typed there aren't also read as inventory keys.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
public static class LootFilterTypingPatch
{
    /// <summary>
    /// Returning false from a Harmony prefix skips the original Update for that frame, so no
    /// inventory key handling runs while Typing is set.
    /// </summary>
    private static bool Prefix() => !LootFilterWindow.Typing;
}
