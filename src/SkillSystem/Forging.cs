using System;
using System.Collections.Generic;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;
using RagnarokJobs.Items;
using static RagnarokJobs.SkillSystem.ItemAppraisal;
using static RagnarokJobs.SkillSystem.FxBuilder;

namespace RagnarokJobs.SkillSystem;

// One element slot and one power slot on each weapon. The contents are kept in
// the item's custom data and listed on its tooltip.
//
// An attempt fills an EMPTY slot: the material is consumed either way, and a
// failed attempt leaves the slot empty. The reset empties a slot and is itself
// a lottery: 50% to emptying the slot, 50% to the weapon breaking.
public static class Forging
{
    // --- the elements and the power options -----------------------------------
    public enum Element { None, Fire, Frost, Lightning, Poison }
    public enum Power { None, Atk, Matk, Aspd, Hp, Eitr, Stamina }

    public static readonly Element[] Elements = { Element.Fire, Element.Frost, Element.Lightning, Element.Poison };
    public static readonly Power[] Powers = { Power.Atk, Power.Matk, Power.Aspd, Power.Hp, Power.Eitr, Power.Stamina };

    public const string KeyElement = "RO_ForgeElem";
    public const string KeyPower = "RO_ForgePower";
    public const string KeyPowerPct = "RO_ForgePowerPct";

    // The power options a weapon may receive: a staff never rolls ATK, any
    // other weapon never rolls MATK.
    public static Power[] PowersFor(ItemDrop.ItemData item) => Array.FindAll(Powers,
        x => x != (IsStaff(item) ? Power.Atk : Power.Matk));

    // Melee and ranged weapons; pickaxes are left out.
    public static bool IsWeapon(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        ItemType t = item.m_shared.m_itemType;
        return (t == ItemType.OneHandedWeapon || t == ItemType.Bow
            || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft)
            && item.m_shared.m_skillType != Skills.SkillType.Pickaxes;
    }

    public static bool IsStaff(ItemDrop.ItemData item) => Staffs.IsStaff(item)
        || item.m_shared.m_skillType == Skills.SkillType.ElementalMagic
        || item.m_shared.m_skillType == Skills.SkillType.BloodMagic;

    public static Element GetElement(ItemDrop.ItemData item)
    {
        if (item == null || !item.m_customData.TryGetValue(KeyElement, out string s)
            || !Enum.TryParse(s, out Element e)) return Element.None;
        return e;
    }

    // The power slot: the Power and its 1..5% magnitude.
    public static Power GetPower(ItemDrop.ItemData item, out int pct)
    {
        pct = 0;
        if (item == null || !item.m_customData.TryGetValue(KeyPower, out string s)
            || !Enum.TryParse(s, out Power p)) return Power.None;
        // A missing or unparsable percentage leaves pct at 0, so the power still counts but adds
        // nothing.
        if (item.m_customData.TryGetValue(KeyPowerPct, out string n)) int.TryParse(n, out pct);
        return p;
    }

    public static float PowerOf(ItemDrop.ItemData weapon, Power stat) =>
        GetPower(weapon, out int pct) == stat ? pct / 100f : 0f;

    // The forged slots as tooltip lines, or null when there is nothing to show.
    public static string Tooltip(ItemDrop.ItemData item)
    {
        if (!IsWeapon(item)) return null;
        Element e = GetElement(item);
        Power p = GetPower(item, out int pct);
        if (e == Element.None && p == Power.None) return null;
        string element = e == Element.None ? "empty"
            : IsStaff(item) ? $"{e} (no effect on staves)"
            : $"{e}: all physical damage becomes {e}";
        string power = p == Power.None ? "empty" : $"+{pct}% {PowerName(p)}";
        return "\n<color=orange>Forged</color>\nElement slot: <color=orange>" + element
            + "</color>\nPower slot: <color=orange>" + power + "</color>";
    }

    // --- costs and chances -----------------------------------------------------
    // The element material: the first prefab in a list that exists pays.
    static readonly Dictionary<Element, (string[] prefabs, int amount)> ElementCost = new()
    {
        { Element.Fire, (new[] { "SurtlingCore" }, 3) },
        { Element.Frost, (new[] { "FreezeGland" }, 5) },
        { Element.Lightning, (new[] { "Thunderstone", "Eitr" }, 1) },
        { Element.Poison, (new[] { "Ooze" }, 10) },
    };

    // The power slot: 3 pieces of the weapon's own metal, chosen through its
    // tier: Bronze, Iron, Silver, Black Metal, Eitr, Flametal.
    static readonly string[] TierMetal = { "Bronze", "Bronze", "Bronze", "Iron", "Silver", "BlackMetal", "Eitr", "Flametal" };

    public const int PowerCost = 3;

    // Weights of +1% to +5%.
    static readonly int[] PctWeights = { 40, 25, 18, 11, 6 };

