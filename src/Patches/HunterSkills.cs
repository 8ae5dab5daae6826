using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Patches
{
    // Players get the crow view, every other character the hunter status view.
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class HunterViewPatch
    {
        static void Postfix(Character __instance)
        {
            // Two characters can be the same only as Player or not, so every character gets
            // exactly one view.
            if (__instance is Player) __instance.gameObject.AddComponent<SkillSystem.CrowView>();
            else __instance.gameObject.AddComponent<SkillSystem.HunterStatusView>();
        }
    }

    // Rooted creatures (never players) cannot move.
    [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
    public static class SnareSpeedPatch
    {
        static void Postfix(SEMan __instance, ref float speed)
        {
            Character c = __instance.m_character;
            // Only the speed is zeroed. A player who is marked rooted is left unaffected.
            if (c != null && !(c is Player) && SkillSystem.HunterStatus.IsRooted(c)) speed = 0f;
        }
    }

    // Sleep: asleep AIs do nothing at all, and wake on any landed hit.
    [HarmonyPatch(typeof(BaseAI), "UpdateAI")]
    public static class SleepNoAiPatch
    {
        static bool Prefix(BaseAI __instance, ref bool __result)
        {
            if (!SkillSystem.HunterStatus.IsAsleep(__instance.m_character)) return true;
            // Movement is stopped before skipping, so the creature does not keep walking on its
            // last input.
            __instance.StopMoving();
            __result = false;
            return false;
        }
    }

    /// <summary>
    /// Hits of 0.1 total damage or less do not wake the target.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    public static class SleepWakePatch
    {
        static void Postfix(Character __instance, HitData hit)
        {
            if (hit != null && hit.GetTotalDamage() > 0.1f) SkillSystem.HunterStatus.Wake(__instance);
        }
    }

    // Blind monsters neither see nor hear, and drop their targets.
    [HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
    public static class BlindTargetPatch
    {
        /// <summary>
        /// The out parameters have to be set before any return, even when the original then runs
        /// and overwrites them.
        /// </summary>
        static bool Prefix(MonsterAI __instance, out bool canHearTarget, out bool canSeeTarget)
        {
            canHearTarget = false;
            canSeeTarget = false;
            if (!SkillSystem.HunterStatus.IsBlind(__instance.m_character)) return true;
            __instance.m_targetCreature = null;
            __instance.m_targetStatic = null;
            return false;
        }
    }

    // The local player's hits on other characters are scaled by the Hunter's race multiplier.
    [HarmonyPatch(typeof(Character), "Damage")]
    public static class RaceDamagePatch
    {
        /// <summary>
        /// Priority 600 runs this before normal-priority prefixes, so they see the scaled damage.
        /// </summary>
        [HarmonyPriority(600)]
        static void Prefix(Character __instance, HitData hit)
        {
            Player p = Player.m_localPlayer;
            // Self-hits and hits from any attacker other than the local player are left unscaled.
            if (p == null || hit == null || __instance == p || hit.GetAttacker() != p) return;
            float m = SkillSystem.Hunter.RaceMultiplier(p, __instance);
            // Modify scales every damage type by m.
            if (m != 1f) hit.m_damage.Modify(m);
        }
    }

    // Each projectile burst the local player fires is reported to Fear.
    [HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
    public static class FearBreezePatch
    {
        static void Postfix(Attack __instance)
        {
            if (__instance.m_character is Player p && p == Player.m_localPlayer) SkillSystem.Hunter.Fear.OnFired(p, __instance);
        }
    }
}
