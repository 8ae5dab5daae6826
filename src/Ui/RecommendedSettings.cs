using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;

namespace RagnarokJobs.Ui;

/// <summary>
/// A preset, so a player who doesn't want to set twenty options can take it wholesale.
///
/// Two mods, so two values groups, and both are the mod's own config files. Apply rewrites them
/// the way an edit in BepInEx\config does, so options not named here are untouched: only named
/// options change, and only those that aren't already at the value.
/// </summary>
public static class RecommendedSettings
{
    /// <summary>Shown in full beside the checkbox; <see cref="Plain"/> is the same text for places that can't render the tags.</summary>
    public const string Explanation =
        "<b>Recommended settings</b>: the setup the mod is played with. Changes only these; everything else stays as you set it."
        + "\n<b>Ragnarok RPG</b>: no camera shake; stacks 5x bigger, food doesn't spoil, produce goes into chests and the auto cook takes from chests (server side)."
        + "\n<b>SeneaL UI</b>: area pickup (10 m), autosmelters that fill themselves, crafting and building from chests within 30 m, a coin wallet with feather-light coins, a trash slot (it asks first), ore found on the map, pings last 30 s."
        + "\n<color=#e8a33c><b>Notice:</b> this turns on automation: smelters, kilns and fires fill themselves, the auto cook and produce use your chests, crafting and building take from chests, and area pickup gathers everything around. Less of the vanilla grind; skip it if you want that.</color>";

    /// <summary>One line, for the save log.</summary>
    public static string Plain => Regex.Replace(Explanation, @"<[^>]+>", "").Replace("\n", " ");

    /// <returns>How many options actually changed (0 if already the recommended settings).</returns>
    public static int Apply()
    {
        // Our own options are applied even when the companion mod is missing.
        int changed = Set(ModConfig.File, Ours);
        if (Chainloader.PluginInfos.TryGetValue("seneaL.valheim.ui", out var info)
            && info.Instance) {
            changed += Set(info.Instance.Config, SeneaL);
        } else {
            Plugin.Log.LogWarning("Recommended settings: SeneaL UI isn't loaded, its settings were skipped");
        }
        return changed;
    }

    private static readonly (string Section, string Key, string Value)[] Ours =
    [
        ("Display", "CameraShake", "false"),
        ("QoL", "StackSizeMultiplier", "5"),
        ("QoL", "NoFoodDegradation", "true"),
        ("QoL", "AutoStoreProduce", "true"),
        ("QoL", "AutoCookFromChests", "true"),
    ];

    private static readonly (string Section, string Key, string Value)[] SeneaL =
    [
        ("Automation", "AreaPickup", "true"),
        ("Automation", "AreaRadius", "10"),
        ("Automation", "Smelters", "true"),
        ("Automation", "SmelterShowAll", "true"),
        ("Automation", "SmelterAuto", "true"),
        ("Chests", "FromChests", "true"),
        ("Chests", "ChestRange", "30"),
        ("Chests", "BuildFromChests", "true"),
        ("Inventory", "Wallet", "true"),
        ("Inventory", "CoinWeight", "Feather"),
        ("Inventory", "Trash", "true"),
        ("Inventory", "ConfirmTrash", "true"),
        ("Map", "OreDetect", "true"),
        ("Map", "PingTime", "30"),
    ];

    /// <param name="file">Only its values changed: every comment is the mod's own.</param>
    private static int Set(ConfigFile file, IEnumerable<(string Section, string Key, string Value)> values)
    {
        int changed = 0;
        foreach (var (section, key, value) in values) {
            var definition = new ConfigDefinition(section, key);
            // An option the mod doesn't define is logged and skipped, so a renamed option doesn't
            // stop the rest.
            if (!file.ContainsKey(definition)) {
                Plugin.Log.LogWarning("Recommended settings: no [" + section + "] " + key + " in "
                    + Path.GetFileName(file.ConfigFilePath));
                continue;
            }
            var entry = file[definition];
            // Compared as serialized text, so a value equal in meaning but written differently
            // still counts as a change.
            if (entry.GetSerializedValue() == value) {
                continue;
            }
            entry.SetSerializedValue(value);
            changed++;
        }
        // Without SaveOnConfigSet the changes are only in memory, so write them out.
        if (!file.SaveOnConfigSet) {
            // With SaveOnConfigSet on, each set already saved the file.
            file.Save();
        }
        return changed;
    }
}
