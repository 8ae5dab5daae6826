using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Creatures;

/// Beelzebub's flying form can't be pushed below 40% of its maximum health: any hit that
/// would go past that floor is scaled down so it lands exactly on it.
[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
public static class BeelzebubFlyFloorPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        if (hit == null || __instance.IsPlayer() || RoMobs.Of(__instance) != Beelzebub.Fly) return;
        // The floor is how much health can still be lost before reaching 40% of max. For example,
        // with max 1000 and health 500 the floor is 100, so a 250 hit is scaled by 0.4 and lands
        // at 400.
        float floor = __instance.GetHealth() - __instance.GetMaxHealth() * 0.4f;
        float total = hit.GetTotalDamage();
        // Once already at or under 40% the floor is zero or negative, so the modifier is 0 and the
        // hit does nothing. The total > 0 check keeps zero-damage hits from dividing by zero.
        if (total > floor && total > 0f) hit.ApplyModifier(Mathf.Max(0f, floor) / total);
    }
}
