/*
 * Adds a separate list of Black Forest skeleton spawns to every SpawnSystem, copied from the
 * enabled vanilla Skeleton entries. A Harmony postfix on SpawnSystem.Awake calls Attach, which
 * drops any old copy of the list, builds it and appends it. Build caches the vanilla entries and
 * creates the list object once, and Apply refills the list from that cache whenever MobScaling
 * changes. Detach strips and destroys the list; a later Attach rebuilds it from the cached
 * entries.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    // Extra Black Forest skeleton spawns in a list of their own, built from the vanilla Skeleton entries:
    // a night copy with twice Valheim's max and a day copy with Valheim's numbers. Both follow the MobScaling setting.
    public static class SkeletonSpawns
    {
        /// <summary>
        /// Lists are matched by this name when removing, so an attach never leaves two copies in
        /// one system.
        /// </summary>
        private const string ListName = "RO_SkeletonSpawns";
        /// <summary>
        /// One list object is added to every system, and the vanilla entries are read once from
        /// whichever system first has them.
        /// </summary>
        private static SpawnSystemList _list;
        private static SpawnSystem.SpawnData[] _vanilla;

        // Night copy holds twice Valheim's max
        private const float NightDensity = 2f;

        public static void Attach(SpawnSystem system)
        {
            system.m_spawnLists.RemoveAll(l => !l || l.name == ListName);
            if (!Build(system)) return; // vanilla list not populated yet: retry on the next Awake

            system.m_spawnLists.Add(_list);
        }

        public static void AttachAll()
        {
            foreach (SpawnSystem system in SpawnSystem.m_instances)
                Attach(system);
        }

        public static void Detach()
        {
            foreach (SpawnSystem system in SpawnSystem.m_instances)
                system.m_spawnLists.RemoveAll(l => !l || l.name == ListName);

            if (_list) Object.Destroy(_list.gameObject);
            _list = null;
        }

        private static bool Build(SpawnSystem system)
        {
            if (_vanilla == null)
            {
                // Lists attach in whatever order the SpawnSystems wake up, so the vanilla one can come after ours
                foreach (SpawnSystemList list in system.m_spawnLists)
                {
                    if (!list || list.name.StartsWith("RO_")) continue;
                    // An entry qualifies only if it is enabled, its prefab is named Skeleton and
                    // its biome mask includes the Black Forest; the first list with any such entry
                    // wins.
                    List<SpawnSystem.SpawnData> vanilla = list.m_spawners.FindAll(s =>
                        s.m_enabled && s.m_prefab && s.m_prefab.name == "Skeleton" &&
                        (s.m_biome & Heightmap.Biome.BlackForest) != 0);
                    if (vanilla.Count == 0) continue;

                    _vanilla = vanilla.ToArray();
                    break;
                }

                if (_vanilla == null) return false;
            }

            if (!_list)
            {
                GameObject go = new GameObject(ListName);
                // Kept across scene loads, since the one list is shared by all systems.
                Object.DontDestroyOnLoad(go);
                _list = go.AddComponent<SpawnSystemList>();
                Apply();
                ModConfig.MobScaling.SettingChanged += delegate { Apply(); };
            }

            return true;
        }

        private static void Apply()
        {
            if (!_list || _vanilla == null) return;
            bool on = ModConfig.MobScaling.Value;

            // Cleared first so a re-run after a setting change replaces the copies instead of
            // adding more.
            _list.m_spawners.Clear();
            foreach (SpawnSystem.SpawnData vanilla in _vanilla)
            {
                SpawnSystem.SpawnData night = Copy(vanilla, on, false);
                // e.g. a vanilla max of 3 gives 6, and a max of 0 still gives 1.
                night.m_maxSpawned = Mathf.Max(1, Mathf.RoundToInt(vanilla.m_maxSpawned * NightDensity));
                night.m_spawnInterval = vanilla.m_spawnInterval;
                SpawnSystem.SpawnData day = Copy(vanilla, on, true);
                _list.m_spawners.Add(night);
                _list.m_spawners.Add(day);

                Plugin.Log.LogInfo(
                    "Black Forest Skeletons" + (on ? "" : " (MobScaling off: Valheim's)") + ": Valheim's max " + $"{vanilla.m_maxSpawned} every {vanilla.m_spawnInterval:0} s " +
                    $"({vanilla.m_spawnChance:0}%, group " + $"{vanilla.m_groupSizeMin}-{vanilla.m_groupSizeMax}, day {vanilla.m_spawnAtDay}, night {vanilla.m_spawnAtNight}) " +
                    $"+ night max {night.m_maxSpawned} every {night.m_spawnInterval:0.#} s, day max {day.m_maxSpawned} every {day.m_spawnInterval:0.#} s");
            }
        }

        private static SpawnSystem.SpawnData Copy(SpawnSystem.SpawnData vanilla, bool on, bool day)
        {
            SpawnSystem.SpawnData data = vanilla.Clone();
            data.m_name = "RO_" + vanilla.m_name + (day ? "_Day" : "_Night");
            data.m_biome = Heightmap.Biome.BlackForest;
            // With MobScaling off the copies stay in the list but disabled.
            data.m_enabled = on;
            // Each copy spawns in only one half of the day, whatever the vanilla entry allowed.
            data.m_spawnAtDay = day;
            data.m_spawnAtNight = !day;            
            return data;
        }
    }

    // Every SpawnSystem gets the RO_SkeletonSpawns list when it wakes up
    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    public static class SkeletonSpawnSystemPatch
    {
        private static void Postfix(SpawnSystem __instance)
        {
            SkeletonSpawns.Attach(__instance);
        }
    }
}
