using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    /// <summary>
    /// On the owner, an MVP's death is handed to RoMvps; any other creature that a player
    /// kills reports activity at its position.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    public static class RoMvpDeathPatch
    {
        private static void Prefix(Character __instance)
        {
            // Only the owner handles a death, so it is processed once rather than on every peer.
            if (!__instance.m_nview || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;

            var mvp = RoMvps.Of(__instance);
            if (mvp != null)
            {
                RoMvps.OnMvpDeath(__instance, mvp);
                // An MVP's death is not also reported as activity.
                return;
            }

            // Only a player's killing blow counts, and player deaths are ignored.
            if (!__instance.IsPlayer() && __instance.m_lastHit?.GetAttacker() is Player)
                RoMvps.ReportActivity(__instance.transform.position);
        }
    }

    /// <summary>MVPs are never pushed back.</summary>
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyPushback), new[] { typeof(Vector3), typeof(float) })]
    public static class RoMvpNoPushbackPatch
    {
        // Returning false skips the original pushback for any MVP.
        private static bool Prefix(Character __instance) => RoMvps.Of(__instance) == null;
    }

    // Summoned adds drop nothing.
    [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.OnDeath))]
    public static class RoMvpSlaveDropPatch
    {
        private static bool Prefix(CharacterDrop __instance)
        {
            var nv = __instance.GetComponent<ZNetView>();
            // An object with no valid view keeps its normal drops.
            return !nv || !nv.IsValid() || !nv.GetZDO().GetBool(RoMvpBrain.SlaveKey, false);
        }
    }

    /// <summary>Hits by the local player on trees, logs, rocks and destructibles report
    /// activity at the struck object's position.</summary>
    [HarmonyPatch]
    public static class RoMvpActivityPatch
    {
        private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(TreeBase), nameof(TreeBase.Damage));
            yield return AccessTools.Method(typeof(TreeLog), nameof(TreeLog.Damage));
            yield return AccessTools.Method(typeof(MineRock), nameof(MineRock.Damage));
            yield return AccessTools.Method(typeof(MineRock5), nameof(MineRock5.Damage));
            yield return AccessTools.Method(typeof(Destructible), nameof(Destructible.Damage));
        }

        private static void Postfix(MonoBehaviour __instance, HitData hit)
        {
            // Only the local player's hits report, so each hit is reported once, by the peer that
            // struck it.
            if (hit != null && Player.m_localPlayer && hit.GetAttacker() == Player.m_localPlayer)
                RoMvps.ReportActivity(__instance.transform.position);
        }
    }

    /// <summary>MVPs and their summoned adds are never enemies of one another; tamed creatures
    /// and players are not part of the pack.</summary>
    [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    public static class RoMvpPackPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // Only clears hostility between two pack members; it never makes a pair hostile.
            if (__result && Pack(a) && Pack(b)) __result = false;
        }

        private static bool Pack(Character c)
        {
            // Tamed creatures and players are never pack, even if flagged as adds.
            if (!c || c.IsPlayer() || c.IsTamed()) return false;
            if (RoMvps.Of(c) != null) return true;
            var nv = c.m_nview;
            return nv && nv.IsValid() && nv.GetZDO().GetBool(RoMvpBrain.SlaveKey, false);
        }
    }
}
