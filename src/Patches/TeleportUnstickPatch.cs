using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Patches;

/// <summary>
/// Releases a teleport that is still waiting after 12 s although the target zone is loaded
/// and has a floor, and logs the objects there that were never instantiated.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdateTeleport))]
public static class TeleportUnstickPatch
{
    private const float GiveUp = 12f;

    private static void Postfix(Player __instance)
    {
        // Only the local player, and only after the teleport has waited 12 s.
        if (!__instance.m_teleporting || __instance != Player.m_localPlayer || __instance.m_teleportTimer < GiveUp) return;

        var target = __instance.m_teleportTargetPos;
        // Release only when the destination is really ready. An unloaded zone or a missing floor
        // means the wait is genuine.
        if (!ZoneSystem.instance.IsZoneLoaded(target) || !ZoneSystem.instance.FindFloor(target, out _)) return;

        Plugin.Log.LogWarning($"Teleport to {target} stuck, released. " +
                              $"Objects never made: {Missing(target)}");
        // Clearing both the timer and the flag ends the teleport state. ResetCloth avoids cloth
        // stretched from the old position.
        __instance.m_teleportTimer = 0f;
        __instance.m_teleporting = false;
        __instance.ResetCloth();
    }

    /// <summary>
    /// The valid ZDOs in the target's zone that have no instance, grouped by prefab and height,
    /// at most ten groups.
    /// </summary>
    private static string Missing(Vector3 point)
    {
        var scene = ZNetScene.instance;
        var zdos = new System.Collections.Generic.List<ZDO>();
        // Searches only the zone that holds the target point.
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0), zdos, null);
        var never = zdos.Where(z => scene.IsPrefabZDOValid(z) && !scene.FindInstance(z))
            .Select(z =>
            {
                var p = scene.GetPrefab(z.GetPrefab());
                return $"{(p ? p.name : z.GetPrefab().ToString())} y{z.GetPosition().y:0}";
            }).GroupBy(n => n).Select(g => $"{g.Key} x{g.Count()}").Take(10).ToList();
        // The ZDOs can finish instantiating between the stuck check and this scan, so an empty
        // result is reported rather than an empty list.
        return never.Count > 0 ? string.Join(", ", never) : "none (it cleared just now)";
    }
}
