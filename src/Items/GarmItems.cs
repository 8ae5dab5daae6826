/*
 * Registers the Fang of Garm material and the necklace trinket once vanilla prefabs are ready,
 * then adds frost to hits the local player deals while wearing the necklace. Both prefabs get
 * their custom mesh from EddgaItems.ShowModel. AddWorn copies the necklace mesh under an inactive
 * attach_Spine2 child that WornNecklace places on the chest. The hit patch checks Worn, which asks
 * TrinketSlots, and edits the HitData in a prefix before Character.Damage runs.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>
/// Garm's items. The necklace is a trinket: every hit its wearer lands also deals frost,
/// 15% of that hit and at least 3.
/// </summary>
public static class GarmItems
{
    public const string Fang = "RO_FangOfGarm";
    public const string Necklace = "RO_GarmNecklace";
    public const float FrostShare = 0.15f;
    /// <summary>
    /// Frost floor per hit, so weak hits still carry some frost.
    /// </summary>
    public const float MinFrost = 3f;

    public static void Register() => VanillaPrefabs.WhenReady(AddItems);

    private static void AddItems()
    {
        if (!VanillaPrefabs.Existing(Fang))
        {
            var fang = new CustomItem(Fang, "Resin", new ItemConfig
            {
                Name = "Fang of Garm",
                Description = "A great fang torn from the frost wolf's jaw, still rimed with ice that never melts. Strung at a forge, its cold would follow every blow."
            });
            var fangData = fang.ItemDrop.m_itemData.m_shared;
            fangData.m_maxStackSize = 10;
            fangData.m_weight = 0.5f;
            fangData.m_teleportable = true;
            JobWeapons.SetIcon(fang);
            EddgaItems.ShowModel(fang.ItemPrefab, Fang);
            ItemManager.Instance.AddItem(fang);
        }

        if (VanillaPrefabs.Existing(Necklace)) return;

        var item = new CustomItem(Necklace, "BeltStrength", new ItemConfig
        {
            Name = "Garm's Fang Necklace",
            Description = "A shining silver medallion ringed with Garm's blue ice, on a frosted cord of his fangs and silver beads. Worn, its frost "
                + string.Format("follows every weapon like Frostner's: each hit also deals frost ({0:P0} of the hit) ", FrostShare)
                + "and slows what it hits. A trinket.",
            CraftingStation = "forge",
            MinStationLevel = 1,
            Requirements = new[]
            {
                new RequirementConfig(Fang, 1),
                new RequirementConfig("Silver", 10),
                new RequirementConfig("WolfPelt", 5)
            }
        });
        var data = item.ItemDrop.m_itemData.m_shared;
        // Cleared so the belt template's equip effect does not come with the necklace.
        data.m_equipStatusEffect = null;
        data.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
        data.m_movementModifier = 0f;
        data.m_armor = 0f;
        data.m_armorPerLevel = 0f;
        data.m_maxQuality = 1;
        data.m_useDurability = false;
        JobWeapons.SetIcon(item);
        EddgaItems.ShowModel(item.ItemPrefab, Necklace);
        AddWorn(item.ItemPrefab);
        ItemManager.Instance.AddItem(item);
    }

    private static void AddWorn(GameObject prefab)
    {
        // Needs the child that EddgaItems.ShowModel adds; if the model failed to load, no worn
        // copy is made.
        var model = prefab.transform.Find("RO_GarmNecklaceModel");
        if (!model) return;
        var attach = new GameObject("attach_Spine2");
        attach.transform.SetParent(prefab.transform, false);
        // Inactive on the prefab so the chest copy does not render on the pickup.
        attach.SetActive(false);
        var piece = new GameObject("Necklace");
        piece.transform.SetParent(attach.transform, false);
        piece.AddComponent<MeshFilter>().sharedMesh = model.GetComponent<MeshFilter>().sharedMesh;
        piece.AddComponent<MeshRenderer>().sharedMaterials = model.GetComponent<MeshRenderer>().sharedMaterials;
        piece.AddComponent<WornNecklace>();
    }

    public static bool Worn(Player p) => TrinketSlots.Wears(p, Necklace);
}

public class WornNecklace : MonoBehaviour
{
    /// <summary>
    /// Chest-front offset in body axes, in meters; the -50 degree tilt lays the medallion against
    /// the chest.
    /// </summary>
    static readonly Vector3 Offset = new Vector3(0f, 0.17f, 0.04f);   // chest-front
    static readonly Quaternion Tilt = Quaternion.Euler(-50f, 0f, 0f);

    void Start() => WornPlacement.Place(transform, Offset, Tilt, WornPlacement.BodyAxes);
}

/// <summary>Frost added to every hit the local player deals to another character while
/// wearing the necklace.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class GarmNecklaceHitPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        // Hits landing on the local player are ignored, so the wearer's frost never applies to
        // itself.
        if (hit == null || __instance == Player.m_localPlayer) return;
        // Only hits whose attacker is the local player and who wears the necklace are changed.
        if (hit.GetAttacker() is not Player p || p != Player.m_localPlayer || !GarmItems.Worn(p)) return;
        // The total is read before frost is added, and zero-damage hits get none. A 10-damage hit
        // gives 1.5, raised to the floor of 3; a 40-damage hit adds 6.
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        hit.m_damage.m_frost += Mathf.Max(GarmItems.MinFrost, total * GarmItems.FrostShare);
    }
}
