using System;
using HarmonyLib;

namespace RagnarokJobs.Creatures
{
    /// <summary>
    /// A passive mob never finds an enemy.
    /// </summary>
    [HarmonyPatch(typeof(BaseAI), "FindEnemy")]
    public static class RoMobPassivePatch
    {
        private static bool Prefix(BaseAI __instance, ref Character __result)
        {
            // Null or false both let the original run, so only mobs defined as passive are
            // changed.
            if (RoMobs.Of(__instance)?.Passive != true)
            {
                return true;
            }

            // Skipping FindEnemy with a null result leaves a passive mob with no target.
            __result = null;
            return false;
        }
    }

    /// <summary>A passive mob ignores projectiles landing near it.</summary>
    [HarmonyPatch(typeof(MonsterAI), "RPC_OnNearProjectileHit")]
    public static class RoMobNearMissPatch
    {
        private static bool Prefix(MonsterAI __instance) => RoMobs.Of(__instance)?.Passive != true;
    }

    /// <summary>
    /// Routes a mob's attack and "ro_" signal triggers to its model; "ro_" signals are
    /// not passed on to the animator.
    /// </summary>
    [HarmonyPatch(typeof(ZSyncAnimation), "RPC_SetTrigger")]
    public static class RoMobAttackTriggerPatch
    {
        private static bool Prefix(ZSyncAnimation __instance, string name)
        {
            // An "ro_" trigger is a signal to the model; returning false for it keeps it from the
            // animator.
            var signal = name.StartsWith("ro_", StringComparison.Ordinal);
            var mob = RoMobs.Of(__instance);
            if (mob == null)
            {
                return true;
            }

            var human = RoHumanoid.Has(mob) && (name.StartsWith("swing", StringComparison.Ordinal) || name.Contains("secondary"));
            if (!signal && !human && !name.Contains("attack"))
            {
                // Other triggers pass on untouched unless they are one of the mob's attack
                // animations.
                if (mob.AttackTriggers?.Contains(name) != true)
                {
                    return true;
                }
            }

            var visual = __instance.GetComponentInChildren<RoMobVisual>();
            if (visual)
            {
                if (signal)
                {
                    visual.Signal(name);
                }
                else
                {
                    visual.Attack(name);
                }
            }

            // Attacks still reach the animator after the model plays them.
            return !signal;
        }
    }
}