    public static (string prefab, int amount) ElementMaterial(Element e)
    {
        (string[] prefabs, int amount) = ElementCost[e];
        foreach (string p in prefabs)
            if (ObjectDB.instance && ObjectDB.instance.GetItemPrefab(p)) return (p, amount);
        // No listed prefab exists in ObjectDB: the first name is still returned, so CanPay sees
        // zero of it and the attempt stays barred.
        return (prefabs[0], amount);
    }

    public static (string prefab, int amount) PowerMaterial(ItemDrop.ItemData item)
    {
        int tier = item.m_dropPrefab ? ItemTier(item.m_dropPrefab.name) : 1;
        // The tier indexes TierMetal after clamping, so an unknown tier below 0 pays Bronze and
        // any tier past the table pays Flametal; a weapon with no drop prefab counts as tier 1.
        return (TierMetal[Mathf.Clamp(tier, 0, TierMetal.Length - 1)], PowerCost);
    }

    public static string ItemName(string prefab)
    {
        GameObject g = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop.ItemData data = g ? g.GetComponent<ItemDrop>()?.m_itemData : null;
        return data == null ? prefab : Localization.instance.Localize(data.m_shared.m_name);
    }

    static int Have(Player p, string prefab)
    {
        GameObject g = ObjectDB.instance.GetItemPrefab(prefab);
        ItemDrop.ItemData data = g ? g.GetComponent<ItemDrop>()?.m_itemData : null;
        return data == null ? 0 : p.GetInventory().CountItems(data.m_shared.m_name);
    }

    public static bool CanPay(Player p, (string prefab, int amount) cost) => Have(p, cost.prefab) >= cost.amount;

    static void Pay(Player p, (string prefab, int amount) cost)
    {
        GameObject g = ObjectDB.instance.GetItemPrefab(cost.prefab);
        ItemDrop.ItemData data = g ? g.GetComponent<ItemDrop>()?.m_itemData : null;
        if (data != null) p.GetInventory().RemoveItem(data.m_shared.m_name, cost.amount);
    }

    // Why the slot is barred, or null when the attempt can go on.
    public static string ElementBlocker(Player p, ItemDrop.ItemData item, Element e)
    {
        if (GetElement(item) != Element.None) return "The element slot is filled: reset it first";
        (string prefab, int amount) = ElementMaterial(e);
        return CanPay(p, (prefab, amount)) ? null : $"Needs {amount} {ItemName(prefab)}";
    }

    public static string PowerBlocker(Player p, ItemDrop.ItemData item)
    {
        // The power slot opens only after the element slot holds a roll; the reset empties power
        // first, which keeps this order intact.
        if (GetElement(item) == Element.None) return "Fill the element slot first";
        if (GetPower(item, out _) != Power.None) return "The power slot is filled: reset it first";
        (string prefab, int amount) = PowerMaterial(item);
        return CanPay(p, (prefab, amount)) ? null : $"Needs {amount} {ItemName(prefab)}";
    }

    // 1 to 5%, weighted by PctWeights.
    static int RollPct()
    {
        int total = 0;
        foreach (int w in PctWeights) total += w;
        // Range over ints excludes total, so roll runs 0..99 here: 0-39 gives +1%, 40-64 +2%,
        // 65-82 +3%, 83-93 +4%, 94-99 +5%.
        int roll = UnityEngine.Random.Range(0, total);
        for (int i = 0; i < PctWeights.Length; i++)
        {
            if (roll < PctWeights[i]) return i + 1;
            roll -= PctWeights[i];
        }
        // Reached only if the weights sum to zero or less, when Range returns 0 and no band
        // matches.
        return 1;
    }

    // ForceSuccess and ForceBreak pin the outcome; null keeps it random.
    public static bool? ForceSuccess;
    public static bool? ForceBreak;
    /// <summary>
    /// ForceSuccess overrides the chance entirely, in both directions.
    /// </summary>
    static bool Roll(float chance) => ForceSuccess ?? UnityEngine.Random.value < chance;

    // The material is already spent: an empty slot when the roll fails.
    static bool Succeeded(Player p, ItemDrop.ItemData item, string what)
    {
        p.Message(MessageHud.MessageType.Center, "Forged: " + what);
        Spawn(BlacksmithVisuals.ForgeSuccess, p.transform.position);
        p.RaiseSkill(item.m_shared.m_skillType, 1f);
        Changed(p);
        return true;
    }

    static bool Failed(Player p, ItemDrop.ItemData item)
    {
        p.Message(MessageHud.MessageType.Center, "The forging failed");
        Spawn(BlacksmithVisuals.ForgeFail, p.transform.position);
        Changed(p);
        return false;
    }

