using System;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Items
{
    // The Hunter's Trap: an iron-jawed bear trap with a gem set in the spring,
    // the prop traps are always built from. Four models over four items would be
    // four recipes to find; one trap item the Hunter sets as any of theirs is one
    // recipe, and claymore still takes two of them.
    public static class HunterItems
    {
        const string Station = "piece_workbench";

        public static void Register()
        {
            VanillaPrefabs.WhenReady(AddItems);
        }

        static void AddItems()
        {
            // If the prefab already exists, stop here so a second pass adds no duplicate item.
            if (VanillaPrefabs.Existing("RO_HuntersTrap")) return;

            var trap = new CustomItem("RO_HuntersTrap", "BronzeNails", new ItemConfig
            {
                Name = "Hunter's Trap",
                Description = "Iron jaws on a spring and a gem to hold the charm. A Hunter sets it as any of their traps (Claymore Trap takes two).",
                CraftingStation = Station,
                MinStationLevel = 1,
                Amount = 1,
                Requirements = new[] { new RequirementConfig("Wood", 1), new RequirementConfig("Resin", 1) }
            });

            var s = trap.ItemDrop.m_itemData.m_shared;
            s.m_maxStackSize = 50;
            s.m_weight = 0.5f;
            JobWeapons.SetIcon(trap);
            // The box is 0.81 by 0.18 by 1.08 after scaling, so it matches the trap model's flat
            // footprint.
            ReplaceModel(trap.ItemPrefab, HunterVisuals.TrapModel(HunterVisuals.Colour(TrapKind.LandMine)),
                new Vector3(0.45f, 0.10f, 0.60f) * 1.8f);
            ItemManager.Instance.AddItem(trap);
        }

        static void ReplaceModel(GameObject prefab, GameObject model, Vector3 size)
        {
            // With no model, the prefab is left untouched and keeps its template visuals and
            // colliders.
            if (!model) return;
            // Renderers are disabled rather than destroyed. Every inherited collider is removed,
            // so the one box added below is the only collider.
            foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var c in prefab.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c, true);

            model.transform.SetParent(prefab.transform, false);
            // This drops the model by half the box height (0.09 here), so its origin sits on the
            // collider's bottom face.
            model.transform.localPosition = Vector3.down * (size.y * 0.5f);
            model.transform.localRotation = Quaternion.identity;

            prefab.AddComponent<BoxCollider>().size = size;
        }
    }
}
