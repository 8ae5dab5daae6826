/*
 * Once vanilla prefabs are ready, a ring piece cloned from Resin is registered. Then, unless the
 * ring already exists, a stat effect and a forge-made trinket cloned from TrinketFlametalEitr are
 * registered, and the trinket applies that effect on equip. The Harmony postfix below adds the
 * ring's armour to Player.GetBodyArmor whenever Worn, through TrinketSlots, reports the ring.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>
/// Dark Lord drops the Magician Ring Piece - MATK and defence built into a trinket, fetched to the forge.
/// </summary>
public static class DarkLordItems
{
    public const string Piece = "RO_MagicianRingPiece";
    public const string Ring = "RO_MagicianRing";
    public const string EffectName = "RO_MagicianRingEffect";

    public const float MatkBonus = 0.15f;
    /// <summary>
    /// MagicianRingArmourPatch adds this flat. The text formats it with no decimals, so it reads
    /// +1.
    /// </summary>
    public const float Armour = 1f;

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
                Name = "Magician Ring Piece",
                Description = "Half of a black iron ring, a violet stone still in its bone claws. It turns slowly when nobody touches it. A smith at the forge could make the ring whole again."
            });
            var data = item.ItemDrop.m_itemData.m_shared;
            data.m_maxStackSize = 10;
            data.m_weight = 1f;
            data.m_teleportable = true;
            JobWeapons.SetIcon(item);
            EddgaItems.ShowModel(item.ItemPrefab, Piece);
            ItemManager.Instance.AddItem(item);
        }

        if (VanillaPrefabs.Existing(Ring))
        {
            return;
        }

        var effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = EffectName;
        effect.m_name = "Magician Ring";
        // With these values the tooltip reads +15% MATK, +1 armour.
        effect.m_tooltip = string.Format("+{0:P0} MATK, +{1:0} armour.", MatkBonus, Armour);
        effect.m_icon = Ui.ModIcons.Item(Ring);
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

        const string desc = "A black ring forged whole again, a violet stone turning slowly in its claws. " +
            "+{0:P0} MATK, +{1:0} armour. A trinket.";
        var item2 = new CustomItem(Ring, "TrinketFlametalEitr", new ItemConfig
        {
            Name = "Magician Ring",
            Description = string.Format(desc, MatkBonus, Armour),
            CraftingStation = "forge",
            MinStationLevel = 1,
            Requirements = new[]
            {
                new RequirementConfig(Piece, 1, 0, false),
                new RequirementConfig("Iron", 10, 0, false),
                new RequirementConfig("Guck", 3, 0, false),
                new RequirementConfig("TrophyWraith", 1, 0, false)
            }
        });
        var ringData = item2.ItemDrop.m_itemData.m_shared;
        IfritItems.Neutralise(ringData);
        // This is assigned after the IfritItems.Neutralise call, so that call cannot replace it.
        ringData.m_equipStatusEffect = effect;
        JobWeapons.SetIcon(item2);
        EddgaItems.ShowModel(item2.ItemPrefab, Ring);
        // The template's skinned attach point would dress the wearer in the template's own model
        var attach = item2.ItemPrefab.transform.Find("attach_skin");
        if (attach)
        {
            Object.DestroyImmediate(attach.gameObject);
        }
        ItemManager.Instance.AddItem(item2);
    }

    /// <summary>Whether the player is wearing the Magician Ring in its main trinket slot.</summary>
    public static bool Worn(Player p)
    {
        return TrinketSlots.Wears(p, Ring);
    }
}

/// <summary>The Magician Ring's defence - a real equip bonus.</summary>
[HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
public static class MagicianRingArmourPatch
{
    /// <summary>
    /// Runs after the game has computed body armour and adds 1 only while the ring is worn. Any
    /// player passed in is checked the same way.
    /// </summary>
    private static void Postfix(Player __instance, ref float __result)
    {
        if (DarkLordItems.Worn(__instance))
        {
            __result += DarkLordItems.Armour;
        }
    }
}
