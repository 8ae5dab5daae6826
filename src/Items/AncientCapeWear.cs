using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>The Ancient Lord's Cape, worn: mesh parented to the wearer's body model and
/// only while the item is in the shoulder slot. VisEquipment rebuilds the body's
/// visuals every time gear changes, so a postfix off UpdateEquipmentVisuals re-asserts
/// the mesh after each rebuild. Runs on every peer (visuals are visuals), so it gates
/// on the item rather than ownership.</summary>
[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
public static class AncientCapeWear
{
    private const string WearName = "RO_WearRO_CapeOfAncientLord";

    private static void Postfix(VisEquipment __instance)
    {
        var skin = __instance.m_bodyModel;
        if (!skin) return;
        bool worn = __instance.m_currentShoulderItemHash == DraculaItems.CapeHash;
        // The cape is looked up by name beside the body model, so WearName must stay unique there
        // or a different object could be destroyed.
        Transform t = skin.transform.parent.Find(WearName);
        if (t && !worn)
        {
            // The LOD group is rebuilt after removal so it stops listing the destroyed renderer.
            Object.Destroy(t.gameObject);
            __instance.UpdateLodgroup();
        }
        else if (worn && !t && DraculaItems.WearMaterial && WearModels.Has("RO_CapeOfAncientLord")
                 && WearModels.Attach(__instance, "RO_CapeOfAncientLord", DraculaItems.WearMaterial, WearName, false))
            __instance.UpdateLodgroup();
    }
}
