using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// A Ragnarok buff shows up in the HUD's status bar under its own icon: Endure,
/// Two-Hand Quicken and so on, each as a vanilla timed status effect.
/// Not persisted: a vanilla timed effect on a player does not survive logging out.
/// </summary>
public static class BuffIcons
{
    /// <summary>
    /// Key is the id passed to Show, IsShown and Remove; the value holds display name, tooltip and
    /// icon name.
    /// </summary>
    private static readonly Dictionary<string, (string name, string tip, string icon)> Defs = new()
    {
        ["endure"] = ("Endure", "No stagger, more armor.", "buff_endure"),
        ["concentration"] = ("Improve Concentration", "Faster bow draw and more bow damage.", "buff_concentration"),
        ["magnum_fire"] = ("Magnum Break", "Physical attacks deal +20% damage as Fire.", "buff_magnum"),
        ["quicken"] = ("Two-Hand Quicken", "Faster two-handed sword attacks.", "buff_quicken"),
        ["auto_counter"] = ("Auto Counter", "The next enemy that hits you in melee is struck back with a critical hit.", "buff_counter"),
        ["sight"] = ("Sight", "A fire wisp follows you and lights the dark.", "sight"),
        ["hiding"] = ("Hiding", "Creatures can't sense you and lose track of you. Attacking or a skill reveals you.", "buff_hiding"),
        ["cloaking"] = ("Cloaking", "Hidden while you walk; creatures lose track of you. Attacking or a skill (not Grimtooth) reveals you.", "cloaking"),
        ["enchant_poison"] = ("Enchant Poison", "Your weapon hits are Poison and may poison.", "enchant_poison"),
        ["dual_wield"] = ("Dual Wield", "A knife in each hand: every hit is the right knife, then the left.", "dual_wield"),
        ["poison_react"] = ("Poison React", "A creature that hits you in melee may be struck back with poison.", "poison_react"),
        ["fear_breeze"] = ("Fear Breeze", "Your bow shots may loose extra arrows.", "fear_breeze"),
        ["weapon_perfection"] = ("Weapon Perfection", "Weapon hits +5 ATK and +5% physical damage.", "weapon_perfection"),
        ["maximize_power"] = ("Maximize Power", "Every weapon hit rolls its best damage.", "maximize_power"),
    };

    private static readonly Dictionary<string, StatusEffect> Effects = new();

    public static void Register()
    {
        // Effect names are "RO_Buff_" + id; the hash of that name is the lookup key.
        foreach (var (id, def) in Defs)
        {
            // Reuse the effect when it is already registered.
            var se = ObjectDB.instance ? ObjectDB.instance.GetStatusEffect(("RO_Buff_" + id).GetStableHashCode()) : null;
            if (se)
            {
                Effects[id] = se;
                continue;
            }
            se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = "RO_Buff_" + id;
            se.m_name = def.name;
            se.m_tooltip = def.tip;
            // The second argument is false: the effect is added without fixing references.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            Effects[id] = se;
        }

        // Icons load only after the vanilla prefabs, so they are set in a later pass.
        VanillaPrefabs.WhenReady(SetIcons);
    }

    private static void SetIcons()
    {
        foreach (var (id, def) in Defs)
        {
            var icon = ModIcons.Item(def.icon);
            // An icon name can come from the item set or the skill set; items are tried first.
            if (!icon) icon = ModIcons.Skill(def.icon);
            // When neither set has the icon, the effect stays without one and is still shown.
            if (icon) Effects[id].m_icon = icon;
        }
    }

    /// <summary>Shows the buff under its icon for <paramref name="seconds"/>, restarting it if already there.</summary>
    public static void Show(Player player, string id, float seconds)
    {
        if (!player || !Effects.TryGetValue(id, out var def)) return;
        // AddStatusEffect with reset true can return null when the effect is already active; in
        // that case the running one is fetched and its timer restarted.
        var se = player.GetSEMan().AddStatusEffect(def.NameHash(), true);
        if (!se) se = player.GetSEMan().GetStatusEffect(def.NameHash());
        if (!se) return;
        // The timer is set after adding, so the last call always decides the duration.
        se.m_ttl = seconds;
        se.ResetTime();
    }

    /// <summary>Whether the buff's icon is still in the player's status bar.</summary>
    public static bool IsShown(Player player, string id) =>
        player && Effects.TryGetValue(id, out var def) && player.GetSEMan().HaveStatusEffect(def.NameHash());

    public static void Remove(Player player, string id)
    {
        if (player && Effects.TryGetValue(id, out var def))
            player.GetSEMan().RemoveStatusEffect(def.NameHash());
    }
}
