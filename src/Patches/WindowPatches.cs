using HarmonyLib;
using TMPro;
using UnityEngine;

namespace RagnarokJobs.Patches;

/// <summary>
/// Esc closes our windows first. These run first so Menu and InventoryGui cannot see the key
/// once a window took it.
/// </summary>
[HarmonyPatch(typeof(Menu), nameof(Menu.Update))]
public static class MenuEscapePatch
{
    /// <summary>
    /// First priority so the key is consumed before the menu or inventory can act on it; a false
    /// return skips the whole Update for that frame.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix() => !Windows.TookEscape();
}

[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
public static class InventoryEscapePatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix() => !Windows.TookEscape();
}

/// <summary>
/// While one of our windows is open, the crosshair's hover label is cleared every frame.
/// </summary>
[HarmonyPatch(typeof(Hud), nameof(Hud.UpdateCrosshair))]
public static class HoverHiddenUnderWindowsPatch
{
    private static void Postfix(Hud __instance)
    {
        // The game sets the label in UpdateCrosshair, so clearing it afterwards wins for this
        // frame.
        if (!AnyOpen() || __instance.m_hoverName == null)
            return;
        __instance.m_hoverName.text = "";
    }

    internal static bool AnyOpen() => Windows.AnyOpen;
}

/// <summary>
/// While one of our windows is open, the local player hovers nothing, so clicks do not reach
/// the world.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdateHover))]
public static class HoverClearedUnderWindowsPatch
{
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer || !HoverHiddenUnderWindowsPatch.AnyOpen())
            return;
        // With nothing hovered, an interact press has nothing to act on.
        __instance.m_hovering = null;
        __instance.m_hoveringCreature = null;
    }
}
