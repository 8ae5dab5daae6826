using RagnarokJobs.Creatures;
using RagnarokJobs.Dev;
using RagnarokJobs.SkillSystem;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Patches;

/// <summary>
/// Monster scaling: +30% health and +30% damage on wild monsters, and double health for
/// monsters with an element resistance. Players, tamed creatures and the mod's own bosses are
/// left alone.
/// </summary>
public static class WorldScaling
{
    public const float HealthMultiplier = 1.3f;
    public const float DamageMultiplier = 1.3f;
    public const float LateHealthMultiplier = 2f;

    public static float HealthFor(Character c)
    {
        // Monsters with an element resistance get 2× health instead of 1.3×; the two do not stack.
        return SkillDamage.ElementResist(c) > 0f ? LateHealthMultiplier : HealthMultiplier;
    }

    /// <summary>The mod's own bosses are not scaled.</summary>
    public static bool Exempt(Character c)
    {
        // Only RO_ named creatures can be exempt, and only if their data marks them as a boss.
        if (c.name.StartsWith("RO_"))
            return RoMobs.Of(c)?.Boss ?? false;
        return false;
    }

    /// <summary>Scaling is on in the config and the world's global key is set.</summary>
    public static bool Active =>
        ModConfig.MobScaling.Value && ZoneSystem.instance != null &&
        ZoneSystem.instance.GetGlobalKey((GlobalKeys)42);
}

/// <summary>
/// Scales monster health while scaling is active; mortal training dummies are scaled whenever
/// the config allows it.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealthBase))]
public static class WorldScalingHealthPatch
{
    private static void Postfix(Character __instance, ref float __result)
    {
        if (__instance.IsPlayer() || __instance.IsTamed() || WorldScaling.Exempt(__instance))
            return;

        // The && binds tighter than ||: a mortal dummy is scaled whenever the config flag is on,
        // even without the world key.
        if (WorldScaling.Active || ModConfig.MobScaling.Value && TrainingDummy.IsMortal(__instance))
            __result *= WorldScaling.HealthFor(__instance);
    }
}

/// <summary>
/// Scales the damage of monster attacks while scaling is active.
/// </summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.ModifyDamage))]
public static class WorldScalingDamagePatch
{
    private static void Postfix(Attack __instance, HitData hitData)
    {
        Humanoid attacker = __instance.m_character;
        if (attacker != null && !attacker.IsPlayer() && !attacker.IsTamed() &&
            !WorldScaling.Exempt(attacker) && WorldScaling.Active)
            hitData.m_damage.Modify(WorldScaling.DamageMultiplier);
    }
}
