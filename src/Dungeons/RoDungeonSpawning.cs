using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using SoftReferenceableAssets;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RagnarokJobs.Dungeons;

/// <summary>
/// Places dungeon gates while the server generates zones.
///
/// A zone without locations whose biome has a dungeon draws, from the world seed and
/// the zone, a chance of <see cref="Chance"/>. A gate is never placed within
/// <see cref="Spacing"/> metres of another one. Up to twelve spots around the zone
/// centre are tried; the first that lies in the dungeon's biome, high enough above the
/// water and flat enough within <see cref="Radius"/> metres gets the gate registered.
/// </summary>
[HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PlaceLocations))]
internal static class RoDungeonSpawning
{
    private const float Chance = 0.03f;
    private const float Spacing = 400f;
    private const float Radius = 9f;

    private static readonly List<Vector3> Gates = new();
    private static ZoneSystem _cachedFor;

    private static void Prefix(ZoneSystem __instance, Vector2s zoneID, Vector3 zoneCenterPos)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || WorldGenerator.instance == null)
        {
            return;
        }
        // Zones that already hold any location never get a gate.
        if (__instance.m_locationInstances.ContainsKey(zoneID))
        {
            return;
        }
        WorldGenerator wg = WorldGenerator.instance;
        Heightmap.Biome biome = wg.GetBiome(zoneCenterPos.x, zoneCenterPos.z);
        DungeonDef def = null;

        foreach (DungeonDef d in DungeonDefs.All)
        {
            // When several dungeons share a biome, the last one in the list is used.
            if (d.Biome == biome)
            {
                def = d;
            }
        }

        if (def == null)
        {
            return;
        }

        // About 3 zones in 100 of a dungeon's biome draw a gate.
        if (Hash(wg.GetSeed(), zoneID.x, zoneID.y, 0) >= Chance)
        {
            return;
        }

        ZoneSystem.ZoneLocation location = Location(__instance, def);
        if (location == null)
        {
            return;
        }

        List<Vector3> gates = GateSpots(__instance);
        foreach (Vector3 g in gates)
        {
            // Spacing is measured on the ground plane only; height differences do not count.
            if ((Flat(g - zoneCenterPos)).sqrMagnitude < Spacing * Spacing)
            {
                return;
            }
        }

        for (int attempt = 1; attempt <= 12; attempt++)
        {
            // Each try moves up to 25 metres each way from the zone centre, with two salts per try
            // so x and z draw apart.
            Vector3 p = zoneCenterPos + new Vector3(
                (Hash(wg.GetSeed(), zoneID.x, zoneID.y, attempt * 2) - 0.5f) * 50f,
                0f,
                (Hash(wg.GetSeed(), zoneID.x, zoneID.y, attempt * 2 + 1) - 0.5f) * 50f);
            if (!Fits(wg, __instance, p, def))
            {
                continue;
            }
            p.y = wg.GetHeight(p.x, p.z);
            Register(__instance, location, p);
            // The new gate goes into the cache at once, so zones generated later keep their
            // distance from it.
            gates.Add(p);
            Plugin.Log.LogInfo($"Dungeons: a {def.Name} gate came up at {p.x:0}, {p.z:0} (zone {zoneID.x}, {zoneID.y})");
            return;
        }
    }

    internal static bool Fits(WorldGenerator wg, ZoneSystem zs, Vector3 p, DungeonDef def)
    {
        if (wg.GetBiome(p.x, p.z) != def.Biome)
        {
            return false;
        }

        float c = wg.GetHeight(p.x, p.z);
        if (c - zs.m_waterLevel < def.MinAltitude)
        {
            return false;
        }

        float lowest = c;
        float highest = c;
        for (int i = 0; i < 8; i++)
        {
            float a = i * Mathf.PI / 4f;
            float h = wg.GetHeight(p.x + Mathf.Cos(a) * Radius, p.z + Mathf.Sin(a) * Radius);
            // Points on the rim may lie as low as half the minimum altitude, allowing a gentle
            // slope down toward water.
            if (h - zs.m_waterLevel < def.MinAltitude * 0.5f)
            {
                return false;
            }
            lowest = Mathf.Min(lowest, h);
            highest = Mathf.Max(highest, h);
        }
        // Across the centre and the eight rim points 9 metres out, the height may vary by no more
        // than MaxTerrainDelta.
        return highest - lowest <= def.MaxTerrainDelta;
    }

    internal static ZoneSystem.ZoneLocation Location(ZoneSystem zs, DungeonDef def)
    {
        if (AccessTools.Method(typeof(ZoneSystem), "GetLocation", new[] { typeof(string) })?.Invoke(zs, new object[] { def.Location })
                is not ZoneSystem.ZoneLocation location
            || !location.m_enable
            || !location.m_prefab.IsValid)
        {
            return null;
        }

        return location;
    }

    internal static void Register(ZoneSystem zs, ZoneSystem.ZoneLocation location, Vector3 pos)
    {
        AccessTools.Method(typeof(ZoneSystem), "RegisterLocation",
        [
            typeof(ZoneSystem.ZoneLocation), typeof(Vector3), typeof(bool)
        ])?.Invoke(zs, new object[] { location, pos, false });
    }

    internal static List<Vector3> GateSpots(ZoneSystem zs)
    {
        // The list is rebuilt only when a different ZoneSystem is seen, as when a new world loads.
        if (_cachedFor == zs)
        {
            return Gates;
        }

        _cachedFor = zs;
        Gates.Clear();
        foreach (ZoneSystem.LocationInstance li in zs.m_locationInstances.Values)
        {
            if (li.m_location != null && DungeonDefs.Find(li.m_location.m_prefabName) != null)
            {
                Gates.Add(li.m_position);
            }
        }
        return Gates;
    }

    private static Vector3 Flat(Vector3 v) => new(v.x, 0f, v.z);

    // A small integer hash in [0, 1) — the world seed mixed with the zone and a
    // salt, so a given zone always draws the same numbers.
    private static float Hash(int seed, int x, int y, int salt)
    {
        unchecked
        {
            // Multiplying by large odd constants with wrap-around mixes the seed, zone and salt
            // into all 32 bits.
            uint h = (uint)(seed * 374761393 + x * 668265263 + y * (int)2246822519L + salt * (long)3266489917L);
            h = (h ^ (h >> 13)) * 1274126177u;
            // The low 24 bits are divided by 2^24, giving a value in [0, 1).
            return ((h ^ (h >> 16)) & 0xFFFFFFu) / 16777216f;
        }
    }
}
