using HarmonyLib;
using RagnarokJobs.Dev;
using UnityEngine;

namespace RagnarokJobs.Patches;

/// <summary>
/// Configures the Training Dummy the moment its character exists, before anything can
/// read its stats.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
public static class DummyAwakePatch
{
    private static void Postfix(Character __instance)
    {
        // Runs in Awake so max health and other values are set before the first read.
        if (TrainingDummy.IsDummy(__instance))
            TrainingDummy.Configure(__instance);
    }
}

/// <summary>
/// A dummy runs no AI.
/// </summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
public static class DummyNoAiPatch
{
    private static bool Prefix(BaseAI __instance, ref bool __result)
    {
        if (!TrainingDummy.IsDummy(__instance.m_character))
            return true;
        // A false result with the original skipped means the AI neither moves nor attacks.
        __result = false;
        return false;
    }
}

/// <summary>
/// Records the damage a dummy takes. A mortal dummy counts the health it lost, noting whether
/// the hit killed it. An immortal dummy counts the larger of the health lost and the hit's total
/// damage, then heals back to full.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
public static class DummyDamagePatch
{
    /// <summary>
    /// Health before the hit is carried into the postfix through __state.
    /// </summary>
    private static void Prefix(Character __instance, out float __state)
    {
        __state = __instance.GetHealth();
    }

    private static void Postfix(Character __instance, HitData hit, float __state)
    {
        if (!TrainingDummy.IsDummy(__instance))
            return;

        if (TrainingDummy.IsMortal(__instance))
        {
            float total = __state - __instance.GetHealth();
            // Hits that cost no health, such as blocked or fully resisted hits, are not recorded.
            if (total <= 0f)
                return;
            DummyStats dm = __instance.GetComponent<DummyStats>();
            if (dm == null)
                return;
            dm.Record(hit, total, __instance.GetHealth() <= 0f);
            return;
        }

        // The larger value is used because health lost can be capped by the remaining health; for
        // example a 500 damage hit on 300 health records 500.
        float cut = Mathf.Max(__state - __instance.GetHealth(), hit.GetTotalDamage());
        // The dummy heals after every hit, so an immortal one never dies.
        __instance.SetHealth(__instance.GetMaxHealth());
        if (cut > 0f)
            __instance.GetComponent<DummyStats>()?.Record(hit, cut, false);
    }
}

/// <summary>
/// A dummy is a sandbag and does not fight back: hits from a dummy are dropped.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class DummyNoDamageDealtPatch
{
    private static bool Prefix(HitData hit)
    {
        Character attacker = hit?.GetAttacker();
        // Returning false drops the hit entirely; a hit with no attacker always goes through.
        return attacker == null || !TrainingDummy.IsDummy(attacker);
    }
}