    public static bool ForgeElement(Player p, ItemDrop.ItemData item, Element e, int lv)
    {
        // The blocker is checked again here because the caller's check may be stale: the slot or
        // the inventory could have changed since the menu was drawn.
        if (ElementBlocker(p, item, e) != null) return false;
        // Payment comes before the roll, so a failure still costs the material.
        Pay(p, ElementMaterial(e));
        if (!Roll(Blacksmith.ElementChance(lv))) return Failed(p, item);
        item.m_customData[KeyElement] = e.ToString();
        return Succeeded(p, item, $"{e} element");
    }

    public static bool ForgePower(Player p, ItemDrop.ItemData item, int lv)
    {
        if (PowerBlocker(p, item) != null) return false;
        Pay(p, PowerMaterial(item));
        if (!Roll(Blacksmith.PowerChance(lv))) return Failed(p, item);
        // A staff draws from five powers without ATK, any other weapon from five without MATK;
        // each power is equally likely.
        Power[] rolls = PowersFor(item);
        Power power = rolls[UnityEngine.Random.Range(0, rolls.Length)];
        int pct = RollPct();
        item.m_customData[KeyPower] = power.ToString();
        item.m_customData[KeyPowerPct] = pct.ToString();
        return Succeeded(p, item, $"+{pct}% {PowerName(power)}");
    }

    public static string ElementName(Element e) => e == Element.None ? "empty" : e.ToString();
    public static string PowerName(Power p) => p switch
    {
        Power.Atk => "ATK",
        Power.Matk => "MATK",
        Power.Aspd => "ASPD",
        Power.Hp => "HP",
        Power.Eitr => "Eitr",
        Power.Stamina => "Stamina",
        _ => "empty",
    };

    // --- the reset: half the weapon ---------------------------------------------
    // Only barred while both slots hold no roll. When a slot holds a roll, the
    // reset is allowed to break the weapon: 50% to destroy it, 50% to empty the
    // element slot or the power slot.
    public static bool CanReset(ItemDrop.ItemData item) => GetElement(item) != Element.None
        || GetPower(item, out _) != Power.None;

    // Returns false when the outcome destroyed the weapon: the caller's
    // reference is stale and must not be touched again.
    public static bool Reset(Player p, ItemDrop.ItemData item)
    {
        if (!CanReset(item)) return true;
        // ForceBreak pins the break outcome independently of ForceSuccess.
        if (ForceBreak ?? UnityEngine.Random.value < BreakChance)
        {
            // The weapon breaks.
            string name = Localization.instance.Localize(item.m_shared.m_name);
            // Unequip before removal so the player is not left holding an item no longer in the
            // inventory.
            if (item.m_equipped) p.UnequipItem(item, false);
            p.GetInventory().RemoveItem(item);
            p.Message(MessageHud.MessageType.Center, name + " broke");
            Spawn(BlacksmithVisuals.ForgeBreak, p.transform.position);
            Changed(p);
            return false;
        }

        // The slot emptied: the power slot first, the element slot when the
        // power is already empty.
        if (GetPower(item, out _) != Power.None)
        {
            item.m_customData.Remove(KeyPower);
            item.m_customData.Remove(KeyPowerPct);
            p.Message(MessageHud.MessageType.Center, "Power slot emptied");
        }
        else
        {
            item.m_customData.Remove(KeyElement);
            p.Message(MessageHud.MessageType.Center, "Element slot emptied");
        }
        Spawn(BlacksmithVisuals.ForgeFail, p.transform.position);
        Changed(p);
        return true;
    }

    static void Changed(Player p) => p.GetInventory().Changed();

    // --- Element: be that element ----------------------------------------------
    // Converts the physical part of the hit into the element: 10 slash plus
    // 60 fire becomes 70 fire. Staves are left as they are.
    public static void Convert(ItemDrop.ItemData weapon, ref HitData.DamageTypes d)
    {
        Element e = GetElement(weapon);
        if (e == Element.None || IsStaff(weapon)) return;
        float physical = d.m_blunt + d.m_slash + d.m_pierce;
        // A hit with no physical part is left untouched, so pure elemental damage keeps its own
        // type.
        if (physical <= 0f) return;
        // Physical damage is zeroed before adding, so each point moves once: 5 blunt plus 5 pierce
        // on Frost becomes 10 frost.
        d.m_blunt = d.m_slash = d.m_pierce = 0f;
        switch (e)
        {
            case Element.Fire: d.m_fire += physical; break;
            case Element.Frost: d.m_frost += physical; break;
            case Element.Lightning: d.m_lightning += physical; break;
            case Element.Poison: d.m_poison += physical; break;
        }
    }

    // Marker for the hits that carry the forged fire.
    public static readonly int InstantFireMarker = "RO_ForgedFire".GetStableHashCode();

    // 50% chance that a resetted item breaks
    public const float BreakChance = 0.5f;
}
