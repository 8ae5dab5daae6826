using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>Each pass of Eddga's sweep deals half: the damage multiplier is halved unless it is
/// already at or below half.</summary>
[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
public static class EddgaSweepPatch
{
    public const float Backswing = 0.5f;
    private static void Prefix(Attack __instance)
    {
        var w = __instance.m_weapon;
        // Only the sweep weapon is changed; a null weapon or drop prefab skips it.
        if (w?.m_dropPrefab == null || w.m_dropPrefab.name != "RO_Eddga_sweep")
            return;
        // Keeps passes from compounding: 1.0 becomes 0.5 once and then stays; a multiplier already
        // at or below 0.5 is left unchanged.
        if (__instance.m_damageMultiplier <= Backswing)
            return;                          // already halved
        __instance.m_damageMultiplier *= Backswing;
    }
}
