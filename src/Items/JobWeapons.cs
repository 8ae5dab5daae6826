using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.Jobs;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>
/// The class weapons Jotunn builds from a vanilla template (named RO_*),
/// and how they are handed out, bound to a character and taken back.
/// </summary>
public static class JobWeapons
{
    /// <summary>
    /// The class weapons.  The Rod is the Mage's, and the Acolyte's along
    /// with the Mace; the Axe is the Merchant's.
    /// </summary>
    public const string Sword = "RO_SwordmanSword";
    public const string Bow = "RO_ArcherBow";
    public const string Rod = "RO_MageRod";
    public const string Knife = "RO_ThiefKnife";
    public const string AcolyteMace = "RO_AcolyteMace";
    public const string MerchantAxe = "RO_MerchantAxe";

    /// <summary>
    /// Custom data keys stamped on an issued item.
    /// </summary>
    private const string JobKey = "RO_Job";
    private const string SerialKey = "RO_Serial";

    /// <summary>
    /// Builds the items once the vanilla prefabs are ready.
    /// </summary>
    public static void Register()
    {
        // The items are built only after the vanilla templates they clone exist; building them
        // earlier would have nothing to copy.
        VanillaPrefabs.WhenReady(AddItems);
    }

    /// <summary>
    /// Builds each class weapon from its vanilla template unless it already
    /// exists, gives it its damage and model, and makes it upgradable.
    /// </summary>
    private static void AddItems()
    {
        // Each weapon is skipped if a prefab of that name already exists, so it is never
        // registered twice.
        if (!VanillaPrefabs.Existing(Sword))
        {
            var item = RewardItem(Sword, "SwordBronze", "Swordman's Sword", "Given to every new Swordman. A plain blade, weaker than bronze: forge a better one soon.");
            // This replaces the template's damage entirely: RewardItem keeps the template's damage
            // and only clears damage per level.
            item.ItemDrop.m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_slash = 25 };
            WeaponModels.Apply(item.ItemPrefab);
            ItemManager.Instance.AddItem(item);
            // Upgradable runs after AddItem and overrides the quality cap of 1 that RewardItem
            // set.
            Upgradable(item, "forge", new HitData.DamageTypes { m_slash = 5 }, ("Bronze", 4), ("Wood", 4));
        }
        if (!VanillaPrefabs.Existing(Bow))
        {
            var item = RewardItem(Bow, "BowFineWood", "Archer's Bow", "Given to every new Archer. Sturdier than a crude bow, weaker than a finewood one.");
            item.ItemDrop.m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_pierce = 26 };
            WeaponModels.Apply(item.ItemPrefab);
            ItemManager.Instance.AddItem(item);
            Upgradable(item, "piece_workbench", new HitData.DamageTypes { m_pierce = 5 }, ("FineWood", 6), ("LeatherScraps", 4));
        }
        if (!VanillaPrefabs.Existing(Knife))
        {
            var item = RewardItem(Knife, "KnifeCopper", "Thief's Knife", "Given to every new Thief. A plain blade, weaker than copper: forge a better one soon.");
            item.ItemDrop.m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_slash = 10, m_pierce = 10 };
            WeaponModels.Apply(item.ItemPrefab);
            ItemManager.Instance.AddItem(item);
            Upgradable(item, "forge", new HitData.DamageTypes { m_slash = 2, m_pierce = 2 }, ("Bronze", 2), ("LeatherScraps", 2));
        }
        if (!VanillaPrefabs.Existing(AcolyteMace))
        {
            var item = RewardItem(AcolyteMace, "MaceBronze", "Acolyte's Mace", "Given to every new Acolyte, with the Basic Rod. A plain mace, weaker than bronze. It gives an Acolyte eitr to cast with, but no MATK: Heal stays small and Holy Light needs a staff.");
            item.ItemDrop.m_itemData.m_shared.m_damages = new HitData.DamageTypes { m_blunt = 24 };
            WeaponModels.Apply(item.ItemPrefab);
            ItemManager.Instance.AddItem(item);
            Upgradable(item, "forge", new HitData.DamageTypes { m_blunt = 5 }, ("Bronze", 4), ("Wood", 4));
        }
        if (!VanillaPrefabs.Existing(MerchantAxe))
        {
            var item = RewardItem(MerchantAxe, "AxeBronze", "Merchant's Axe", "Given to every new Merchant. A plain axe, weaker than bronze, that fells trees like a flint one: forge a better one soon.");
            var shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_damages = new HitData.DamageTypes { m_slash = 30, m_chop = 30 };
            // The axe takes the flint axe's tool tier so it chops what a flint axe chops. Without
            // the flint prefab, it keeps the bronze template's tier.
            var flint = PrefabManager.Cache.GetPrefab<GameObject>("AxeFlint");
            if (flint)
            {
                shared.m_toolTier = flint.GetComponent<ItemDrop>().m_itemData.m_shared.m_toolTier;
            }
            WeaponModels.Apply(item.ItemPrefab);
            ItemManager.Instance.AddItem(item);
            Upgradable(item, "forge", new HitData.DamageTypes { m_slash = 5, m_chop = 5 }, ("Bronze", 4), ("Wood", 4));
        }
    }

    /// <summary>
    /// Lets a weapon be upgraded up to quality 4, adding the given damage
    /// per level, and adds its recipe at the station, each requirement
    /// also costing its amount per level.
    /// </summary>
    private static void Upgradable(CustomItem item, string station, HitData.DamageTypes damage, params (string Item, int Amount)[] perLevel)
    {
        var shared = item.ItemDrop.m_itemData.m_shared;
        // Quality runs from 1 to 4, so a weapon gets at most three upgrades.
        shared.m_maxQuality = 4;
        shared.m_damagesPerLevel = damage;
        ItemManager.Instance.AddRecipe(new CustomRecipe(new RecipeConfig
        {
            Item = item.ItemPrefab.name,
            CraftingStation = station,
            MinStationLevel = 1,
            Requirements = perLevel.Select(r => new RequirementConfig(r.Item, r.Amount, r.Amount, false)).ToArray(),
        }));
    }

    /// <summary>
    /// True for the five weapons built here.
    /// </summary>
    public static bool IsUpgradable(string prefab) => prefab == Sword || prefab == Bow || prefab == Knife || prefab == AcolyteMace || prefab == MerchantAxe;

    /// <summary>
    /// Clones a vanilla item into a class weapon: new name, icon and
    /// description, quality 1, durable and repairable, no damage per level.
    /// </summary>
    internal static CustomItem RewardItem(string prefab, string basePrefab, string name, string description)
    {
        var item = new CustomItem(prefab, basePrefab);
        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_name = name;
        SetIcon(item);
        shared.m_description = description;
        // Quality 1 means it cannot be upgraded unless Upgradable raises the cap later.
        shared.m_maxQuality = 1;
        shared.m_useDurability = true;
        shared.m_canBeReparied = true;
        // A template with no durability gets 100, so wear has a range to track.
        if (shared.m_maxDurability <= 0)
        {
            shared.m_maxDurability = 100;
        }
        // A new copy starts at full durability.
        item.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;
        // This clears the template's per-level damage so only Upgradable decides it.
        shared.m_damagesPerLevel = default;
        return item;
    }

    /// <summary>
    /// Puts an item's icon on it.
    /// </summary>
    internal static void SetIcon(CustomItem item)
    {
        var icon = ModIcons.Item(item.ItemPrefab.name);
        if (icon)
        {
            item.ItemDrop.m_itemData.m_shared.m_icons = new[] { icon };
        }
    }

    /// <summary>
    /// The first weapon prefab of a class.
    /// </summary>
    public static string For(Job job) => All(job).FirstOrDefault();

    /// <summary>
    /// Every weapon prefab of a class, by its first job: the Acolyte holds
    /// two.
    /// </summary>
    public static string[] All(Job job) => JobInfo.FirstJobOf(job) switch
    {
        Job.Swordman => new[] { Sword },
        Job.Archer => new[] { Bow },
        Job.Mage => new[] { Rod },
        Job.Thief => new[] { Knife },
        Job.Acolyte => new[] { Rod, AcolyteMace },
        Job.Merchant => new[] { MerchantAxe },
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Is this item one of the class weapons?
    /// </summary>
    public static bool IsJobWeapon(ItemDrop.ItemData item) => JobOf(item) != Job.Novice;

    /// <summary>
    /// First of a carrier's weapons of a job, if any.
    /// </summary>
    public static ItemDrop.ItemData Find(Player player, Job job) => FindAll(player, job).FirstOrDefault();

    /// <summary>
    /// A carrier's weapons of a job, bound to them and current.
    /// </summary>
    public static List<ItemDrop.ItemData> FindAll(Player player, Job job)
    {
        var names = All(job);
        var first = JobInfo.FirstJobOf(job);
        // The IsBound call in this filter can stamp unstamped copies as a side effect. Requiring
        // JobOf to equal the first job keeps a Rod stamped for the Mage out of the Acolyte's list.
        return player.GetInventory().GetAllItems().FindAll(i =>
            i.m_dropPrefab != null && Array.IndexOf(names, i.m_dropPrefab.name) >= 0
            && JobOf(i) == first && IsBound(player, i));
    }

    /// <summary>
    /// The job an item belongs to: the one its stamp records if the prefab
    /// is among that job's weapons, else the first job whose weapons hold
    /// the prefab; Novice for any other item.
    /// </summary>
    public static Job JobOf(ItemDrop.ItemData item)
    {
        // A null item or one without a drop prefab is Novice, so callers may pass either.
        var prefab = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        if (prefab == null)
        {
            return Job.Novice;
        }
        // A stamp counts only if that job really lists the prefab. A stamp naming the wrong job or
        // an unknown name falls through to the search below.
        if (item.m_customData.TryGetValue(JobKey, out var stamped) && Enum.TryParse<Job>(stamped, out var job)
            && Array.IndexOf(All(job), prefab) >= 0)
        {
            return job;
        }
        // The order matters for the shared Rod: Mage comes before Acolyte, so an unstamped Rod
        // belongs to the Mage.
        foreach (var first in new[] { Job.Swordman, Job.Archer, Job.Mage, Job.Thief, Job.Acolyte, Job.Merchant })
        {
            if (Array.IndexOf(All(first), prefab) >= 0)
            {
                return first;
            }
        }
        return Job.Novice;
    }

    private static string KeySerial(Job job)
        => "RO_" + JobInfo.FirstJobOf(job) + "_WeaponSerial";

    private static string KeyWear(Job job, string prefab)
        => "RO_" + JobInfo.FirstJobOf(job) + "_" + (prefab == For(job) ? "Weapon" : prefab + "_") + "Durability";

    private static int Serial(Player player, Job job)
        => player.m_customData.TryGetValue(KeySerial(job), out var s) && int.TryParse(s, out var n) ? n : 0;

    /// <summary>
    /// Is this copy the character's current one?  An unstamped copy made by
    /// nobody or by this character is stamped and bound to them; a stamped
    /// one must carry their crafter ID and the job's current serial.
    /// </summary>
    public static bool IsBound(Player player, ItemDrop.ItemData item)
    {
        var job = JobOf(item);
        if (job == Job.Novice)
        {
            return false;
        }
        if (!item.m_customData.TryGetValue(SerialKey, out var serial))
        {
            // An unstamped copy crafted by another character is never claimed or stamped.
            if (item.m_crafterID != 0 && item.m_crafterID != player.GetPlayerID())
            {
                return false;
            }
            Stamp(player, job, item);
            return true;
        }
        // After a replacement raises the serial, older copies no longer match and stop counting as
        // bound.
        return item.m_crafterID == player.GetPlayerID()
            && serial == Serial(player, job).ToString(CultureInfo.InvariantCulture);
    }

    private static void Stamp(Player player, Job job, ItemDrop.ItemData item)
    {
        item.m_crafterID = player.GetPlayerID();
        item.m_crafterName = player.GetPlayerName();
        item.m_customData[SerialKey] = Serial(player, job).ToString(CultureInfo.InvariantCulture);
        item.m_customData[JobKey] = JobInfo.FirstJobOf(job).ToString();
    }

    /// <summary>
    /// The class's weapons by name, for messages ("Sword", "Rod and
    /// Mace").
    /// </summary>
    public static string Name(Job job)
    {
        var names = All(job).Select(n => ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(n) : null)
            .Where(p => p).Select(p => p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).ToList();
        return names.Count > 0 ? string.Join(" and ", names) : job.ToString();
    }

    /// <summary>
    /// Hands a class its weapons: usually just what is due; with
    /// replacement, removes the bound copies, raises the serial and hands
    /// fresh copies of every weapon; with anyMissing, whatever of the
    /// class's weapons the player lacks.  Saved quality and wear come back
    /// unless replacing.  Returns the granted names, or null.
    /// </summary>
    public static string Give(Player player, Job job, bool replacement = false, bool anyMissing = false)
    {
        var carried = FindAll(player, job);
        var due = replacement || anyMissing ? Missing(job, carried) : Due(player, job);
        // This marks the class as issued even when nothing is handed out, so later calls give back
        // only what Take saved.
        player.m_customData[KeyIssued(job)] = "1";
        if (due.Count == 0)
        {
            return null;
        }
        if (replacement)
        {
            // Raising the serial first makes every older copy stale, including copies dropped or
            // stored elsewhere.
            player.m_customData[KeySerial(job)] = (Serial(player, job) + 1).ToString(CultureInfo.InvariantCulture);
            foreach (var copy in carried)
            {
                if (copy.m_equipped)
                {
                    // An equipped copy is unequipped before it is removed from the inventory.
                    player.UnequipItem(copy, true);
                }
                player.GetInventory().RemoveItem(copy);
            }
            // A replacement hands every weapon of the class, not only the missing ones.
            due = All(job).ToList();
        }
        var names = new List<string>();
        foreach (var prefab in due)
        {
            var drop = ObjectDB.instance.GetItemPrefab(prefab);
            if (!drop)
            {
                continue;
            }
            var item = drop.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = drop;
            item.m_stack = 1;
            // The world level is stored as a byte on the item.
            item.m_worldLevel = (byte)Game.m_worldLevel;
            if (!replacement && player.m_customData.TryGetValue(KeyWear(job, prefab) + "_Q", out var q)
                && int.TryParse(q, NumberStyles.Integer, CultureInfo.InvariantCulture, out var quality))
            {
                item.m_quality = Mathf.Clamp(quality, 1, item.m_shared.m_maxQuality);
            }
            // The saved quality and wear keys are deleted even when replacing, so stale values
            // never come back on a later Give.
            player.m_customData.Remove(KeyWear(job, prefab) + "_Q");
            if (!replacement && player.m_customData.TryGetValue(KeyWear(job, prefab), out var saved)
                && float.TryParse(saved, NumberStyles.Float, CultureInfo.InvariantCulture, out var worn))
            {
                item.m_durability = Mathf.Clamp(worn, 0, item.GetMaxDurability());
            }
            player.m_customData.Remove(KeyWear(job, prefab));
            Stamp(player, job, item);
            // With a full inventory, the weapon is dropped in front of the player and still counts
            // as granted.
            if (!player.GetInventory().AddItem(item))
            {
                ItemDrop.DropItem(item, 1, player.transform.position + player.transform.forward + Vector3.up,
                    player.transform.rotation);
            }
            names.Add(item.m_shared.m_name);
        }
        return names.Count > 0 ? string.Join(" and ", names) : null;
    }

    /// <summary>
    /// Each of a class's weapons not found among `carried`.
    /// </summary>
    private static List<string> Missing(Job job, List<ItemDrop.ItemData> carried)
        => All(job).Where(n => carried.All(i => i.m_dropPrefab.name != n)).ToList();

    /// <summary>
    /// What Give would hand next: before the weapons were issued, every
    /// missing one; after, only missing ones whose wear was saved by Take.
    /// </summary>
    public static List<string> Due(Player player, Job job)
    {
        var missing = Missing(job, FindAll(player, job));
        // Once issued, a weapon that was lost is not handed again here. Only those that Take
        // stored wear for come back. Replacement and anyMissing skip this rule.
        return Issued(player, job) ? missing.FindAll(n => player.m_customData.ContainsKey(KeyWear(job, n))) : missing;
    }

    /// <summary>
    /// Printed names of the weapons Give would hand the player.
    /// </summary>
    public static string DueName(Player player, Job job)
    {
        var names = Due(player, job).Select(n => ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(n) : null)
            .Where(p => p).Select(p => p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name).ToList();
        return names.Count > 0 ? string.Join(" and ", names) : null;
    }

    private static string KeyIssued(Job job)
        => "RO_" + JobInfo.FirstJobOf(job) + "_WeaponsIssued";

    private static bool Issued(Player player, Job job)
        => player.m_customData.ContainsKey(KeyIssued(job)) || JobData.GetJobLevel(player, JobInfo.FirstJobOf(job)) > 1;

    /// <summary>
    /// Removes all bound weapons of a job and notes their wear and quality
    /// on the character, so Give can hand them back as they were.  True
    /// when something was taken.
    /// </summary>
    public static bool Take(Player player, Job job)
    {
        var carried = FindAll(player, job);
        foreach (var item in carried)
        {
            if (item.m_equipped)
            {
                player.UnequipItem(item, true);
            }
            // Durability and quality are written in invariant culture, matching how Give parses
            // them back.
            player.m_customData[KeyWear(job, item.m_dropPrefab.name)] = item.m_durability.ToString(CultureInfo.InvariantCulture);
            player.m_customData[KeyWear(job, item.m_dropPrefab.name) + "_Q"] = item.m_quality.ToString(CultureInfo.InvariantCulture);
            player.GetInventory().RemoveItem(item);
        }
        return carried.Count > 0;
    }
}
