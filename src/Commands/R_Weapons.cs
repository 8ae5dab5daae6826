/*
 * Two developer console commands hand out weapons for the local player's job family. ro_weapons
 * scans ObjectDB for items that an enabled recipe produces and that the family's matcher in Uses
 * accepts. It leaves out the jobs' own weapons and name-prefixed variants, then gives the rest
 * sorted by strength. Each ro_weapon_<biome> command instead gives the fixed list for its tier
 * from ByJob, at a chosen quality. It wields the first non-ammo weapon and equips any ammo.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using RagnarokJobs.Items;

using RagnarokJobs.Jobs;

using RagnarokJobs.SkillSystem;

using UnityEngine;



namespace RagnarokJobs.Commands;



/// <summary>

/// Debug aid: give every weapon a job is meant to use, weakest to

/// strongest, so the whole progression can be seen at a glance. A

/// weapon counts when a recipe produces it and the job's requirement

/// matcher (the same one the weapon combat uses) would let it swing.

/// </summary>

public class WeaponsCommand : Jotunn.Entities.ConsoleCommand

{

    public override string Name => "ro_weapons";

    public override string Help => "[dev] Give every weapon your job uses, weakest to strongest (swords and spears, bows, staffs, knives, staffs and maces)";

    public override bool IsCheat => true;



    public override void Run(string[] args)

    {

        var p = Player.m_localPlayer;

        // Returns silently when there is no local player or ObjectDB, since every later step reads
        // both.
        if (p == null || ObjectDB.instance == null) return;

        // The result is used as a family key, compared with Novice here and switched on in Uses.
        Job job = JobInfo.FirstJobOf(JobData.GetJob(p));

        if (job == Job.Novice)

        {

            Console.instance.Print("Novices have no job weapons: change job first");

            return;

        }

        // The set holds the output prefab names of enabled recipes only; the r && check skips
        // destroyed or missing recipe objects.
        var crafted = new HashSet<string>(ObjectDB.instance.m_recipes

            .Where(r => r && r.m_enabled && r.m_item)

            .Select(r => r.m_item.name));

        // Never give the jobs' own weapons, whatever recipes produce them.

        var reserved = new HashSet<string>(new[] { Job.Swordman, Job.Archer, Job.Mage,

            Job.Thief, Job.Acolyte, Job.Merchant }.SelectMany(JobWeapons.All));

        // Staff entries are scored by Matk and all others by total damage, so the flag keeps the
        // two scales apart when sorting.
        var weapons = new List<(string name, string label, float score, bool staff)>();

        foreach (var itemPrefab in ObjectDB.instance.m_items)

        {

            var drop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;

            // The item is skipped if it has no ItemDrop, no enabled recipe makes it, or it is one
            // of the six families' reserved job weapons.
            if (drop == null || !crafted.Contains(itemPrefab!.name) || reserved.Contains(itemPrefab.name)) continue;

            var data = drop.m_itemData;

            // Links the item data back to its prefab when that link is empty, before the staff
            // stats and job matchers read the item.
            if (data.m_dropPrefab == null) data.m_dropPrefab = itemPrefab;

            // An item counts as a staff only if stats exist at quality 1 and its Matk is above
            // zero.
            bool staff = Staffs.TryGetStats(data, 1, out var stats) && stats!.Matk > 0f;

            if (!Uses(job, data, staff)) continue;

            weapons.Add((itemPrefab.name, Localization.instance.Localize(data.m_shared.m_name),

                staff ? stats!.Matk : data.m_shared.m_damages.GetTotalDamage(), staff));

        }

        // Drop variants whose name extends another weapon's name.

        weapons.RemoveAll(w => weapons.Any(o => o.name != w.name && w.name.StartsWith(o.name)));

        var given = new List<string>();

        var missing = new List<string>();

        // Non-staffs sort before staffs, then by rising score, with the label breaking ties, so
        // each group reads weakest first.
        foreach (var w in weapons.OrderBy(w => w.staff).ThenBy(w => w.score).ThenBy(w => w.label))

        {

            var prefab = ObjectDB.instance.GetItemPrefab(w.name);

            string desc = $"{w.label} ({(w.staff ? "MATK" : "dmg")} {w.score:0})";

            // AddItem returns false when the item cannot be added, and that weapon's label is
            // reported as not given instead.
            if (p.GetInventory().AddItem(prefab, 1)) given.Add(desc);

            else missing.Add(w.label);

        }

        // Prints "No weapons given" both when nothing matched and when every matching weapon
        // failed to fit.
        Console.instance.Print(given.Count == 0 ? "No weapons given"

            : $"{job} weapons, weakest first:\n  " + string.Join("\n  ", given));

        if (missing.Count > 0)

            Console.instance.Print("Inventory full, not given: " + string.Join(", ", missing));

    }



    /// <summary>The job family's weapon requirement, mirrored from the matchers

    /// the combat code uses, with staffs separated out (a staff serves both

    /// Mage and Acolyte).</summary>

    static bool Uses(Job family, ItemDrop.ItemData item, bool staff)

    {

        // Only the Archer case reads the skill type; the others use the shared matchers or the
        // staff flag.
        var skill = item.m_shared.m_skillType;

        switch (family)

        {

            case Job.Swordman: return SkillAttacks.IsSword(item) || SkillAttacks.IsSpear(item);

            case Job.Archer: return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;

            case Job.Mage: return staff;

            case Job.Thief: return SkillAttacks.IsDagger(item);

            case Job.Acolyte: return staff || Acolyte.IsMace(item);

            case Job.Merchant: return Merchant.IsMerchantWeapon(item);

        }

        // Any job that is not one of the six families, Novice included, matches no weapon.
        return false;

    }

}



/// <summary>

/// Debug aid: give and wield the job's weapons for one biome tier,

/// for testing the upgraded versions.

/// </summary>

public class WeaponCommand : Jotunn.Entities.ConsoleCommand

{

    /// <summary>Quality given when none is asked for.</summary>

    const int DefaultQuality = 3;



    /// <summary>

    /// What each biome tier gives a job: the first weapon is wielded,

    /// any ammo is equipped, the other entries are only given.

    /// </summary>

    static readonly Dictionary<Job, string[][]> ByJob = new()

    {

        [Job.Swordman] = new[]

        {

            P("SpearFlint"), P("SwordBronze"), P("SwordIron"), P("SwordSilver"),

            P("SwordBlackmetal"), P("SwordMistwalker"), P("SwordNiedhogg"),

        },

        [Job.Archer] = new[]

        {

            P("Bow", "ArrowFlint"), P("BowFineWood", "ArrowBronze"), P("BowHuntsman", "ArrowIron"),

            P("BowDraugrFang", "ArrowSilver"), P("BowDraugrFang", "ArrowNeedle"),

            P("BowSpineSnap", "ArrowCarapace"), P("BowAshlands", "ArrowCharred"),

        },

        [Job.Mage] = new[]

        {

            P(), P("RO_StaffGreydwarf"), P("RO_StaffAncientBark"), P("RO_StaffFrostCrystal"),

            P("RO_StaffBlackMetal"), P("StaffLightning"), P("StaffThunderBlood"),

        },

        [Job.Thief] = new[]

        {

            P("KnifeFlint"), P("KnifeCopper"), P("KnifeChitin"), P("KnifeSilver"),

            P("KnifeBlackMetal"), P("KnifeSkollAndHati"), P("KnifeSkollAndHati"),

        },

        [Job.Acolyte] = new[]

        {

            P("Club"), P("RO_StaffGreydwarf", "MaceBronze"), P("RO_StaffAncientBark", "MaceIron"),

            P("RO_StaffFrostCrystal", "MaceSilver"), P("RO_StaffBlackMetal", "MaceNeedle"),

            P("StaffLightning", "MaceNeedle"), P("StaffOrbofAhri", "MaceEldner"),

        },

        [Job.Merchant] = new[]

        {

            P("AxeFlint"), P("AxeBronze"), P("AxeIron"), P("AxeIron"), P("AxeBlackMetal"),

            P("AxeJotunBane"), P("AxeBerzerkr"),

        },

    };



    /// <summary>
    /// Returns its arguments as an array, so P() gives an empty row for a tier with no weapon.
    /// </summary>
    static string[] P(params string[] prefabs) => prefabs;



    /// <summary>
    /// Forms the command's name and help text, so each instance registers a separate command.
    /// </summary>
    readonly string _biome;

    /// <summary>
    /// Indexes each job's rows, which hold seven entries each, from 0 to 6.
    /// </summary>
    readonly int _tier;



    public WeaponCommand(string biome, int tier)

    {

        _biome = biome;

        _tier = tier;

    }



    public override string Name => "ro_weapon_" + _biome;

    public override string Help => $"[dev] [quality] Give and wield your job's {_biome} weapon at quality {DefaultQuality} (or the one given)";

    public override bool IsCheat => true;



    public override void Run(string[] args)

    {

        var p = Player.m_localPlayer;

        if (p == null || ObjectDB.instance == null) return;

        Job job = JobInfo.FirstJobOf(JobData.GetJob(p));

        // Any job with no ByJob key, such as Novice, gets this message.
        if (!ByJob.TryGetValue(job, out var rows))

        {

            Console.instance.Print("Novices have no job weapons: change job first");

            return;

        }

        // For example, Mage at tier 0 has the empty row P() and reaches this message.
        if (rows[_tier].Length == 0)

        {

            Console.instance.Print($"{job} has no {_biome} weapon");

            return;

        }

        // "0" becomes 1 through Max, while text that does not parse, or no argument, gives
        // DefaultQuality 3.
        int wanted = args.Length > 0 && int.TryParse(args[0], out int q) ? Mathf.Max(1, q) : DefaultQuality;

        const int Arrows = 100;

        var given = new List<string>();

        var missing = new List<string>();

        bool wielded = false;

        foreach (var name in rows[_tier])

        {

            var prefab = ObjectDB.instance.GetItemPrefab(name);

            var drop = prefab?.GetComponent<ItemDrop>();

            // A name missing from ObjectDB, or a prefab without ItemDrop, is reported and the loop
            // goes on to the next entry.
            if (!drop)

            {

                missing.Add(name + ": no such item");

                continue;

            }

            bool ammo = drop.m_itemData.m_shared.m_itemType == global::ItemDrop.ItemData.ItemType.Ammo;

            // Ammo is always quality 1; for a weapon, a request of 5 against a maxQuality of 4
            // gives 4.
            int quality = ammo ? 1 : Mathf.Min(wanted, drop.m_itemData.m_shared.m_maxQuality);

            // A null return means the item was not added and is reported as inventory full.
            var got = p.GetInventory().AddItem(name, ammo ? Arrows : 1, quality, 0, 0L, "", true, false);

            if (got == null)

            {

                missing.Add(name + ": inventory full");

                continue;

            }

            // Each ammo stack is equipped, but only the first non-ammo item is wielded. In the
            // Acolyte row ("RO_StaffGreydwarf", "MaceBronze"), the staff is wielded and the mace
            // is only given.
            if (ammo || !wielded)

            {

                p.EquipItem(got);

                wielded |= !ammo;

            }

            string label = Localization.instance.Localize(got.m_shared.m_name);

            // Ammo is listed with its stack size, as "x100", and weapons with their quality, as
            // "q3".
            given.Add(ammo ? $"{label} x{Arrows}" : $"{label} q{quality}");

        }

        Console.instance.Print($"{job} weapon ({_biome}):\n  " + string.Join("\n  ", given));

        if (missing.Count > 0)

            Console.instance.Print("Not given: " + string.Join(", ", missing));

    }



    /// <summary>
    /// Offers qualities 1 to 4 as the command's options.
    /// </summary>
    public override List<string> CommandOptionList() => Enumerable.Range(1, 4).Select(i => i.ToString()).ToList();

}
