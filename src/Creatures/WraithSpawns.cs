/*
 * Adds a separate list of swamp wraith spawns to every SpawnSystem, copied from the enabled
 * vanilla Wraith entries, with each copy's max doubled and its interval halved. A Harmony postfix
 * on SpawnSystem.Awake calls Attach, which drops any old copy of the list and appends the current
 * one. Build caches the vanilla entries and makes the list object once, and Apply refills the list
 * from that cache whenever MobScaling changes. Detach removes and destroys the list, and a later
 * Attach rebuilds it.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    // Extra swamp wraith spawns in a list of their own, built from the vanilla Wraith entries: twice Valheim's max,
    // spawning twice as often. The copies follow the MobScaling setting.
    public static class WraithSpawns
    {
        /// <summary>
        /// Used both to name the list object and to find old copies, so each system holds at most
        /// one.
        /// </summary>
        private const string ListName = "RO_WraithSpawns";
        private const float Density = 3f;

        private static SpawnSystemList _list;
        /// <summary>
        /// Read once from the first system whose lists hold matching entries, then reused for every
        /// system and every rebuild.
        /// </summary>
        private static SpawnSystem.SpawnData[] _vanilla;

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
                    // Only enabled entries whose prefab is named Wraith and whose biome mask
                    // includes Swamp count; the search stops at the first list that has any.
                    List<SpawnSystem.SpawnData> vanilla = list.m_spawners.FindAll(s =>
                        s.m_enabled && s.m_prefab && s.m_prefab.name == "Wraith" &&
                        (s.m_biome & Heightmap.Biome.Swamp) != 0);
                    if (vanilla.Count == 0) continue;

                    _vanilla = vanilla.ToArray();
                    break;
                }

                if (_vanilla == null) return false;
            }

            if (!_list)
            {
                GameObject go = new GameObject(ListName);
                // Survives scene loads, since one list object is shared by all systems.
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

            // Clearing before refilling keeps a setting change from stacking copies.
            _list.m_spawners.Clear();
            foreach (SpawnSystem.SpawnData vanilla in _vanilla)
            {
                SpawnSystem.SpawnData data = vanilla.Clone();
                data.m_name = "RO_" + vanilla.m_name + "_Swamp";
                data.m_biome = Heightmap.Biome.Swamp;
                // With MobScaling off the copies stay attached but disabled.
                data.m_enabled = on;
                // e.g. a vanilla max of 2 gives 4 and an interval of 100 s gives 50 s; a max of 0
                // still gives 1.
                data.m_maxSpawned = Mathf.Max(1, Mathf.RoundToInt(vanilla.m_maxSpawned * 2f));
                data.m_spawnInterval = vanilla.m_spawnInterval / 2f;
                _list.m_spawners.Add(data);

                Plugin.Log.LogInfo(
                    "Swamp Wraiths" + (on ? "" : " (MobScaling off: Valheim's)") + ": Valheim's max " + $"{vanilla.m_maxSpawned} every {vanilla.m_spawnInterval:0} s " +
                    $"({vanilla.m_spawnChance:0}%, day " + $"{vanilla.m_spawnAtDay}, night {vanilla.m_spawnAtNight}) + ours max " +
                    $"{data.m_maxSpawned} every {data.m_spawnInterval:0.#} s");
            }
        }
    }

    // Every SpawnSystem gets the RO_WraithSpawns list when it wakes up
    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    public static class WraithSpawnSystemPatch
    {
        private static void Postfix(SpawnSystem __instance)
        {
            WraithSpawns.Attach(__instance);
        }
    }
}
