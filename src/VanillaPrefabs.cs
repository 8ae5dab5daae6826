using System;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace RagnarokJobs
{
    /// <summary>
    /// Helpers for touching base-game prefabs only once the game's object database is populated,
    /// and for swapping this mod's outdated components on them.
    /// </summary>
    public static class VanillaPrefabs
    {
        /// <summary>
        /// A known base-game item being resolvable is taken as proof that vanilla prefabs are
        /// loaded.
        /// </summary>
        public static bool Ready =>
            ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab("StaffIceShards") != null;

        // Runs the action when vanilla prefabs exist — immediately if they already do,
        // otherwise on Jotunn's VanillaPrefabsAvailable.
        public static void WhenReady(Action action)
        {
            if (Ready) { action(); return; }
            // The handler removes itself before running, so the action fires at most once per
            // WhenReady call even if the event is raised again.
            PrefabManager.OnVanillaPrefabsAvailable += Run;
            void Run()
            {
                PrefabManager.OnVanillaPrefabsAvailable -= Run;
                action();
            }
        }

        public static GameObject Existing(string name)
        {
            GameObject go = PrefabManager.Instance.GetPrefab(name);
            // Unity's bool conversion also treats destroyed objects as missing, so only live
            // prefabs are patched.
            if (go) ReplaceStaleComponents(go);
            return go;
        }

        // Destroy any component on the prefab whose type lives in this mod ("RagnarokJobs*"
        // namespace) but comes from another assembly, i.e. a stale copy from an earlier DLL,
        // and re-add the current type, carrying the fields over.
        public static void ReplaceStaleComponents(GameObject go)
        {
            Assembly ours = typeof(VanillaPrefabs).Assembly;
            // Inactive children are included so components on disabled parts of the prefab are
            // replaced too.
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Entries can be destroyed by the time they are reached, so they are skipped.
                if (!mb) continue;
                Type staleType = mb.GetType();
                if (staleType.Assembly == ours) continue;
                if (staleType.Namespace == null || !staleType.Namespace.StartsWith("RagnarokJobs")) continue;

                // When no type of the same full name exists in this assembly, the old component is
                // still destroyed below and nothing replaces it.
                Type freshType = ours.GetType(staleType.FullName);
                GameObject host = mb.gameObject;
                if (freshType != null)
                {
                    // The fresh component is added while the old instance is still attached,
                    // so its fields can be read and copied before it is destroyed.
                    Component fresh = host.AddComponent(freshType);
                    foreach (FieldInfo f in freshType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        FieldInfo old = staleType.GetField(f.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        if (old == null) continue;
                        // Fields whose types differ and are not both enums are left at the fresh
                        // component's defaults.
                        if (old.FieldType == f.FieldType) { f.SetValue(fresh, old.GetValue(mb)); continue; }
                        // Enum type differs between builds: carry the numeric value over.
                        if (old.FieldType.IsEnum && f.FieldType.IsEnum)
                            f.SetValue(fresh, Enum.ToObject(f.FieldType,
                                Convert.ToInt64(old.GetValue(mb))));
                    }
                }
                // The allowDestroyingAssets flag is needed because the target is a prefab asset,
                // not a scene instance.
                UnityEngine.Object.DestroyImmediate(mb, true);
            }
        }
    }
}
