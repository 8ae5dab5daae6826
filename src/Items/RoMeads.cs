/*
 * Adds three meads once vanilla prefabs are ready, each as a cauldron-made base that a fermenter
 * turns into six meads, plus the drinkable mead whose status effect lasts 600 or 300 s.
 * Registration also stores the three effects' name hashes, and Mends, Wards and Protects test a
 * player's status effects against them. The Harmony patches act on those tests. A transpiler makes
 * several attack, block, build and repair paths read a mead-aware durability rate. Armour wear is
 * half refunded after the fact, a warded local player's death skips the tombstone, and protected
 * players refuse two named status effects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>
/// The RO mead set. Three meads, each with its own mead base: Mending (600 s) halves durability drain,
/// Warding (600 s) keeps inventory through death, Protection (300 s) is immunity to Full Strip and
/// Armor Break. Recipes go through Jotunn's fermenter integration.
/// </summary>
public static class RoMeads {
    public const string Mending = "RO_MeadMending";
    public const string MendingBase = "RO_MeadBaseMending";
    public const string Warding = "RO_MeadWarding";
    public const string WardingBase = "RO_MeadBaseWarding";
    public const string Protection = "RO_MeadProtection";
    public const string ProtectionBase = "RO_MeadBaseProtection";
    public const float Duration = 600f;
    public const float ProtectionDuration = 300f;
    public const float DurabilityFactor = 0.5f;
    public const int PerBatch = 6;
    public const string FullChemicalProtection = "Full Chemical Protection";

    /// <summary>
    /// Zero until AddItems runs, and Has treats zero as "not active", so every check returns false
    /// before registration.
    /// </summary>
    private static int _mendingHash, _wardingHash, _protectionHash;

    public static void Register() {
        VanillaPrefabs.WhenReady(AddItems);
    }

    private static void AddItems() {
        // These strings must equal prefab + "_SE", the name Add gives each effect, or the checks
        // would never match.
        _mendingHash = "RO_MeadMending_SE".GetStableHashCode();
        _wardingHash = "RO_MeadWarding_SE".GetStableHashCode();
        _protectionHash = "RO_MeadProtection_SE".GetStableHashCode();
        Add(Mending, MendingBase, "Mead of Mending", "mead_mending", Duration,
            "Your gear wears half as fast for 10 minutes: weapons, tools, armour and shields.",
            "A thick bronze-coloured mead that smells of resin and hot metal. "
            + "Smiths drink it before a long day.",
            new RequirementConfig("Honey", 10, 0, false),
            new RequirementConfig("Resin", 10, 0, false),
            new RequirementConfig("Copper", 2, 0, false),
            new RequirementConfig("Tin", 1, 0, false));
        Add(Warding, WardingBase, "Mead of Warding", "mead_warding", Duration,
            "Die within 10 minutes and you lose nothing: no grave, everything you carry stays "
            + "with you.",
            "A violet mead, bitter with thistle. The dead who drank it go back to the world with "
            + "all they carried.",
            new RequirementConfig("Honey", 10, 0, false),
            new RequirementConfig("Thistle", 5, 0, false),
            new RequirementConfig("BoneFragments", 5, 0, false),
            new RequirementConfig("GreydwarfEye", 5, 0, false));
        Add(Protection, ProtectionBase, "Chemical Protection Mead", "mead_protection",
            ProtectionDuration,
            "Full Chemical Protection for 5 minutes: no monster can strip your gear (Full Strip) "
            + "or break your armour (Armor Break).",
            "A grey, oily mead that clings to metal and leather. Whatever it coats, no claw can "
            + "pry loose.",
            new RequirementConfig("Cloudberry", 10, 0, false),
            new RequirementConfig("JuteRed", 5, 0, false),
            new RequirementConfig("FreezeGland", 3, 0, false),
            new RequirementConfig("Obsidian", 5, 0, false));
    }

    /// <summary>
    /// The base and the mead are checked separately against existing prefabs, so either part can be
    /// created while the other is skipped.
    /// </summary>
    private static void Add(string prefab, string basePrefab, string name, string category,
        float duration, string effect, string lore, params RequirementConfig[] recipe) {
        // the mead base — made at the cauldron, fermented into six meads of its kind
        if (!VanillaPrefabs.Existing(basePrefab)) {
            // Example: "Mead of Mending" becomes "Mead Base: Mending", and "Chemical Protection
            // Mead" becomes "Mead Base: Chemical Protection".
            var blank = new CustomItem(basePrefab, "MeadBaseHealthMinor", new ItemConfig {
                Name = "Mead Base: " + name.Replace("Mead of ", "").Replace(" Mead", ""),
                Description = $"Pour it in a fermenter: in time, {PerBatch} {name}.",
                CraftingStation = "piece_cauldron",
                MinStationLevel = 1,
                Requirements = recipe,
            });
            JobWeapons.SetIcon(blank);
            EddgaItems.ShowModel(blank.ItemPrefab, basePrefab);
            ItemManager.Instance.AddItem(blank);
            // The fermenter conversion is registered only together with a newly created base, so a
            // pre-existing base gets no conversion from here.
            ItemManager.Instance.AddItemConversion(
                new CustomItemConversion(new FermenterConversionConfig {
                    FromItem = basePrefab,
                    ToItem = prefab,
                    ProducedItems = PerBatch,
                }));
        }
        if (VanillaPrefabs.Existing(prefab)) {
            return;
        }

        var se = ScriptableObject.CreateInstance<SE_Stats>();
        se.name = prefab + "_SE";
        se.m_name = name;
        se.m_tooltip = effect;
        se.m_category = category;
        se.m_ttl = duration;
        se.m_icon = ModIcons.Item(prefab);
        // Only Protection shows the skill's name and icon on its effect; its item still keeps the
        // name "Chemical Protection Mead".
        if (prefab == Protection) {
            se.m_name = FullChemicalProtection; // the RO skill's name and icon
            se.m_icon = ModIcons.Skill("full_chemical_protection");
        }
        var config = new ItemConfig {
            Name = name,
            Description = lore + " " + effect,
        };
        // Cloned from the minor health mead; the item type, food values and consume effect are
        // then overwritten so drinking it only applies se.
        var item = new CustomItem(prefab, "MeadHealthMinor", config);
        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
        shared.m_food = shared.m_foodStamina = shared.m_foodEitr = 0f; // a mead is not a meal
        shared.m_consumeStatusEffect = se;
        shared.m_teleportable = true;
        JobWeapons.SetIcon(item);
        EddgaItems.ShowModel(item.ItemPrefab, prefab);
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
        ItemManager.Instance.AddItem(item);
    }

    private static bool Has(Player p, int hash) {
        // The bare `p` test is Unity's null check, and a zero hash means AddItems has not run yet.
        return p && hash != 0 && p.GetSEMan().HaveStatusEffect(hash);
    }
    public static bool Mends(Player p) => Has(p, _mendingHash);
    public static bool Wards(Player p) => Has(p, _wardingHash);
    public static bool Protects(Player p) => Has(p, _protectionHash);

    /// <summary>The world key a mead needs, if any.</summary>
    public static string RequiredKey(string prefab) {
        // Only the Protection mead needs a world key; every other prefab name, known or not, gets
        // null.
        if (prefab == Protection) {
            return "defeated_dragon";
        }
        return null;
    }

    /// <summary>The single durability rate multiplier, shared by every gear-drain path below.</summary>
    public static float DurabilityRate() =>
        Game.m_durabilityRate * (Mends(Player.m_localPlayer) ? DurabilityFactor : 1f);
}

/// <summary>
/// Mending halves gear wear: in each drain path below, every read of the game's durability rate
/// is replaced by RoMeads.DurabilityRate.
/// </summary>
[HarmonyPatch]
public static class MendingRatePatch {
    /// <summary>
    /// Eight targets: four attack paths, held-item drain and blocking on Humanoid, and placement
    /// and repair on Player. Each has its rate reads rewritten by the transpiler below.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods() {
        // attacks, held-item drain, blocking, building and repairing
        yield return AccessTools.Method(typeof(Attack), "ProjectileAttackTriggered");
        yield return AccessTools.Method(typeof(Attack), "DoNonAttack");
        yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
        yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
        yield return AccessTools.Method(typeof(Humanoid), "DrainEquipedItemDurability");
        yield return AccessTools.Method(typeof(Humanoid), "BlockAttack");
        yield return AccessTools.Method(typeof(Player), nameof(Player.UpdatePlacement));
        yield return AccessTools.Method(typeof(Player), nameof(Player.Repair));
    }

    /// <summary>
    /// Each static load of Game.m_durabilityRate becomes a call to RoMeads.DurabilityRate. Both
    /// push one float, so the stack is unchanged. That method checks the local player's Mending,
    /// not the character whose gear drains. With a rate of 1 and Mending active, the call yields
    /// 0.5.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code) {
        var rate = AccessTools.Field(typeof(Game), nameof(Game.m_durabilityRate));
        var ours = AccessTools.Method(typeof(RoMeads), nameof(RoMeads.DurabilityRate));
        foreach (var instruction in code) {
            // The instruction object is edited in place rather than replaced, so labels and
            // exception blocks attached to it are kept.
            if (instruction.opcode == OpCodes.Ldsfld && Equals(instruction.operand, rate)) {
                instruction.opcode = OpCodes.Call;
                instruction.operand = ours;
            }
            yield return instruction;
        }
    }
}

/// <summary>Armour wear: snapshot each equipped item's durability before the call, then give
/// back half of what this call took.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.DamageArmorDurability))]
public static class MendingArmourPatch {
    /// <summary>
    /// A null state means no refund. A snapshot is taken only for the local player while Mending is
    /// active, and Harmony hands it to the Postfix.
    /// </summary>
    private static void Prefix(Player __instance, out List<(ItemDrop.ItemData, float)> __state) {
        __state = null;
        if (__instance != Player.m_localPlayer || !RoMeads.Mends(__instance)) {
            return;
        }
        __state = __instance.GetInventory().GetEquippedItems()
            .Select(i => (i, i.m_durability)).ToList();
    }

    /// <summary>
    /// Only items equipped when the Prefix ran are considered. An item whose durability did not
    /// fall is left alone.
    /// </summary>
    private static void Postfix(List<(ItemDrop.ItemData, float)> __state) {
        if (__state == null) {
            return;
        }
        foreach (var (item, before) in __state) {
            if (item.m_durability < before) {
                // Half of this call's loss is given back. Example: 100 before and 80 after gives
                // +10, ending at 90.
                item.m_durability += (before - item.m_durability) * RoMeads.DurabilityFactor;
            }
        }
    }
}

/// <summary>Warding: a warded local player leaves no tombstone and keeps everything.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
public static class WardingTombStonePatch {
    /// <summary>
    /// Priority 800 puts this prefix ahead of lower-priority prefixes on CreateTombStone.
    /// </summary>
    [HarmonyPriority(800)]
    private static bool Prefix(Player __instance) {
        if (__instance != Player.m_localPlayer || !RoMeads.Wards(__instance)) {
            return true;
        }
        Plugin.Log.LogInfo("Mead of Warding: nothing lost on death");
        // Returning false stops the original CreateTombStone from running for the warded local
        // player.
        return false;
    }
}

/// <summary>Full Chemical Protection: a protected player rejects the Full Strip and Armor Break
/// status effects.</summary>
[HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
public static class ProtectionStripPatch {
    /// <summary>
    /// Computed lazily on first use; zero means not yet set.
    /// </summary>
    private static int _strip, _break;

    /// <summary>
    /// This applies to any Player character, not only the local one, as long as that player has the
    /// Protection effect.
    /// </summary>
    private static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result) {
        _strip = _strip == 0 ? "RO_MobFullStrip".GetStableHashCode() : _strip;
        _break = _break == 0 ? Creatures.RoNpcSkills.ArmorBreakHash : _break;
        if ((nameHash != _strip && nameHash != _break)
            || __instance.m_character is not Player p || !RoMeads.Protects(p)) {
            return true;
        }
        p.Message(MessageHud.MessageType.Center,
            nameHash == _strip
                ? "Full Chemical Protection: the strip slides off"
                : "Full Chemical Protection: your armour holds");
        // A null result with false returned means the effect is never added, and the caller
        // receives null instead of a status effect.
        __result = null;
        return false;
    }
}
