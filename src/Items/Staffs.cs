using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>Magic Attack: any staff you can hold raises MATK, not weapon damage. The vanilla rods keep their own prefabs and get a
/// Magic Attack table here. A starter Basic Rod and four staffs crafted from Black Forest, Swamp, Mountains and Plains materials
/// complete the ladder.</summary>
public static class Staffs
{
    public readonly struct Stats
    {
        public readonly float Matk; // Magic Attack
        public readonly float Eitr; // Eitr granted by the staff
        public Stats(float matk, float eitr) { Matk = matk; Eitr = eitr; }
    }

    private sealed class StaffDef
    {
        public string Prefab, Name, Description, Station;
        public int StationLevel;
        public float Matk, Eitr, BasicEitr;
        public RequirementConfig[] Recipe;
    }

    private static readonly StaffDef[] Defs =
    {
        new()
        {
            Prefab = "RO_MageRod", Name = "Basic Rod",
            Matk = 35, Eitr = 50, BasicEitr = 6,
            Description = "Given to every new Mage and Acolyte. Weaker than any crafted staff: make a Greydwarf Staff soon."
        },
        new()
        {
            Prefab = "RO_StaffGreydwarf", Name = "Greydwarf Staff",
            Matk = 45, Eitr = 60, BasicEitr = 8,
            Description = "A crooked branch that still hums with forest magic. Mage staff for the Black Forest.",
            Station = CraftingStations.Workbench, StationLevel = 2,
            Recipe = new[] { new RequirementConfig("FineWood", 10, 4, true), new RequirementConfig("GreydwarfEye", 8, 4, true), new RequirementConfig("Resin", 10, 5, true) }
        },
        new()
        {
            Prefab = "RO_StaffAncientBark", Name = "Ancient Bark Staff",
            Matk = 60, Eitr = 80, BasicEitr = 10,
            Description = "Bark from the swamp's ancient trees bound in iron. Mage staff for the Swamp.",
            Station = CraftingStations.Forge, StationLevel = 1,
            Recipe = new[] { new RequirementConfig("ElderBark", 10, 5, true), new RequirementConfig("Guck", 6, 3, true), new RequirementConfig("Iron", 4, 2, true) }
        },
        new()
        {
            Prefab = "RO_StaffFrostCrystal", Name = "Frost Crystal Staff",
            Matk = 75, Eitr = 100, BasicEitr = 12,
            Description = "Silver and mountain crystal, cold to the touch. Mage staff for the Mountains.",
            Station = CraftingStations.Forge, StationLevel = 2,
            Recipe = new[] { new RequirementConfig("Silver", 8, 4, true), new RequirementConfig("Crystal", 4, 2, true),
                new RequirementConfig("FreezeGland", 6, 3, true), new RequirementConfig("ElderBark", 6, 3, true) }
        },
        new()
        {
            Prefab = PlainsStaff, Name = "Black Metal Staff",
            Matk = 90, Eitr = 120, BasicEitr = 14,
            Description = "Black metal wound with linen and tipped with Deathsquito needles. Mage and Wizard staff for the Plains "
                + "(Valheim has none before the Mistlands).",
            Station = CraftingStations.Forge, StationLevel = 3,
            Recipe = new[] { new RequirementConfig("BlackMetal", 10, 5, true), new RequirementConfig("LinenThread", 8, 4, true),
                new RequirementConfig("Needle", 10, 5, true), new RequirementConfig("FineWood", 6, 3, true) }
        }
    };

    /// <summary>The crafted Plains staff.</summary>
    public const string PlainsStaff = "RO_StaffBlackMetal";

    /// <summary>
    /// Each vanilla rod maps to its Magic Attack table, the Eitr cost of one staff shot, its
    /// element, and an element bonus. The bonus is not scaled by quality.
    /// </summary>
    private static readonly Dictionary<string, (Stats stats, float shotEitr, Element element, float bonus)> Vanilla = new()
    {
        { "StaffFireball", (new Stats(95, 120), 16, Element.Fire, 0.10f) },
        { "StaffIceShards", (new Stats(90, 120), 16, Element.Water, 0.10f) },
        { "StaffLightning", (new Stats(110, 140), 16, Element.Wind, 0.10f) },
        { "StaffClusterbomb", (new Stats(110, 140), 18, Element.Earth, 0.10f) },
        { "StaffThunderBlood", (new Stats(120, 140), 18, Element.Wind, 0.15f) },
        { HolyStaff, (new Stats(120, 140), 18, Element.Holy, 0.15f) }
    };
    /// <summary>
    /// The holy rod stays in the table for stats and element, but only an Acolyte counts it as a
    /// staff, and its stock damage is never recorded or replaced.
    /// </summary>
    private const string HolyStaff = "StaffOrbofAhri";

    /// <summary>Element and bonus of each vanilla rod, keyed by the stable hash of its prefab name; built on first use.</summary>
    private static Dictionary<int, (Element element, float bonus)> ElementByHash;

    /// <summary>Elemental-magic weapons that are not mage staffs.</summary>
    private static readonly HashSet<string> NotMageStaffs = new() { "StaffGreenRoots" };

