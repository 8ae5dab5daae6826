using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>
/// The loot filter: a file in the config folder mapping item prefab names to
/// groups, along with the filter's settings.  A prefab not listed is Normal.
/// </summary>
public static class LootFilter
{
    private const string FileName = "RagnarokJobs.lootfilter.txt";

    private static readonly Dictionary<string, Group> ByPrefab = new();
    private static bool _loaded;
    /// <summary>
    /// These defaults apply when the file is absent or does not set them.
    /// </summary>
    private static bool _on = true;
    private static bool _noDrop;
    private static float _volume = 1f;
    private static bool _bossDrops = true;
    private static float _rareBelow;
    /// <summary>
    /// This is built once, on the first call after ZNetScene exists, and never rebuilt afterwards.
    /// </summary>
    private static Dictionary<string, float> _chance;
    private static HashSet<string> _bossOnly;

    /// <summary>
    /// Whether items only bosses drop count as Rare (unless listed as Very
    /// Rare).
    /// </summary>
    public static bool BossDrops
    {
        get { Load(); return _bossDrops; }
        set { Load(); _bossDrops = value; Save(); Changed?.Invoke(); }
    }

    /// <summary>
    /// True for a prefab listed among a boss's drops and under no other
    /// source; built together with the drop chances.
    /// </summary>
    public static bool BossOnly(string prefab) { DropChance(null); return _bossOnly != null && prefab != null && _bossOnly.Contains(prefab); }

    /// <summary>
    /// Fires when a group or a setting that changes grouping is saved.
    /// </summary>
    public static event Action Changed;

    /// <summary>
    /// Where the file lives, in the config folder.
    /// </summary>
    private static string FilePath => Path.Combine(Paths.ConfigPath, FileName);

    public enum Group
    {
        /// <summary>
        /// These numbers are the values written in the file. Normal is never written, because an
        /// unlisted prefab is Normal.
        /// </summary>
        Ignore = 1,
        Normal = 2,
        Rare = 3,
        VeryRare = 4,
    }

    /// <summary>
    /// The whole filter (on by default): off, every item is Normal.
    /// </summary>
    public static bool On
    {
        get { Load(); return _on; }
        set { Load(); _on = value; Save(); Changed?.Invoke(); }
    }

    /// <summary>
    /// Whether Ignored items are blocked from dropping (see Blocked).
    /// </summary>
    public static bool NoDrop
    {
        get { Load(); return _noDrop; }
        set { Load(); _noDrop = value; Save(); Changed?.Invoke(); }
    }

    /// <summary>
    /// The filter's volume setting, 0..1.
    /// </summary>
    public static float Volume
    {
        get { Load(); return _volume; }
        // Volume does not fire Changed, since it does not affect grouping.
        set { Load(); _volume = UnityEngine.Mathf.Clamp01(value); Save(); }
    }

    /// <summary>
    /// An unlisted item whose drop chance is at or below this many percent
    /// counts as Rare; 0 turns this off.
    /// </summary>
    public static float RareBelow
    {
        get { Load(); return _rareBelow; }
        set { Load(); _rareBelow = UnityEngine.Mathf.Clamp(value, 0f, 100f); Save(); Changed?.Invoke(); }
    }

    /// <summary>
    /// The best chance, 0..1, with which any of the scene's drop sources
    /// gives the prefab; -1 when unknown or before ZNetScene exists.
    /// </summary>
    public static float DropChance(string prefab)
    {
        if (_chance == null)
        {
            if (!ZNetScene.instance)
            {
                return -1f;
            }
            _chance = BuildChances();
        }
        return prefab != null && _chance.TryGetValue(prefab, out var chance) ? chance : -1f;
    }

