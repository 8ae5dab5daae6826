using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using RagnarokJobs;
using UnityEngine;

namespace RagnarokJobs.Dungeons
{
    /// <summary>
    /// Tops up the dungeon gates of a world. A gate is added only until its own quota is
    /// reached, and gates already in the world stay where they are.
    /// </summary>
    internal static class RoDungeonBackfill
    {
        /// <summary>Gates of each dungeon kind the world is topped up to.</summary>
        internal const int Quantity = 15;
        /// <summary>No new gate this close to one of the players' buildings.</summary>
        private const float HomeClearance = 150f;
        /// <summary>Apart from the gates already in the world and from our own.</summary>
        private const float Spacing = 400f;
        private const int Tries = 20000;
        private const float TickEvery = 2f;
        /// <summary>A pending gate is not built while a player is this close to it.</summary>
        private const float PopInDistance = 40f;

        private static float _nextTick;

        private static readonly System.Reflection.MethodInfo IsZoneGenerated =
            AccessTools.Method(typeof(ZoneSystem), "IsZoneGenerated");

        /// <summary>Tops up once the world's locations have been generated.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.ServerLoadWorld))]
        private static class AfterWorldLoad
        {
            private static void Postfix()
            {
                if (ZoneSystem.instance)
                    ZoneSystem.instance.GenerateLocationsCompleted += () => Run();
            }
        }

        /// <summary>Adds gates up to the quota; returns a line for each dungeon kind that got new ones.</summary>
        internal static List<string> Run()
        {
            var done = new List<string>();
            ZoneSystem zs = ZoneSystem.instance;
            WorldGenerator wg = WorldGenerator.instance;
            if (!zs || wg == null || !ZNet.instance || !ZNet.instance.IsServer()) return done;

            Dictionary<Vector2Int, List<Vector3>> homes = Homes();
            // The gates already in the world and those added here.
            List<Vector3> busy = RoDungeonSpawning.GateSpots(zs);
            for (int k = 0; k < DungeonDefs.All.Length; k++)
            {
                DungeonDef def = DungeonDefs.All[k];
                ZoneSystem.ZoneLocation loc = RoDungeonSpawning.Location(zs, def);
                if (loc == null) continue;
                int have = zs.m_locationInstances.Values.Count(li => li.m_location?.m_prefabName == def.Location);
                int added = 0;
                // Seeded from the world seed and the kind's index, so one world always tries the
                // same candidate spots in the same order for a kind, and each kind gets its own
                // sequence.
                var rng = new System.Random(wg.GetSeed() * 31 + k * 7919 + 17);
                // Stops at the quota or after Tries candidates, whichever comes first, so a kind
                // with little suitable land may end up with fewer than Quantity gates.
                for (int t = 0; t < Tries && have + added < Quantity; t++)
                {
                    double a = rng.NextDouble() * Mathf.PI * 2;
                    // The square root of a uniform draw spreads points evenly over the disc's
                    // area; a plain uniform radius would crowd them toward the centre. A draw of
                    // 0.25 gives half of MaxDistance.
                    float r = Mathf.Sqrt((float)rng.NextDouble()) * def.MaxDistance;
                    Vector3 p = new Vector3(Mathf.Cos((float)a) * r, 0, Mathf.Sin((float)a) * r);
                    if (wg.GetBiome(p.x, p.z, 0.02f, false) != def.Biome) continue;
                    // A zone holds at most one location instance, so a zone that already has one
                    // is skipped rather than overwritten.
                    if (zs.m_locationInstances.ContainsKey(ZoneSystem.GetZone(p))) continue;
                    if (!RoDungeonSpawning.Fits(wg, zs, p, def) || Near(busy, p, Spacing) ||
                        NearHome(homes, p)) continue;
                    p.y = wg.GetHeight(p.x, p.z);
                    RoDungeonSpawning.Register(zs, loc, p);
                    // Added at once so later candidates, of this kind and of the kinds after it,
                    // keep Spacing from it too.
                    busy.Add(p);
                    added++;
                }
                if (added > 0) done.Add($"{def.Name}: {added} new gates ({have} before)");
            }
            // Run fills the list anew each time, and the list is kept only in memory, so after a
            // restart it is empty until Run is called again.
            FindPending();
            if (done.Count > 0)
                Plugin.Log.LogInfo("Dungeons: topped up, " + string.Join("; ", done));
            return done;
        }

