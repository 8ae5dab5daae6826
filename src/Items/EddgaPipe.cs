/*
 * Registers Eddga's smoking pipe material and the pipe trinket once vanilla prefabs are ready, and
 * lowers the wearer's maximum health while the pipe is worn. AddItems turns the BeltStrength
 * prefab into a trinket and swaps in the custom mesh through ShowModel. AddWorn then copies that
 * mesh under an inactive attach_Head child that WornPipe positions. ShowModel is internal and also
 * dresses the Garm and Golden Thief Bug items. The HP patch checks Worn, which asks TrinketSlots,
 * and scales the food health total.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>
/// Eddga's items. The pipe is a trinket worn in the mouth (attach_Head); while worn it
/// costs 25% max HP.
/// </summary>
public static class EddgaItems
{
    public const string SmokingPipe = "RO_SmokingPipe";
    public const string Pipe = "RO_EddgaPipe";
    /// <summary>
    /// Share of food health removed: food worth 200 HP gives 150 while the pipe is worn.
    /// </summary>
    public const float HpCost = 0.25f;

    public static void Register() => VanillaPrefabs.WhenReady(AddItems);

    private static void AddItems()
    {
        if (!VanillaPrefabs.Existing(SmokingPipe))
        {
            var piece = new CustomItem(SmokingPipe, "Resin", new ItemConfig
            {
                Name = "Smoking Pipe",
                Description = "Eddga's ivory pipe, still warm. The Tiger Lord never let it go: whoever carries it is said to stand as firm as he did. A forge could make something of it."
            });
            var pieceData = piece.ItemDrop.m_itemData.m_shared;
            pieceData.m_maxStackSize = 10;
            pieceData.m_weight = 0.5f;
            pieceData.m_teleportable = true;
            JobWeapons.SetIcon(piece);
            ShowModel(piece.ItemPrefab, SmokingPipe);
            ItemManager.Instance.AddItem(piece);
        }

        if (VanillaPrefabs.Existing(Pipe)) return;

        var item = new CustomItem(Pipe, "BeltStrength", new ItemConfig
        {
            Name = "Eddga's Pipe",
            Description = "Lit and clenched in your teeth, Eddga style. Like Eddga, you stand firm: Endure "
                + string.Format("always on (no stagger), but {0:P0} less max HP. A trinket.", HpCost),
            CraftingStation = "forge",
            MinStationLevel = 1,
            Requirements = new[]
            {
                new RequirementConfig(SmokingPipe, 1),
                new RequirementConfig("Bronze", 20),
                new RequirementConfig(BearSkin(), 15)
            }
        });
        var data = item.ItemDrop.m_itemData.m_shared;
        // Cleared so the belt template's own equip effect does not come with the pipe.
        data.m_equipStatusEffect = null;
        // The belt template is switched to the Trinket item type.
        data.m_itemType = ItemDrop.ItemData.ItemType.Trinket;
        data.m_movementModifier = 0f;
        data.m_weight = 0.3f;
        data.m_armor = 0f;
        data.m_armorPerLevel = 0f;
        data.m_maxQuality = 1;
        data.m_useDurability = false;
        JobWeapons.SetIcon(item);
        ShowModel(item.ItemPrefab, Pipe);
        AddWorn(item.ItemPrefab);
        ItemManager.Instance.AddItem(item);
    }

    /// <summary>
    /// Finds the hide name in Bjorn's drop table: it takes the first drop whose prefab name
    /// contains "Hide". If the creature, its CharacterDrop or such a drop is missing, it logs a
    /// warning and returns the literal name.
    /// </summary>
    private static string BearSkin()
    {
        var drops = PrefabManager.Instance.GetPrefab("Bjorn")?.GetComponent<CharacterDrop>()?.m_drops;
        var hide = drops?.Find(d => d.m_prefab && d.m_prefab.name.Contains("Hide"))?.m_prefab.name;
        if (hide == null) Plugin.Log.LogWarning("Bjorn's hide not found among its drops: Eddga's Pipe asks for BjornHide");
        return hide ?? "BjornHide";
    }

    /// <summary>The worn pipe, a copy of the pickup model under the head attach point.</summary>
    private static void AddWorn(GameObject prefab)
    {
        Mesh mesh = null;
        Material[] materials = null;
        // Depends on ShowModel having run first, because it looks for the child ShowModel names
        // name + "Model". If that model failed to load, no worn copy is made.
        var existing = prefab.transform.Find("RO_EddgaPipeModel");
        if (existing)
        {
            mesh = existing.GetComponent<MeshFilter>().sharedMesh;
            materials = existing.GetComponent<MeshRenderer>().sharedMaterials;
        }
        if (!mesh) return;

        var attach = new GameObject("attach_Head");
        attach.transform.SetParent(prefab.transform, false);
        // Deactivated before the pipe is parented, so the worn copy never shows on the pickup
        // prefab.
        attach.SetActive(false);
        var pipe = new GameObject("Pipe");
        pipe.transform.SetParent(attach.transform, false);
        pipe.AddComponent<MeshFilter>().sharedMesh = mesh;
        pipe.AddComponent<MeshRenderer>().sharedMaterials = materials;
        pipe.AddComponent<WornPipe>();
    }

    /// <summary>Hides the template's renderers and shows the custom model instead, scaled
    /// against the prefab's own scale.</summary>
    internal static void ShowModel(GameObject prefab, string name)
    {
        var template = WornPlacement.MeshMaterial(prefab);
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        var model = WeaponModels.Load(name);
        // Unlike the hat's version, a missing model or template returns silently, with the
        // template renderers already disabled.
        if (model == null || !template) return;
        var child = new GameObject(name + "Model");
        child.transform.SetParent(prefab.transform, false);
        child.AddComponent<MeshFilter>().sharedMesh = WeaponModels.MakeMesh(model, name);
        child.AddComponent<MeshRenderer>().sharedMaterials = WeaponModels.Materials(model, template, name);
        var s = prefab.transform.lossyScale;   // offset the host scaling
        // Cancels the prefab's world scale, as the hat's ShowModel does, but with a 0.01 floor.
        child.transform.localScale = new Vector3(1f / Mathf.Max(0.01f, s.x), 1f / Mathf.Max(0.01f, s.y), 1f / Mathf.Max(0.01f, s.z));
    }

    /// <summary>
    /// Delegates the wear check to TrinketSlots by prefab name.
    /// </summary>
    public static bool Worn(Player p) => TrinketSlots.Wears(p, Pipe);
}

public class WornPipe : MonoBehaviour
{
    /// <summary>
    /// Offset in meters from the head attach point, with the rotation below applied through
    /// WornPlacement.Head.
    /// </summary>
    static readonly Vector3 Offset = new Vector3(0.03f, 0.05f, 0.22f);   // mouth-side of the head
    static readonly Quaternion Tilt = Quaternion.Euler(0f, -90f, -8f);

    void Start() => WornPlacement.Place(transform, Offset, Tilt, WornPlacement.Head);
}

/// <summary>25% less max HP while Eddga's Pipe is worn: scales the total food health
/// value.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
public static class EddgaPipeHpPatch
{
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Player __instance, ref float hp)
    {
        // Also at Last priority, alongside the hat's HP patch. Both multiply, so their order does
        // not matter: 100 becomes 110 with the hat, and 82.5 with the pipe as well.
        if (EddgaItems.Worn(__instance)) hp *= 1f - EddgaItems.HpCost;
    }
}