    /// <summary>
    /// Reads the character drops, drop tables and pickables of every scene
    /// prefab.  A table entry's chance is the table's drop chance times the
    /// chance that at least one of its rolls picks the entry by weight.
    /// Also notes which items only bosses drop.
    /// </summary>
    private static Dictionary<string, float> BuildChances()
    {
        var chances = new Dictionary<string, float>();
        var byBoss = new HashSet<string>(); // listed under a boss's sources
        var byOthers = new HashSet<string>(); // listed under any other source
        var boss = false; // resolving the boss's own sources now
        void Note(GameObject item, float chance)
        {
            if (!item || chance <= 0f)
            {
                return;
            }
            (boss ? byBoss : byOthers).Add(item.name);
            // If several sources drop the same item, the highest chance is kept.
            chance = Mathf.Clamp01(chance);
            chances[item.name] = chances.TryGetValue(item.name, out var have) ? Mathf.Max(have, chance) : chance;
        }
        void Table(DropTable t)
        {
            if (t?.m_drops == null || t.m_drops.Count == 0)
            {
                return;
            }
            var sum = 0f;
            foreach (var d in t.m_drops)
            {
                sum += d.m_weight;
            }
            if (sum <= 0f)
            {
                return;
            }
            // At least one roll is always counted. For example, with weights 1 and 3, two rolls
            // and a table chance of 0.5, the first entry gets 0.5 × (1 − 0.75²) = 0.21875.
            var max = Mathf.Max(1, t.m_dropMax);
            foreach (var d in t.m_drops)
            {
                var p = d.m_weight / sum;
                Note(d.m_item, t.m_dropChance * (1f - Mathf.Pow(1f - p, max)));
            }
        }
        foreach (var p in ZNetScene.instance.m_prefabs)
        {
            if (!p)
            {
                continue;
            }
            try
            {
                var drop = p.GetComponent<CharacterDrop>();
                // only a boss's character drops count as the boss's
                var character = p.GetComponent<Character>();
                // Only character drops can be credited to a boss.
                boss = character && character.m_boss;
                if (drop)
                {
                    foreach (var spawn in drop.m_drops)
                    {
                        // A drop that yields at most zero items is ignored.
                        if (spawn.m_amountMax <= 0) { continue; }
                        Note(spawn.m_prefab, spawn.m_chance);
                    }
                }
                // The flag is reset so that tables and pickables on the same prefab count as other
                // sources.
                boss = false;
                Table(p.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed);
                Table(p.GetComponent<TreeBase>()?.m_dropWhenDestroyed);
                Table(p.GetComponent<TreeLog>()?.m_dropWhenDestroyed);
                Table(p.GetComponent<MineRock>()?.m_dropItems);
                Table(p.GetComponent<MineRock5>()?.m_dropItems);
                var pickable = p.GetComponent<Pickable>();
                if (pickable)
                {
                    // A pickable's main item always counts as certain.
                    Note(pickable.m_itemPrefab, 1f);
                    Table(pickable.m_extraDrops);
                }
            }
            catch (Exception) { /* a prefab without drop data */ }
        }
        // An item counts as boss-only only if no other source lists it.
        byBoss.ExceptWith(byOthers);
        _bossOnly = byBoss;
        return chances;
    }

    /// <summary>
    /// Is the prefab's drop chance at or below RareBelow?
    /// </summary>
    public static bool RareByChance(string prefab)
    {
        if (_rareBelow <= 0f)
        {
            return false;
        }
        var chance = DropChance(prefab);
        // An unknown chance (−1) is never Rare. The small tolerance handles float error: with
        // RareBelow 5, a chance of 0.05 gives 5 ≤ 5.001, which counts as Rare.
        return chance >= 0f && chance * 100f <= _rareBelow + 0.001f;
    }

    /// <summary>
    /// The group the file lists a prefab under; Normal when not listed.
    /// </summary>
    public static Group Listed(string prefab)
    {
        Load();
        return prefab != null && ByPrefab.TryGetValue(prefab, out var group) ? group : Group.Normal;
    }

    /// <summary>
    /// A prefab's group: Normal with the filter off; boss-only items Rare
    /// unless listed Very Rare; unlisted items Rare by drop chance.
    /// </summary>
    public static Group Of(string prefab)
    {
        if (!On)
        {
            return Group.Normal;
        }
        var group = Listed(prefab);
        // The boss rule applies even to items listed as Ignore or Rare. Only Very Rare keeps its
        // listing.
        if (group != Group.VeryRare && BossDrops && BossOnly(prefab))
        {
            return Group.Rare;
        }
        // Drop chance can only promote unlisted (Normal) items.
        return group == Group.Normal && RareByChance(prefab) ? Group.Rare : group;
    }

