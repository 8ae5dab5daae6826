/*
 * Builds six consumable drinks from one table once vanilla prefabs are ready, skipping any prefab
 * that already exists. Each is cloned from the minor health mead with its food values zeroed.
 * Drinking one applies a status effect that gives its health or eitr at once. Drinks with eitr go
 * into one category and healing potions into another. Every effect lasts 5 s and shows a cooldown
 * icon, which gives the wait the descriptions describe.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>
/// Rune-Midgard potions and drinks: the healing potions restore HP, the blue drinks restore eitr.
/// Each group shares one status-effect category with a 5 s cooldown.
/// </summary>
public static class RoPotions {
    public const string Red = "RO_PotionRed";       // +45 HP
    public const string Green = "RO_PotionGreen";   // +85 HP
    public const string White = "RO_PotionWhite";   // +170 HP
    public const string Blue = "RO_PotionBlue";     // +80 eitr
    public const string GrapeJuice = "RO_GrapeJuice"; // +20 eitr
    public const string Strawberry = "RO_Strawberry"; // +40 eitr
    public const string Category = "ro_potion";
    public const string BlueCategory = "ro_potion_blue"; // the shared eitr drink cooldown
    /// <summary>The cooldown shared within a category.</summary>
    public const float Cooldown = 5f;

    /// <summary>
    /// Each entry sets either hp or eitr; the eitr value alone decides the group. Example: Red (45,
    /// 0) heals 45 HP and goes in ro_potion, while Blue (0, 80) restores 80 eitr and goes in
    /// ro_potion_blue.
    /// </summary>
    private static readonly (string prefab, string name, float hp, float eitr)[] All = {
        (GrapeJuice, "Grape Juice", 0f, 20f),
        (Strawberry, "Strawberry", 0f, 40f),
        (Blue, "Blue Potion", 0f, 80f),
        (Red, "Red Potion", 45f, 0f),
        (Green, "Green Potion", 85f, 0f),
        (White, "White Potion", 170f, 0f),
    };

    public static void Register() {
        VanillaPrefabs.WhenReady(AddItems);
    }

    private static void AddItems() {
        foreach (var (prefab, name, hp, eitr) in All) {
            if (VanillaPrefabs.Existing(prefab)) {
                continue;
            }
            var se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = prefab + "_SE";
            se.m_name = name;
            // Any eitr above zero marks a blue drink, whatever hp holds.
            bool blue = eitr > 0f;
            // Example: Strawberry yields "Restores 40 eitr at once" and Green yields "Heals 85 HP
            // at once".
            string amount = blue ? $"Restores {eitr:0} eitr at once" : $"Heals {hp:0} HP at once";
            se.m_tooltip = amount + ".";
            se.m_category = blue ? BlueCategory : Category; // the eitr drinks share one cooldown
            se.m_ttl = Cooldown;
            se.m_cooldownIcon = true;
            // Both up-front amounts are set from the table, and one of them is zero for every
            // entry.
            se.m_healthUpFront = hp;
            se.m_eitrUpFront = eitr;
            var config = new ItemConfig {
                Name = name,
                Description = blue
                    ? $"From Rune-Midgard. {amount}; {Cooldown:0} s before the next Grape Juice, "
                      + $"Strawberry or Blue Potion."
                    : $"A Rune-Midgard potion. {amount}; {Cooldown:0} s before the next potion.",
            };
            // Cloned from the minor health mead; the type, stack size, weight and food values
            // below overwrite the cloned ones.
            var item = new CustomItem(prefab, "MeadHealthMinor", config);
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            shared.m_maxStackSize = 50;
            shared.m_weight = 0.3f;
            shared.m_teleportable = true;
            shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0f;
            shared.m_consumeStatusEffect = se;
            se.m_icon = ModIcons.Item(prefab);
            JobWeapons.SetIcon(item);
            EddgaItems.ShowModel(item.ItemPrefab, prefab);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            ItemManager.Instance.AddItem(item);
        }
    }
}
