using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace RagnarokJobs;

/// <summary>Mod settings bound to the BepInEx config file. Entries flagged admin-only are server settings.</summary>
public static class ModConfig
{
    public static ConfigEntry<KeyboardShortcut> SkillWindowKey = null!;
    public static ConfigEntry<KeyboardShortcut> StatusWindowKey = null!;
    public static ConfigEntry<KeyboardShortcut> SkillStackKey = null!;
    public static ConfigEntry<KeyboardShortcut> ItemBarKey = null!;
    public static ConfigEntry<int> SkillStacks = null!;
    public static ConfigEntry<bool> ShowKeyHints = null!;
    public static ConfigEntry<string> RoClientFolder = null!;
    /// <summary>RO's effect textures from your RO client's files. Off (default): the mod's own textures.</summary>
    public static ConfigEntry<bool> PreferRoTextures = null!;
    /// <summary>The mod's own music in the biomes it has music for. Off: Valheim's music everywhere.</summary>
    public static ConfigEntry<bool> UseModMusic = null!;
    /// <summary>RO-style damage numbers and "Miss" on hits and heals. Off: Valheim's damage text.</summary>
    public static ConfigEntry<bool> RoDamageNumbers = null!;
    /// <summary>Screen shake on heavy hits and big skills (Meteor Storm...), mirroring Valheim's
    /// own "Camera shake" accessibility setting both ways (see CameraShakeSync).</summary>
    public static ConfigEntry<bool> CameraShake = null!;
    /// <summary>Controller skill controls (Valheim's default layout): LT + face buttons cast, LT + RB dodges instead of
    /// LT + B, LT + D-pad = skill pages, LB + D-pad = camera zoom. Off: the controller works as in vanilla.</summary>
    public static ConfigEntry<bool> GamepadControls = null!;
    /// <summary>The mod's creature scaling: higher health, more damage, more Skeletons in the Black Forest and more
    /// Wraiths in the Swamp, once Eikthyr is defeated.</summary>
    public static ConfigEntry<bool> MobScaling = null!;
    /// <summary>Players may attack with summoning staffs. Off: the staff refuses to cast.</summary>
    public static ConfigEntry<bool> SummoningStaffs = null!;
    /// <summary>Valheim's own attack staffs keep their left-click attack instead of shooting the mod's MATK
    /// shot. They still grant MATK for spells.</summary>
    public static ConfigEntry<bool> VanillaStaffAttack = null!;
    /// <summary>Multiplier on the job exp from kills. Server setting.</summary>
    public static ConfigEntry<float> JobExpRate = null!;
    public static ConfigEntry<bool> RoMonsters = null!;
    /// <summary>
    /// Kept private and nullable so reads made before Bind go through the fallback properties
    /// below.
    /// </summary>
    private static ConfigEntry<bool>? _roMvps;
    private static ConfigEntry<float>? _mvpSpawnChance;
    private static ConfigEntry<float>? _mvpRespawnHours;
    /// <summary>Multiplier on stack sizes (1 = vanilla).</summary>
    public static ConfigEntry<int> StackSizeMultiplier = null!;
    /// <summary>Food gives its full health, stamina and eitr until it runs out.</summary>
    public static ConfigEntry<bool> NoFoodDegradation = null!;
    /// <summary>With AutoStoreProduce on: cooking stations and ovens also take the raw foods you pick for them
    /// (Shift+Use on the station's food spot) from nearby chests onto their empty cook slots, the cooked food
    /// goes back to a chest, and a cauldron makes batches every 10 s from its chests' ingredients.</summary>
    public static ConfigEntry<bool> AutoCookFromChests = null!;
    /// <summary>Held with the use key on a cooking station, oven or cauldron: its auto-cook window (which raw food /
    /// which recipe from chests).</summary>
    public static ConfigEntry<KeyboardShortcut> AutoCookWindowKey = null!;
    /// <summary>The build materials window: pick what to build (like the hammer's menu), take what's missing from nearby chests.</summary>
    public static ConfigEntry<bool> TakeBuildMaterials = null!;
    /// <summary>How far a chest can be for TakeBuildMaterials, metres.</summary>
    public static ConfigEntry<float> TakeBuildRange = null!;
    public static ConfigEntry<KeyboardShortcut> BuildMaterialsKey = null!;
    public static ConfigEntry<KeyboardShortcut> LockOnKey = null!;
    public static ConfigEntry<KeyboardShortcut> LootFilterKey = null!;
    public static ConfigEntry<bool> AutoStoreProduce = null!;
    public static ConfigEntry<float> AutoStoreRange = null!;
    public static ConfigEntry<float> PoringDensity = null!;
    public static ConfigEntry<float> PoisonSporeDensity = null!;
    public static ConfigFile File = null!;
    public static ConfigEntry<bool> ApplyRecommended = null!;

