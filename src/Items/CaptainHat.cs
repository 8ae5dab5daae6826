/*
 * Registers Captain Drake's hat piece and the wearable hat once vanilla prefabs are ready, then
 * grants the hat's Sea Legs effects through Harmony patches. AddItems builds a stats effect for
 * swim stamina and sets it as the hat's equip effect. ShowModel replaces the pickup visuals with a
 * custom mesh and, for the hat, adds an inactive "attach" child that carries a WornCaptainHat
 * placer. Worn is the shared gate for the wade, tar and HP patches, so a hat with no durability
 * left grants none of them. DropSize scales up small "RO_" pickups and caches one factor per
 * prefab name.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>
/// Captain Drake's items. The hat (Sea Legs) is iron-tier head armor: while worn there is
/// no liquid slowdown and no tar, swimming costs 15% less stamina, and max HP rises 10%
/// (applied to the foods' HP value).
/// </summary>
public static class DrakeItems
{
    public const string HatPiece = "RO_CaptainShipHatPiece";
    public const string Hat = "RO_CaptainShipHat";
    public const string EffectName = "RO_SeaLegs";
    /// <summary>
    /// Multiplier step for food health: 1 + 0.1, so food worth 100 HP gives 110 while the hat is
    /// worn.
    /// </summary>
    public const float HpBonus = 0.1f;
    public const float SwimSaving = 0.15f;   // swim-stamina saved by the hat

    /// <summary>
    /// AddItems is deferred until VanillaPrefabs reports ready, because both items are built from
    /// the vanilla prefabs named in their constructors.
    /// </summary>
    public static void Register() => VanillaPrefabs.WhenReady(AddItems);

    private static void AddItems()
    {
        // The piece and the hat are each skipped if a prefab of that name already exists, so a
        // repeated call registers no duplicates.
        if (!VanillaPrefabs.Existing(HatPiece))
        {
            var piece = new CustomItem(HatPiece, "Resin", new ItemConfig
            {
                Name = "Captain's Ship Hat Piece",
                Description = "A torn piece of Captain Drake's hat, its skull and crossbones still on it. Reforge it into a captain's hat at a forge."
            });
            var pieceData = piece.ItemDrop.m_itemData.m_shared;
            pieceData.m_maxStackSize = 10;
            pieceData.m_weight = 0.3f;
            pieceData.m_teleportable = true;
            JobWeapons.SetIcon(piece);
            ShowModel(piece.ItemPrefab, HatPiece, wearable: false);
            ItemManager.Instance.AddItem(piece);
        }

        // Returning here also skips creating Sea Legs, which is only built together with the hat.
        if (VanillaPrefabs.Existing(Hat)) return;

        var effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = EffectName;
        effect.m_name = "Sea Legs";
        effect.m_tooltip = "+10% maximum health, 15% less swimming stamina, full speed through shallow water while worn. A captain knows his way through water.";
        // A negative modifier lowers swim stamina use by the saved share, 15%.
        effect.m_swimStaminaUseModifier = -SwimSaving;
        effect.m_icon = ModIcons.Item(Hat);
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

        var item = new CustomItem(Hat, "HelmetIron", new ItemConfig
        {
            Name = "Captain's Ship Hat",
            Description = "Captain Drake's pirate hat, rebuilt around an iron lining. Sea Legs: +10% maximum health, 15% less swimming stamina use, and no slowdown walking or running through shallow water. Iron-tier protection, no damage bonus.",
            CraftingStation = "forge",
            MinStationLevel = 1,
            Amount = 1,
            Requirements = new[]
            {
                new RequirementConfig(HatPiece, 1),
                new RequirementConfig("Iron", 20, 5),
                new RequirementConfig("Chain", 5, 2)
            }
        });

        // The helmet template's stats are overwritten: 20 armor plus 2 per level up to quality 4
        // gives 26 at top quality, with no movement penalty.
        var data = item.ItemDrop.m_itemData.m_shared;
        data.m_armor = 20f;
        data.m_armorPerLevel = 2f;
        data.m_maxQuality = 4;
        data.m_weight = 3f;
        data.m_movementModifier = 0f;
        // Durability matters beyond wear: Worn stops reporting the hat once durability reaches
        // zero.
        data.m_useDurability = true;
        data.m_equipStatusEffect = effect;
        // The template's set bonus and damage modifiers are cleared so only Sea Legs comes with
        // the hat.
        data.m_setStatusEffect = null;
        data.m_setName = "";
        data.m_damageModifiers.Clear();
        JobWeapons.SetIcon(item);
        ShowModel(item.ItemPrefab, Hat, wearable: true);
        ItemManager.Instance.AddItem(item);
    }

    /// <summary>
    /// Exposes ShowModel to the rest of the assembly under another name, with the same behavior.
    /// </summary>
    internal static void ShowHat(GameObject prefab, string name, bool wearable) => ShowModel(prefab, name, wearable);

    private static void ShowModel(GameObject prefab, string name, bool wearable)
    {
        // The template material is read before the renderers are disabled; every renderer under
        // the prefab, inactive ones included, is then switched off so only the custom mesh
        // renders.
        var template = WornPlacement.MeshMaterial(prefab);
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
        var model = WeaponModels.Load(name);
        if (model == null || !template)
        {
            Plugin.Log.LogWarning(name + ": missing custom hat model or template material");
            return;
        }
        // One mesh and one material array are shared by the pickup child and the worn child.
        var mesh = WeaponModels.MakeMesh(model, name);
        var materials = WeaponModels.Materials(model, template, name);
        var child = new GameObject(name + "Model");
        child.transform.SetParent(prefab.transform, false);
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        child.AddComponent<MeshRenderer>().sharedMaterials = materials;
        // pickup model: normalized against the drop prefab's own scale
        var s = prefab.transform.lossyScale;
        // Cancels the prefab's world scale so the model shows at its authored size: a lossyScale
        // of 2 gives the child 0.5. The 0.001 floor keeps a zero axis from dividing by zero.
        child.transform.localScale = new Vector3(1f / Mathf.Max(0.001f, s.x), 1f / Mathf.Max(0.001f, s.y), 1f / Mathf.Max(0.001f, s.z));
        // Pickup-only items such as the hat piece stop here, with no collider and no attach child.
        if (!wearable) return;

        // Collider sized to the mesh bounds, in the child's local space.
        var col = child.AddComponent<BoxCollider>();
        col.center = mesh.bounds.center;
        col.size = mesh.bounds.size;
        // equipped: the template's own attach children are replaced by the hat
        foreach (string borrowed in new[] { "attach", "attach_skin", "equipoffset" })
        {
            var existing = prefab.transform.Find(borrowed);
            if (existing) Object.DestroyImmediate(existing.gameObject, true);
        }
        var attach = new GameObject("attach");
        attach.transform.SetParent(prefab.transform, false);
        var hatObj = new GameObject("CaptainHat");
        hatObj.transform.SetParent(attach.transform, false);
        hatObj.AddComponent<MeshFilter>().sharedMesh = mesh;
        hatObj.AddComponent<MeshRenderer>().sharedMaterials = materials;
        hatObj.AddComponent<WornCaptainHat>();
        // Left inactive on the prefab so the head copy does not show with the ground pickup.
        attach.SetActive(false);
    }

    /// <summary>
    /// True only when the helmet slot holds an item whose drop prefab is named Hat and that item
    /// either does not use durability or still has some left. A null player yields false.
    /// </summary>
    public static bool Worn(Player player)
    {
        var h = player ? player.m_helmetItem : null;
        return h != null && h.m_dropPrefab && h.m_dropPrefab.name == Hat
            && (!h.m_shared.m_useDurability || h.m_durability > 0f);
    }
}

/// <summary>The hat on the head, lifted slightly in body space.</summary>
public class WornCaptainHat : MonoBehaviour
{
    void Start()
    {
        // Lifts the hat 3 cm along the body's up axis, with no extra rotation.
        WornPlacement.Place(transform, new Vector3(0f, 0.03f, 0f), Quaternion.identity,
            WornPlacement.BodyAxes);
    }
}

/// <summary>Sea Legs: no liquid slowdown while the hat is worn; tar already on the wearer
/// is removed.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.ApplyLiquidResistance))]
public static class CaptainHatWadePatch
{
    /// <summary>
    /// Returning false skips the original ApplyLiquidResistance for a player wearing the hat, so no
    /// liquid slowdown applies. Other characters, and players without the hat, run it as normal.
    /// Tar already on the wearer is removed first.
    /// </summary>
    private static bool Prefix(Character __instance)
    {
        if (__instance is not Player player || !DrakeItems.Worn(player)) return true;
        if (player.m_seman.HaveStatusEffect(SEMan.s_statusEffectTared))
            player.m_seman.RemoveStatusEffect(SEMan.s_statusEffectTared, true);
        return false;
    }
}

/// <summary>Sea Legs: the tar status effect is refused outright while the hat is worn.</summary>
[HarmonyPatch]
public static class CaptainHatTarPatch
{
    /// <summary>
    /// One prefix is applied to two SEMan entry points: Internal_AddStatusEffect and the
    /// AddStatusEffect overload that takes a StatusEffect. The tar effect is caught whichever of
    /// the two adds it.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(SEMan), "Internal_AddStatusEffect");
        yield return AccessTools.Method(typeof(SEMan), "AddStatusEffect",
            new[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) });
    }

    private static bool Prefix(SEMan __instance, object[] __args, ref StatusEffect __result)
    {
        // The first argument is a StatusEffect on one target and an int hash on the other. A null
        // effect or an unexpected type maps to 0.
        int hash = __args[0] is StatusEffect se ? (se ? se.NameHash() : 0) : (__args[0] as int? ?? 0);
        if (hash != SEMan.s_statusEffectTared) return true;
        if (__instance.m_character is not Player player || !DrakeItems.Worn(player)) return true;
        // A null result with the original skipped means the caller gets no tar effect back.
        __result = null;
        return false;
    }
}

/// <summary>+10% max HP while worn: scales the total food health value.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
public static class CaptainHatHpPatch
{
    /// <summary>
    /// Runs after other postfixes, so the 10% scales their final total: 150 becomes 165.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    private static void Postfix(Player __instance, ref float hp)
    {
        if (DrakeItems.Worn(__instance)) hp *= 1f + DrakeItems.HpBonus;
    }
}

/// <summary>Small mod pickups are scaled up to a minimum world size, measured on the
/// renderers' mesh bounds. Equippable gear gets a larger floor. The factor is computed
/// once per prefab and reused for every instance.</summary>
[HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
public static class DropSize
{
    /// <summary>
    /// Floor for the largest dimension of a non-gear pickup, in world meters.
    /// </summary>
    public const float MinSize = 0.35f;   // 35 cm
    public const float MaxGrow = 2.5f;   // never more than 2.5x

    // equippable gear: a 60 cm floor, at most 3x
    public const float GearMinSize = 0.6f;
    public const float GearMaxGrow = 3f;

    /// <summary>
    /// Cache keyed by prefab name. It is filled on the first Awake of each name, so later instances
    /// skip the bounds walk.
    /// </summary>
    private static readonly Dictionary<string, float> Grow = new Dictionary<string, float>();

    private static void Postfix(ItemDrop __instance)
    {
        string name = Utils.GetPrefabName(__instance.gameObject);
        if (!name.StartsWith("RO_")) return;           // our models only; vanilla pickups are fine
        if (!Grow.TryGetValue(name, out float factor))
        {
            factor = FactorOf(__instance.transform, Gear(__instance.m_itemData?.m_shared));
            Grow[name] = factor;
        }
        // A factor of 1 means the model is already big enough; the 1.001 guard skips the multiply
        // in that case.
        if (factor > 1.001f) __instance.transform.localScale *= factor;
    }

    /// <summary>
    /// The weapon, shield and armor types listed get the larger floor. Null shared data and every
    /// other type, such as trinkets and materials, get the small one.
    /// </summary>
    private static bool Gear(ItemDrop.ItemData.SharedData s)
    {
        if (s == null) return false;
        switch (s.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return true;
            default:
                return false;
        }
    }

    private static float FactorOf(Transform root, bool gear)
    {
        // Each renderer's mesh corners are carried through world space into the root's local
        // space, so the box excludes the root's own scale; that scale is applied again below
        // through lossyScale.x.
        var toRoot = root.worldToLocalMatrix;
        bool any = false;
        var min = Vector3.one * float.MaxValue;
        var max = Vector3.one * float.MinValue;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            // Disabled or inactive renderers are skipped, so template renderers switched off by
            // ShowModel do not count toward the size.
            if (!r.enabled || !r.gameObject.activeInHierarchy) continue;
            Mesh mesh = null;
            if (r is MeshRenderer) mesh = r.GetComponent<MeshFilter>()?.sharedMesh;
            else if (r is SkinnedMeshRenderer sk) mesh = sk.sharedMesh;
            if (!mesh) continue;
            var toRootR = toRoot * r.transform.localToWorldMatrix;
            var b = mesh.bounds;
            // Bits 0, 1 and 2 of k pick the sign on x, y and z; k = 5 (binary 101) gives the
            // corner (+x, -y, +z).
            for (int k = 0; k < 8; k++)   // mesh-local corners through the hierarchy transform
            {
                var corner = b.center + Vector3.Scale(b.extents,
                    new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                var p = toRootR.MultiplyPoint3x4(corner);
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
                any = true;
            }
        }
        // With no measurable mesh, or a near-zero size, the factor stays 1.
        if (!any) return 1f;
        var size = max - min;
        float m = Mathf.Max(size.x, size.y, size.z) * root.lossyScale.x;   // world size of the model
        if (m <= 0.001f) return 1f;
        // A 0.2 m trinket grows by 0.35 / 0.2 = 1.75; a 0.1 m one would need 3.5 and is capped at
        // 2.5. A 0.4 m helmet grows by 0.6 / 0.4 = 1.5, and anything above its floor clamps to 1.
        return gear ? Mathf.Clamp(GearMinSize / m, 1f, GearMaxGrow)
                    : Mathf.Clamp(MinSize / m, 1f, MaxGrow);
    }
}