    /// <summary>
    /// The group of a dropped item, by its prefab.
    /// </summary>
    public static Group Of(ItemDrop drop)
    {
        var prefab = drop && drop.m_itemData != null ? drop.m_itemData.m_dropPrefab : null;
        return prefab ? Of(prefab.name) : Group.Normal;
    }

    public static bool Ignored(ItemDrop drop) => Of(drop) == Group.Ignore;

    /// <summary>
    /// Is this prefab kept from dropping (NoDrop on and the item Ignored)?
    /// </summary>
    public static bool Blocked(string prefab) => NoDrop && !string.IsNullOrEmpty(prefab) && Of(prefab) == Group.Ignore;

    /// <summary>
    /// Puts a prefab in a group and saves; Normal removes it from the file.
    /// </summary>
    public static void Set(string prefab, Group group)
    {
        // Null or empty names are ignored and nothing is saved.
        if (string.IsNullOrEmpty(prefab))
        {
            return;
        }
        Load();
        if (group == Group.Normal)
        {
            ByPrefab.Remove(prefab);
        }
        else
        {
            ByPrefab[prefab] = group;
        }
        Save();
        Changed?.Invoke();
    }

    /// <summary>
    /// The prefabs listed under a group, sorted.
    /// </summary>
    public static List<string> In(Group group)
    {
        Load();
        var prefabs = new List<string>();
        foreach (var entry in ByPrefab)
        {
            if (entry.Value == group)
            {
                prefabs.Add(entry.Key);
            }
        }
        prefabs.Sort(StringComparer.Ordinal);
        return prefabs;
    }

    /// <summary>
    /// Reads the file once: tab-separated lines of settings (@off, @nodrop,
    /// @bossdrops, @rarebelow, @volume) and prefab groups.
    /// </summary>
    private static void Load()
    {
        if (_loaded)
        {
            return;
        }
        // The flag is set before reading, so a failed or partial read is never retried. Entries
        // read before an error are kept.
        _loaded = true;
        try
        {
            if (!File.Exists(FilePath))
            {
                return;
            }
            foreach (var line in File.ReadAllLines(FilePath))
            {
                var cells = line.Split('\t');
                // Lines starting with # and lines without a tab are skipped.
                if (cells.Length < 2 || cells[0].StartsWith("#"))
                {
                    continue;
                }
                if (cells[0] == "@off")
                {
                    // This setting is inverted: "1" turns the filter off.
                    _on = cells[1].Trim() != "1";
                }
                else if (cells[0] == "@nodrop")
                {
                    _noDrop = cells[1].Trim() == "1";
                }
                else if (cells[0] == "@bossdrops")
                {
                    // Boss drops stay on for any value other than "0".
                    _bossDrops = cells[1].Trim() != "0";
                }
                else if (cells[0] == "@rarebelow")
                {
                    if (float.TryParse(cells[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var below))
                    {
                        _rareBelow = Mathf.Clamp(below, 0f, 100f);
                    }
                }
                else if (cells[0] == "@volume")
                {
                    if (float.TryParse(cells[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var volume))
                    {
                        _volume = Mathf.Clamp01(volume);
                    }
                }
                else if (int.TryParse(cells[1], out var number) && Enum.IsDefined(typeof(Group), number) && number != (int)Group.Normal)
                {
                    ByPrefab[cells[0].Trim()] = (Group)number;
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Loot filter not read: " + e.Message);
        }
    }

    /// <summary>
    /// The whole file is rewritten, so hand-written comments and line order are lost. Prefabs are
    /// written in dictionary order, not sorted.
    /// </summary>
    private static void Save()
    {
        try
        {
            var lines = new List<string>
            {
                "# Ragnarok loot filter: prefab<TAB>group (1 ignore, 3 rare, 4 very rare)",
                "@off\t" + (_on ? "0" : "1"),
                "@nodrop\t" + (_noDrop ? "1" : "0"),
                "@volume\t" + _volume.ToString("0.##", CultureInfo.InvariantCulture),
                "@bossdrops\t" + (_bossDrops ? "1" : "0"),
                "@rarebelow\t" + _rareBelow.ToString("0.##", CultureInfo.InvariantCulture),
            };
            foreach (var entry in ByPrefab)
            {
                lines.Add(entry.Key + "\t" + ((int)entry.Value).ToString());
            }
            File.WriteAllLines(FilePath, lines);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("Loot filter not saved: " + e.Message);
        }
    }
}