    /// <summary>
    /// A foreign Elemental Magic weapon gets this share of its stock damage as base Magic Attack,
    /// with a floor of 40. For example, 150 stock damage gives 60.
    /// </summary>
    public const float ShotMatk = 0.4f;
    public const float SplashShare = 0.5f;
    public const float SplashRadius = 2.5f;

    public static bool TryGetElementBonus(ItemDrop.ItemData item, out Element element, out float bonus)
        => TryGetElementBonus(item?.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0, out element, out bonus);

    /// <summary>The vanilla rod table keys on drop prefab hashes so spell damage events can look it up cheaply.</summary>
    public static bool TryGetElementBonus(int prefabHash, out Element element, out float bonus)
    {
        element = Element.Neutral;
        bonus = 0;
        // The hash table is built lazily the first time it is asked for. Element lookups made
        // before the prefabs load still work, because they only hash the names.
        if (ElementByHash == null)
        {
            ElementByHash = new Dictionary<int, (Element, float)>();
            foreach (var kv in Vanilla)
                ElementByHash[kv.Key.GetStableHashCode()] = (kv.Value.element, kv.Value.bonus);
        }
        // A zero hash means there is no drop prefab, so it is treated as "not a vanilla rod"
        // rather than looked up.
        if (prefabHash == 0 || !ElementByHash.TryGetValue(prefabHash, out var fx)) return false;
        element = fx.element;
        bonus = fx.bonus;
        return true;
    }

    /// <summary>The attack of the first staff registered, used as the template for the staff shot.</summary>
    public static Attack Shot { get; private set; }

    public static float ShotEitr(ItemDrop.ItemData item)
    {
        // An item with no drop prefab falls through to the default rate of 16.
        var prefab = item?.m_dropPrefab ? item.m_dropPrefab.name : "";
        var crafted = System.Array.Find(Defs, d => d.Prefab == prefab);
        if (crafted != null) return crafted.BasicEitr;
        return Vanilla.TryGetValue(prefab, out var v) ? v.shotEitr : 16; // any other staff: the fire rod's rate
    }

    /// <summary>A staff that is neither one of this mod's staffs nor a vanilla rod casting its own attack.</summary>
    public static bool IsForeignStaff(ItemDrop.ItemData item)
        => IsStaff(item) && !OwnAttack(item) && System.Array.Find(Defs, d => d.Prefab == item.m_dropPrefab.name) == null;

    public static void Register() => VanillaPrefabs.WhenReady(AddItems);

    private static void AddItems()
    {
        foreach (var d in Defs)
        {
            // If the game already has a prefab with this name, it is reused instead of cloned.
            // Only its damage is set to the Magic Attack table, and it can still become the shot
            // template.
            var vanilla = VanillaPrefabs.Existing(d.Prefab);
            if (vanilla)
            {
                // Shot is taken from the first staff that is met, whether reused or newly built.
                // Because Defs starts with the Basic Rod, the rod's attack normally becomes the
                // template.
                if (Shot == null) Shot = vanilla.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack;
                var vShared = vanilla.GetComponent<ItemDrop>()?.m_itemData.m_shared;
                if (vShared != null) SetMatkDamage(vShared, d.Matk);
                continue;
            }
            // The Basic Rod has no recipe, so it becomes a job reward item instead of a craftable
            // one. Every staff is cloned from the fire rod.
            var item = d.Recipe == null
                ? JobWeapons.RewardItem(d.Prefab, "StaffFireball", d.Name, d.Description)
                : new CustomItem(d.Prefab, "StaffFireball", new ItemConfig
                {
                    Name = d.Name,
                    Description = d.Description,
                    CraftingStation = d.Station,
                    MinStationLevel = d.StationLevel,
                    Requirements = d.Recipe
                });
            var shared = item.ItemDrop.m_itemData.m_shared;
            JobWeapons.SetIcon(item);
            SetMatkDamage(shared, d.Matk);
            // Casting costs only Eitr, at the per-shot rate, with no stamina cost.
            shared.m_attack.m_attackEitr = d.BasicEitr;
            shared.m_attack.m_attackStamina = 0;
            SpellVisuals.NeutralShot(shared);
            if (Shot == null) Shot = shared.m_attack;

            WeaponModels.Apply(item.ItemPrefab);
            ItemManager.Instance.AddItem(item);
        }

        foreach (var kv in Vanilla)
        {
            // The holy rod is skipped, so its stock damage is never captured and the setting never
            // touches it.
            if (kv.Key == HolyStaff) continue;
            var stock = VanillaPrefabs.Existing(kv.Key)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            // The stock damage tables are copied before anything overwrites them, so they can be
            // restored later when the vanilla attack setting is turned on.
            if (stock != null) ValheimDamage[kv.Key] = (stock, stock.m_damages, stock.m_damagesPerLevel);
            else Plugin.Log.LogWarning(kv.Key + " not found: its MATK stays on the table");
        }
        // The current setting is applied once at load. The handler below keeps later changes in
        // step without a restart.
        ApplyValheimDamage();
        ModConfig.VanillaStaffAttack.SettingChanged += (_, _) => ApplyValheimDamage();
    }

