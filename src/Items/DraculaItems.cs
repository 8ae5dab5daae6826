/*
 * Registers a cape piece and, when the CapeAsh template exists, a forge-crafted cape cloned from
 * that template, keeping the template's material in WearMaterial. The cape's equip effect carries
 * only the name, tooltip and icon. The heal comes from AncientCapeLifestealPatch: after
 * Character.Damage, a qualifying hit by the local player, while Worn reports the cape in the
 * shoulder slot, calls OnHit. OnHit rolls the chance, caps the heal and spaces heals out with one
 * static timer.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>
/// Dracula drops the Ancient Lord's Cape Piece - brought home, the cape is forged: a cape with its own
/// armour and a chance to heal on physical hits.
/// </summary>
public static class DraculaItems
{
    public const string Piece = "RO_AncientLordCapePiece";
    public const string Cape = "RO_CapeOfAncientLord";
    public const string EffectName = "RO_CapeOfAncientLordEffect";

    public const float Armour = 2f;
    /// <summary>Chance per physical hit dealt to heal a share of its damage.</summary>
    public const float HealChance = 0.10f;
    public const float HealShare = 0.15f;
    public const float MaxHeal = 30f;
    public const float HealCooldown = 1f;

    private const string Template = "CapeAsh";
    internal static Material WearMaterial;

    public static void Register()
    {
        VanillaPrefabs.WhenReady(AddItems);
    }

    private static void AddItems()
    {
        var template = PrefabManager.Instance.GetPrefab(Template);
        // The material comes from the skinned renderer under the template's attach_skin child,
        // found even when inactive.
        var skin = template
            ? template.transform.Find("attach_skin")?.GetComponentInChildren<SkinnedMeshRenderer>(true) : null;
        if (skin && skin.sharedMaterial)
        {
            WearMaterial = skin.sharedMaterial;
        }
        else
        {
            // WearMaterial stays null in this case.
            Plugin.Log.LogWarning($"{Cape}: no {Template} material, worn model off");
        }

        if (!VanillaPrefabs.Existing(Piece))
        {
            var item = new CustomItem(Piece, "Resin", new ItemConfig
            {
                Name = "Ancient Lord's Cape Piece",
                Description = "A torn scrap of black cloth lined in crimson, cut in a bat's wing at the edge. It is cold, and it does not stain. A smith at the forge could make the cape whole again."
            });
            var data = item.ItemDrop.m_itemData.m_shared;
            data.m_maxStackSize = 10;
            data.m_weight = 1f;
            data.m_teleportable = true;
            JobWeapons.SetIcon(item);
            EddgaItems.ShowModel(item.ItemPrefab, Piece);
            Solid(item.ItemPrefab, Piece);
            ItemManager.Instance.AddItem(item);
        }

        // Without the template the cape can't be cloned, so only the piece is registered.
        if (VanillaPrefabs.Existing(Cape) || !template)
        {
            return;
        }

        var effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = EffectName;
        effect.m_name = "Cape of Ancient Lord";
        effect.m_tooltip = string.Format("Each physical hit: {0:P0} chance to heal {1:P0} of the damage dealt ", HealChance, HealShare)
            + string.Format("(at most {0:0} HP, once a second).", MaxHeal);
        effect.m_icon = Ui.ModIcons.Item(Cape);
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

        const string desc = "A long black cape lined in crimson, its hem cut in bats' wings, a gold clasp at the throat. " +
            "Each physical hit has a {0:P0} chance to heal {1:P0} of the damage dealt (at most {2:0} HP, once a second).";
        var item2 = new CustomItem(Cape, Template, new ItemConfig
        {
            Name = "Cape of Ancient Lord",
            Description = string.Format(desc, HealChance, HealShare, MaxHeal),
            CraftingStation = "forge",
            MinStationLevel = 1,
            Requirements = new[]
            {
                new RequirementConfig(Piece, 1, 0, false),
                new RequirementConfig("Silver", 10, 3, false),
                new RequirementConfig("WolfPelt", 3, 1, false),
                new RequirementConfig("TrophyFenring", 1, 0, false)
            }
        });
        var capeData = item2.ItemDrop.m_itemData.m_shared;
        IfritItems.Neutralise(capeData);
        capeData.m_armor = Armour;
        capeData.m_armorPerLevel = 1f;
        // Armour is 2 plus 1 per quality above the first, so quality 4 gives 5. Each upgrade step
        // costs 3 Silver and 1 WolfPelt.
        capeData.m_maxQuality = 4;
        capeData.m_useDurability = true;
        capeData.m_maxDurability = 1200f;
        // Also set on the prefab's own item data, so the item starts at the 1200 maximum rather
        // than at the cloned value.
        item2.ItemDrop.m_itemData.m_durability = 1200f;
        capeData.m_weight = 1.5f;
        capeData.m_equipStatusEffect = effect;
        // Drops the armour material inherited from CapeAsh.
        capeData.m_armorMaterial = null;
        JobWeapons.SetIcon(item2);
        // The template's own attach points would show the template's cape beside this one
        foreach (var bone in new[] { "attach_skin", "attach" })
        {
            var child = item2.ItemPrefab.transform.Find(bone);
            if (child)
            {
                // The second argument lets Unity destroy objects that belong to a prefab asset.
                Object.DestroyImmediate(child.gameObject, true);
            }
        }
        EddgaItems.ShowModel(item2.ItemPrefab, Cape);
        Solid(item2.ItemPrefab, Cape);
        ItemManager.Instance.AddItem(item2);
    }

    /// <summary>Gives the shown model a box collider over its mesh when the prefab has no collider at all.</summary>
    private static void Solid(GameObject prefab, string model)
    {
        // Looks for a child named after the model with Model appended. If that child is missing,
        // or any collider already exists (inactive ones included), nothing is added.
        var visual = prefab.transform.Find(model + "Model");
        if (!visual || prefab.GetComponentInChildren<Collider>(true))
        {
            return;
        }
        var mesh = visual.GetComponent<MeshFilter>()?.sharedMesh;
        var box = visual.gameObject.AddComponent<BoxCollider>();
        // Without a mesh the box keeps Unity's default unit size, centred on the child.
        if (mesh)
        {
            box.center = mesh.bounds.center;
            box.size = mesh.bounds.size;
        }
    }

    /// <summary>Whether the player is wearing the Cape of Ancient Lord.</summary>
    public static bool Worn(Player p)
    {
        // Only the drop prefab name of the shoulder item is compared; durability isn't checked
        // here.
        return p && p.m_shoulderItem?.m_dropPrefab && p.m_shoulderItem.m_dropPrefab.name == Cape;
    }

    internal static readonly int CapeHash = StringExtensionMethods.GetStableHashCode(Cape);

    internal static void OnHit(Player p, HitData hit)
    {
        // One static timer gates every heal, and a player already at full health gets none.
        if (Time.time < _nextHeal || p.GetHealth() >= p.GetMaxHealth())
        {
            return;
        }
        var dealt = hit.GetTotalDamage();
        // The roll passes when Random.value is below 0.10. The cooldown starts only after a passed
        // roll, so misses don't delay the next chance.
        if (dealt <= 0f || Random.value >= HealChance)
        {
            return;
        }
        _nextHeal = Time.time + HealCooldown;
        // The heal is 15% of the hit, capped at 30: 120 damage heals 18, and 400 damage heals 30.
        var heal = Mathf.Min(MaxHeal, dealt * HealShare);
        p.Heal(heal, false);
        DamageText.instance.ShowText(DamageText.TextType.Heal, p.GetTopPoint() + Vector3.up * 0.3f, $"+{heal:0}", true);
    }

    private static float _nextHeal;
}

/// <summary>Lifesteal on the local player's own physical hits; skill strikes do not lifesteal.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class AncientCapeLifestealPatch
{
    private static void Postfix(Character __instance, HitData hit)
    {
        var player = Player.m_localPlayer;
        // The hit must be a PlayerHit that is not a skill hit, dealt by the local player to a
        // non-player target while the cape is worn. Every other hit is ignored.
        if (player == null || hit == null || __instance == player || __instance.IsPlayer() || hit.m_hitType != HitData.HitType.PlayerHit
            || SkillSystem.SkillDamage.IsSkillHit(hit) || hit.GetAttacker() != player || !DraculaItems.Worn(player))
        {
            return;
        }
        DraculaItems.OnHit(player, hit);
    }
}