        // ---------- gates registered but not yet built ----------

        /// <summary>Where a gate is registered but not yet built. Does not survive a restart.</summary>
        private static readonly List<Vector2s> Pending = new List<Vector2s>();

        /// <summary>Checks the pending gates from the zone system's update.</summary>
        [HarmonyPatch(typeof(ZoneSystem), "Update")]
        private static class ZoneTick
        {
            private static void Postfix(ZoneSystem __instance) => Tick(__instance);
        }

        /// <summary>Gates not yet placed, in zones that are already generated.</summary>
        private static void FindPending()
        {
            Pending.Clear();
            ZoneSystem zs = ZoneSystem.instance;
            foreach (KeyValuePair<Vector2s, ZoneSystem.LocationInstance> kv in zs.m_locationInstances)
            {
                if (kv.Value.m_placed || kv.Value.m_location == null) continue;
                if (DungeonDefs.Find(kv.Value.m_location.m_prefabName) == null) continue;
                // Gates in zones not yet generated are left out here.
                if (Generated(zs, kv.Key)) Pending.Add(kv.Key);
            }
        }

        /// <summary>The gates not yet built.</summary>
        internal static int PendingCount => Pending.Count;

        /// <summary>Builds a pending gate once its zone is loaded and no player is near it.</summary>
        private static void Tick(ZoneSystem zs)
        {
            if (Pending.Count == 0 || Time.time < _nextTick ||
                !ZNet.instance || !ZNet.instance.IsServer()) return;
            _nextTick = Time.time + TickEvery;
            // Walks backwards so RemoveAt does not shift the entries still to be visited.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                Vector2s z = Pending[i];
                // Drops entries whose instance is gone or already built.
                if (!zs.m_locationInstances.TryGetValue(z, out ZoneSystem.LocationInstance li) || li.m_placed)
                {
                    Pending.RemoveAt(i);
                    continue;
                }
                if (!zs.IsZoneLoaded(z)) continue; // the zone is not loaded yet
                // Checks both the player objects and each peer's reference position, so a player
                // whose character is not present on this machine still holds off the build.
                if (!Player.GetAllPlayers().Any(p =>
                        Utils.DistanceXZ(p.transform.position, li.m_position) < PopInDistance) &&
                    !ZNet.instance.GetPeers().Any(p => Utils.DistanceXZ(p.GetRefPos(), li.m_position) < PopInDistance))
                {
                    Build(zs, z, li);
                    Pending.RemoveAt(i);
                }
            }
        }

        /// <summary>Places the gate's pieces in the ground, like the server does for its own gates.</summary>
        private static void Build(ZoneSystem zs, Vector2s zone, ZoneSystem.LocationInstance li)
        {
            DungeonDef def = DungeonDefs.Find(li.m_location.m_prefabName);
            Vector3 pos = li.m_position;
            // Uses the ground height now that the zone is loaded, in place of the generator height
            // stored at registration.
            pos.y = zs.GetGroundHeight(pos);

            // Clears trees, rocks and the like from the circle the location occupies.
            ClearYard(pos, li.m_location.m_exteriorRadius);

            // Without a def or with RandomRotation set, the gate turns by one of 16 steps of 22.5
            // degrees.
            Quaternion rot = def != null && !def.RandomRotation ? Quaternion.identity
                                                                : Quaternion.Euler(0f, UnityEngine.Random.Range(0, 16) * 22.5f, 0f);
            System.Reflection.MethodInfo spawn = AccessTools.Method(typeof(ZoneSystem), "SpawnLocation",
                new Type[] { typeof(ZoneSystem.ZoneLocation), typeof(int), typeof(Vector3),
                             typeof(Quaternion), typeof(ZoneSystem.SpawnMode), typeof(List<GameObject>), typeof(bool) });
            // If no method with this exact signature is found, the gate is not built and is not
            // marked placed, even though the caller drops it from the pending list.
            if (spawn == null) return;
            spawn.Invoke(zs, new object[] { li.m_location, UnityEngine.Random.Range(0, 99999), pos, rot,
                                            ZoneSystem.SpawnMode.Full, new List<GameObject>(), false });
            // Marked placed and written back so FindPending and Tick do not build it a second
            // time.
            li.m_placed = true;
            zs.m_locationInstances[zone] = li;
            Plugin.Log.LogInfo($"Dungeons: built the {def?.Name} gate at {pos.x:0}, {pos.z:0} in explored land");
        }

