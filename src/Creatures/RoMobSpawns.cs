/*
 * Gives every SpawnSystem an extra spawn list for the custom mobs, each entry cloned from a
 * vanilla spawner of the same biome. A Harmony postfix on SpawnSystem.Awake calls Attach for each
 * new system, AttachAll re-attaches existing ones and Detach undoes everything. All systems share
 * one static SpawnSystemList on a persistent GameObject, plus the cached templates in Vanilla and
 * the defs in Listed. When a density or master config setting changes, Apply rebuilds the list's
 * entries in place.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    // Adds a spawn list for the custom mobs, modelled on the vanilla spawner of a similar creature in the same biome.
    public static class RoMobSpawns
    {
        public const string ListName = "RO_MobSpawns";

        /// <summary>
        /// The one list object added to every SpawnSystem. It stays null until some system yields
        /// at least one template.
        /// </summary>
        private static SpawnSystemList _list;

        /// <summary>
        /// Template per mob, found once. The first system that contains a matching spawner supplies
        /// it.
        /// </summary>
        private static readonly Dictionary<RoMobDef, SpawnSystem.SpawnData> Vanilla = new Dictionary<RoMobDef, SpawnSystem.SpawnData>();
        /// <summary>
        /// Defs written into _list by the last Apply. Build compares its count with Vanilla to see
        /// whether new templates arrived.
        /// </summary>
        private static readonly List<RoMobDef> Listed = new List<RoMobDef>();

        public static void Attach(SpawnSystem system)
        {
            // Drops destroyed lists and any earlier copy of ours, so calling Attach again never
            // adds _list twice.
            system.m_spawnLists.RemoveAll(l => !l || l.name == ListName);
            // With no template found yet, the system gets no list.
            if (!Build(system))
            {
                return;
            }

            system.m_spawnLists.Add(_list);
        }

        public static void AttachAll()
        {
            foreach (var system in SpawnSystem.m_instances)
            {
                Attach(system);
            }
        }

        /// <summary>
        /// Reverses Build: removes the list everywhere, drops the event handlers and destroys the
        /// holder. The next Attach then starts over from nothing.
        /// </summary>
        public static void Detach()
        {
            foreach (var system in SpawnSystem.m_instances)
            {
                system.m_spawnLists.RemoveAll(l => !l || l.name == ListName);
            }

            foreach (var def in RoMobs.All)
            {
                if (def.Density != null)
                {
                    def.Density().SettingChanged -= OnSettingChanged;
                }
            }

            ModConfig.RoMonsters.SettingChanged -= OnSettingChanged;
            if (_list)
            {
                UnityEngine.Object.Destroy(_list.gameObject);
            }

            _list = null;
            Vanilla.Clear();
            Listed.Clear();
        }

        private static bool Build(SpawnSystem system)
        {
            foreach (var def in RoMobs.All)
            {
                // Skips defs whose prefab is not built or that already have a template.
                if (!def.Built || Vanilla.ContainsKey(def))
                {
                    continue;
                }

                foreach (var list in system.m_spawnLists)
                {
                    // Skips our own "RO_" lists, so a cloned custom entry is never taken as a
                    // template.
                    if (!list || list.name.StartsWith("RO_"))
                    {
                        continue;
                    }

                    // A match must be enabled, use the prefab named by SpawnLike, and share at
                    // least one biome flag with the def.
                    var template = list.m_spawners.Find(s =>
                        s.m_enabled
                        && s.m_prefab
                        && s.m_prefab.name == def.SpawnLike
                        && (s.m_biome & def.Biome) != 0);
                    if (template != null)
                    {
                        Vanilla[def] = template;
                        break;
                    }
                }
            }

            if (Vanilla.Count == 0)
            {
                return false;
            }

            // The holder and the event subscriptions are created only together, so each handler is
            // added once however many systems attach.
            if (!_list)
            {
                var holder = new GameObject(ListName);
                UnityEngine.Object.DontDestroyOnLoad(holder);
                _list = holder.AddComponent<SpawnSystemList>();
                foreach (var def in RoMobs.All)
                {
                    if (def.Density != null)
                    {
                        def.Density().SettingChanged += OnSettingChanged;
                    }
                }

                ModConfig.RoMonsters.SettingChanged += OnSettingChanged;
            }

            // Apply runs here only when new templates were found. Setting changes reach Apply
            // through OnSettingChanged.
            if (Listed.Count != Vanilla.Count)
            {
                Apply();
            }

            return true;
        }

        private static void OnSettingChanged(object sender, EventArgs e)
        {
            Apply();
        }

        /// <summary>
        /// Returns 0 when the master switch is off or the def has no density setting. Negative
        /// values clamp to 0.
        /// </summary>
        private static float Density(RoMobDef def)
        {
            if (!ModConfig.RoMonsters.Value || def.Density == null)
            {
                return 0f;
            }

            return Mathf.Max(0f, def.Density().Value);
        }

        private static void Apply()
        {
            if (!_list)
            {
                return;
            }

            // Clears and refills because Apply runs again on every setting change.
            _list.m_spawners.Clear();
            Listed.Clear();
            foreach (var def in RoMobs.All)
            {
                if (!Vanilla.TryGetValue(def, out var template))
                {
                    continue;
                }

                float density = Density(def);
                var spawn = template.Clone();
                spawn.m_name = def.Prefab;
                spawn.m_prefab = def.Built;
                spawn.m_biome = def.Biome;
                // At density 0 the entry stays in the list but is disabled and keeps the
                // template's counts.
                spawn.m_enabled = density > 0f;
                spawn.m_huntPlayer = false;
                if (density > 0f)
                {
                    // One mob per spawn, so the interval shrinks by the template's average group size
                    spawn.m_maxSpawned = Mathf.Max(1, Mathf.RoundToInt(template.m_maxSpawned * density));
                    // Example: template max 4, interval 1000 s, group 2-4, density 0.5. Max
                    // becomes round(2) = 2, groupSize is 3, and the interval is 1000 / 0.5 / 3 ≈
                    // 666.7 s.
                    float groupSize = Mathf.Max(1f, (template.m_groupSizeMin + template.m_groupSizeMax) * 0.5f);
                    spawn.m_spawnInterval = template.m_spawnInterval / density / groupSize;
                    spawn.m_spawnDistance = def.Spacing;
                }

                // Group size is forced to 1 whether the entry is enabled or not.
                spawn.m_groupSizeMin = spawn.m_groupSizeMax = 1;
                _list.m_spawners.Add(spawn);
                Listed.Add(def);
                Plugin.Log.LogInfo(
                    $"{def.Name} spawns (×{density:0.##} {def.SpawnLike}): {def.SpawnLike} max {template.m_maxSpawned} every "
                    + $"{template.m_spawnInterval:0} s ({template.m_spawnChance:0}%, group {template.m_groupSizeMin}-{template.m_groupSizeMax}, "
                    + $"{template.m_spawnDistance:0} m apart) -> {def.Name} max {spawn.m_maxSpawned} every {spawn.m_spawnInterval:0.#} s, "
                    + $"one at a time, {spawn.m_spawnDistance:0.#} m apart");
            }
        }
    }

    [HarmonyPatch(typeof(SpawnSystem), "Awake")]
    public static class RoMobSpawnSystemPatch
    {
        /// <summary>
        /// Runs after Awake, so the system's vanilla lists are already set when templates are
        /// searched.
        /// </summary>
        private static void Postfix(SpawnSystem __instance)
        {
            RoMobSpawns.Attach(__instance);
        }
    }
}
