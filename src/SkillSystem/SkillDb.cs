/*
 * Builds the static skill table once, in a static constructor that calls one registration method
 * per job in a fixed order. Each method creates SkillDef objects and passes them to Add, which
 * appends each one to an ordered list and indexes it by Id. A SkillDef bundles display data,
 * prerequisite pairs, per-level cost, delay and cooldown lambdas, and an Execute delegate, most of
 * which hand off to job classes such as Blacksmith, Priest or Wizard. Describe texts call the same
 * formulas, so a tooltip follows its numbers. Callers read the table through Skills, ForJob,
 * TryGet and Get; buff macros are indexed by Id but never listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RagnarokJobs.Jobs;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

// The skill table.
public static class SkillDb
{
    /// <summary>
    /// Registration order of every skill added through Add. Skills and ForJob read it in this
    /// order, which follows the job calls in the static constructor and then the order of the Add
    /// calls inside each job method. Add never checks for duplicates, so a repeated Id would appear
    /// here twice.
    /// </summary>
    private static readonly List<SkillDef> All = new List<SkillDef>();
    /// <summary>
    /// Lookup by Id. Add and the macro loop both assign through the indexer, so a later entry with
    /// the same Id silently replaces the earlier one here while All keeps both. Unlike All, this
    /// also holds the buff macros.
    /// </summary>
    private static readonly Dictionary<string, SkillDef> ById = new Dictionary<string, SkillDef>();

    /// <summary>
    /// Endure's reuse delay in seconds, returned by its Cooldown lambda and printed in its text.
    /// Several other descriptions and costs in this table print or return this same value.
    /// </summary>
    public const float EndureCooldown = 15f;
    /// <summary>
    /// Animation speed factor for Magnum Break's borrowed attack; DoubleStrafeShot also passes it
    /// as the second arrow's AnimSpeed.
    /// </summary>
    private const float MagnumSpeed = 2.2f;
    /// <summary>
    /// Divisor that turns Bash's damage multiplier into stamina per swing. At Lv 1 it gives 1.5 /
    /// 1.9 ≈ 0.79 (shown as 0.8×), and at Lv 10 it gives 3.0 / 1.9 ≈ 1.58 (1.6×), so stamina grows
    /// more slowly than damage.
    /// </summary>
    private const float BashEfficiency = 1.9f;
    /// <summary>
    /// Share of MATK carried by each bolt of Cold, Fire and Lightning Bolt, matching the 25% that
    /// BoltText prints. With 100 MATK each bolt gets a 25-point damage packet.
    /// </summary>
    private const float BoltMatk = 0.25f;
    /// <summary>
    /// Seconds added per level to the after-cast delay of Soul Strike, Jupitel Thunder and Earth
    /// Spike (0.1 × Lv), and the bolt spacing passed to Soul Strike's spell when its own staff
    /// exists. It is also the constant term of EnvenomPoisonChance.
    /// </summary>
    private const float BoltInterval = 0.1f;

    /// <summary>
    /// Returns the live list itself, not a copy; the read-only interface only keeps callers from
    /// adding. Buff macros never appear here.
    /// </summary>
    public static IReadOnlyList<SkillDef> Skills => All;

    /// <summary>
    /// Lazy filter over All. Each enumeration walks the whole list and yields that job's skills in
    /// registration order. Macros are never included because they are not in All.
    /// </summary>
    public static IEnumerable<SkillDef> ForJob(Job job) => All.Where(d => d.Job == job);

    /// <summary>
    /// A null id is looked up as the empty string instead of being passed to the dictionary, so
    /// TryGet does not throw on null. An unknown id returns false and leaves def at its default.
    /// </summary>
    public static bool TryGet(string id, out SkillDef def) => ById.TryGetValue(id ?? "", out def);

    /// <summary>
    /// Plain indexer lookup: an unknown id throws KeyNotFoundException and null throws
    /// ArgumentNullException. Use TryGet when the id may not exist. It finds buff macros as well as
    /// skills.
    /// </summary>
    public static SkillDef Get(string id) => ById[id];

    /// <summary>
    /// Runs once, before the first access to any SkillDb member. The call order only fixes the
    /// listing order and which entry wins a shared Id in ById. Hunter skills come in through
    /// SecondJobSkills, between the Knight and Wizard groups, and the Priest and Blacksmith skills
    /// follow the second jobs. Prerequisites name ids as plain strings, so a skill may name one
    /// that is registered later.
    /// </summary>
    static SkillDb()
    {
        Swordman();
        Archer();
        Mage();
        Thief();
        Acolyte();
        Merchant();
        SecondJobSkills();
        PriestSkills();
        BlacksmithSkills();
        // Macros go in last and only into ById. A macro whose Id matched a skill's would therefore
        // replace that skill for TryGet and Get, while Skills and ForJob still listed the skill.
        foreach (var macro in BuffMacro.Defs) ById[macro.Id] = macro;
    }

    /// <summary>
    /// Single entry point for registration. It updates both collections together so listing and
    /// lookup stay in step; nothing is removed afterwards.
    /// </summary>
    private static void Add(SkillDef def)
    {
        All.Add(def);
        ById[def.Id] = def;
    }

    /// <summary>
    /// Turns (id, level) tuples into a Prereq array, one per pair, in the given order; no lookup
    /// happens here. With no arguments, or an empty array as Trap passes for traps with no
    /// prerequisites, it returns an empty array.
    /// </summary>
    private static Prereq[] Needs(params (string id, int level)[] list) =>
        list.Select(p => new Prereq(p.id, p.level)).ToArray();

    // ---------------- Merchant ----------------

    private static void Merchant()
    {
        // Sets no Active flag, costs or Execute, unlike the active skills below. The bonus is
        // Merchant.EnlargeWeight, which the text prints with format 0, so 12.6 would show as 13.
        Add(new SkillDef
        {
            Id = "enlarge_weight_limit", Job = Job.Merchant, Name = "Enlarge Weight Limit", Icon = "barbell", Abbrev = "EW",
            Describe = lv => $"Carry {SkillSystem.Merchant.EnlargeWeight(lv):0} more weight."
        });
        // The text multiplies Merchant.DiscoveryChance, a fraction, by 100: a chance of 0.15 reads
        // "15%".
        Add(new SkillDef
        {
            Id = "lumber_discovery", Job = Job.Merchant, Name = "Lumber Discovery", Icon = "tree", Abbrev = "LD",
            Describe = lv =>
                $"Each log you break: {SkillSystem.Merchant.DiscoveryChance(lv) * 100:0}% chance of " +
                "2 more of its wood (wood, fine wood, core wood, Yggdrasil wood, blackwood)."
        });
        // Uses the same DiscoveryChance as Lumber Discovery, so one level gives both skills the
        // same odds. Only the item list in the text differs.
        Add(new SkillDef
        {
            Id = "ore_discovery", Job = Job.Merchant, Name = "Ore Discovery", Icon = "diamond", Abbrev = "OD",
            Describe = lv =>
                $"Each piece of rock or scrap pile you break: {SkillSystem.Merchant.DiscoveryChance(lv) * 100:0}% chance of " +
                "2 more of its ore or scrap (copper, tin, iron, silver, black metal, flametal). " +
                "Not stone, flint or obsidian."
        });
        // StaminaPerSwing repeats the tooltip's MammoniteMultiplier / MammoniteEfficiency
        // expression, so the printed stamina factor and the charged one come from the same
        // numbers. The 0.8 s after-cast delay does not change with level. Weapon limits it to
        // WeaponReq.MerchantWeapon.
        Add(new SkillDef
        {
            Id = "mammonite", Job = Job.Merchant, Name = "Mammonite", Active = true, Weapon = WeaponReq.MerchantWeapon,
            Icon = "coins", Abbrev = "Mm",
            Describe = lv =>
                $"Strike with an axe, mace or sword for {SkillSystem.Merchant.MammoniteMultiplier(lv) * 100:0}% damage, paid in coin: " +
                $"{SkillSystem.Merchant.MammoniteCoins(lv)} coins a hit, and " +
                $"{SkillSystem.Merchant.MammoniteMultiplier(lv) / SkillSystem.Merchant.MammoniteEfficiency:0.0}× a basic swing's stamina.",
            StaminaPerSwing = lv => SkillSystem.Merchant.MammoniteMultiplier(lv) / SkillSystem.Merchant.MammoniteEfficiency,
            AfterCastDelay = lv => 0.8f, Execute = SkillSystem.Merchant.Mammonite
        });
        // The Id stays item_appraisal while the Name is Quick Sale; lookups and prerequisites use
        // the Id. No costs or delay are set. Execute is ItemAppraisal.Open, and the text prints
        // ItemAppraisal.LevelFactor(lv) as a percentage.
        Add(new SkillDef
        {
            Id = "item_appraisal", Job = Job.Merchant, Name = "Quick Sale", Active = true,
            Icon = "magnifying-glass", Abbrev = "QS",
            Describe = lv =>
                "Opens a window to sell items from your inventory for coins; every item is worth something, by its " +
                "type and biome. Materials: Meadows 2 … Ashlands 20 a piece; wood and stone a coin per biome " +
                "(wood 1, fine and core wood 2, elder bark 3, Yggdrasil wood 6, blackwood 7), trophies ×10, fish ×5; " +
                "crafted items half of their ingredients. " +
                $"At this level you get {ItemAppraisal.LevelFactor(lv) * 100:0}% of the price " +
                "(Haldor's valuables always pay his price). Cheap items sell in bundles worth a coin.",
            Execute = ItemAppraisal.Open
        });

        // Capped at Lv 4 and needs Enlarge Weight Limit 5; Burden Swing in turn needs this at Lv
        // 1. Slot count and weight limit both come from AdventurersPack per level. Execute is
        // AdventurersPack.Open, with no cost or delay set.
        Add(new SkillDef
        {
            Id = "adventurers_pack", Job = Job.Merchant, Name = "Adventurer's Pack", MaxLevel = 4, Active = true,
            Icon = "backpack", Abbrev = "AP",
            Prereqs = Needs(("enlarge_weight_limit", 5)),
            Describe = lv =>
                $"A frame pack on your back with {AdventurersPack.Slots(lv)} slots of its own, carrying up to " +
                $"{AdventurersPack.WeightLimit(lv):0} weight that doesn't count toward yours. Use the skill to open it. " +
                "Ore inside still can't go through portals; if you die, its contents get a tombstone of their own.",
            Execute = AdventurersPack.Open
        });

        // Burden Swing: a full circle with the pack (RO's Cart Revolution), stronger with a full pack.
        Add(new SkillDef
        {
            Id = "cart_revolution", Job = Job.Merchant, Name = "Burden Swing", Active = true,
            Weapon = WeaponReq.MerchantWeapon, Icon = "arrows-clockwise", Abbrev = "Bu",
            Prereqs = Needs(("adventurers_pack", 1)),
            Describe = lv =>
                $"Swing your pack round in a full circle: {SkillSystem.Merchant.CartRevolutionMultiplier(lv, 0f) * 100:0}% damage " +
                "to everything within 4 m and a knockback, up to " +
                $"{SkillSystem.Merchant.CartRevolutionMultiplier(lv, 1f) * 100:0}% with a full pack (by weight).",
            StaminaCost = lv => 25f,
            AfterCastDelay = lv => 1.5f,
            Cooldown = lv => 3f,
            Execute = SkillSystem.Merchant.CartRevolution
        });

        // Crazy Uproar (RO Lv 1 only): +4 damage, 5 min, players around you.
        Add(new SkillDef
        {
            Id = "crazy_uproar", Job = Job.Merchant, Name = "Crazy Uproar", MaxLevel = 1, Active = true,
            Icon = "megaphone-simple", Abbrev = "CU",
            Describe = lv =>
                $"A war cry: you and players within {EndureCooldown:0} m deal " +
                "+4 damage with every weapon hit for 5 minutes.",
            StaminaCost = lv => 20f,
            AfterCastDelay = lv => 1f,
            Execute = SkillSystem.Merchant.CrazyUproar
        });
    }

    // ---------------- Blacksmith ----------------

    // Hilt Binding → Weaponry Research → Weapon Perfection → Maximize Power down the weapon column, with Skin
    // Tempering and Adrenaline Rush → Over Thrust off to one side.
    private static void BlacksmithSkills()
    {
        // Hilt Binding heads the Blacksmith weapon column: Weaponry Research needs it directly,
        // and Forging and Weapon Repair need Weaponry Research. The +4 and 10% in the text are
        // fixed strings, not computed here.
        Add(new SkillDef
        {
            Id = "hilt_binding", Job = Job.Blacksmith, Name = "Hilt Binding", MaxLevel = 1, Icon = "hand-fist",
            Abbrev = "HB",
            Describe = lv =>
                "+4 damage on every weapon hit. Adrenaline Rush, Over Thrust and Weapon " +
                "Perfection last 10% longer."
        });
        // Needs Hilt Binding 1. The text is Blacksmith.WeaponryResearch(lv) as a whole percentage;
        // Weapon Perfection needs Lv 2 of this skill.
        Add(new SkillDef
        {
            Id = "weaponry_research", Job = Job.Blacksmith, Name = "Weaponry Research", Icon = "book-bookmark",
            Abbrev = "WR", Prereqs = Needs(("hilt_binding", 1)),
            Describe = lv => $"Weapon damage +{Blacksmith.WeaponryResearch(lv) * 100:0}%."
        });
        // A passive with two formulas, Blacksmith.SkinFire and SkinPhysical, each printed as a
        // whole percentage. It needs nothing and nothing here needs it.
        Add(new SkillDef
        {
            Id = "skin_tempering", Job = Job.Blacksmith, Name = "Skin Tempering", MaxLevel = 5, Icon = "flame",
            Abbrev = "ST",
            Describe = lv =>
                $"Fire damage taken −{Blacksmith.SkinFire(lv) * 100:0}%, physical damage taken " +
                $"−{Blacksmith.SkinPhysical(lv) * 100:0}%."
        });
        // Axe or mace only. Stamina 25, a 1.5 s after-cast delay and a 5 s cooldown are flat at
        // every level. Only the stun chance, from Blacksmith.HammerFallStunChance, changes with
        // level in the text.
        Add(new SkillDef
        {
            Id = "hammer_fall", Job = Job.Blacksmith, Name = "Hammer Fall", MaxLevel = 5, Active = true,
            Weapon = WeaponReq.AxeOrMace, Icon = "arrow-fat-line-down", Abbrev = "HF",
            Describe = lv =>
                "Slam the ground: 50% damage to everything within " +
                $"3 m, {Blacksmith.HammerFallStunChance(lv) * 100:0}% chance " +
                "to stun each (not bosses).",
            StaminaCost = lv => 25f,
            AfterCastDelay = lv => 1.5f,
            Cooldown = lv => 5f,
            Execute = Blacksmith.HammerFall
        });
        // Needs Hammer Fall 2, and is itself needed by Over Thrust (Lv 3) and Weapon Perfection
        // (Lv 2). The speed bonus and duration both come from Blacksmith per level; the stamina
        // cost stays at 30.
        Add(new SkillDef
        {
            Id = "adrenaline_rush", Job = Job.Blacksmith, Name = "Adrenaline Rush", MaxLevel = 5, Active = true,
            Icon = "lightning", Abbrev = "AR", Prereqs = Needs(("hammer_fall", 2)),
            Describe = lv =>
                $"You and players within {EndureCooldown:0} m: axe, mace and sword attacks " +
                $"+{Blacksmith.AdrenalineSpeed(lv) * 100:0}% faster for {Blacksmith.AdrenalineSeconds(lv):0} s.",
            StaminaCost = lv => 30f,
            AfterCastDelay = lv => 1f,
            Execute = Blacksmith.AdrenalineRush
        });
        // Cost and delay do not scale with level. Damage and duration come from
        // Blacksmith.OverThrustDamage and OverThrustSeconds, and the 5% weapon wear appears only
        // as text in this file.
        Add(new SkillDef
        {
            Id = "over_thrust", Job = Job.Blacksmith, Name = "Over Thrust", MaxLevel = 5, Active = true,
            Icon = "fire-simple", Abbrev = "OT", Prereqs = Needs(("adrenaline_rush", 3)),
            Describe = lv =>
                $"You and players within {EndureCooldown:0} m: physical damage +{Blacksmith.OverThrustDamage(lv) * 100:0}% " +
                $"for {Blacksmith.OverThrustSeconds(lv):0} s. Wears your weapon by " +
                "5% of its durability.",
            StaminaCost = lv => 30f,
            AfterCastDelay = lv => 1f,
            Execute = Blacksmith.OverThrust
        });
        // Draws on both columns, needing Weaponry Research 2 and Adrenaline Rush 2. The +5 ATK and
        // +5% are fixed text; only the duration, Blacksmith.PerfectionSeconds, is computed.
        Add(new SkillDef
        {
            Id = "weapon_perfection", Job = Job.Blacksmith, Name = "Weapon Perfection", MaxLevel = 5, Active = true,
            Icon = "sword", Abbrev = "Pf",
            Prereqs = Needs(("weaponry_research", 2), ("adrenaline_rush", 2)),
            Describe = lv =>
                $"For {Blacksmith.PerfectionSeconds(lv):0} s your weapon hits deal +5 ATK " +
                "and +5% physical damage.",
            StaminaCost = lv => 20f,
            AfterCastDelay = lv => 1f,
            Execute = Blacksmith.WeaponPerfection
        });
        // Top of the column, needing Weapon Perfection 3 and Over Thrust 2. StaminaCost returns 60
        // at every level, the same figure the text names.
        Add(new SkillDef
        {
            Id = "maximize_power", Job = Job.Blacksmith, Name = "Maximize Power", MaxLevel = 5, Active = true,
            Icon = "arrow-fat-lines-up", Abbrev = "MP",
            Prereqs = Needs(("weapon_perfection", 3), ("over_thrust", 2)),
            Describe = lv =>
                $"For {Blacksmith.MaximizeSeconds(lv):0} s every weapon hit rolls its best damage. " +
                "Costs 60 stamina up front, nothing while it lasts.",
            StaminaCost = lv => 60f,
            AfterCastDelay = lv => 0.5f,
            Execute = Blacksmith.MaximizePower
        });
        // No StaminaCost, only a 0.5 s after-cast delay. Execute is Blacksmith.OpenForging, and
        // the two success chances printed are Blacksmith.ElementChance and PowerChance.
        Add(new SkillDef
        {
            Id = "forging", Job = Job.Blacksmith, Name = "Forging", MaxLevel = 5, Active = true, Icon = "hammer",
            Abbrev = "Fo", Prereqs = Needs(("weaponry_research", 1)),
            Describe = lv =>
                "Fill a weapon's two slots, anywhere. Element slot (Fire, Frost, Lightning, Poison; all physical damage " +
                $"becomes it, not on staves; Fire lands at once, no burning): {Blacksmith.ElementChance(lv) * 100:0}%. Power slot " +
                "(+1-5% ATK (MATK on staves), ASPD, HP, eitr or stamina; element slot first): " +
                $"{Blacksmith.PowerChance(lv) * 100:0}%. A failure costs the materials. Resetting a slot breaks the weapon " +
                "50% of the time.",
            AfterCastDelay = lv => 0.5f,
            Execute = Blacksmith.OpenForging
        });
        // Single level, with 30 stamina, a 2 s delay and a 60 s cooldown. The 10 m range and the 5
        // coal cost appear only as text in this file; Execute is Blacksmith.WeaponRepair.
        Add(new SkillDef
        {
            Id = "weapon_repair", Job = Job.Blacksmith, Name = "Weapon Repair", MaxLevel = 1, Active = true,
            Icon = "wrench", Abbrev = "Rp", Prereqs = Needs(("weaponry_research", 1)),
            Describe = lv =>
                "Fully repairs every item the player you aim at (or you) carries, worn or not, Adventurer's Pack included, up to " +
                "10 m. Costs 5 coal.",
            StaminaCost = lv => 30f,
            AfterCastDelay = lv => 2f,
            Cooldown = lv => 60f,
            Execute = Blacksmith.WeaponRepair
        });
        // Passive text only; the extra-bar chance is Blacksmith.TemperingChance, printed as a
        // whole percentage.
        Add(new SkillDef
        {
            Id = "iron_tempering", Job = Job.Blacksmith, Name = "Iron Tempering", MaxLevel = 5, Icon = "cube",
            Abbrev = "IT",
            Describe = lv =>
                $"Ore you put into a smelter or blast furnace: {Blacksmith.TemperingChance(lv) * 100:0}% chance of " +
                "an extra bar for each."
        });
        // The number of wood per coal is Blacksmith.SmoulderWood(lv), interpolated as is. The
        // skill costs 5 stamina at every level.
        Add(new SkillDef
        {
            Id = "smoulder", Job = Job.Blacksmith, Name = "Smoulder", MaxLevel = 5, Active = true, Icon = "fire",
            Abbrev = "Sm",
            Describe = lv => $"Smoulder {Blacksmith.SmoulderWood(lv)} wood from your inventory into 1 coal, anywhere.",
            StaminaCost = lv => 5f,
            AfterCastDelay = lv => 0.5f,
            Execute = Blacksmith.Smoulder
        });
        // Single-level passive whose text describes Mammonite's coin cost; nothing in this file
        // reads it.
        Add(new SkillDef
        {
            Id = "dubious_salesmanship", Job = Job.Blacksmith, Name = "Dubious Salesmanship", MaxLevel = 1,
            Icon = "hand-coins", Abbrev = "Du",
            Describe = lv => "Mammonite costs half its coins (rounded up)."
        });
        // Single level, 10 stamina and a 1 s delay. The 10 m pickup radius is only text here;
        // Execute is Blacksmith.Greed.
        Add(new SkillDef
        {
            Id = "greed", Job = Job.Blacksmith, Name = "Greed", MaxLevel = 1, Active = true, Icon = "magnet",
            Abbrev = "Gr",
            Describe = lv => "Pick up every item lying within 10 m at once (what you can carry).",
            StaminaCost = lv => 10f,
            AfterCastDelay = lv => 1f,
            Execute = Blacksmith.Greed
        });
    }

    // ---------------- Acolyte (Heal → Divine Protection → Angelus → Signum Crucis) ----------------

    private static void Acolyte()
    {
        // EitrCost and Cooldown are the Acolyte methods themselves, and the text calls
        // HealCooldownAt too, so the shown and the applied cooldown come from one method. Worked
        // text: Lv 10 prints 4 + 8 × 10 = 84 × (0.2 + MATK/125). With 125 MATK that formula gives
        // 84 × 1.2 = 100.8.
        Add(new SkillDef
        {
            Id = "heal", Job = Job.Acolyte, Name = "Heal", Active = true, Icon = "first-aid", Abbrev = "He",
            Describe = lv =>
                $"Heals the player or tame you aim at (yourself if none) within {EndureCooldown:0} m for " +
                $"(4 + 8 × Lv) × (0.2 + MATK/125): {4 + 8 * lv} × (0.2 + MATK/125). A mace still heals; a staff's MATK " +
                "heals far more. Aimed at an Undead, it deals the same amount as Holy damage. " +
                $"Cooldown {SkillSystem.Acolyte.HealCooldownAt(lv):0.##} s (4 s at Lv 1 to 2 s at Lv 10).",
            EitrCost = SkillSystem.Acolyte.HealEitr, AfterCastDelay = lv => 1f, Cooldown = SkillSystem.Acolyte.HealCooldownAt,
            Execute = SkillSystem.Acolyte.Heal
        });
        // Passive; the reduction is Acolyte.DivineProtection(lv), printed as a whole percentage.
        // Demon Bane, Angelus and Blessing all need it at Lv 3.
        Add(new SkillDef
        {
            Id = "divine_protection", Job = Job.Acolyte, Name = "Divine Protection", Icon = "shield-plus",
            Abbrev = "DP",
            Describe = lv => $"Damage from Undead, Shadow and Ghost creatures −{SkillSystem.Acolyte.DivineProtection(lv) * 100:0}%."
        });
        // Needs Divine Protection 3; the bonus is Acolyte.DemonBane(lv).
        Add(new SkillDef
        {
            Id = "demon_bane", Job = Job.Acolyte, Name = "Demon Bane", Icon = "skull", Abbrev = "DB",
            Prereqs = Needs(("divine_protection", 3)),
            Describe = lv =>
                $"Damage to Undead and Shadow creatures +{SkillSystem.Acolyte.DemonBane(lv) * 100:0}%, with everything."
        });
        // Eitr is 9 + 1.5 × Lv: 10.5 at Lv 1 and 24 at Lv 10. The duration uses
        // Acolyte.BuffSeconds, which Blessing shares, so both buffs last equally long at equal
        // levels. The 15 HP is fixed text.
        Add(new SkillDef
        {
            Id = "increase_agi", Job = Job.Acolyte, Name = "Increase AGI", Active = true, Icon = "sneaker-move",
            Abbrev = "IA", Prereqs = Needs(("heal", 3)),
            Describe = lv =>
                $"The player you aim at (yourself if none), {SkillSystem.Acolyte.BuffSeconds(lv):0} s: movement " +
                $"+{SkillSystem.Acolyte.AgiMoveSpeed(lv) * 100:0.#}%, attack speed +{SkillSystem.Acolyte.AgiAttackSpeed(lv) * 100:0}%, " +
                $"running and jumping stamina −{SkillSystem.Acolyte.AgiStaminaCut(lv) * 100:0}%. Costs you " +
                "15 HP too.",
            EitrCost = lv => 9f + 1.5f * lv,
            AfterCastDelay = lv => 1f,
            Execute = SkillSystem.Acolyte.IncreaseAgi
        });
        // Eitr is 7 + Lv: 8 at Lv 1 and 17 at Lv 10. The slow share is printed with format 0.#, so
        // 0.125 reads "12.5%".
        Add(new SkillDef
        {
            Id = "decrease_agi", Job = Job.Acolyte, Name = "Decrease AGI", Active = true, Icon = "sneaker",
            Abbrev = "DA", Prereqs = Needs(("increase_agi", 1)),
            Describe = lv =>
                $"The creature you aim at moves {SkillSystem.Acolyte.DecAgiSlow(lv) * 100:0.#}% slower for " +
                $"{SkillSystem.Acolyte.DecAgiSeconds(lv):0} s.",
            EitrCost = lv => 7f + lv,
            AfterCastDelay = lv => 1f,
            Execute = SkillSystem.Acolyte.DecreaseAgi
        });
        // Single level, flat 8 eitr; needs Heal 2. Status Recovery's text builds on this list of
        // conditions.
        Add(new SkillDef
        {
            Id = "cure", Job = Job.Acolyte, Name = "Cure", MaxLevel = 1, Active = true, Icon = "drop-half",
            Abbrev = "Cu", Prereqs = Needs(("heal", 2)),
            Describe = lv =>
                "Washes Wet, Tarred, Smoked, Frost and slows off the player you aim at (yourself if none).",
            EitrCost = lv => 8f,
            AfterCastDelay = lv => 1f,
            Execute = SkillSystem.Acolyte.Cure
        });
        // Eitr is 12 + 1.5 × Lv: 13.5 at Lv 1 and 27 at Lv 10. The armor bonus is printed with one
        // optional decimal.
        Add(new SkillDef
        {
            Id = "angelus", Job = Job.Acolyte, Name = "Angelus", Active = true, Icon = "bell", Abbrev = "An",
            Prereqs = Needs(("divine_protection", 3)),
            Describe = lv =>
                $"Every player within {EndureCooldown:0} m, you too: armor " +
                $"+{SkillSystem.Acolyte.AngelusArmor(lv):0.#} for {SkillSystem.Acolyte.AngelusSeconds(lv):0} s.",
            EitrCost = lv => 12f + 1.5f * lv,
            AfterCastDelay = lv => 1f,
            Execute = SkillSystem.Acolyte.Angelus
        });
        // Eitr is 14 + 2 × Lv: 16 at Lv 1 and 34 at Lv 10. One entry covers both the buff on a
        // player and the curse on an Undead or Shadow target; Acolyte.Blessing chooses between
        // them.
        Add(new SkillDef
        {
            Id = "blessing", Job = Job.Acolyte, Name = "Blessing", Active = true, Icon = "hands-praying",
            Abbrev = "Bl", Prereqs = Needs(("divine_protection", 3)),
            Describe = lv =>
                $"The player you aim at (yourself if none), {SkillSystem.Acolyte.BuffSeconds(lv):0} s: " +
                $"ATK +{SkillSystem.Acolyte.BlessAtk(lv):0.#} (every weapon hit), MATK +{SkillSystem.Acolyte.BlessMatk(lv):0.#}, " +
                $"stamina and eitr regeneration +{SkillSystem.Acolyte.BlessEitrRegen(lv) * 100:0}%. " +
                "Aimed at an Undead or Shadow creature (not a boss): it deals " +
                $"−{SkillSystem.Acolyte.BlessCurse(lv) * 100:0}% damage for 10 s.",
            EitrCost = lv => 14f + 2f * lv,
            AfterCastDelay = lv => 1f,
            Execute = SkillSystem.Acolyte.Blessing
        });
        // Flat 18 eitr; needs Angelus 3. Chance and damage bonus are separate Acolyte formulas,
        // both printed as percentages.
        Add(new SkillDef
        {
            Id = "signum_crucis", Job = Job.Acolyte, Name = "Signum Crucis", Active = true, Icon = "cross",
            Abbrev = "SC", Prereqs = Needs(("angelus", 3)),
            Describe = lv =>
                $"Each Undead and Shadow creature within {EndureCooldown:0} m: " +
                $"{SkillSystem.Acolyte.SignumChance(lv) * 100:0}% chance to take +{SkillSystem.Acolyte.SignumDamage(lv) * 100:0}% " +
                "damage for 30 s.",
            EitrCost = lv => 18f,
            AfterCastDelay = lv => 1f,
            Execute = SkillSystem.Acolyte.SignumCrucis
        });

        // Holy Light, a staff bolt, and Ruwach (a holy light circling you).
        Add(new SkillDef
        {
            Id = "holy_light", Job = Job.Acolyte, Name = "Holy Light", MaxLevel = 5, Active = true,
            Icon = "sun-horizon", Abbrev = "HL",
            Prereqs = Needs(("heal", 7), ("divine_protection", 5)),
            Describe = lv =>
                $"A bolt of holy light: {SkillSystem.Acolyte.HolyLightMatk(lv):0.##} × MATK Holy damage (Undead take 150%, " +
                "Shadow 125%). Needs a staff.",
            EitrCost = lv => SkillSystem.Acolyte.HolyLightEitr(lv),
            AfterCastDelay = lv => 2f,
            Execute = SkillSystem.Acolyte.HolyLight
        });
        // Single level, 5 eitr. The 10 s cooldown equals the 10 s the text gives the light.
        Add(new SkillDef
        {
            Id = "ruwach", Job = Job.Acolyte, Name = "Ruwach", MaxLevel = 1, Active = true, Icon = "sparkle",
            Abbrev = "Ru",
            Describe = lv =>
                "A holy light circles you for 10 s: each enemy that comes within " +
                "5 m takes 1 × MATK Holy damage, once. " +
                "It lights the dark.",
            EitrCost = lv => 5f,
            AfterCastDelay = lv => 0.5f,
            Cooldown = lv => 10f,
            Execute = SkillSystem.Acolyte.Ruwach
        });

        // Teleport and Warp Portal (Warp Portal destinations: your bed or a Memo spot).
        Add(new SkillDef
        {
            Id = "teleport", Job = Job.Acolyte, Name = "Teleport", MaxLevel = 1, Active = true,
            Icon = "shooting-star", Abbrev = "Te",
            Prereqs = Needs(("ruwach", 1)),
            Describe = lv =>
                "Takes you back to your bed (or the world's start). 2 min cooldown.",
            EitrCost = lv => 10f,
            AfterCastDelay = lv => 1f,
            Cooldown = lv => 120f,
            Execute = SkillSystem.Acolyte.Teleport
        });
        // The destination clause depends on Acolyte.WarpMemos(lv). Zero ends the sentence at "your
        // bed.", and any positive count adds the Memo clause with that count. Flat 18 eitr and a
        // 10 s cooldown.
        Add(new SkillDef
        {
            Id = "warp_portal", Job = Job.Acolyte, Name = "Warp Portal", MaxLevel = 4, Active = true,
            Icon = "door-open", Abbrev = "WP",
            Prereqs = Needs(("teleport", 1)),
            Describe = lv =>
                $"Opens a portal where you aim for {SkillSystem.Acolyte.WarpSeconds(lv):0} s; anyone who steps in goes to the " +
                "destination you pick: your bed" +
                (SkillSystem.Acolyte.WarpMemos(lv) > 0 ? $" or one of up to {SkillSystem.Acolyte.WarpMemos(lv)} spot(s) remembered with Memo." : "."),
            EitrCost = lv => 18f,
            AfterCastDelay = lv => 1f,
            Cooldown = lv => 10f,
            Execute = SkillSystem.Acolyte.WarpPortal
        });
        // Needs Warp Portal 2, and has no cost, only a 1 s delay. The Lv − 1 spot counts in the
        // text describe Warp Portal's levels, not this skill's single level.
        Add(new SkillDef
        {
            Id = "memo", Job = Job.Acolyte, Name = "Memo", MaxLevel = 1, Active = true, Icon = "map-pin",
            Abbrev = "Me",
            Prereqs = Needs(("warp_portal", 2)),
            Describe = lv =>
                "Remembers where you stand as a Warp Portal destination (RO's /memo). Warp Portal keeps Lv − 1 spots " +
                "(1 at Lv 2, 3 at Lv 4); a new one becomes Memo 1 and the oldest is forgotten.",
            AfterCastDelay = lv => 1f,
            Execute = SkillSystem.Acolyte.Memo
        });
        // Needs Warp Portal 4, the highest Warp Portal level; costs 5 eitr with a 10 s cooldown.
        Add(new SkillDef
        {
            Id = "pneuma", Job = Job.Acolyte, Name = "Pneuma", MaxLevel = 1, Active = true, Icon = "cloud",
            Abbrev = "Pn",
            Prereqs = Needs(("warp_portal", 4)),
            Describe = lv =>
                "A 3 m cloud where you aim, 10 s: " +
                "enemy arrows and other physical shots that fly into it vanish. Spells pass through.",
            EitrCost = lv => 5f,
            AfterCastDelay = lv => 1f,
            Cooldown = lv => 10f,
            Execute = SkillSystem.Acolyte.Pneuma
        });
    }

    // ---------------- Priest ----------------

    private static void PriestSkills()
    {
        // Passive with three separate Priest formulas: max eitr, eitr regeneration and healing.
        // Each is printed as a whole percentage.
        Add(new SkillDef
        {
            Id = "meditatio", Job = Job.Priest, Name = "Meditatio",
            Icon = "flower-lotus", Abbrev = "Md",
            Describe = lv =>
                $"Max eitr +{Priest.MeditatioEitr(lv) * 100:0}%, eitr regeneration +{Priest.MeditatioRegen(lv) * 100:0}%, " +
                $"healing (Heal, Sanctuary) +{Priest.MeditatioHeal(lv) * 100:0}%."
        });
        // Eitr is 13 + 3 × Lv: 16 at Lv 1 and 28 at Lv 5. This entry sets no target rule; the "not
        // yourself" in the text depends on Priest.ImpositioManus.
        Add(new SkillDef
        {
            Id = "impositio_manus", Job = Job.Priest, Name = "Impositio Manus", MaxLevel = 5, Active = true,
            Icon = "hand-palm", Abbrev = "IM",
            Describe = lv =>
                "Another player you aim at (not yourself), 60 s: damage " +
                $"+{Priest.ImpositioDamage(lv) * 100:0}% (weapons and spells). Stacks with Blessing.",
            EitrCost = lv => 13f + 3f * lv,
            AfterCastDelay = lv => 1f,
            Execute = Priest.ImpositioManus
        });
        // Capped at Lv 3, flat 8 eitr; needs Impositio Manus 2. The cut is
        // Priest.SuffragiumCut(lv).
        Add(new SkillDef
        {
            Id = "suffragium", Job = Job.Priest, Name = "Suffragium", MaxLevel = 3, Active = true,
            Icon = "hourglass-simple", Abbrev = "Su", Prereqs = Needs(("impositio_manus", 2)),
            Describe = lv =>
                "Another player you aim at (not yourself), 10 s: their skill cooldowns and after-cast " +
                $"delays −{Priest.SuffragiumCut(lv) * 100:0}%.",
            EitrCost = lv => 8f,
            AfterCastDelay = lv => 1f,
            Execute = Priest.Suffragium
        });
        // Eitr is 14 + 4 × Lv: 18 at Lv 1 and 34 at Lv 5. Needs Impositio Manus 3 and leads to
        // B.S. Sacramenti.
        Add(new SkillDef
        {
            Id = "aspersio", Job = Job.Priest, Name = "Aspersio", MaxLevel = 5, Active = true,
            Icon = "drop", Abbrev = "As", Prereqs = Needs(("impositio_manus", 3)),
            Describe = lv =>
                $"The player you aim at, or yourself, {Priest.AspersioSeconds(lv):0} s: their weapon strikes as Holy " +
                "(Undead take 150%, Shadow 125%). No Holy Water needed.",
            EitrCost = lv => 14f + 4f * lv,
            AfterCastDelay = lv => 1f,
            Execute = Priest.Aspersio
        });
        // Flat 20 eitr and a 2 s delay. Duration and damage cut come from Priest per level.
        Add(new SkillDef
        {
            Id = "bs_sacramenti", Job = Job.Priest, Name = "B.S. Sacramenti", MaxLevel = 5, Active = true,
            Icon = "shield-chevron", Abbrev = "BS", Prereqs = Needs(("aspersio", 3)),
            Describe = lv =>
                "You and every player within 5 m, " +
                $"{Priest.SacramentiSeconds(lv):0} s: damage from Undead, Shadow and Ghost creatures " +
                $"−{Priest.SacramentiCut(lv) * 100:0}%.",
            EitrCost = lv => 20f,
            AfterCastDelay = lv => 2f,
            Execute = Priest.Sacramenti
        });
        // Needs Angelus 2, a prerequisite taken from the Acolyte tree. Eitr is 20 + 1.5 × Lv, and
        // the barrier's two caps come from Priest.KyrieShare and KyrieHits.
        Add(new SkillDef
        {
            Id = "kyrie_eleison", Job = Job.Priest, Name = "Kyrie Eleison", Active = true,
            Icon = "shield-star", Abbrev = "KE", Prereqs = Needs(("angelus", 2)),
            Describe = lv =>
                "The player you aim at (yourself if none), 120 s: a barrier soaks up to " +
                $"{Priest.KyrieShare(lv) * 100:0}% of their max health or {Priest.KyrieHits(lv)} hits, then breaks.",
            EitrCost = lv => 20f + 1.5f * lv,
            AfterCastDelay = lv => 2f,
            Execute = Priest.KyrieEleison
        });
        // Flat 40 eitr at every level; only the duration, Priest.MagnificatSeconds, scales.
        Add(new SkillDef
        {
            Id = "magnificat", Job = Job.Priest, Name = "Magnificat", MaxLevel = 5, Active = true,
            Icon = "music-notes", Abbrev = "Mg",
            Describe = lv =>
                $"You and every player within {EndureCooldown:0} m, {Priest.MagnificatSeconds(lv):0} s: eitr and health " +
                "regenerate twice as fast.",
            EitrCost = lv => 40f,
            AfterCastDelay = lv => 2f,
            Execute = Priest.Magnificat
        });
        // Eitr is 15 + 3 × Lv. The cooldown lambda ignores its level and returns
        // Priest.SanctuaryCooldown. The text interpolates lv directly as the Heal level each tick
        // is measured against.
        Add(new SkillDef
        {
            Id = "sanctuary", Job = Job.Priest, Name = "Sanctuary", Active = true, Icon = "sun",
            Abbrev = "Sa", Prereqs = Needs(("heal", 5)),
            Describe = lv =>
                $"Holy ground 6 m wide where you aim, {Priest.SanctuarySeconds(lv):0} s. Every second it " +
                $"heals players and tames inside for 30% of a Heal Lv {lv}; Undead and Shadow creatures in " +
                "it take half that as Holy damage and are pushed out. One at a time.",
            EitrCost = lv => 15f + 3f * lv,
            AfterCastDelay = lv => 2f,
            Cooldown = lv => Priest.SanctuaryCooldown,
            Execute = Priest.Sanctuary
        });
        // Single level, flat 5 eitr. No prerequisite, but Resurrection needs it.
        Add(new SkillDef
        {
            Id = "status_recovery", Job = Job.Priest, Name = "Status Recovery", MaxLevel = 1, Active = true,
            Icon = "first-aid-kit", Abbrev = "SR",
            Describe = lv =>
                "The player you aim at (yourself if none): washes off everything Cure does, and " +
                "burning and shock too. Poison stays the Thief's Detoxify.",
            EitrCost = lv => 5f,
            AfterCastDelay = lv => 1f,
            Execute = Priest.StatusRecovery
        });

        // The Cooldown is Priest.LexDivinaCooldown itself, also printed with up to two decimals.
        // Needs Ruwach 1, the Acolyte light.
        Add(new SkillDef
        {
            Id = "lex_divina", Job = Job.Priest, Name = "Lex Divina", Active = true,
            Icon = "scales", Abbrev = "LD", Prereqs = Needs(("ruwach", 1)),
            Describe = lv =>
                $"The creature you aim at can't attack for {Priest.LexDivinaSeconds(lv):0.#} s (half on creatures with " +
                "1000+ health; bosses are immune). It can't be held again for twice as long after. " +
                $"Cooldown {Priest.LexDivinaCooldown(lv):0.##} s.",
            EitrCost = lv => 12f,
            AfterCastDelay = lv => 1.5f,
            Cooldown = Priest.LexDivinaCooldown,
            Execute = Priest.LexDivina
        });
        // Needs Lex Divina 5. Flat 30 eitr and a 3 s cooldown at its single level.
        Add(new SkillDef
        {
            Id = "lex_aeterna", Job = Job.Priest, Name = "Lex Aeterna", MaxLevel = 1, Active = true,
            Icon = "book-open", Abbrev = "LA", Prereqs = Needs(("lex_divina", 5)),
            Describe = lv =>
                "The creature you aim at takes double damage from the next hit it takes (within 30 s). " +
                "Works on bosses.",
            EitrCost = lv => 30f,
            AfterCastDelay = lv => 1f,
            Cooldown = lv => 3f,
            Execute = Priest.LexAeterna
        });
        // Needs Resurrection 1, which is added later in this method; only its Id string is stored
        // here. The text samples Priest.TurnUndeadChance at health share 1 (full) and 0 (near
        // death), the two ends the sentence names.
        Add(new SkillDef
        {
            Id = "turn_undead", Job = Job.Priest, Name = "Turn Undead", Active = true,
            Icon = "skull", Abbrev = "TU", Prereqs = Needs(("resurrection", 1), ("lex_divina", 3)),
            Describe = lv =>
                $"An Undead or Shadow creature (not a boss) is destroyed outright: {Priest.TurnUndeadChance(lv, 1f) * 100:0}% at full " +
                $"health, up to {Priest.TurnUndeadChance(lv, 0f) * 100:0}% near death (half on creatures with 1000+ " +
                "health). If not: 1 × MATK Holy damage.",
            EitrCost = lv => 20f,
            AfterCastDelay = lv => 3f,
            Execute = Priest.TurnUndead
        });
        // The strike count printed is lv itself. Eitr is 40 + 2 × Lv, and the cooldown ignores
        // level, returning Priest.MagnusCooldown.
        Add(new SkillDef
        {
            Id = "magnus_exorcismus", Job = Job.Priest, Name = "Magnus Exorcismus", Active = true,
            Icon = "cross", Abbrev = "ME",
            Prereqs = Needs(("turn_undead", 3), ("lex_aeterna", 1)),
            Describe = lv =>
                $"A holy cross 7 m wide where you aim strikes {lv} time(s), a second apart: " +
                "0.8 × MATK Holy damage to Undead and Shadow creatures, 0.4 × MATK to anything else. Needs a staff.",
            EitrCost = lv => 40f + 2f * lv,
            AfterCastDelay = lv => 4f,
            Cooldown = lv => Priest.MagnusCooldown,
            Execute = Priest.MagnusExorcismus
        });
        // Passive with two Priest formulas, a damage bonus and a stamina cut, both printed as
        // whole percentages.
        Add(new SkillDef
        {
            Id = "mace_mastery", Job = Job.Priest, Name = "Mace Mastery",
            Icon = "hammer", Abbrev = "MM",
            Describe = lv =>
                $"With a mace: damage +{Priest.MaceMasteryDamage(lv) * 100:0}%, attack stamina " +
                $"−{Priest.MaceMasteryStaminaCut(lv) * 100:0}%."
        });
        // Capped at Lv 4, flat 60 eitr; needs Status Recovery 1. The cooldown ignores level and
        // returns Priest.ResurrectionCooldown.
        Add(new SkillDef
        {
            Id = "resurrection", Job = Job.Priest, Name = "Resurrection", MaxLevel = 4, Active = true,
            Icon = "angel", Abbrev = "Re", Prereqs = Needs(("status_recovery", 1)),
            Describe = lv =>
                "A player who would die within 50 m of you falls instead and can wait " +
                $"30 s. Aim at them: they stand up with {Priest.ResurrectionHealth(lv) * 100:0}% health, " +
                "keeping their items and skills. Cooldown 30 s.",
            EitrCost = lv => 60f,
            AfterCastDelay = lv => 2f,
            Cooldown = lv => Priest.ResurrectionCooldown,
            Execute = Priest.Resurrection
        });
    }

    // ---------------- Swordman ----------------

    // 5 s of "cannot be staggered", +0.5 s per level.
    public static float EndureSeconds(int lv) => 5f + 0.5f * lv;

    /// <summary>
    /// Registers the Swordman skills. Several Execute bodies are written inline here: each pays
    /// costs through SkillAttacks.PayCosts before acting and then returns true. Bash goes through
    /// the private Bash method at the end of the class.
    /// </summary>
    private static void Swordman()
    {
        // The text is 2.5 × Lv printed with format 0.#: 2.5% at Lv 1 and 25% at Lv 10.
        Add(new SkillDef
        {
            Id = "sword_mastery", Job = Job.Swordman, Name = "Sword Mastery",
            Icon = "sword", Abbrev = "SM",
            Describe = lv => $"One-handed sword damage +{2.5f * lv:0.#}%."
        });
        // Needs Sword Mastery 1 and uses the same 2.5 × Lv formula; Two-Hand Quicken and Auto
        // Counter in the Knight tree need this.
        Add(new SkillDef
        {
            Id = "two_hand_mastery", Job = Job.Swordman, Name = "Two-Handed Sword Mastery",
            Icon = "sword", Abbrev = "2H", Prereqs = Needs(("sword_mastery", 1)),
            Describe = lv => $"Two-handed sword damage +{2.5f * lv:0.#}%."
        });

        // Text only: 0.5 × Lv flat plus 0.2 × Lv percent, so Lv 10 reads "5 + 2% of max health".
        Add(new SkillDef
        {
            Id = "inc_hp_recovery", Job = Job.Swordman, Name = "Increase HP Recovery",
            Icon = "heartbeat", Abbrev = "HP",
            Describe = lv => $"Every 10 s while standing still, heal {0.5f * lv:0.#} + {0.2f * lv:0.#}% of max health, " +
                             "even without food. Doubled while sitting."
        });

        // The tooltip's stun sentence switches at Lv 6, the same level at which Bash raises its
        // stagger multiplier. StaminaPerSwing is BashMultiplier / BashEfficiency, the figure the
        // text prints.
        Add(new SkillDef
        {
            Id = "bash", Job = Job.Swordman, Name = "Bash", Active = true, Weapon = WeaponReq.Melee,
            Icon = "hand-fist", Abbrev = "Ba",
            Describe = lv => $"Strike for {BashMultiplier(lv) * 100:0}% damage (a power attack is 300%). " +
                $"Costs {BashMultiplier(lv) / BashEfficiency:0.0}× a basic swing's stamina." +
                (lv >= 6
                    ? $" Heavy stagger, {Stun.BashChance(lv) * 100:0}% chance to stun for 2.5 s."
                    : " From Lv 6: heavy stagger and a chance to stun."),
            StaminaPerSwing = lv => BashMultiplier(lv) / BashEfficiency,
            AfterCastDelay = lv => 0.8f,
            Execute = Bash
        });
        // Stamina is 10 + Lv. The inline Execute pays costs first, then plays the emote, then
        // calls Provoke.Cast with the caster and level.
        Add(new SkillDef
        {
            Id = "provoke", Job = Job.Swordman, Name = "Provoke", Active = true,
            Icon = "megaphone", Abbrev = "Pv",
            Describe = lv => $"Taunt every enemy within 8 m: {Provoke.Chance(lv) * 100:0}% chance each. " +
                $"For {EndureCooldown:0} s a provoked enemy hunts you, takes +{Provoke.DamageTaken(lv) * 100:0}% damage " +
                $"and deals +{Provoke.DamageDealt(lv) * 100:0}%. Bosses and Undead are immune.",
            StaminaCost = lv => 10f + lv,
            AfterCastDelay = lv => 1f,
            Cooldown = lv => 5f,
            Execute = c =>
            {
                // Costs are taken before anything else, so they are spent even if Cast finds no
                // enemy in range.
                SkillAttacks.PayCosts(c);
                c.Player.m_zanim.SetTrigger("emote_point"); // taunting, not waving
                // Provoke.Cast does the search and the rolls; this lambda returns true whatever it
                // finds.
                Provoke.Cast(c.Player, c.Level);
                return true;
            }
        });

        // Needs Bash 5. Costs 25 stamina at every level. The damage in both text and attack is 80%
        // + 8% per level: 88% at Lv 1 and 160% at Lv 10.
        Add(new SkillDef
        {
            Id = "magnum_break", Job = Job.Swordman, Name = "Magnum Break", Active = true,
            Weapon = WeaponReq.Melee, Icon = "fire", Abbrev = "MB",
            Prereqs = Needs(("bash", 5)),
            Describe = lv => $"Blast around you: {80 + 8 * lv}% damage, strong knockback, 4.5 m. " +
                            "Then for 10 s your physical attacks deal +20% damage as Fire.",
            StaminaCost = lv => 25f,
            AfterCastDelay = lv => 1.5f,
            Cooldown = lv => 2f,
            Execute = c =>
            {
                // Borrows the attack of the item named SledgeStagbreaker and reshapes it in the
                // callback below. PushMultiplier 3 triples the knockback, and AnimSpeed plays it
                // at MagnumSpeed.
                var ok = SkillAttacks.BorrowedAttack(c, "SledgeStagbreaker", new SkillHit
                {
                    SkillId = "magnum_break", PushMultiplier = 3f, AnimSpeed = MagnumSpeed
                }, a =>
                {
                    // Adds the Magnum effect to the borrowed attack's own trigger effect instead
                    // of replacing it.
                    a.m_triggerEffect = SkillAttacks.Combine(a.m_triggerEffect, SwordmanVisuals.MagnumEffect);
                    a.m_attackType = Attack.AttackType.Area;
                    // 0.8 + 0.08 × Lv: 0.88 at Lv 1 and 1.6 at Lv 10, matching the tooltip's 80 +
                    // 8 × Lv percent.
                    a.m_damageMultiplier = 0.8f + 0.08f * c.Level;
                    // Zero range and zero offset keep the area on the player rather than in front.
                    // The ray width of 4.5 matches the 4.5 m the text names.
                    a.m_attackRange = 0f;
                    a.m_attackOffset = 0f;
                    a.m_attackRayWidth = 4.5f;
                    a.m_attackHeight = 0.5f;
                    // Stagger is 1.5 at every level. With m_hitTerrain false, terrain is left out
                    // of the hit.
                    a.m_staggerMultiplier = 1.5f;
                    a.m_hitTerrain = false;
                }, false); // the burn buff only lands on a hit
                // ok is BorrowedAttack's result. Only a true result starts the 10 s magnum_fire
                // buff at the cast level, and the same result goes back to the caller.
                if (ok)
                    Buffs.Start("magnum_fire", c.Level, 10f);
                return ok;
            }
        });
        // Endure (RO: a stamina cost instead of SP, no cast time).
        Add(new SkillDef
        {
            Id = "endure", Job = Job.Swordman, Name = "Endure", Active = true,
            Icon = "shield-check", Abbrev = "En", Prereqs = Needs(("provoke", 5)),
            Describe = lv => $"For {EndureSeconds(lv):0.#} s: no stagger, armor +{2 * lv}. Reusable after {EndureCooldown:0} s.",
            StaminaCost = lv => 10f,
            AfterCastDelay = lv => 0.3f,
            Cooldown = lv => EndureCooldown,
            Execute = c =>
            {
                // Costs are paid before the buff, as in Provoke. The buff lasts
                // EndureSeconds(level): 5.5 s at Lv 1 and 10 s at Lv 10. The armor +2 × Lv in the
                // text is not computed here.
                SkillAttacks.PayCosts(c);
                Buffs.Start("endure", c.Level, EndureSeconds(c.Level));
                FxBuilder.Spawn(SwordmanVisuals.Endure, c.Player.transform.position, default(Quaternion));
                return true;
            }
        });
    }

    // ---------------- Archer ----------------

    private static void Archer()
    {
        // Text only: +Lv percent bow damage, interpolated as an integer.
        Add(new SkillDef
        {
            Id = "owls_eye", Job = Job.Archer, Name = "Owl's Eye", Icon = "eye", Abbrev = "OE",
            Describe = lv => $"Bow damage +{lv}%."
        });
        // Needs Owl's Eye 3. The text gives +4 × Lv % arrow speed and −5 × Lv % spread, which is
        // 40% and 50% at Lv 10.
        Add(new SkillDef
        {
            Id = "vultures_eye", Job = Job.Archer, Name = "Vulture's Eye", Icon = "binoculars", Abbrev = "VE",
            Prereqs = Needs(("owls_eye", 3)),
            Describe = lv => $"Arrow speed +{4 * lv}%, spread -{5 * lv}%."
        });
        // The buff lasts 60 + 20 × Lv seconds, the same formula in the text and in Execute: 80 s
        // at Lv 1 and 260 s at Lv 10.
        Add(new SkillDef
        {
            Id = "improve_concentration", Job = Job.Archer, Name = "Improve Concentration", Active = true,
            Icon = "crosshair", Abbrev = "IC", Prereqs = Needs(("vultures_eye", 1)),
            Describe = lv =>
            {
                // The tooltip depends on the local player. With none, the job level falls back to
                // 1, so the same level can read differently once a player exists.
                var p = Player.m_localPlayer;
                var jl = p ? JobData.GetJobLevel(p, Job.Archer) : 1;
                // ConcentrationDrawShare returns a share of the 2.5 s base draw; a share of 0.4
                // would print "1.0 s". The damage figure is 0.5 × (1 + Lv): 1% at Lv 1 and 5.5% at
                // Lv 10.
                return $"For {60 + 20 * lv}s: a full bow draw takes at most {Passives.ConcentrationDrawShare(lv, jl) * 2.5f:0.0#} s " +
                       $"(base 2.5 s; faster with job level, 1 s at Lv 10 and job Lv 50; now job Lv {jl}), " +
                       $"bow damage +{0.5f * (1 + lv):0.#}%, and holding a full draw " +
                       "costs no stamina (it doesn't regenerate meanwhile). Your Bows skill still counts when it's faster.";
            },
            StaminaCost = lv => 40f,
            AfterCastDelay = lv => 0.3f,
            Execute = c =>
            {
                // Same order as Endure: costs, then the buff keyed concentration at the cast
                // level, then the visual at the player's feet.
                SkillAttacks.PayCosts(c);
                Buffs.Start("concentration", c.Level, 60f + 20f * c.Level);
                FxBuilder.Spawn(ArcherVisuals.Concentration, c.Player.transform.position, default(Quaternion));
                return true;
            }
        });
        // StaminaPerSwing is 2, the two full draws the text names. Both arrows go through
        // DoubleStrafeShot, starting with second = false.
        Add(new SkillDef
        {
            Id = "double_strafe", Job = Job.Archer, Name = "Double Strafe", Active = true,
            Weapon = WeaponReq.Bow, Icon = "arrows-split", Abbrev = "DS",
            Describe = lv => $"Two quick shots, {80 + 2 * lv}% of a full-draw shot each, no draw needed. " +
                             "Costs 2 full draws of stamina and 1 arrow.",
            StaminaPerSwing = lv => 2f, AfterCastDelay = lv => 2f,
            Execute = c => DoubleStrafeShot(c, false)
        });
        // Flat 14 stamina. Each cast gets a fresh once-per-target marker shared by every arrow of
        // that volley, which is what keeps extra arrows on one enemy from adding up.
        Add(new SkillDef
        {
            Id = "arrow_shower", Job = Job.Archer, Name = "Arrow Shower", Active = true,
            Weapon = WeaponReq.Bow, Icon = "cloud-rain", Abbrev = "AS", Prereqs = Needs(("double_strafe", 5)),
            Describe = lv =>
            {
                // Integer division: 3 + Lv / 3 gives 3 arrows at Lv 1–2, 4 at Lv 3–5, 5 at Lv 6–8
                // and 6 at Lv 9–10. Execute repeats the same expression, so text and volley agree.
                int n = 3 + lv / 3;
                return $"Fan of {n} arrows: every enemy they reach takes {45 + 3 * lv}% damage once " +
                       "(more arrows on one enemy don't add up), with knockback.";
            },
            StaminaCost = lv => 14f,
            AfterCastDelay = lv => 1f,
            Execute = c => SkillAttacks.WeaponSkill(c, false, new SkillHit
            {
                SkillId = "arrow_shower", PushMultiplier = 2f,
                OncePerTargetMarker = SkillDamage.NewOncePerTargetMarker()
            }, a =>
            {
                int n = 3 + c.Level / 3;
                a.m_projectiles = n;
                // Minimum and maximum accuracy are both 20, so the fan's spread does not change
                // with the draw.
                a.m_projectileAccuracy = 20f;
                a.m_projectileAccuracyMin = 20f;
                // 0.45 + 0.03 × Lv per arrow: 0.48 at Lv 1 and 0.75 at Lv 10.
                a.m_damageMultiplier = 0.45f + 0.03f * c.Level;
            })
        });
    }

    // One Double Strafe arrow; the first fires the second, which needs no arrow.
    private static bool DoubleStrafeShot(SkillContext c, bool second)
    {
        // Only the second arrow rechecks state. It runs after the first has fired, so if the bow
        // was swapped or the player died in between, the chain stops and returns false.
        if (second && (!SkillAttacks.IsBow(c.Player.GetCurrentWeapon()) || c.Player.IsDead())) return false;
        // The first arrow's OnFired callback launches the second; the second has none, so the
        // chain ends at two. FreeAmmo on the second is why the text says one arrow.
        var hit = new SkillHit
        {
            SkillId = "double_strafe",
            AnimSpeed = second ? MagnumSpeed : 1.4f,
            FreeAmmo = second,
            OnFired = second ? null : () => DoubleStrafeShot(c, true)
        };
        // Both arrows use the bow's own attack, adjusted by the callback. Only the first call's
        // result reaches the skill's caller.
        return SkillAttacks.WeaponSkill(c, false, hit, a =>
        {
            // 0.8 + 0.02 × Lv per arrow: 0.82 at Lv 1 and 1.0 at Lv 10.
            a.m_damageMultiplier = 0.8f + 0.02f * c.Level;
            if (second) a.m_attackStamina = 0f; // a full draw's stamina is spent on the first arrow
        });
    }

    // -------------- element damage types --------------

    private static HitData.DamageTypes Fire(float v)      => new HitData.DamageTypes { m_fire = v };
    /// <summary>
    /// Each helper returns a DamageTypes with one field set and the rest left zero. Fire serves the
    /// fire spells, Frost serves Cold Bolt and Frost Diver, Lightning serves Lightning Bolt, and
    /// Spirit serves the Ghost-element Napalm Beat and Soul Strike.
    /// </summary>
    private static HitData.DamageTypes Frost(float v)     => new HitData.DamageTypes { m_frost = v };
    private static HitData.DamageTypes Lightning(float v) => new HitData.DamageTypes { m_lightning = v };
    private static HitData.DamageTypes Spirit(float v)    => new HitData.DamageTypes { m_spirit = v };

    // -------------- Thief --------------

    public static float EnvenomMultiplier(int lv) => 1.6f + 0.12f * lv;

    /// <summary>
    /// Poison chance is 0.1 + 0.04 × Lv: 0.14 at Lv 1 and 0.5 at Lv 10. With EnvenomMultiplier (2.8
    /// at Lv 10), both feed the Envenom text and the SkillHit, so the printed and the applied
    /// numbers match.
    /// </summary>
    public static float EnvenomPoisonChance(int lv) => BoltInterval + 0.04f * lv;

    /// <summary>
    /// Registers the Thief skills. Steal, Hiding and Detoxify decide inside Execute whether to pay
    /// costs, so a cast whose precondition fails costs nothing.
    /// </summary>
    private static void Thief()
    {
        // Text only: 2.5 × Lv percent, printed with format 0.#; Sonic Blow needs Lv 5.
        Add(new SkillDef
        {
            Id = "double_attack", Job = Job.Thief, Name = "Double Attack",
            Icon = "knife", Abbrev = "DA",
            Describe = lv => $"Knife stabs: {2.5f * lv:0.#}% chance to hit twice (not lunges or skills)."
        });
        // Text only: 1.5 × Lv percent, so 15% at Lv 10.
        Add(new SkillDef
        {
            Id = "improve_dodge", Job = Job.Thief, Name = "Improve Dodge",
            Icon = "person-simple-run", Abbrev = "ID",
            Describe = lv => $"{1.5f * lv:0.#}% chance to evade a creature's hit completely."
        });
        // Flat 10 stamina and a 1 s delay. Hiding needs Lv 2 of this skill.
        Add(new SkillDef
        {
            Id = "steal", Job = Job.Thief, Name = "Steal", Active = true,
            Icon = "hand-grabbing", Abbrev = "St",
            Describe = lv => $"Take one of the creature in front of you's drops: {SkillSystem.Thief.StealChance(lv) * 100:0}% chance. " +
                             "Once per creature; the item drops at your feet.",
            StaminaCost = lv => 10f, AfterCastDelay = lv => 1f,
            Execute = c =>
            {
                // Looks for a creature within 3 m in front of the player. With none,
                // SkillAttacks.Fail reports the message and its result is returned before any cost
                // is paid.
                var target = SkillSystem.Thief.TargetInFront(c.Player, 3f);
                if (target == null) return SkillAttacks.Fail(c.Player, "Nothing to steal from: stand close and face a creature");
                // Costs are paid only once a target exists. The roll and the drop happen in
                // Thief.RequestSteal, so this lambda returns true whether or not the steal
                // succeeds.
                SkillAttacks.PayCosts(c);
                c.Player.m_zanim.SetTrigger("interact");
                SkillSystem.Thief.RequestSteal(c.Player, target, c.Level);
                return true;
            }
        });
        // Needs Steal 2. The text pulls the drain and the cooldown from Thief constants, and the
        // cooldown lambda ignores its level.
        Add(new SkillDef
        {
            Id = "hiding", Job = Job.Thief, Name = "Hiding", Active = true,
            Icon = "eye-slash", Abbrev = "Hi", Prereqs = Needs(("steal", 2)),
            Describe = lv => $"Crouch out of sight for up to {30 * lv} s: creatures can't sense you, and those " +
                             $"after you lose you and calm down. Drains {SkillSystem.Thief.HidingDrain:0} stamina/s. Attacking or another skill " +
                             $"reveals you; cast again to come out (free, even during the {SkillSystem.Thief.HidingCooldown:0} s cooldown). " +
                             "An unaware target takes Valheim's sneak-attack bonus.",
            StaminaCost = lv => 10f, AfterCastDelay = lv => 0.3f, Cooldown = lv => SkillSystem.Thief.HidingCooldown,
            Execute = c =>
            {
                // Casting while hidden reveals the player and returns before PayCosts, which is
                // why coming out is free.
                if (SkillSystem.Thief.IsHidden(c.Player)) { SkillSystem.Thief.Reveal(c.Player); return true; }
                SkillAttacks.PayCosts(c);
                // Hiding lasts 30 × Lv seconds: 30 s at Lv 1 and 300 s at Lv 10, the figure the
                // text prints.
                SkillSystem.Thief.Hide(c.Player, 30f * c.Level);
                return true;
            }
        });
        // StaminaPerSwing is 2.5 at every level. ToPoison turns the hit's damage to Poison, and
        // PoisonChance uses the same EnvenomPoisonChance the text prints.
        Add(new SkillDef
        {
            Id = "envenom", Job = Job.Thief, Name = "Envenom", Active = true,
            Weapon = WeaponReq.Melee, Icon = "skull", Abbrev = "Ev",
            Describe = lv => $"Strike for {EnvenomMultiplier(lv) * 100:0}% damage as Poison, " +
                             $"{EnvenomPoisonChance(lv) * 100:0}% chance to poison " +
                             "(half the hit again over time). Poison creatures are immune; Undead take half. " +
                             "Costs 2.5× a basic swing's stamina.",
            StaminaPerSwing = lv => 2.5f,
            AfterCastDelay = lv => 0.6f,
            Execute = c => SkillAttacks.WeaponSkill(c, false, new SkillHit
            {
                SkillId = "envenom", ToPoison = true, PoisonChance = EnvenomPoisonChance(c.Level)
            }, a =>
            {
                // The multiplier is 1.6 + 0.12 × Lv: 1.72 at Lv 1 and 2.8 at Lv 10.
                a.m_damageMultiplier = EnvenomMultiplier(c.Level);
                // With m_lowerDamagePerHit off, each target of a swing that hits several keeps the
                // full multiplier.
                a.m_lowerDamagePerHit = false;
                a.m_hitEffect = SkillAttacks.Combine(a.m_hitEffect, ThiefVisuals.EnvenomHit);
            })
        });
        // Detoxify (RO: cure your own poisoning, no cast time).
        Add(new SkillDef
        {
            Id = "detoxify", Job = Job.Thief, Name = "Detoxify", Active = true, MaxLevel = 1,
            Icon = "flask", Abbrev = "Dt", Prereqs = Needs(("envenom", 3)),
            Describe = lv => "Cure your own poisoning (Blobs, Bonemass, Envenom).",
            StaminaCost = lv => 10f, AfterCastDelay = lv => 0.5f,
            Execute = c =>
            {
                // Thief.Detoxify returns false when it does not go through; then no cost is paid
                // and the cast reports failure.
                if (!SkillSystem.Thief.Detoxify(c.Player)) return false;
                SkillAttacks.PayCosts(c);
                return true;
            }
        });
    }

    // ---------------- Mage ----------------

    private static void Mage()
    {
        // Text only: +10 × Lv percent, interpolated as an integer.
        Add(new SkillDef
        {
            Id = "inc_sp_recovery", Job = Job.Mage, Name = "Increase SP Recovery",
            Icon = "drop", Abbrev = "SP",
            Describe = lv => $"Eitr regeneration +{10 * lv}%."
        });

        // Sight (here a fire wisp circling you for its duration).
        Add(new SkillDef
        {
            Id = "sight", Job = Job.Mage, Name = "Sight", MaxLevel = 1, Active = true,
            Weapon = WeaponReq.Staff, Icon = "sun", Abbrev = "Si",
            Describe = lv => "A red fire wisp circles you for 180 s, lighting the dark (and clearing mist) like a Wisplight. Recast to refresh it.",
            EitrCost = lv => 5f,
            AfterCastDelay = lv => 0.5f,
            Execute = Sight.Cast
        });

        // Napalm Beat (RO: a Ghost burst at a spot).
        Add(new SkillDef
        {
            Id = "napalm_beat", Job = Job.Mage, Name = "Napalm Beat", Active = true,
            Weapon = WeaponReq.Staff, Icon = "ghost", Abbrev = "NB",
            Describe = lv => $"Ghost burst at the aimed spot: {70 + 8 * lv}% MATK to everything within " +
                             "2.5 m, Ghost.",
            EitrCost = lv => 5f,
            AfterCastDelay = lv => 0.5f,
            Execute = c => NapalmBeat.Staff != null
                ? SkillAttacks.Spell(c, NapalmBeat.Staff, Spirit(SkillAttacks.Matk(c.Player) * (0.7f + 0.08f * c.Level)), 1, 0f)
                : SkillAttacks.Spell(c, "StaffOrbofAhri", Spirit(SkillAttacks.Matk(c.Player) * (0.7f + 0.08f * c.Level)), 1, 0f)
        });

        // Soul Strike (RO: up to 5 Ghost hits, 30% MATK each).
        Add(new SkillDef
        {
            Id = "soul_strike", Job = Job.Mage, Name = "Soul Strike", Active = true,
            Weapon = WeaponReq.Staff, Icon = "sparkle", Abbrev = "SS", Prereqs = Needs(("napalm_beat", 4)),
            Describe = lv => $"{(lv + 1) / 2} white spirit bolts, 30% MATK each, Ghost.",
            EitrCost = lv => 9f,
            AfterCastDelay = lv => 0.6f + BoltInterval * lv,
            Execute = c => SpellVisuals.SoulStrikeStaff != null
                ? SkillAttacks.Spell(c, SpellVisuals.SoulStrikeStaff, Spirit(SkillAttacks.Matk(c.Player) * 0.3f), (c.Level + 1) / 2, BoltInterval)
                : SkillAttacks.Spell(c, "StaffOrbofAhri", Spirit(SkillAttacks.Matk(c.Player) * 0.3f), (c.Level + 1) / 2, 0.2f)
        });

        // Safety Wall: in the tree, not implemented.
        Add(new SkillDef
        {
            Id = "safety_wall", Job = Job.Mage, Name = "Safety Wall", Active = true,
            Weapon = WeaponReq.Staff, Icon = "wall", Abbrev = "SW",
            Prereqs = Needs(("napalm_beat", 7), ("soul_strike", 5)), Implemented = false,
            Describe = lv => "Blocks melee hits on one spot."
        });

        // Cold, Fire and Lightning Bolt share BoltText, BoltEitr and BoltAcd and differ only in
        // visuals and damage type. The damage handed to Wizard.Bolts is MATK × BoltMatk, read from
        // the caster at cast time.
        Add(new SkillDef
        {
            Id = "cold_bolt", Job = Job.Mage, Name = "Cold Bolt", Active = true,
            Weapon = WeaponReq.Staff, Icon = "snowflake", Abbrev = "CB",
            Describe = lv => BoltText(lv, "ice spears", "Water"),
            EitrCost = BoltEitr, AfterCastDelay = BoltAcd,
            Execute = c => Wizard.Bolts(c, BoltVisuals.Cold, Frost(SkillAttacks.Matk(c.Player) * BoltMatk))
        });
        // Eitr is (25 − Lv) × 0.5, so it falls with level: 12 at Lv 1 and 7.5 at Lv 10. Damage is
        // FrostDiverMatk and the freeze lasts FreezeSeconds, both also printed.
        Add(new SkillDef
        {
            Id = "frost_diver", Job = Job.Mage, Name = "Frost Diver", Active = true,
            Weapon = WeaponReq.Staff, Icon = "snowflake", Abbrev = "FD", Prereqs = Needs(("cold_bolt", 5)),
            Describe = lv => $"Ice spike: {FrostDiverMatk(lv) * 100:0}% MATK, Water. " +
                             $"{15 + 2 * lv}% chance to freeze for {FreezeSeconds(lv):0.0} s " +
                             "(can't move or act, becomes Water element; big creatures half as long). Bosses and Undead are immune.",
            EitrCost = lv => (25f - lv) * 0.5f, AfterCastDelay = lv => 1.5f,
            Execute = c => SkillAttacks.Spell(c, "StaffIceShards",
                Frost(SkillAttacks.Matk(c.Player) * FrostDiverMatk(c.Level)), 1, 0f, tag =>
                {
                    tag.EndLoopAfterBursts = false; // one spike per cast
                    // 0.15 + 0.02 × Lv: 0.17 at Lv 1 and 0.35 at Lv 10, the text's 15 + 2 × Lv
                    // percent.
                    tag.FreezeChance = 0.15f + 0.02f * c.Level;
                    tag.FreezeSeconds = FreezeSeconds(c.Level);
                },
                a =>
                {
                a.m_attackAnimation = "staff_fireball"; // the staff cast
                // Two chain levels, no random animations and no looping replace the borrowed
                // StaffIceShards attack's own animation settings.
                a.m_attackChainLevels = 2;
                a.m_attackRandomAnimations = 0;
                a.m_loopingAttack = false;
                // The projectile is swapped only when SpellVisuals.FrostDiverProjectile exists;
                // otherwise the borrowed staff's projectile stays.
                if (SpellVisuals.FrostDiverProjectile) a.m_attackProjectile = SpellVisuals.FrostDiverProjectile;
            })
        });
        // Stone Curse (RO: petrify one enemy, Earth).
        Add(new SkillDef
        {
            Id = "stone_curse", Job = Job.Mage, Name = "Stone Curse", Active = true,
            Weapon = WeaponReq.Staff, Icon = "mountains", Abbrev = "SC",
            Describe = lv => $"{Wizard.StoneChance(lv) * 100:0}% chance to turn the enemy you aim at (up to " +
                             $"10 m) to stone for {Wizard.StoneSeconds(lv):0.0} s: it can't move or act and becomes Earth element " +
                             "(Fire hits it for 150%). Hits don't break it. Big creatures half as long; bosses and Undead are immune.",
            EitrCost = lv => (25f - lv) * 0.5f, AfterCastDelay = lv => 1f,
            Execute = Wizard.StoneCurse
        });

        // Second of the bolt trio; it passes Fire damage and BoltVisuals.Fire to Wizard.Bolts.
        Add(new SkillDef
        {
            Id = "fire_bolt", Job = Job.Mage, Name = "Fire Bolt", Active = true,
            Weapon = WeaponReq.Staff, Icon = "flame", Abbrev = "FB",
            Describe = lv => BoltText(lv, "fire bolts", "Fire"),
            EitrCost = BoltEitr, AfterCastDelay = BoltAcd,
            Execute = c => Wizard.Bolts(c, BoltVisuals.Fire, Fire(SkillAttacks.Matk(c.Player) * BoltMatk))
        });
        // 0.6 + 0.08 × Lv: 0.68 at Lv 1 and 1.4 at Lv 10, cast through the borrowed StaffFireball
        // attack as a single burst. Flat 12.5 eitr.
        Add(new SkillDef
        {
            Id = "fire_ball", Job = Job.Mage, Name = "Fire Ball", Active = true,
            Weapon = WeaponReq.Staff, Icon = "fire", Abbrev = "Fb", Prereqs = Needs(("fire_bolt", 4)),
            Describe = lv => $"Exploding fireball: {60 + 8 * lv}% MATK splash, Fire.",
            EitrCost = lv => 12.5f, AfterCastDelay = lv => 1.5f,
            Execute = c => SkillAttacks.Spell(c, "StaffFireball",
                Fire(SkillAttacks.Matk(c.Player) * (0.6f + 0.08f * c.Level)), 1, 0f)
        });
        // Needs Fire Ball 5 and Sight 1. Flat 20 eitr and a 2 s cooldown; duration and hits per
        // section come from Wizard per level.
        Add(new SkillDef
        {
            Id = "fire_wall", Job = Job.Mage, Name = "Fire Wall", Active = true,
            Weapon = WeaponReq.Staff, Icon = "fire-simple", Abbrev = "FW",
            Prereqs = Needs(("fire_ball", 5), ("sight", 1)),
            Describe = lv => "A wall of fire (3 sections, 3.6 m) across the aimed ground " +
                             $"for {Wizard.FireWallSeconds(lv):0} s. Enemies touching it take 30% MATK Fire and are pushed back; " +
                             $"each section burns out after {Wizard.FireWallHits(lv)} hits.",
            EitrCost = lv => 20f, AfterCastDelay = lv => 1f,
            Cooldown = lv => 2f,
            Execute = Wizard.FireWall
        });
        // Third of the bolt trio; it passes Lightning damage and BoltVisuals.Lightning to
        // Wizard.Bolts.
        Add(new SkillDef
        {
            Id = "lightning_bolt", Job = Job.Mage, Name = "Lightning Bolt", Active = true,
            Weapon = WeaponReq.Staff, Icon = "lightning", Abbrev = "LB",
            Describe = lv => BoltText(lv, "lightning bolts", "Wind"),
            EitrCost = BoltEitr, AfterCastDelay = BoltAcd,
            Execute = c => Wizard.Bolts(c, BoltVisuals.Lightning, Lightning(SkillAttacks.Matk(c.Player) * BoltMatk))
        });
        // Eitr is 8 + 2 × Lv: 10 at Lv 1 and 28 at Lv 10. The strike count comes from
        // Thunderstorm.Strikes.
        Add(new SkillDef
        {
            Id = "thunderstorm", Job = Job.Mage, Name = "Thunderstorm", Active = true,
            Weapon = WeaponReq.Staff, Icon = "cloud-lightning", Abbrev = "TS",
            Prereqs = Needs(("lightning_bolt", 4)),
            Describe = lv => "Lightning strikes the aimed ground (3 m area, up to " +
                             $"10 m away) {Thunderstorm.Strikes(lv)} times, 40% MATK to every enemy inside each time, Wind.",
            EitrCost = lv => 8f + 2f * lv,
            AfterCastDelay = lv => 4f,
            Cooldown = lv => 6f,
            Execute = Thunderstorm.Cast
        });
    }

    // -------------- Hunter: one skill per trap kind, the crow line, Fear Breeze and Sky Hunter --------------

    // Shared trap skill shell: 1 s cast, 1 s cooldown, placed up to 4 m away, 1.5 s to arm, 2 min to trip, 5 out at once.
    private static string TrapCost(TrapKind k, float stamina) =>
        $" Uses {(Hunter.TrapsUsed(k) == 1 ? "a Hunter's Trap" : $"{Hunter.TrapsUsed(k)} Hunter's Traps")} and {stamina:0} stamina; " +
        "placed up to 4 m away, it arms after 1.5 s and waits 120 s " +
        "for an enemy to step on it. 5 traps out at once; a new one past that replaces your oldest.";

    /// <summary>
    /// Builds, but does not add, a trap skill. The Id comes from Hunter.SkillId(k), so the id
    /// strings in other skills' prerequisites must equal what that method returns. Every trap gets
    /// MaxLevel 5, a 1 s delay and cooldown, and a flat stamina cost. Describe joins the kind's
    /// effect text with TrapCost, and Execute is the delegate Hunter.Place(k) returns.
    /// </summary>
    private static SkillDef Trap(TrapKind k, string name, string abbrev, (string id, int level)[] prereqs,
        float stamina, Func<int, string> effect) => new SkillDef
    {
        Id = Hunter.SkillId(k), Job = Job.Hunter, Name = name, Active = true, Icon = "warning", Abbrev = abbrev,
        MaxLevel = 5, Prereqs = Needs(prereqs),
        Describe = lv => effect(lv) + TrapCost(k, stamina),
        StaminaCost = lv => stamina, AfterCastDelay = lv => 1f, Cooldown = lv => 1f,
        Execute = Hunter.Place(k)
    };

    /// <summary>
    /// Called from SecondJobSkills, so Hunter skills sit between the Knight and Wizard groups in
    /// Skills.
    /// </summary>
    private static void HunterSkills()
    {
        // Shared empty prerequisite array for the traps that need nothing; Needs turns it into an
        // empty Prereq array.
        var none = Array.Empty<(string, int)>();

        // Skid Trap and Land Mine start the trap tree with no prerequisites. Later traps name
        // earlier ones by id strings such as skid_trap.
        Add(Trap(TrapKind.Skid, "Skid Trap", "ST", none, 12f, lv =>
            "Trap: the enemy that steps on it is staggered and sent sliding far back (bosses only staggered)."));
        Add(Trap(TrapKind.LandMine, "Land Mine", "LM", none, 12f, lv =>
            $"Trap: blows up under the enemy, {Hunter.LandMineShot(lv) * 100:0}% of a bow shot as Earth, " +
            $"{Hunter.LandMineStun(lv) * 100:0}% chance to stun."));
        // The bracketed collection expressions build the (string, int) array parameter directly.
        Add(Trap(TrapKind.AnkleSnare, "Ankle Snare", "AnS", [("skid_trap", 1)], 12f, lv =>
            $"Trap: the enemy is caught for {Hunter.SnareSeconds(lv):0.#} s: it can't move, but still attacks what " +
            "it reaches (bosses immune, big creatures half as long)."));
        Add(Trap(TrapKind.Shockwave, "Shockwave Trap", "SwT", [("ankle_snare", 1)], EndureCooldown, lv =>
            $"Trap: a shock wave, {Hunter.Radius(TrapKind.Shockwave):0} m: {Hunter.ShockwaveShot(lv) * 100:0}% of a bow " +
            $"shot as Wind and a stagger that breaks attacks. PvP: players also lose {Hunter.ShockwaveDrain(lv) * 100:0}% " +
            "of their stamina and eitr."));
        Add(Trap(TrapKind.Flasher, "Flasher", "Fl", [("skid_trap", 1)], 12f, lv =>
            $"Trap: a blinding flash, {Hunter.Radius(TrapKind.Flasher):0.#} m: enemies lose their target and can't find one " +
            $"for {Hunter.FlasherSeconds(lv):0} s (bosses immune)."));
        Add(Trap(TrapKind.Sandman, "Sandman", "SM", [("flasher", 1)], 12f, lv =>
            $"Trap: sleeping sand, {Hunter.Radius(TrapKind.Sandman):0.#} m: {Hunter.SandmanChance(lv) * 100:0}% chance " +
            $"each to fall asleep for {Hunter.SandmanSeconds(lv):0} s; any damage wakes them (bosses immune, big " +
            "creatures half as long)."));
        Add(Trap(TrapKind.Freezing, "Freezing Trap", "FT", [("flasher", 1)], 12f, lv =>
            $"Trap: frost, {Hunter.Radius(TrapKind.Freezing):0} m: {Hunter.FreezingShot(lv) * 100:0}% of a bow shot as " +
            $"Water and {Hunter.FreezingChance(lv) * 100:0}% chance each to freeze for " +
            $"{Hunter.FreezingSeconds(lv):0.#} s."));
        // Blast Mine: needs Land Mine, Sandman and Freezing Trap.
        Add(Trap(TrapKind.BlastMine, "Blast Mine", "BM",
            [("land_mine", 1), ("sandman", 1), ("freezing_trap", 1)], 12f,
            lv => $"Trap: a blast, {Hunter.Radius(TrapKind.BlastMine):0.#} m: {Hunter.BlastShot(lv) * 100:0}% of a bow shot as Wind."));
        // Claymore Trap: needs Shockwave Trap and Blast Mine.
        Add(Trap(TrapKind.Claymore, "Claymore Trap", "CT",
            [("shockwave_trap", 1), ("blast_mine", 1)], 18f,
            lv => $"Trap: a big blast, {Hunter.Radius(TrapKind.Claymore):0} m: {Hunter.ClaymoreShot(lv) * 100:0}% of a bow " +
                  $"shot as Fire."));

        // Needs Land Mine 1; 5 stamina and a 0.4 s delay at its single level.
        Add(new SkillDef
        {
            Id = "remove_trap", Job = Job.Hunter, Name = "Remove Trap", Active = true, Icon = "hand",
            Abbrev = "RT", MaxLevel = 1, Prereqs = Needs(("land_mine", 1)),
            Describe = lv => "Pick up one of your traps within 4 m (the one you aim at, else the " +
                             "nearest): its Hunter's Traps come back.",
            StaminaCost = lv => 5f, AfterCastDelay = lv => 0.4f,
            Execute = Hunter.RemoveTrap
        });
        // Needs crow_mastery, which is registered a few entries later. The range comes from
        // Hunter.SpringRange(lv).
        Add(new SkillDef
        {
            Id = "spring_trap", Job = Job.Hunter, Name = "Spring Trap", Active = true, Icon = "bird",
            Abbrev = "SpT", MaxLevel = 5, Prereqs = Needs(("crow_mastery", 1), ("remove_trap", 1)),
            Describe = lv => $"Your crow flies to one of your traps within {Hunter.SpringRange(lv):0} m (the one you aim at, " +
                             "else the nearest) and sets it off. Needs your crow.",
            StaminaCost = lv => 10f, AfterCastDelay = lv => 0.5f, Cooldown = lv => 1f,
            Execute = Hunter.SpringTrap
        });
        // Needs Land Mine 3; the bonus is Hunter.TrapResearchBonus(lv).
        Add(new SkillDef
        {
            Id = "trap_research", Job = Job.Hunter, Name = "Trap Research", Icon = "book", Abbrev = "TR",
            MaxLevel = 5, Prereqs = Needs(("land_mine", 3)),
            Describe = lv => $"Trap damage +{Hunter.TrapResearchBonus(lv) * 100:0}%."
        });

        // Passive; Crow Mastery needs it at Lv 1. The creature list is fixed text here.
        Add(new SkillDef
        {
            Id = "beast_bane", Job = Job.Hunter, Name = "Beast Bane", Icon = "paw-print",
            Abbrev = "BB",
            Describe = lv => $"+{Hunter.BeastBaneBonus(lv) * 100:0}% damage with everything (attacks, skills, traps, " +
                             "the crow) on beasts and insects: boar, deer, wolves, Fenrings, lox, necks, hares, bears, Asksvin, bats, Voltures, " +
                             "Deathsquitos, ticks and Seekers."
        });
        // Single level, 10 stamina and a 1 s cooldown. Spring Trap and Blitz Beat both need it.
        Add(new SkillDef
        {
            Id = "crow_mastery", Job = Job.Hunter, Name = "Crow Mastery", Active = true, Icon = "bird",
            Abbrev = "CrM", MaxLevel = 1, Prereqs = Needs(("beast_bane", 1)),
            Describe = lv => "Calls your crow (RO's falcon), or sends it home. While it's with you it circles above you, " +
                             "strikes with Blitz Beat and springs your traps; it stays called until you send it home.",
            StaminaCost = lv => 10f, AfterCastDelay = lv => 0.5f, Cooldown = lv => 1f,
            Execute = Hunter.CrowMastery
        });
        // Strike count, per-strike share and Auto Blitz chance are three separate Hunter formulas,
        // all printed. Flat 20 stamina and a 5 s cooldown.
        Add(new SkillDef
        {
            Id = "blitz_beat", Job = Job.Hunter, Name = "Blitz Beat", Active = true, Icon = "bird",
            Abbrev = "BZ", MaxLevel = 5, Prereqs = Needs(("crow_mastery", 1)),
            Describe = lv => $"Your crow dives at the creature you aim at: {Hunter.BlitzStrikes(lv)} strike(s), each " +
                             $"{Hunter.BlitzStrikeFactor(lv) * 100:0}% of a bow shot (Steel Crow adds more), Neutral, no " +
                             $"arrow used. Auto Blitz: each plain arrow hit has a {Hunter.AutoBlitzChance(lv) * 100:0}% " +
                             "chance to send it for free (1 strike per 10 Hunter job levels, up to this level). Needs your crow.",
            StaminaCost = lv => 20f, AfterCastDelay = lv => 1f, Cooldown = lv => 5f,
            Execute = Hunter.BlitzBeat
        });
        // Needs Blitz Beat 5; the bonus is Hunter.SteelCrowBonus(lv).
        Add(new SkillDef
        {
            Id = "steel_crow", Job = Job.Hunter, Name = "Steel Crow", Icon = "bird", Abbrev = "SC",
            Prereqs = Needs(("blitz_beat", 5)),
            Describe = lv => $"Blitz Beat and Auto Blitz strikes +{Hunter.SteelCrowBonus(lv) * 100:0}%."
        });

        // The arrow phrase switches on FearBreezeMaxArrows: 1 gives "1 extra arrow" and 3 gives
        // "1–3 extra arrows". Needs Double Strafe 5 from the Archer tree.
        Add(new SkillDef
        {
            Id = "fear_breeze", Job = Job.Hunter, Name = "Fear Breeze", Active = true, Icon = "wind", Abbrev = "FB",
            MaxLevel = 5, Prereqs = Needs(("double_strafe", 5)),
            Describe = lv => "For 60 s each plain bow shot has a " +
                             $"{Hunter.FearBreezeChance(lv) * 100:0}% chance to loose " +
                             (Hunter.FearBreezeMaxArrows(lv) == 1 ? "1 extra arrow" : $"1–{Hunter.FearBreezeMaxArrows(lv)} extra arrows") +
                             " right after it, each a full shot (each uses an arrow).",
            StaminaCost = lv => 40f, AfterCastDelay = lv => 0.5f,
            Execute = Hunter.FearBreeze
        });
        // Needs Vulture's Eye 3 from the Archer tree. The flying-creature list is fixed text here.
        Add(new SkillDef
        {
            Id = "sky_hunter", Job = Job.Hunter, Name = "Sky Hunter", Icon = "cloud", Abbrev = "SH",
            Prereqs = Needs(("vultures_eye", 3)),
            Describe = lv => $"+{Hunter.SkyHunterBonus(lv) * 100:0}% damage with everything on flying creatures: " +
                             "Deathsquitos, bats, drakes, Gjall, Voltures, Fallen Valkyries, flying Seekers, ghosts, wraiths, Moder and birds."
        });
    }

    // -------------------------------------------------------------------------
    // Second jobs
    // -------------------------------------------------------------------------

    private static void SecondJobSkills()
    {
        // Bowling Bash: two hits, the second swing free.
        Add(new SkillDef
        {
            Id = "bowling_bash", Job = Job.Knight, Name = "Bowling Bash", Active = true,
            Weapon = WeaponReq.SwordOrSpear, Icon = "bowling-ball", Abbrev = "BB",
            Prereqs = Needs(("bash", 10), ("magnum_break", 3)),
            Describe = lv => $"A swing of a sword, spear or atgeir over a wide arc in front: everything it hits is " +
                             $"struck twice, {SecondJobs.BowlingBashMultiplier(lv) * 100:0}% each " +
                             $"(+{SecondJobs.BowlingBashTwoHandBonus(lv) * 100:0}% with a two-handed sword), and " +
                             "bowled back by the second. The second swing is free. " +
                             "Costs 2.3× a basic swing's stamina.",
            StaminaPerSwing = lv => 2.3f,
            AfterCastDelay = lv => 1.25f,
            Execute = c => SecondJobs.BowlingBash(c, false)
        });

        // Spear Mastery (more with Humble Squire).
        Add(new SkillDef
        {
            Id = "spear_mastery", Job = Job.Knight, Name = "Spear Mastery",
            Icon = "spear", Abbrev = "SpM",
            Describe = lv => $"Spear and atgeir damage +{Knight.SpearMasteryBonus(lv, false) * 100:0.#}% " +
                             $"(+{Knight.SpearMasteryBonus(lv, true) * 100:0.#}% with Humble Squire)."
        });

        // Pierce (RO: strikes by the target's size).
        Add(new SkillDef
        {
            Id = "pierce", Job = Job.Knight, Name = "Pierce", Active = true, Weapon = WeaponReq.Spear,
            Icon = "spear", Abbrev = "Pi", Prereqs = Needs(("spear_mastery", 1)),
            Describe = lv => $"Spear thrust at one enemy, {Knight.PierceMultiplier(lv) * 100:0}% per strike, " +
                             "striking once per size: small creatures 1 time, medium 2, large creatures and bosses 3. " +
                             "Costs 1.8× a thrust's stamina.",
            StaminaPerSwing = lv => 1.8f,
            AfterCastDelay = lv => 0.6f,
            Cooldown = lv => 1.2f,
            Execute = Knight.Pierce
        });

        // Spear Stab (RO: a thrust through a line of enemies, knocking them back).
        Add(new SkillDef
        {
            Id = "spear_stab", Job = Job.Knight, Name = "Spear Stab", Active = true, Weapon = WeaponReq.Spear,
            Icon = "spear", Abbrev = "SS", Prereqs = Needs(("pierce", 5)),
            Describe = lv => $"Long thrust that goes through every enemy in a line, {Knight.SpearStabMultiplier(lv) * 100:0}% each, " +
                             "and throws them far back. Costs 2.3× a thrust's stamina.",
            StaminaPerSwing = lv => 2.3f,
            AfterCastDelay = lv => 0.8f,
            Cooldown = lv => 1.3f,
            Execute = Knight.SpearStab
        });

        // Brandish Spear (a wide sweep; level tunes the damage, the area is fixed).
        Add(new SkillDef
        {
            Id = "brandish_spear", Job = Job.Knight, Name = "Brandish Spear", Active = true,
            Weapon = WeaponReq.Spear, Icon = "spear", Abbrev = "BS", Prereqs = Needs(("peco_ride", 1), ("spear_stab", 3)),
            Describe = lv => $"Wide spear sweep across the front (180°), {Knight.BrandishMultiplier(lv) * 100:0}% to " +
                             "everything it reaches. Costs 2.5× a thrust's stamina.",
            StaminaPerSwing = lv => 2.5f,
            AfterCastDelay = lv => 1f,
            Cooldown = lv => 1.5f,
            Execute = Knight.BrandishSpear
        });

        // Spear Boomerang (the spear comes back to your hand).
        Add(new SkillDef
        {
            Id = "spear_boomerang", Job = Job.Knight, Name = "Spear Boomerang", Active = true,
            Weapon = WeaponReq.Spear, Icon = "spear", Abbrev = "SBo", MaxLevel = 5, Prereqs = Needs(("pierce", 3)),
            Describe = lv => $"Throw your spear for {Knight.BoomerangMultiplier(lv) * 100:0}% damage; it flies back to your " +
                             "hand (no spear lost). Costs 2.5× a thrust's stamina.",
            StaminaPerSwing = lv => 2.5f,
            AfterCastDelay = lv => 1f,
            Cooldown = lv => 1.5f,
            Execute = Knight.SpearBoomerang
        });

        // Two-Hand Quicken (faster two-handed sword attacks for a while).
        Add(new SkillDef
        {
            Id = "two_hand_quicken", Job = Job.Knight, Name = "Two-Hand Quicken", Active = true,
            Weapon = WeaponReq.TwoHandSword, Icon = "lightning", Abbrev = "THQ",
            Prereqs = Needs(("two_hand_mastery", 1)),
            Describe = lv => $"For {Knight.QuickenSeconds(lv):0} s your two-handed sword attacks are " +
                             $"{(Knight.QuickenSpeed(lv) - 1f) * 100:0}% faster.",
            StaminaCost = lv => 10f + 2f * lv,
            AfterCastDelay = lv => 0.5f,
            Execute = Knight.TwoHandQuicken
        });

        // Auto Counter (a counter stance: the first melee hit on you is struck back with a critical counter).
        Add(new SkillDef
        {
            Id = "auto_counter", Job = Job.Knight, Name = "Auto Counter", Active = true,
            Weapon = WeaponReq.Melee, Icon = "shield", Abbrev = "AC", MaxLevel = 5, Prereqs = Needs(("two_hand_mastery", 1)),
            Describe = lv => $"Counter stance for {Knight.CounterSeconds(lv):0.#} s, no blocking needed: the first enemy that hits you " +
                             $"in melee is struck back at once with a critical counter, {Knight.CounterTotal(lv) * 100:0}% damage, " +
                             "breaking its attack. Its hit still lands. Costs 1.5× a basic swing's stamina; the counter is free.",
            StaminaPerSwing = lv => 1.5f,
            AfterCastDelay = lv => 0.3f,
            Cooldown = lv => 2f,
            Execute = Knight.AutoCounter
        });

        // Humble Squire (RO's Peco Peco Ride: its weight and legs).
        Add(new SkillDef
        {
            Id = "peco_ride", Job = Job.Knight, Name = "Humble Squire",
            Icon = "backpack", Abbrev = "HS", MaxLevel = 1, Prereqs = Needs(("endure", 1)),
            Describe = lv => "A squire carries your load and keeps your pace (RO's Peco Peco Ride; Valheim has " +
                             "no Peco): carry weight " +
                             "+100, movement speed +10%. Needed for Brandish Spear."
        });
        // Needs Humble Squire; the cut is Knight.CavalierRunStaminaCut(lv).
        Add(new SkillDef
        {
            Id = "cavalier_mastery", Job = Job.Knight, Name = "Cavalier Mastery", Icon = "horse",
            Abbrev = "CM", MaxLevel = 5, Prereqs = Needs(("peco_ride", 1)),
            Describe = lv => $"Running uses {Knight.CavalierRunStaminaCut(lv) * 100:0}% less stamina."
        });

        // Knight.ChargeMultiplier takes the rush distance in metres, not a level. The text samples
        // it at 0 m and at 12 m, the rush limit.
        Add(new SkillDef
        {
            Id = "charge_attack", Job = Job.Knight, Name = "Charge Attack", Active = true,
            Weapon = WeaponReq.Melee, Icon = "arrow-fat-right", Abbrev = "CA", MaxLevel = 1,
            Describe = lv => "Rush at the enemy you aim at (up to 12 m) and strike. " +
                             $"The longer the rush, the harder the hit: {Knight.ChargeMultiplier(0f) * 100:0}% up close up to " +
                             $"{Knight.ChargeMultiplier(12f) * 100:0}% from 12 m. " +
                             "Stops at walls. Costs 2× a basic swing's stamina.",
            StaminaPerSwing = lv => 2f,
            AfterCastDelay = lv => 1f,
            Cooldown = lv => 4f,
            Execute = Knight.ChargeAttack
        });

        // Hunter skills are registered here, after the Knight group and before the Wizard group.
        HunterSkills();

        // Wizard line.
        Add(new SkillDef
        {
            Id = "jupitel_thunder", Job = Job.Wizard, Name = "Jupitel Thunder", Active = true,
            Weapon = WeaponReq.Staff, Icon = "lightning", Abbrev = "JT",
            Prereqs = Needs(("napalm_beat", 1), ("lightning_bolt", 1)),
            Describe = lv => $"A crackling ball at the enemy you aim at: {Wizard.JupitelHits(lv)} hits of " +
                             "25% MATK, Wind, each pushing it back a little (not bosses).",
            EitrCost = lv => 10f + 1.5f * lv,
            AfterCastDelay = lv => 0.5f + BoltInterval * lv,
            Execute = Wizard.JupitelThunder
        });
        // Needs Thunderstorm 1 and Jupitel Thunder 5. Eitr is 30 + 2 × Lv: 32 at Lv 1 and 50 at Lv
        // 10.
        Add(new SkillDef
        {
            Id = "lord_of_vermilion", Job = Job.Wizard, Name = "Lord of Vermilion", Active = true,
            Weapon = WeaponReq.Staff, Icon = "cloud-lightning", Abbrev = "LoV",
            Prereqs = Needs(("thunderstorm", 1), ("jupitel_thunder", 5)),
            Describe = lv => "Lightning floods the aimed ground (5 m, up to " +
                             $"10 m away): 4 waves of {Wizard.VermilionMatk(lv) * 100:0}% MATK, Wind. Each wave has a " +
                             $"{Wizard.VermilionSlowChance(lv) * 100:0}% chance to leave a creature 40% slower for " +
                             "4 s (RO's blind).",
            EitrCost = lv => 30f + 2f * lv,
            AfterCastDelay = lv => 1.5f,
            Cooldown = lv => 8f,
            Execute = Wizard.LordOfVermilion
        });
        // Needs sight_rasher 2, which is registered later in this method. Eitr is 25 + 2.5 × Lv;
        // meteor count, hits and stun chance come from Wizard.
        Add(new SkillDef
        {
            Id = "meteor_storm", Job = Job.Wizard, Name = "Meteor Storm", Active = true,
            Weapon = WeaponReq.Staff, Icon = "fire", Abbrev = "MS",
            Prereqs = Needs(("thunderstorm", 1), ("sight_rasher", 2)),
            Describe = lv => $"{Wizard.Meteors(lv)} meteor(s) fall at random spots around the aimed ground (3.5 m). " +
                             $"Each blast (2.5 m) hits {Wizard.MeteorHits(lv)} time(s) for 30% MATK, Fire, " +
                             $"with a {Wizard.MeteorStunChance(lv) * 100:0}% chance to stun.",
            EitrCost = lv => 25f + 2.5f * lv,
            AfterCastDelay = lv => 1.5f,
            Cooldown = lv => 8f,
            Execute = Wizard.MeteorStorm
        });
        // The freeze uses FreezeSeconds, shared with Frost Diver, so Lv 10 prints 5.0 s for both.
        // Eitr is 30 + 2 × Lv.
        Add(new SkillDef
        {
            Id = "storm_gust", Job = Job.Wizard, Name = "Storm Gust", Active = true,
            Weapon = WeaponReq.Staff, Icon = "wind", Abbrev = "SG",
            Prereqs = Needs(("frost_diver", 1), ("jupitel_thunder", 3)),
            Describe = lv => "Blizzard on the aimed ground (5 m, up to 10 m away): " +
                             $"10 pulses of {SecondJobs.StormGustMatk(lv) * 100:0}% MATK, Water. The 3rd pulse freezes " +
                             $"a creature for {FreezeSeconds(lv):0.0} s (bosses and Undead immune); frozen creatures are Water and take " +
                             "only 25% from the rest of the storm, as in RO.",
            EitrCost = lv => 30f + 2f * lv,
            AfterCastDelay = lv => 1.5f,
            Cooldown = lv => 6f,
            Execute = SecondJobs.StormGust
        });
        // The hit count printed is lv itself. Eitr is 6 + 1.5 × Lv (13.5 at Lv 5), and the delay
        // is 0.7 + 0.1 × Lv (1.2 s at Lv 5).
        Add(new SkillDef
        {
            Id = "earth_spike", Job = Job.Wizard, Name = "Earth Spike", Active = true,
            Weapon = WeaponReq.Staff, MaxLevel = 5, Icon = "mountains", Abbrev = "ES",
            Prereqs = Needs(("stone_curse", 1)),
            Describe = lv => $"Stone spikes burst up under the enemy you aim at: {lv} hit(s) of 50% MATK, Earth.",
            EitrCost = lv => 6f + 1.5f * lv,
            AfterCastDelay = lv => 0.7f + BoltInterval * lv,
            Execute = Wizard.EarthSpike
        });
        // Both timings scale. The delay is 1 + 0.05 × Lv (1.25 s at Lv 5), and the cooldown is 1 +
        // 0.16 × Lv (1.16 s at Lv 1, 1.8 s at Lv 5).
        Add(new SkillDef
        {
            Id = "heavens_drive", Job = Job.Wizard, Name = "Heaven's Drive", Active = true,
            Weapon = WeaponReq.Staff, MaxLevel = 5, Icon = "mountains", Abbrev = "HD",
            Prereqs = Needs(("earth_spike", 3)),
            Describe = lv => $"The aimed ground (2.5 m) heaves up: {lv} hit(s) of 30% MATK, Earth, " +
                             "on every enemy in it.",
            EitrCost = lv => 12f + 2f * lv,
            AfterCastDelay = lv => 1f + 0.05f * lv,
            Cooldown = lv => 1f + 0.16f * lv,
            Execute = Wizard.HeavensDrive
        });
        // Eitr is 5 × Lv: 5 at Lv 1 and 25 at Lv 5. A 2 s cooldown at every level.
        Add(new SkillDef
        {
            Id = "quagmire", Job = Job.Wizard, Name = "Quagmire", Active = true,
            Weapon = WeaponReq.Staff, MaxLevel = 5, Icon = "drop", Abbrev = "Qu",
            Prereqs = Needs(("heavens_drive", 1)),
            Describe = lv => $"Turns the aimed ground (2.5 m) to mud for {Wizard.QuagmireSeconds(lv):0} s: " +
                             $"creatures in it move {Wizard.QuagmireSlow(lv) * 100:0}% slower (bosses half as much).",
            EitrCost = lv => 5f * lv,
            AfterCastDelay = lv => 1f, Cooldown = lv => 2f,
            Execute = Wizard.Quagmire
        });
        // Eitr is 7.5 + 2.5 × Lv: 10 at Lv 1 and 20 at Lv 5. The ball count is
        // Wizard.WaterBalls(lv).
        Add(new SkillDef
        {
            Id = "water_ball", Job = Job.Wizard, Name = "Water Ball", Active = true,
            Weapon = WeaponReq.Staff, MaxLevel = 5, Icon = "drop", Abbrev = "WB",
            Prereqs = Needs(("cold_bolt", 1), ("lightning_bolt", 1)),
            Describe = lv => $"{Wizard.WaterBalls(lv)} water ball(s), 15% MATK each, Water. " +
                             "Only with water close by (standing in it, the sea or a lake within 4 m) or in the rain.",
            EitrCost = lv => 7.5f + 2.5f * lv,
            AfterCastDelay = lv => 1f,
            Execute = Wizard.WaterBall
        });
        // Ice Wall (RO: a wall of ice blocks).
        Add(new SkillDef
        {
            Id = "ice_wall", Job = Job.Wizard, Name = "Ice Wall", Active = true,
            Weapon = WeaponReq.Staff, Icon = "snowflake", Abbrev = "IW",
            Prereqs = Needs(("stone_curse", 1), ("frost_diver", 1)),
            Describe = lv => $"5 blocks of ice across the aimed ground, {Wizard.IceWallHealth(lv):0} HP each, melting after " +
                             $"{Wizard.IceWallSeconds(lv):0} s. They stop creatures and arrows; Fire breaks them faster. " +
                             "2 charges, each back after 5 s.",
            EitrCost = lv => 10f, AfterCastDelay = lv => 0.5f,
            Cooldown = lv => 5f, Charges = lv => 2,
            Execute = Wizard.IceWall
        });
        // Needs Ice Wall 1. Eitr falls with level as 22.5 − 0.5 × Lv: 22 at Lv 1 and 17.5 at Lv
        // 10.
        Add(new SkillDef
        {
            Id = "frost_nova", Job = Job.Wizard, Name = "Frost Nova", Active = true,
            Weapon = WeaponReq.Staff, Icon = "snowflake", Abbrev = "FN",
            Prereqs = Needs(("ice_wall", 1)),
            Describe = lv => $"Ice bursts out around you (3.5 m): {Wizard.FrostNovaMatk(lv) * 100:0}% MATK, Water, and a " +
                             $"{Wizard.FrostNovaChance(lv) * 100:0}% chance to freeze for {Wizard.FrostNovaSeconds(lv):0.0} s.",
            EitrCost = lv => 22.5f - 0.5f * lv, AfterCastDelay = lv => 1f,
            Cooldown = lv => 3f,
            Execute = Wizard.FrostNova
        });
        // Eitr is 17.5 + Lv. Needs Sight 1, the skill it consumes, and Lightning Bolt 1.
        Add(new SkillDef
        {
            Id = "sight_rasher", Job = Job.Wizard, Name = "Sight Rasher", Active = true,
            Weapon = WeaponReq.Staff, Icon = "sun", Abbrev = "SR",
            Prereqs = Needs(("sight", 1), ("lightning_bolt", 1)),
            Describe = lv => "Only while Sight is up: its fire ball bursts into a ring of flame around you (3.5 m), " +
                             $"{Wizard.SightRasherMatk(lv) * 100:0}% MATK, Fire, throwing enemies back. Ends Sight.",
            EitrCost = lv => 17.5f + lv,
            AfterCastDelay = lv => 1f, Cooldown = lv => 2f,
            Execute = Wizard.SightRasher
        });
        // Eitr is 10 + Lv. The hit count is Wizard.FirePillarHits(lv).
        Add(new SkillDef
        {
            Id = "fire_pillar", Job = Job.Wizard, Name = "Fire Pillar", Active = true,
            Weapon = WeaponReq.Staff, Icon = "fire-simple", Abbrev = "FP",
            Prereqs = Needs(("fire_wall", 1)),
            Describe = lv => "A fire trap on the aimed ground (lasts 30 s, 5 at most). The first enemy " +
                             $"to step on it sets off a pillar of fire: {Wizard.FirePillarHits(lv)} hits of 25% MATK, Fire, " +
                             "on everything within 1.5 m. Can't be set right next to an enemy.",
            EitrCost = lv => 10f + lv, AfterCastDelay = lv => 1f,
            Execute = Wizard.FirePillar
        });
        // Unlike the other Wizard skills, this sets no Weapon requirement. Flat 5 eitr.
        Add(new SkillDef
        {
            Id = "sense", Job = Job.Wizard, Name = "Sense", Active = true,
            MaxLevel = 1, Icon = "eye", Abbrev = "Se",
            Describe = lv => "Read the creature you aim at: level, HP and element, and which elements hurt it more or less.",
            EitrCost = lv => 5f, AfterCastDelay = lv => 0.3f,
            Execute = Wizard.Sense
        });

        // -------- Assassin --------

        Add(new SkillDef
        {
            Id = "sonic_blow", Job = Job.Assassin, Name = "Sonic Blow", Active = true,
            Weapon = WeaponReq.Dagger, Icon = "lightning-a", Abbrev = "SB", Prereqs = Needs(("envenom", 5), ("double_attack", 5)),
            Describe = lv => $"8 lightning-fast stabs, {SecondJobs.SonicBlowMultiplier(lv) * 100:0}% each " +
                             $"({SecondJobs.SonicBlowStabs * SecondJobs.SonicBlowMultiplier(lv) * 100:0}% in all), " +
                             $"{SecondJobs.SonicBlowStunChance(lv) * 100:0}% chance to stun. Aim at an enemy up to 8 m away " +
                             "to close in on it at once. Costs 4× a stab's stamina.",
            StaminaPerSwing = lv => 4f,
            AfterCastDelay = lv => 2f,
            Cooldown = lv => 3.5f,
            Execute = SecondJobs.SonicBlow
        });

        // Knife Mastery (RO's Katar Mastery, for knives).
        Add(new SkillDef
        {
            Id = "knife_mastery", Job = Job.Assassin, Name = "Knife Mastery",
            Icon = "knife", Abbrev = "KM",
            Describe = lv => $"RO's Katar Mastery, for knives: +{Assassin.KnifeDamage(lv) * 100:0}% knife damage, and knife attacks and " +
                             $"knife skills use {Assassin.KnifeStaminaCut(lv, false) * 100:0}% less stamina with one knife " +
                             $"({Assassin.KnifeStaminaCut(lv, true) * 100:0}% with Dual Wield's two)."
        });
        // Dual Wield needs Lv 1 of this and of Lefthand Mastery; the right-hand share is
        // Assassin.RightShare(lv).
        Add(new SkillDef
        {
            Id = "righthand_mastery", Job = Job.Assassin, Name = "Righthand Mastery", MaxLevel = 5,
            Icon = "knife", Abbrev = "RM",
            Describe = lv => $"Dual Wield: the right knife hits for {Assassin.RightShare(lv) * 100:0}% of its damage."
        });
        // Needs Righthand Mastery 2; the share is Assassin.LeftShare(lv).
        Add(new SkillDef
        {
            Id = "lefthand_mastery", Job = Job.Assassin, Name = "Lefthand Mastery", MaxLevel = 5,
            Icon = "knife", Abbrev = "LM", Prereqs = Needs(("righthand_mastery", 2)),
            Describe = lv => $"Dual Wield: the left knife hits for {Assassin.LeftShare(lv) * 100:0}% of its damage."
        });
        // Single level, flat 5 stamina. This entry sets no Weapon requirement; switching and the
        // off-hand handling are in Assassin.DualWield.
        Add(new SkillDef
        {
            Id = "dual_wield", Job = Job.Assassin, Name = "Dual Wield", Active = true, MaxLevel = 1,
            Icon = "knife", Abbrev = "DW", Prereqs = Needs(("righthand_mastery", 1), ("lefthand_mastery", 1)),
            Describe = lv => "Switch between one knife and two. While on, the Off Hand slot takes a one-handed knife (a " +
                             "shield or torch is put away), drawn whenever your main hand holds one too; the last knife you used there comes back at once. Two-knife stance and attacks " +
                             "(Skoll and Hati's); every hit is the right knife (Righthand Mastery's share) then the left " +
                             "(Lefthand Mastery's), at 50% attack speed. Knife skills strike with both knives in one hit " +
                             "(right share + left share). Not with a two-handed weapon (Skoll and Hati). Cast again, or " +
                             "equip a shield, torch, bow or two-handed weapon, to go back to one knife.",
            StaminaCost = lv => 5f, AfterCastDelay = lv => 0.5f,
            Execute = Assassin.DualWield
        });

        // Cloaking (RO: walk while hidden; any attack or skill but Grimtooth reveals you).
        Add(new SkillDef
        {
            Id = "cloaking", Job = Job.Assassin, Name = "Cloaking", Active = true,
            Icon = "eye-slash", Abbrev = "Cl", Prereqs = Needs(("hiding", 2)),
            Describe = lv => $"Hide and keep walking at {Assassin.CloakSpeed(lv) * 100:0}% speed (no running, jumping or dodging): " +
                             $"creatures can't sense you, and those after you lose you, for {Assassin.CloakSeconds(lv):0} s. " +
                             $"Attacking or a skill other than Grimtooth reveals you; cast again to come out.",
            StaminaCost = lv => 40f, AfterCastDelay = lv => 0.3f,
            Cooldown = lv => Assassin.CloakCooldown(lv),
            Execute = Assassin.Cloaking
        });

        // Grimtooth (RO: usable only while hidden).
        Add(new SkillDef
        {
            Id = "grimtooth", Job = Job.Assassin, Name = "Grimtooth", Active = true,
            Weapon = WeaponReq.Dagger, MaxLevel = 5, Icon = "knife", Abbrev = "GT",
            Prereqs = Needs(("cloaking", 2), ("sonic_blow", 5)),
            Describe = lv => $"Only while hidden, and you stay hidden: spikes burst up under the enemy you aim at " +
                             $"(up to {Assassin.GrimtoothRange(lv):0} m away), {Assassin.GrimtoothMultiplier(lv) * 100:0}% knife damage to it " +
                             "and everything within 1.5 m. Costs 1.5× a stab's stamina.",
            StaminaPerSwing = lv => 1.5f,
            AfterCastDelay = lv => 0.6f,
            Execute = Assassin.Grimtooth
        });

        // Enchant Poison: Poison-element weapon hits.
        Add(new SkillDef
        {
            Id = "enchant_poison", Job = Job.Assassin, Name = "Enchant Poison", Active = true,
            Icon = "skull", Abbrev = "EP", Prereqs = Needs(("envenom", 1)),
            Describe = lv => $"For {Assassin.EnchantSeconds(lv):0} s, weapon hits (not staffs) are Poison, with a " +
                             $"{Assassin.EnchantPoisonChance(lv) * 100:0.#}% chance to poison. On the player you aim at (within " +
                             "10 m), or yourself. Poison creatures are immune; Undead take half.",
            StaminaCost = lv => EndureCooldown + lv, AfterCastDelay = lv => 1f,
            Execute = Assassin.EnchantPoison
        });

        // Poison React (RO: a Poison attack on you is struck back at once, ending it; other melee attackers get an
        // Envenom Lv 5 back a few times).
        Add(new SkillDef
        {
            Id = "poison_react", Job = Job.Assassin, Name = "Poison React", Active = true,
            Weapon = WeaponReq.Dagger, Icon = "skull", Abbrev = "PR", Prereqs = Needs(("enchant_poison", 3)),
            Describe = lv => "For 20 s: a Poison creature (or a poisonous hit) that strikes you in melee is struck back at once, " +
                             $"{Assassin.ReactMultiplier(lv) * 100:0}% as Poison, ending it. Other melee attackers: " +
                             "50% chance of an Envenom Lv 5 strike-back, " +
                             $"{Assassin.ReactEnvenoms(lv)} time(s) at most.",
            StaminaCost = lv => EndureCooldown + lv, AfterCastDelay = lv => 0.5f,
            Cooldown = lv => 3f,
            Execute = Assassin.PoisonReact
        });

        // Venom Dust (RO: a poison cloud on the ground).
        Add(new SkillDef
        {
            Id = "venom_dust", Job = Job.Assassin, Name = "Venom Dust", Active = true,
            Weapon = WeaponReq.Dagger, Icon = "skull", Abbrev = "VD", Prereqs = Needs(("enchant_poison", 5)),
            Describe = lv => "A poison cloud on the aimed ground (2 m, within 8 m) for " +
                             $"{Assassin.VenomDustSeconds(lv):0} s. Each second, enemies in it are poisoned for {Assassin.VenomDustDose(lv) * 100:0}% " +
                             "of a stab more, stacking. Uses 1 Ooze.",
            StaminaCost = lv => EndureCooldown, AfterCastDelay = lv => 1f,
            Cooldown = lv => 2f,
            Execute = Assassin.VenomDust
        });
    }

    /// <summary>
    /// 0.65 × (0.8 + 0.06 × Lv): 0.559 at Lv 1 and 0.65 × 1.4 = 0.91 at Lv 10, printed as 56% and
    /// 91%.
    /// </summary>
    private static float FrostDiverMatk(int lv) => 0.65f * (0.8f + 0.06f * lv);

    /// <summary>
    /// 1 + 0.4 × Lv seconds: 1.4 s at Lv 1 and 5 s at Lv 10. It is public and shared by Frost Diver
    /// and Storm Gust.
    /// </summary>
    public static float FreezeSeconds(int lv) => 1f + 0.4f * lv;

    // Bash: a heavier swing, with a hit-stop and camera shake on impact.
    private static bool Bash(SkillContext c)
    {
        // StunChance is set at every level. Whether it is nonzero below Lv 6 is up to
        // Stun.BashChance.
        var hit = new SkillHit { SkillId = "bash", StunChance = Stun.BashChance(c.Level) };
        // Runs on impact. It holds the player's animation briefly and shakes the camera, which is
        // the hit-stop the comment above names.
        hit.OnHit = () =>
        {
            c.Player.FreezeFrame(0.12f);
            // Shake strength 10, length 0.6 + 0.05 × Lv: 0.65 s at Lv 1 and 1.1 s at Lv 10. It is
            // skipped when there is no camera.
            GameCamera.instance?.AddShake(c.Player.transform.position, 10f, 0.6f + 0.05f * c.Level, false);
            return true;
        };
        return SkillAttacks.WeaponSkill(c, false, hit, a =>
        {
            // BashMultiplier drives both damage and, via StaminaPerSwing, the stamina charged.
            a.m_damageMultiplier = BashMultiplier(c.Level);
            // The stagger multiplier rises from 1.5 to 3 at Lv 6, the heavy stagger the tooltip
            // announces.
            a.m_staggerMultiplier = c.Level >= 6 ? 3f : 1.5f;
            // With m_multiHit off, the swing strikes only one target.
            a.m_multiHit = false;
            a.m_hitEffect = SkillAttacks.Combine(a.m_hitEffect, SwordmanVisuals.BashEffect);
        }, true);
    }

    /// <summary>
    /// (lv − 1) / 6f is a float division, so the multiplier grows by 1/6 per level: 1.5 at Lv 1,
    /// 2.0 at Lv 4, 2.5 at Lv 7 and 3.0 at Lv 10, which matches the 300% power attack the text
    /// compares it to.
    /// </summary>
    private static float BashMultiplier(int lv) => 1.5f + (lv - 1) / 6f;

    /// <summary>
    /// Shared text for the three bolts. The bolt count printed is lv itself, and the 25% matches
    /// BoltMatk.
    /// </summary>
    private static string BoltText(int lv, string what, string element) =>
        $"{lv} {what} fall from the sky on the enemy you aim at (up to 10 m), every one a hit: " +
        $"25% MATK each, {element}.";

    /// <summary>
    /// 4 + 1.6 × Lv: 5.6 eitr at Lv 1 and 20 at Lv 10, used by all three bolts.
    /// </summary>
    private static float BoltEitr(int lv) => 4f + 1.6f * lv;

    /// <summary>
    /// 0.6 + 0.15 × Lv: 0.75 s at Lv 1 and 2.1 s at Lv 10, so more bolts mean a longer wait before
    /// the next skill.
    /// </summary>
    private static float BoltAcd(int lv) => 0.6f + 0.15f * lv;
}