        /// <summary>Clears what is in the circle the location occupies.</summary>
        private static void ClearYard(Vector3 at, float radius)
        {
            Dictionary<ZDOID, ZDO> objects = RoDungeons.AllZdos();
            if (objects == null || !ZNetScene.instance) return;
            // One unit beyond the location radius, compared squared to avoid a square root.
            float r2 = (radius + 1f) * (radius + 1f);
            // Works on a copy, since destroying objects can change the dictionary while it is
            // being walked.
            foreach (ZDO zdo in objects.Values.ToList())
            {
                Vector3 pos = zdo.GetPosition();
                // Skips objects outside the circle, more than 30 units above or below the gate's
                // ground, or made by a player.
                if ((pos.x - at.x) * (pos.x - at.x) + (pos.z - at.z) * (pos.z - at.z) > r2 ||
                    Mathf.Abs(pos.y - at.y) > 30f || zdo.GetLong(ZDOVars.s_creator, 0L) != 0) continue;
                GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetPrefab());
                // Pieces, creatures and dropped items are never removed, even when they also carry
                // one of the components below.
                if (!prefab || prefab.GetComponent<Piece>() || prefab.GetComponent<Character>() ||
                    prefab.GetComponent<ItemDrop>()) continue;
                if (!prefab.GetComponent<TreeBase>() && !prefab.GetComponent<TreeLog>() &&
                    !prefab.GetComponent<MineRock>() && !prefab.GetComponent<MineRock5>() &&
                    !prefab.GetComponent<Destructible>() && !prefab.GetComponent<Pickable>()) continue;
                ZNetView view = ZNetScene.instance.FindInstance(zdo);
                // A loaded object is destroyed through the scene; an unloaded one has its ZDO
                // taken over by this session first so it can be destroyed.
                if (view) ZNetScene.instance.Destroy(view.gameObject);
                else { zdo.SetOwner(ZDOMan.GetSessionID()); ZDOMan.instance.DestroyZDO(zdo); }
            }
        }

        // ------------------------------------------------------------------ homes

        private const float Cell = 50f;

        /// <summary>
        /// Buckets player-made objects into 50-unit grid cells so NearHome only looks at nearby
        /// cells and not at every object in the world.
        /// </summary>
        private static Dictionary<Vector2Int, List<Vector3>> Homes()
        {
            var homes = new Dictionary<Vector2Int, List<Vector3>>();
            Dictionary<ZDOID, ZDO> zdos = RoDungeons.AllZdos();
            if (zdos == null) return homes;
            foreach (ZDO zdo in zdos.Values)
            {
                if (zdo.GetLong(ZDOVars.s_creator, 0L) == 0) continue; // pieces, not trees and stones
                Vector3 p = zdo.GetPosition();
                Vector2Int c = new Vector2Int(Mathf.FloorToInt(p.x / Cell), Mathf.FloorToInt(p.z / Cell));
                if (!homes.TryGetValue(c, out List<Vector3> list)) homes[c] = list = new List<Vector3>();
                list.Add(p);
            }
            return homes;
        }

        private static bool NearHome(Dictionary<Vector2Int, List<Vector3>> homes, Vector3 p)
        {
            // With HomeClearance 150 and Cell 50, r is 3, so a 7 by 7 block of cells around the
            // candidate is searched, which covers every point within 150 units.
            int r = Mathf.CeilToInt(HomeClearance / Cell);
            int cx = Mathf.FloorToInt(p.x / Cell);
            int cz = Mathf.FloorToInt(p.z / Cell);
            for (int dx = cx - r; dx <= cx + r; dx++)
                for (int dz = cz - r; dz <= cz + r; dz++)
                    if (homes.TryGetValue(new Vector2Int(dx, dz), out List<Vector3> list) &&
                        Near(list, p, HomeClearance)) return true;
            return false;
        }

        /// <summary>
        /// Measures distance in the XZ plane only; height is ignored.
        /// </summary>
        private static bool Near(List<Vector3> points, Vector3 p, float distance)
        {
            float d2 = distance * distance;
            foreach (Vector3 q in points)
                if ((q.x - p.x) * (q.x - p.x) + (q.z - p.z) * (q.z - p.z) < d2) return true;
            return false;
        }

        private static bool Generated(ZoneSystem zs, Vector2s zone)
            => (bool)IsZoneGenerated.Invoke(zs, new object[] { zone });
    }
}
