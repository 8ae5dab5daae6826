/*
 * Once VanillaPrefabs.WhenReady runs AddItems, a stackable crown shard is registered, cloned from
 * Resin. Then, unless the crown prefab already exists, a status effect and a forge-crafted helmet
 * cloned from HelmetIron are registered, and the helmet applies that effect on equip. The shard is
 * the helmet's first crafting requirement. Worn checks a player's helmet slot for a crown that
 * still works.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>
/// Beelzebub Ⅲ drops the Fly Lord's Crown Shard - a promo job's cuts and haste built into one helmet, light for that many stats.
/// </summary>
public static class BeelzebubItems
{
    public const string Piece = "RO_FlyLordCrownShard";
    public const string Crown = "RO_FlyLordCrown";
    public const string EffectName = "RO_FlyLordCrown_Effect";

    /// <summary>
    /// One value fills both numbers in the text. With P0 it reads as 50% for the after-cast delay
    /// and for skill cooldowns alike.
    /// </summary>
    public const float DelayCut = 0.5f;

    public static void Register()
    {
        VanillaPrefabs.WhenReady(AddItems);
    }

    private static void AddItems()
    {
        if (!VanillaPrefabs.Existing(Piece))
        {
            var item = new CustomItem(Piece, "Resin", new ItemConfig
            {
                Name = "Fly Lord's Crown Shard",
                Description = "A point of a tarnished crown, sticky, and still buzzing faintly. Flies settle on it however often it's wiped. A smith at the forge could make it whole."
            });
            var data = item.ItemDrop.m_itemData.m_shared;
            data.m_maxStackSize = 10;
            data.m_weight = 0.5f;
            data.m_teleportable = true;
            JobWeapons.SetIcon(item);
            EddgaItems.ShowModel(item.ItemPrefab, Piece);
            ItemManager.Instance.AddItem(item);
        }

        // The shard and the crown are checked separately, so an existing crown only stops the
        // effect and the helmet from being made twice.
        if (VanillaPrefabs.Existing(Crown))
        {
            return;
        }

        var effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = EffectName;
        effect.m_name = "Crown of the Fly Lord";
        effect.m_tooltip = string.Format("-{0:P0} after-cast delay, -{1:P0} skill cooldowns.", DelayCut, DelayCut);
        effect.m_icon = Ui.ModIcons.Item(Crown);
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

        const string desc = "A tarnished crown that hums on the brow. Thought comes quick under it, and nothing waits. " +
            "-{0:P0} after-cast delay, -{1:P0} skill cooldowns.";
        var item2 = new CustomItem(Crown, "HelmetIron", new ItemConfig
        {
            Name = "Crown of the Fly Lord",
            Description = string.Format(desc, DelayCut, DelayCut),
            CraftingStation = "forge",
            MinStationLevel = 1,
            Amount = 1,
            Requirements = new[]
            {
                new RequirementConfig(Piece, 1, 0, false),
                new RequirementConfig("BlackMetal", 20, 5, false),
                new RequirementConfig("Eitr", 10, 3, false)
            }
        });
        var headData = item2.ItemDrop.m_itemData.m_shared;
        // Armour grows by 2 for each quality above the first, so a quality 4 crown gives 24 + 3 ×
        // 2 = 30.
        headData.m_armor = 24f;
        headData.m_armorPerLevel = 2f;
        headData.m_maxQuality = 4;
        headData.m_weight = 1f;
        headData.m_movementModifier = 0f;
        headData.m_useDurability = true;
        // The helmet is cloned from HelmetIron. These lines replace its equip effect and drop any
        // set bonus, set name and damage modifiers the clone carried over.
        headData.m_equipStatusEffect = effect;
        headData.m_setStatusEffect = null;
        headData.m_setName = "";
        headData.m_damageModifiers.Clear();
        JobWeapons.SetIcon(item2);
        DrakeItems.ShowHat(item2.ItemPrefab, Crown, true);
        ItemManager.Instance.AddItem(item2);
    }

    /// <summary>Whether the player is wearing (and can still use) the Crown of the Fly Lord.</summary>
    public static bool Worn(Player p)
    {
        var item = p ? p.m_helmetItem : null;
        return item != null && item.m_dropPrefab && item.m_dropPrefab.name == Crown
            && (!item.m_shared.m_useDurability || item.m_durability > 0f);
    }
}