    /// <summary>
    /// While BindMvps has not run yet, the MVP settings read as their defaults: on, chance 1,
    /// respawn after 4 hours.
    /// </summary>
    public static bool RoMvps => _roMvps?.Value ?? true;
    public static float MvpSpawnChance => _mvpSpawnChance?.Value ?? 1f;
    public static float MvpRespawnHours => _mvpRespawnHours?.Value ?? 4f;

    /// <summary>
    /// Must run once before any entry is read: the public entries hold null until this assigns
    /// them.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        // Kept so other code can reach the config file itself.
        File = config;
        SkillWindowKey = config.Bind("Keys", "SkillWindow", new KeyboardShortcut(KeyCode.K, KeyCode.LeftAlt), "Open or close the job / skill window");
        StatusWindowKey = config.Bind("Keys", "StatusWindow", new KeyboardShortcut(KeyCode.A, KeyCode.LeftAlt), "Open or close the status window (RO's Alt+A)");
        SkillStackKey = config.Bind("Keys", "SkillStack", new KeyboardShortcut(KeyCode.S, KeyCode.LeftAlt), "Switch keys 1-8 to skills; press again for the next skill stack");
        ItemBarKey = config.Bind("Keys", "ItemBar", new KeyboardShortcut(KeyCode.E, KeyCode.LeftAlt), "Switch keys 1-8 back to the item hotbar");
        AutoCookWindowKey = config.Bind("Keys", "AutoCookWindow", new KeyboardShortcut(KeyCode.LeftShift), "Held with the use key on a cooking station, an oven's food spot or a cauldron: open its auto-cook window, to pick which raw foods it cooks / which recipes it makes from nearby chests ([QoL] AutoCookFromChests). Controller: LT + A.");
        LootFilterKey = config.Bind("Keys", "LootFilter", new KeyboardShortcut(KeyCode.L, KeyCode.LeftAlt), "Open the loot filter: which items to ignore, and which to mark on the map with a sound when they drop");
        BuildMaterialsKey = config.Bind("Keys", "BuildMaterials", new KeyboardShortcut(KeyCode.B, KeyCode.LeftAlt), "Open the build materials window: pick a piece and take what it needs from nearby chests ([QoL] TakeBuildMaterials)");
        // A shortcut on the same main key as a game action makes that action muted while it is
        // held (PadInput.Muted, case "GP").
        LockOnKey = config.Bind("Keys", "LockOn", new KeyboardShortcut(KeyCode.F, KeyCode.LeftAlt), "Lock onto the enemy nearest the crosshair (press again to let go): the camera follows it, single-target skills use it, melee skills face it, spells and arrows fly at its body (leading it, allowing for drop). Flick the mouse sideways to move the lock to the next enemy. Never players. Controller: R3, flick the right stick. The game's own key on the same main key (Forsaken Power on F) is held back while this is pressed.");
        // The range keeps at least one stack of 8 slots, and at most 8 stacks (64 skills).
        SkillStacks = config.Bind("SkillBar", "Stacks", 4, new ConfigDescription("Number of skill stacks (8 slots each)", new AcceptableValueRange<int>(1, 8)));
        RoClientFolder = config.Bind("Sounds", "RoClientFolder", "", "Optional: folder of your own Ragnarok Online client (with data.grf). If set, skills play RO's sounds read from it at runtime instead of the mod's own. Nothing from RO ships with this mod.");
        PreferRoTextures = config.Bind("Textures", "PreferRoTextures", false, "Use RO's own effect textures from your RO client (RoClientFolder) instead of the mod's. Off: the mod's own textures, drawn in Valheim's style after RO's.");
        UseModMusic = config.Bind("Music", "UseModMusic", true, "Play the mod's own background music in the biomes it has music for (Meadows, Black Forest, Mountains, Plains, Mistlands, Ashlands, Deep North), fading out, pausing a few seconds and picking a random track on each biome change. Raids, dungeons, boss areas and sailing keep Valheim's music, as do biomes without ours. Off: Valheim's music everywhere.");
        RoDamageNumbers = config.Bind("Display", "RoDamageNumbers", true, "RO-style damage numbers: big outlined pixel digits that pop out of the target and arc away as they shrink. White for your hits, yellow and bigger on a weakness, grey and smaller when resisted, dark grey when immune, red for hits on you, gold on a red burst for criticals (staggered or sneak-attacked creatures), green heals, and \"Miss\". Off: Valheim's damage text.");
        CameraShake = config.Bind("Display", "CameraShake", true, "Shake the camera on heavy hits, raids and big skills (Meteor Storm, traps, MVP slams...). The same setting as Valheim's Settings > Accessibility > Camera shake: changing either one changes both.");
        // Pushes the new value into Valheim's own camera shake setting; the way back is handled by
        // CameraShakeSync.
        CameraShake.SettingChanged += (_, _) => RagnarokJobs.Patches.CameraShakeSync.ToGame();
        // Button field for configuration managers: switching it on applies the recommended settings,
        // then it switches itself back off.
        ApplyRecommended = config.Bind("Display", "ApplyRecommended", false, new ConfigDescription(
            "Switch on to apply the recommended settings of Ragnarok RPG and SeneaL UI (it switches itself back off). " + Ui.RecommendedSettings.Plain,
            null, new ConfigurationManagerAttributes { DispName = "Apply recommended settings", Order = 1000 }));
        // Setting the value back to false inside this handler raises SettingChanged again; the
        // early return on false ends that second call, so Apply runs once per switch-on.
        ApplyRecommended.SettingChanged += (_, _) =>
        {
            if (!ApplyRecommended.Value) return;
            int changed = Ui.RecommendedSettings.Apply();
            // Switches itself back off so the field acts as a button and can be pressed again.
            ApplyRecommended.Value = false;
            Plugin.Log.LogInfo($"Recommended settings applied: {changed} setting(s) changed");
            // The message is skipped with no local player, as in the main menu; the log line is
            // always written.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, $"Recommended settings applied ({changed} changed)");
        };
        ShowKeyHints = config.Bind("SkillBar", "ShowKeyHints", true, "Show a short key hint under the item hotbar and the skill bar");
        GamepadControls = config.Bind("Gamepad", "Enabled", true, "Controller skill controls (Valheim's default controller layout): LT + Y/X/B/A cast, LT + RB dodges (instead of LT + B), LT + D-pad down/up change skill page, LB + D-pad up/down zoom the camera, LB + Y / LB + X open the skill / status window. Off: the controller works as in vanilla.");
        // One attributes object shared by every server entry below, all flagged admin-only.
        var server = new ConfigurationManagerAttributes { IsAdminOnly = true };
        MobScaling = config.Bind("Server", "MobScaling", true,
            new ConfigDescription("Use the mod's creature scaling: once Eikthyr is defeated, creatures have 1.3x health (2x from the Plains on) and deal 1.3x damage, to match the jobs' power. Also twice as many Skeletons in the Black Forest at night, and some by day too (as many as Valheim has at night), and three times the Wraiths in the Swamp at night. Off: vanilla creatures. Health and spawn changes apply to creatures that spawn afterwards.", null, server));
        SummoningStaffs = config.Bind("Server", "SummoningStaffs", false,
            new ConfigDescription("Let players attack with summoning staffs (Dead Raiser, Trollstav and the like). Off: the staff refuses to cast. Summons already out stay.", null, server));
        VanillaStaffAttack = config.Bind("Server", "VanillaStaffAttack", false,
            new ConfigDescription("Valheim's own attack staffs keep their left-click and damage (Staff of Embers' fireball and the like) instead of shooting the mod's MATK shot. They still give MATK for spells. Off: every MATK staff shoots the same shot.", null, server));
        JobExpRate = config.Bind("Server", "JobExpRate", 1f,
            new ConfigDescription("Multiplier on the job exp from kills (2 = twice as fast).", new AcceptableValueRange<float>(0.1f, 10f), server));
        // 0 stops new spawns only; the range caps it at 10 times the Boar count.
        PoringDensity = config.Bind("Server", "PoringDensity", 5f, new ConfigDescription(
            "Porings in the Meadows, this many times as many as Boars (5 = the mod's default). 0: no Porings spawn (those already out stay until they despawn).",
            new AcceptableValueRange<float>(0f, 10f), server));
        PoisonSporeDensity = config.Bind("Server", "PoisonSporeDensity", 2f, new ConfigDescription(
            "Poison Spores in the Black Forest, this many times as many as Greydwarfs (2 = the mod's default). 0: no Poison Spores spawn (those already out stay until they despawn).",
            new AcceptableValueRange<float>(0f, 10f), server));
        RoMonsters = config.Bind("Server", "RoMonsters", true,
            new ConfigDescription("RO monsters spawn in the world: the Porings in the Meadows (as many as PoringDensity), the Poison Spores in the Black Forest (PoisonSporeDensity), and the RO monsters to come. Off: none of them spawn (those already out stay until they despawn); Valheim's own creatures are unchanged.", null, server));
        // Bound between RoMonsters and the QoL entries, so the MVP entries share the Server
        // section and the admin-only flag.
        BindMvps(config, server);
        // The range allows 1 to 5; for example 3 turns a 50-wood stack into 150.
        StackSizeMultiplier = config.Bind("QoL", "StackSizeMultiplier", 1,
            new ConfigDescription("Stackable items stack this many times as high (2 = 100 wood per stack instead of 50). 1: vanilla stacks (off).", new AcceptableValueRange<int>(1, 5), server));
        NoFoodDegradation = config.Bind("QoL", "NoFoodDegradation", false,
            new ConfigDescription("Food gives its full health, stamina and eitr until it runs out, instead of less as its time runs down. Off: vanilla.", null, server));
        AutoStoreProduce = config.Bind("QoL", "AutoStoreProduce", false,
            new ConfigDescription("What smelters, kilns, windmills, spinning wheels, fermenters, beehives, sap collectors and cooking stations make goes into a nearby chest instead of onto the ground: a chest that already holds it first, else the nearest one with room. Cooked food is taken off before it burns.", null, server));
        AutoStoreRange = config.Bind("QoL", "AutoStoreRange", 15f, new ConfigDescription("How far from the station a chest can be for AutoStoreProduce, meters.", new AcceptableValueRange<float>(2f, 40f), server));
        AutoCookFromChests = config.Bind("QoL", "AutoCookFromChests", false,
            new ConfigDescription("With AutoStoreProduce on: a cooking station or oven takes the raw foods you pick for it (Shift + Use on its food spot) from chests within AutoStoreRange onto its empty slots while it's lit or fuelled, and the cooked food goes back into a chest. A cauldron (Shift + Use on it) makes the recipes you pick from the chests' ingredients, one batch every 10 s while it has fire, into a chest.", null, server));
        TakeBuildMaterials = config.Bind("QoL", "TakeBuildMaterials", true,
            new ConfigDescription("The build materials window (Keys BuildMaterials, Alt+B): every piece you can build, like the hammer's menu; click one and what you're missing to build it comes from chests within TakeBuildRange into your inventory. Off: the window only shows what pieces cost.", null, server));
        TakeBuildRange = config.Bind("QoL", "TakeBuildRange", 15f, new ConfigDescription("How far from you a chest can be for TakeBuildMaterials, meters.", new AcceptableValueRange<float>(2f, 40f), server));
    }

    /// <summary>
    /// Modifiers first, then the main key, joined by "+"; for example LeftAlt with K gives "Alt+K".
    /// </summary>
    public static string Label(KeyboardShortcut shortcut)
    {
        var parts = new List<string>();
        foreach (var modifier in shortcut.Modifiers) parts.Add(KeyName(modifier));
        parts.Add(KeyName(shortcut.MainKey));
        return string.Join("+", parts);
    }

    /// <summary>
    /// Left and right Alt, Ctrl and Shift get one name each; every other key uses its KeyCode name.
    /// </summary>
    private static string KeyName(KeyCode key) =>
        key switch { KeyCode.LeftAlt or KeyCode.RightAlt => "Alt", KeyCode.LeftControl or KeyCode.RightControl => "Ctrl", KeyCode.LeftShift or KeyCode.RightShift => "Shift", _ => key.ToString() };

    private static void BindMvps(ConfigFile config, ConfigurationManagerAttributes server)
    {
        _roMvps = config.Bind("Server", "RoMvps", true, new ConfigDescription(
            "RO MVPs (bosses roaming the world, one for each biome from the Black Forest up) can appear while players chop, mine and fight in their biome, or be called with a Dead Branch. Off: none of those appear (one already out stays until killed or it leaves). Dungeon MVPs are not affected: clearing a dungeon still calls its MVP.", null, server));
        _mvpSpawnChance = config.Bind("Server", "MvpSpawnChance", 1f, new ConfigDescription(
            "How likely an MVP appears from players' activity in its biome, × the mod's default (1). The chance grows with distance from the world's centre either way. 0: field MVPs never appear on their own, but Dead Branches still call them.", new AcceptableValueRange<float>(0f, 10f), server));
        // The lower bound of 0.1 hours keeps a killed MVP away for at least that long.
        _mvpRespawnHours = config.Bind("Server", "MvpRespawnHours", 4f, new ConfigDescription(
            "Hours of game time (while the server runs) after an MVP is killed before that MVP can appear again anywhere. Its tomb shows how long is left.", new AcceptableValueRange<float>(0.1f, 48f), server));
    }
}
