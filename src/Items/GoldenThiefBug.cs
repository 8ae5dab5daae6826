/*
 * Registers the Golden Carapace material and the buckler forged from it, and cuts elemental damage
 * to the local player while the buckler is held. The buckler is built from a vanilla carapace
 * buckler with raised block power. It carries a status effect whose shown settings are only a
 * name, a tooltip and an icon. The reduction itself is the RPC_Damage prefix, gated by Held, so it
 * applies only while the buckler is in the left hand.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.SkillSystem;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>
/// Golden Thief Bug's items. The carapace is forged at the black forge into a buckler
/// that, held as a shield, cuts fire, frost, lightning, poison and spirit damage and
/// elemental skill damage by 40%, on top of other resistances.
/// </summary>
public static class GoldenThiefBugItems
{
    public const string Carapace = "RO_GoldenCarapace";
    public const string Buckler = "RO_GoldenCarapaceBuckler";
    public const string EffectName = "RO_GoldenCarapace";
    public const float BlockPower = 130f;
    /// <summary>
    /// Share removed from each affected damage type; 0.6 of it is kept.
    /// </summary>
    public const float ElementCut = 0.4f;   // of elemental and elemental-skill damage

    public static void Register() => VanillaPrefabs.WhenReady(AddItems);

    private static void AddItems()
    {
        if (!VanillaPrefabs.Existing(Carapace))
        {
            var piece = new CustomItem(Carapace, "Resin", new ItemConfig
            {
                Name = "Golden Carapace",
                Description = "A plate of the Golden Thief Bug's shell, gold through and through and warm to the touch. Spells seem to slide off it. A smith at the black forge could make a buckler of it."
            });
            var pieceData = piece.ItemDrop.m_itemData.m_shared;
            pieceData.m_maxStackSize = 10;
            pieceData.m_weight = 1f;
            pieceData.m_teleportable = true;
            JobWeapons.SetIcon(piece);
            // Reuses Eddga's ShowModel to swap the pickup's visuals for the custom model.
            EddgaItems.ShowModel(piece.ItemPrefab, Carapace);
            ItemManager.Instance.AddItem(piece);
        }

        if (VanillaPrefabs.Existing(Buckler)) return;

        var effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = EffectName;
        effect.m_name = "Golden Carapace";
        effect.m_tooltip = string.Format("{0:P0} less fire, frost, lightning, poison and spirit damage, and elemental skill damage.", ElementCut);
        effect.m_icon = ModIcons.Item(Buckler);
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

        var item = new CustomItem(Buckler, "ShieldCarapaceBuckler", new ItemConfig
        {
            Name = "Golden Carapace Buckler",
            Description = "A buckler of the Golden Thief Bug's shell, a gem of shiny gold glowing in its middle. Spells break on "
                + string.Format("it: {0:P0} less elemental damage (fire, frost, lightning, poison, spirit, and elemental ", ElementCut)
                + "skills), on top of any resistance you have.",
            CraftingStation = "blackforge",
            MinStationLevel = 1,
            Requirements = new[]
            {
                new RequirementConfig(Carapace, 1),
                new RequirementConfig("Carapace", 10, 4),
                new RequirementConfig("Eitr", 5, 2),
                new RequirementConfig("Iron", 4)
            }
        });
        var data = item.ItemDrop.m_itemData.m_shared;
        data.m_blockPower = BlockPower;
        // Block power is 130 plus 5 per level, so 145 at quality 4.
        data.m_blockPowerPerLevel = 5f;
        data.m_maxQuality = 4;
        // Equip effect for display; the damage cut comes from the patch below, not from this
        // effect.
        data.m_equipStatusEffect = effect;
        JobWeapons.SetIcon(item);
        WeaponModels.Apply(item.ItemPrefab);
        ItemManager.Instance.AddItem(item);
    }

    /// <summary>
    /// True only when the left-hand item's drop prefab is the buckler. A null player yields false.
    /// </summary>
    public static bool Held(Player p)
    {
        var left = p ? p.m_leftItem : null;
        return left != null && left.m_dropPrefab && left.m_dropPrefab.name == Buckler;
    }
}

/// <summary>40% less fire, frost, lightning, poison and spirit damage to the local player
/// holding the buckler, and 40% less blunt damage on hits marked as earth skill
/// damage.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
public static class GoldenCarapaceResistPatch
{
    /// <summary>
    /// Runs ahead of other RPC_Damage prefixes, so they already see the reduced values.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Character __instance, HitData hit)
    {
        if (hit == null || __instance is not Player p || p != Player.m_localPlayer
            || !GoldenThiefBugItems.Held(p)) return;
        // Each elemental type keeps 60%: a 50-fire hit drops to 30, and this stacks with any
        // resistance applied later.
        float keep = 1f - GoldenThiefBugItems.ElementCut;
        hit.m_damage.m_fire *= keep;
        hit.m_damage.m_frost *= keep;
        hit.m_damage.m_lightning *= keep;
        hit.m_damage.m_poison *= keep;
        hit.m_damage.m_spirit *= keep;
        // Blunt damage is cut only on hits carrying the earth-skill marker; plain blunt hits are
        // untouched.
        if (hit.m_statusEffectHash == SkillDamage.EarthMarker) hit.m_damage.m_blunt *= keep;
    }
}