    private static readonly Dictionary<string, (ItemDrop.ItemData.SharedData shared, HitData.DamageTypes damages, HitData.DamageTypes perLevel)> ValheimDamage = new();

    /// <summary>With the vanilla staff attack setting off the stock staffs get the MATK table; with it on their own damage
    /// tables return. Runs again whenever the setting changes.</summary>
    private static void ApplyValheimDamage()
    {
        foreach (var kv in ValheimDamage)
        {
            // With the setting off, the stock damage is replaced by the flat Magic Attack. With it
            // on, the copied stock tables go back in place.
            if (!ModConfig.VanillaStaffAttack.Value) SetMatkDamage(kv.Value.shared, Vanilla[kv.Key].stats.Matk);
            else { kv.Value.shared.m_damages = kv.Value.damages; kv.Value.shared.m_damagesPerLevel = kv.Value.perLevel; }
        }
    }

    /// <summary>True for a vanilla rod while the vanilla staff attack setting is on: it casts its own attack.</summary>
    public static bool OwnAttack(ItemDrop.ItemData item)
        => ModConfig.VanillaStaffAttack.Value && item?.m_dropPrefab != null && Vanilla.ContainsKey(item.m_dropPrefab.name);

    private const float PerQuality = 0.10f;

    /// <summary>Sets the weapon damage of a staff to a flat amount.</summary>
    private static void SetMatkDamage(ItemDrop.ItemData.SharedData shared, float matk)
    {
        // The new damage is all untyped, so any stock elemental split is dropped. The element
        // comes from the table instead.
        shared.m_damages = new HitData.DamageTypes { m_damage = matk };
        // The per-level gain is 10% of the base. For example, 90 Magic Attack gains 9 per quality
        // level.
        shared.m_damagesPerLevel = new HitData.DamageTypes { m_damage = matk * PerQuality };
    }

    public static bool IsStaff(ItemDrop.ItemData item) => TryGetStats(item, out _);

    /// <summary>The staff's stats, quality-scaled (+10% per quality level above the first).</summary>
    public static bool TryGetStats(ItemDrop.ItemData item, out Stats stats) => TryGetStats(item, item?.m_quality ?? 1, out stats);

    public static bool TryGetStats(ItemDrop.ItemData item, int qualityLevel, out Stats stats)
    {
        stats = default;
        if (item == null) return false;
        var prefab = item.m_dropPrefab ? item.m_dropPrefab.name : "";
        // For anyone other than an Acolyte, the holy rod is not a staff at all. The check uses the
        // local player, whoever holds the item.
        if (prefab == HolyStaff && !Acolyte.IsAcolyte(Player.m_localPlayer)) return false;
        float baseMatk, baseEitr;
        bool ownAttack = true;
        var crafted = System.Array.Find(Defs, d => d.Prefab == prefab);
        if (crafted != null) { baseMatk = crafted.Matk; baseEitr = crafted.Eitr; }
        else if (Vanilla.TryGetValue(prefab, out var v))
        {
            baseMatk = v.stats.Matk;
            baseEitr = v.stats.Eitr;
            // A vanilla rod uses its own scaled weapon damage as its Magic Attack only while the
            // vanilla attack setting is off, which is when its damage was set to the table. The
            // holy rod never does.
            ownAttack = prefab != HolyStaff && !ModConfig.VanillaStaffAttack.Value;
        }
        else if (item.m_shared.m_skillType == Skills.SkillType.ElementalMagic && item.m_shared.m_damages.GetTotalDamage() > 0
            && !NotMageStaffs.Contains(prefab))
        {
            // If the prefab name is unknown, the item can still count as a staff: it must use
            // Elemental Magic, deal damage, and not be listed as a non-staff.
            baseMatk = Mathf.Max(40, item.m_shared.m_damages.GetTotalDamage() * ShotMatk);
            baseEitr = 100;
            ownAttack = false;
        }
        else return false;
        // The scale is 1 at quality 1 and 1.2 at quality 3.
        var q = 1 + PerQuality * (qualityLevel - 1);
        var weaponDamage = ownAttack ? item.GetDamage(qualityLevel, item.m_worldLevel).GetTotalDamage() : 0;
        // A value of zero or less from the weapon falls back to base times the scale. For example,
        // 60 at quality 3 gives 72, and the bonus below adds 6 to make 78.
        var point = weaponDamage > 0 ? weaponDamage : baseMatk * q;
        // Eitr always scales from the table value, even when Magic Attack comes from weapon
        // damage.
        stats = new Stats(point + MatkBonus(point), baseEitr * q);
        return true;
    }

    private const float MatkStep = 20, MatkPerStep = 2;

    /// <summary>A bonus of 2 Magic Attack for every full 20.</summary>
    private static float MatkBonus(float matk) => Mathf.Floor(matk / MatkStep) * MatkPerStep;

    /// <summary>The player's current weapon if it is a staff, else null.</summary>
    public static ItemDrop.ItemData Held(Player p)
    {
        var weapon = p.GetCurrentWeapon();
        return IsStaff(weapon) ? weapon : null;
    }
}
