using System;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.SkillSystem;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>
/// Randgríð — Valhalla's courier. One craftable trinket (the Valkyrja's Brooch: 5 armour, passive while
/// worn), one crafting item (the Valkyrie Feather) and one shield (the Valkyrie
/// Shield, a reskinned carapace board). The brooch marks whatever the wearer hits for everyone.
/// </summary>
public static class RandgrisItems {
    /// <summary>
    /// Prefab names and the effect name are the keys the game and saves look items up by; renaming
    /// one orphans existing items and recipes.
    /// </summary>
    public const string Feather = "RO_ValkyrieFeather";
    public const string Brooch = "RO_ValkyrjaBrooch";
    public const string Shield = "RO_RandgrisShield";
    /// <summary>
    /// Shares the brooch's prefab name; the status effect and the item are separate registries, so
    /// the clash is tolerated.
    /// </summary>
    public const string EffectName = "RO_ValkyrjaBrooch";
    public const float Armor = 5f;

    public const string MarkName = "Marked for Valhalla";
    public const float MarkSeconds = 10f;
    /// <summary>
    /// A fraction, shown with P0 as "30 %" in the tooltip and description.
    /// </summary>
    public const float MarkDamage = 0.3f;
    /// <summary>
    /// Cooldown is per client and global, not per target: one mark every 20 s whoever is hit.
    /// </summary>
    public const float MarkCooldown = 20f;

    public const string SpearTemplate = "SpearCarapace";
    public const string ShieldTemplate = "ShieldCarapace"; // the Valkyrie Shield

    /// <summary>Trinket model donor: a gem-on-a-crystal that reads as a jewel.</summary>
    private const string TrinketTemplate = "TrinketFlametalEitr";

    public static void Register() {
        VanillaPrefabs.WhenReady(AddItems);
    }

    /// <summary>
    /// Each block skips itself when the prefab already exists, so a second call or another mod's
    /// prefab of the same name is left alone.
    /// </summary>
    private static void AddItems() {
        // the feather — a plain resource
        if (!VanillaPrefabs.Existing(Feather)) {
            var feather = new CustomItem(Feather, "Resin", new ItemConfig {
                Name = "Valkyrie Feather",
                Description = "A long white feather from a valkyrie's wing, edged in pale gold. "
                              + "It is warm in the cold and weighs nothing at all. A smith at the "
                              + "black forge could set it in a brooch.",
            });
            var shared = feather.ItemDrop.m_itemData.m_shared;
            shared.m_maxStackSize = 10;
            shared.m_weight = 0.1f;
            shared.m_teleportable = true;
            JobWeapons.SetIcon(feather);
            EddgaItems.ShowModel(feather.ItemPrefab, Feather);
            ItemManager.Instance.AddItem(feather);
        }

        // the shield — the carapace board, reskinned
        if (!VanillaPrefabs.Existing(Shield)
            && PrefabManager.Instance.GetPrefab(ShieldTemplate) != null) {
            var shield = new CustomItem(Shield, ShieldTemplate, new ItemConfig {
                Name = "Valkyrie Shield",
            });
            var shared = shield.ItemDrop.m_itemData.m_shared;
            // With durability off, the shield never wears and Mending has nothing to do for it.
            shared.m_useDurability = false;
            shared.m_teleportable = true;
            WeaponModels.Apply(shield.ItemPrefab);
            ItemManager.Instance.AddItem(shield);
        }

        // the brooch
        if (VanillaPrefabs.Existing(Brooch)) {
            return;
        }

        // The equip status effect carries only the armour bonus; the mark itself is applied from
        // OnHit.
        var effect = ScriptableObject.CreateInstance<SE_Stats>();
        effect.name = Brooch;
        effect.m_name = "Valkyrja's Brooch";
        effect.m_tooltip = $"+{Armor:0} armour. Your physical hit leaves the enemy {MarkName} for "
                         + $"{MarkSeconds:0} s: it takes " + $"{MarkDamage:P0} more damage from "
                         + $"everyone. Once every {MarkCooldown:0} s.";
        effect.m_icon = ModIcons.Item(Brooch);
        effect.m_addArmor = Armor;
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

        var config = new ItemConfig {
            Name = "Valkyrja's Brooch",
            Description = "A valkyrie's feather set in winged gold and silver round a pale blue "
                          + "stone. Whoever wears it " + $"chooses who falls: your physical hit leaves "
                          + $"your foe {MarkName} for {MarkSeconds:0} s, and it takes "
                          + $"{MarkDamage:P0} more damage from everyone; once every {MarkCooldown:0} s. "
                          + $"+{Armor:0} armour. A trinket.",
            CraftingStation = "blackforge",
            MinStationLevel = 1,
            Requirements = new[] {
                new RequirementConfig(Feather, 1, 0, false),
                new RequirementConfig("FlametalNew", 10, 0, false),
                new RequirementConfig("Silver", 5, 0, false),
                new RequirementConfig("FreezeGland", 5, 0, false), // the chill that brought them down
            },
        };
        // Brooch keeps the trinket model (attachment overrides are neutralised below).
        var item = new CustomItem(Brooch, TrinketTemplate, config);
        var broochShared = item.ItemDrop.m_itemData.m_shared;
        // Runs before the equip effect is set, so whatever Neutralise clears cannot wipe the
        // brooch's own effect.
        IfritItems.Neutralise(broochShared);
        broochShared.m_equipStatusEffect = effect;
        JobWeapons.SetIcon(item);
        EddgaItems.ShowModel(item.ItemPrefab, Brooch);
        // The trinket donor may lack an attach_skin child, hence the null check.
        var skin = item.ItemPrefab.transform.Find("attach_skin");
        if (skin != null) {
            UnityEngine.Object.DestroyImmediate(skin.gameObject); // no skin mesh on a trinket
        }
        ItemManager.Instance.AddItem(item);
    }

