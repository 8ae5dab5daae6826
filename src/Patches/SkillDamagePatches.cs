using HarmonyLib;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Patches;

/// <summary>
/// Remembers the skill hit whose area is being spawned from a local player's projectile, for SkillAreaPatch.
/// </summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.SpawnOnHit))]
public static class SkillAreaSpawnPatch
{
    /// <summary>The cast's hit while its area is coming out of the projectile — null otherwise.</summary>
    internal static HitData Spawning;

    /// <summary>
    /// Set per SpawnOnHit and read synchronously by Aoe.Setup during the spawn. A non-skill or
    /// foreign projectile clears it so a stale hit never leaks.
    /// </summary>
    private static void Prefix(Projectile __instance)
        => Spawning = __instance.m_owner == Player.m_localPlayer && SkillDamage.IsSkillHit(__instance.m_originalHitData) ? __instance.m_originalHitData : null;

    /// <summary>
    /// A finalizer, so the value is cleared even if the spawn throws.
    /// </summary>
    private static void Finalizer() => Spawning = null;
}

[HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
public static class SkillAreaPatch
{
    // An area spawned by a skill cast deals the cast's own damage and status, with no per-level scaling.
    private static void Postfix(Aoe __instance)
    {
        var hit = SkillAreaSpawnPatch.Spawning;
        if (hit == null) return;  // not a skill cast

        __instance.m_damage = hit.m_damage;
        // The level is zeroed so the cast's damage isn't multiplied again by the area's level
        // scaling.
        __instance.m_damagePerLevel = default;
        __instance.m_level = 1;
        __instance.m_statusEffectHash = hit.m_statusEffectHash;
        __instance.m_statusEffectIfBossHash = 0;
        __instance.m_statusEffectIfPlayerHash = 0;
    }
}

/// <summary>
/// Concentration's charge: the draw fills over a shorter time, capped at the passive's share
/// of the weapon's minimum draw duration.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage))]
public static class ConcentrationDrawPatch
{
    private static void Postfix(Humanoid __instance, ref float __result)
    {
        // A draw that hasn't started or is already full is left alone, as are other characters.
        if (__result <= 0f || __result >= 1f || __instance != Player.m_localPlayer) return;
        var share = Passives.ConcentrationDrawShare(Player.m_localPlayer);
        if (share >= 1f) return;

        var weapon = __instance.GetCurrentWeapon();
        var attack = weapon.m_shared.m_attack;
        var full = attack.m_drawDurationMin;
        // Vanilla draw time shrinks from full to 20% with skill; the passive caps it further. With
        // full 2 s, skill 0.5 and share 0.6, the time is min(1.2, 1.2) = 1.2 s.
        var cap = Mathf.Min(Mathf.Lerp(full, full * 0.2f, __instance.GetSkillFactor(weapon.m_shared.m_skillType)), full * share);
        if (cap > 0f) __result = Mathf.Clamp01(__instance.m_attackDrawTime / cap);
    }
}

/// <summary>
/// Concentration's hold: once the draw is full, holding it drains no stamina.
/// </summary>
[HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawStaminaDrain))]
public static class ConcentrationHoldPatch
{
    private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
    {
        var player = Player.m_localPlayer;
        if (__result <= 0f || player == null || player.GetCurrentWeapon() != __instance) return;
        // A share below 1 means the passive is active. Drain stops only at a full draw with the
        // current weapon.
        if (Passives.ConcentrationDrawShare(player) < 1f && player.GetAttackDrawPercentage() >= 1f) __result = 0f;
    }
}

/// <summary>
/// Same hold, other half: while a full draw is held, the stamina regen wait keeps restarting.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdateAttackBowDraw))]
public static class ConcentrationHoldNoRegenPatch
{
    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer || __instance.m_attackDrawTime <= 0f) return;
        // Holding the regen timer at its delay keeps stamina from regenerating while the free hold
        // lasts.
        if (Passives.ConcentrationDrawShare(__instance) < 1f && __instance.GetAttackDrawPercentage() >= 1f)
            __instance.m_staminaRegenTimer = __instance.m_staminaRegenDelay;
    }
}
