/*
 * Runs after VisEquipment.UpdateEquipmentVisuals for players that have a body model, works out
 * which slipper and arm wear models are wanted, and hands each to Sync. Per-VisEquipment state
 * lives in a ConditionalWeakTable, so it is dropped once that VisEquipment is collected. Sync
 * destroys the old model and builds the new one through WearModels.Attach only when the wanted
 * name changes or the held model has been destroyed.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace RagnarokJobs.Items
{
    // Slippers and the ankh's arm wear are shown as skinned models on the player, kept per
    // VisEquipment and rebuilt only when the wanted model changes.
    [HarmonyPatch(typeof(VisEquipment), "UpdateEquipmentVisuals")]
    public static class WornWear
    {
        private const string Slippers = "RO_MoonlightSlippers";
        private const string Ankh = "RO_RestlessAnkhWear";
        private const string Sleeve = "_Armored";
        private const string Female = "_Female";
        private static readonly int AnkhHash = "RO_RestlessAnkh".GetStableHashCode();

        private class Worn
        {
            public string Feet;
            public string Arm;
            public GameObject FeetModel;
            public GameObject ArmModel;
        }

        private static readonly ConditionalWeakTable<VisEquipment, Worn> State
            = new ConditionalWeakTable<VisEquipment, Worn>();

        private static void Postfix(VisEquipment __instance)
        {
            if (!__instance.m_bodyModel || !__instance.m_isPlayer)
            {
                return;
            }
            var worn = State.GetOrCreateValue(__instance);
            // Model index 1 adds the female suffix to both names.
            var female = __instance.m_modelIndex == 1 ? Female : "";
            string want_feet = __instance.m_currentLegItemHash == MoonlightFlowerItems.SlippersHash
                ? Slippers + female : null;
            // The second trinket slot is read from the synced ZDO.
            ZDO zdo = __instance.m_nview ? __instance.m_nview.GetZDO() : null;
            // The arm wear is wanted when the ankh is in either trinket slot. A nonzero chest item
            // adds the sleeve suffix, so a female player wearing chest armour gets
            // RO_RestlessAnkhWear_Armored_Female.
            string want_arm = __instance.m_currentTrinketItemHash == AnkhHash
                || zdo != null && zdo.GetInt("RO_Trinket2", 0) == AnkhHash
                ? Ankh + (__instance.m_currentChestItemHash != 0 ? Sleeve : "") + female : null;
            Sync(__instance, want_feet, ref worn.Feet, ref worn.FeetModel);
            Sync(__instance, want_arm, ref worn.Arm, ref worn.ArmModel);
        }

        // Replaces the model only when the wanted wear changed or its model is gone.
        private static void Sync(VisEquipment vis, string want, ref string have, ref GameObject model)
        {
            // Nothing is done when the same name is wanted and its model is still alive, or when
            // nothing is wanted and nothing is held.
            if (want == have && (want == null || model != null))
            {
                return;
            }
            if (model)
            {
                UnityEngine.Object.Destroy(model);
            }
            model = null;
            have = null;
            if (want != null)
            {
                // Without a material or a resource, have stays null, so the next postfix call
                // tries again.
                if (!DraculaItems.WearMaterial || !WearModels.Has(want))
                {
                    return;
                }
                model = WearModels.Attach(vis, want, DraculaItems.WearMaterial, "RO_Wear" + want);
                if (model)
                {
                    have = want;
                }
            }
            vis.UpdateLodgroup();
        }
    }
}