    /// <summary>True while the brooch is worn in a trinket slot.</summary>
    public static bool Worn(Player p) => TrinketSlots.Wears(p, Brooch);

    /// <summary>Called from the hit patch below: mark the enemy on the wearer's own physical hit.</summary>
    internal static void OnHit(Player p, Character target) {
        // Cheapest checks first; the cooldown is tested before anything touches the target.
        if (Time.time < _readyAt || !Worn(p) || target == null || target.IsDead()
            || !BaseAI.IsEnemy(p, target)) {
            return;
        }
        var nview = target.m_nview;
        // The RPC needs a valid network view; the cooldown is only spent once the mark can
        // actually be sent.
        if (nview == null || !nview.IsValid()) {
            return;
        }
        // Armed before the RPC, so a failure in the visuals below still costs the cooldown.
        _readyAt = Time.time + MarkCooldown;
        nview.InvokeRPC("RO_AcolyteCurse", 4, 1, MarkSeconds, 1f);
        // The mark, made visible: Lex Aeterna on the marked one + a damage-text flash.
        FxBuilder.Spawn(PriestVisuals.LexAeterna, target.transform.position);
        DamageText.instance.ShowText(DamageText.TextType.Bonus,
            target.GetTopPoint() + Vector3.up * 0.3f, MarkName);
    }

    /// <summary>When the mark can be applied again.</summary>
    private static float _readyAt;
}

/// <summary>The mark's hook: only the local player's own hits on non-players, and neither magic
/// hits nor trap hits mark.</summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class ValkyrjaBroochMarkPatch {
    /// <summary>
    /// Prefix runs before damage is applied, so the mark lands on a target that this same hit may
    /// kill; OnHit skips targets already dead.
    /// </summary>
    private static void Prefix(Character __instance, HitData hit) {
        var p = Player.m_localPlayer;
        // Only the local player's client marks, so in multiplayer each wearer marks through their
        // own game.
        if (p == null || hit == null || __instance == p || __instance.IsPlayer()
            || hit.GetAttacker() != p || SkillDamage.IsMagicHit(hit)
            || Hunter.SendingTrapHit) {
            return;
        }
        RandgrisItems.OnHit(p, __instance);
    }
}
