/*
 * Adds a flat 10 to the stamina total that Player.GetTotalFoodValue reports, after the original
 * method has run.
 */
using HarmonyLib;

namespace RagnarokJobs.Items;

/// <summary>The Captain hat is +10 stamina.</summary>
[HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
public static class CaptainHatStaminaPatch
{
    /// <summary>
    /// Runs after higher-priority postfixes, so the bonus is added to their already adjusted
    /// stamina.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Player __instance, ref float stamina)
    {
        // When Worn returns false, the stamina total passes through unchanged.
        if (DrakeItems.Worn(__instance))
            stamina += 10f;
    }
}
