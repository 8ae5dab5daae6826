/*
 * Once the vanilla prefabs are ready, this code registers the Knight of Windstorm card, helm,
 * shield and talisman, plus a stats status effect that the talisman grants while equipped. A
 * Harmony prefix on the character damage RPC reduces frost damage on hits taken by the local
 * player while the talisman is worn. For any such hit with damage left, it calls OnStruck.
 * OnStruck rolls the proc chance under a single static cooldown and sends frost hits carrying a
 * freeze marker to every enemy within the gust radius.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.SkillSystem;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>The Knight of Windstorm kit: a card, a helm, a shield and the Windstorm Talisman. The talisman cuts incoming frost
/// damage and, when a monster strikes its wearer, may release a Storm Gust round that freezes nearby enemies.</summary>
public static class StormyKnightItems
{
    public const string Card = "RO_StormyKnightCard";
    public const string Talisman = "RO_WindstormTalisman";
    public const string Helm = "RO_StormyKnightHelm";
    public const string Shield = "RO_StormyKnightShield";
    public const string EffectName = "RO_WindstormTalisman";

    /// <summary>
    /// A roll of Random.value below 0.15 procs, so about 15% of eligible hits do; after a proc,
    /// further hits are ignored for 12 seconds.
    /// </summary>
    public const float ProcChance = 0.15f, ProcCooldown = 12;
    /// <summary>
    /// Gust frost is the larger of 40 and half the wearer's MATK: MATK 120 gives 60, while MATK 60
    /// gives only 30 and so falls back to 40.
    /// </summary>
    public const float GustRadius = 5, FreezeSeconds = 2, GustFrost = 40, GustMatkShare = 0.5f;
    /// <summary>
    /// The prefix multiplies incoming frost by 1 - 0.15 = 0.85, so 100 frost becomes 85.
    /// </summary>
    public const float FrostCut = 0.15f;

    public const string LanceTemplate = "SpearCarapace";
    public const string ShieldTemplate = "ShieldCarapace";
    private const string TrinketTemplate = "TrinketFlametalEitr";

    public static void Register() => VanillaPrefabs.WhenReady(AddItems);

    /// <summary>
    /// OnStruck does nothing until Time.time reaches this value. It is static, so one cooldown
    /// covers every caller, and it starts at 0, so the first eligible hit can proc at once.
    /// </summary>
    private static float _readyAt;

    private static void AddItems()
    {
        // Each item is added only when VanillaPrefabs.Existing finds no prefab by that name, so a
        // second run adds no duplicates.
        if (!VanillaPrefabs.Existing(Card))
        {
            var card = new CustomItem(Card, "Resin", new ItemConfig
            {
                Name = "Knight of Windstorm Card",
                Description = "A stiff card painted with an antlered knight in a storm. It is cold to the touch and the paint "
                    + "frosts over when you breathe on it. A smith at the black forge could set it in silver."
            });
            var cs = card.ItemDrop.m_itemData.m_shared;
            cs.m_maxStackSize = 10;
            cs.m_weight = 0.1f;
            cs.m_teleportable = true;
            JobWeapons.SetIcon(card);
            EddgaItems.ShowModel(card.ItemPrefab, Card);
            ItemManager.Instance.AddItem(card);
        }

        // The helm and shield also need their template prefab; without it they are silently left
        // out.
        if (!VanillaPrefabs.Existing(Helm) && PrefabManager.Instance.GetPrefab("HelmetIron"))
        {
            var helmPrefab = new CustomItem(Helm, "HelmetIron", new ItemConfig { Name = "Stormy Knight's Helm" });
            var helmData = helmPrefab.ItemDrop.m_itemData.m_shared;
            helmData.m_useDurability = false;
            helmData.m_teleportable = true;
            DrakeItems.ShowHat(helmPrefab.ItemPrefab, Helm, true);
            ItemManager.Instance.AddItem(helmPrefab);
        }

        if (!VanillaPrefabs.Existing(Shield) && PrefabManager.Instance.GetPrefab(ShieldTemplate))
        {
            var shieldPrefab = new CustomItem(Shield, ShieldTemplate, new ItemConfig { Name = "Stormy Knight's Shield" });
            var shieldData = shieldPrefab.ItemDrop.m_itemData.m_shared;
            shieldData.m_useDurability = false;
            shieldData.m_teleportable = true;
            WeaponModels.Apply(shieldPrefab.ItemPrefab);
            ItemManager.Instance.AddItem(shieldPrefab);
        }

        // Returning here also skips the status effect, so it is registered only together with a
        // new talisman.
        if (VanillaPrefabs.Existing(Talisman)) return;

        // The effect is built first because the talisman's equip effect is set to this same
        // instance.
        var se = ScriptableObject.CreateInstance<SE_Stats>();
        se.name = EffectName;
        se.m_name = "Windstorm Talisman";
        se.m_tooltip = $"{ProcChance:P0} chance when a monster strikes you: a Storm Gust round you ({GustRadius:0} m), "
            + $"freezing the enemies in it for {FreezeSeconds:0} s. Once every {ProcCooldown:0} s. {FrostCut:P0} less frost damage taken.";
        se.m_icon = ModIcons.Item(Talisman);
        ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));

        var talisman = new CustomItem(Talisman, TrinketTemplate, new ItemConfig
        {
            Name = "Windstorm Talisman",
            Description = "The Knight of Windstorm's card behind silver and ice-blue glass. Strike its wearer and the storm "
                + $"answers: {ProcChance:P0} chance for a Storm Gust round them, freezing the enemies in it for "
                + $"{FreezeSeconds:0} s; once every {ProcCooldown:0} s. {FrostCut:P0} less frost damage taken. A trinket.",
            CraftingStation = "blackforge",
            MinStationLevel = 1,
            Requirements = new[] { new RequirementConfig(Card, 1),
                    new RequirementConfig("Silver", 10), new RequirementConfig("FreezeGland", 10), new RequirementConfig("Crystal", 5) }
        });
        var shared = talisman.ItemDrop.m_itemData.m_shared;
        IfritItems.Neutralise(shared);
        shared.m_equipStatusEffect = se;
        JobWeapons.SetIcon(talisman);
        EddgaItems.ShowModel(talisman.ItemPrefab, "RO_WindstormTalisman");
        // When the trinket template has an attach_skin child, it is destroyed on the prefab
        // itself, so no spawned talisman carries it.
        var skin = talisman.ItemPrefab.transform.Find("attach_skin");
        if (skin) Object.DestroyImmediate(skin.gameObject);
        ItemManager.Instance.AddItem(talisman);
    }

    public static bool Worn(Player p)
        => TrinketSlots.Wears(p, Talisman);

    /// <summary>Called when the wearer takes a hit from a monster: with the proc chance and off cooldown, a Storm Gust round
    /// deals frost damage to nearby enemies and freezes them.</summary>
    internal static void OnStruck(Player p, Character attacker)
    {
        // Hits with no attacker or from another player return here, so only monster hits can proc,
        // and only while the wearer is alive.
        if (Time.time < _readyAt || !Worn(p) || p.IsDead() || !attacker || attacker.IsPlayer()) return;
        // The cooldown is set only after a successful roll, so a failed roll leaves the very next
        // hit eligible.
        if (Random.value >= ProcChance) return;
        _readyAt = Time.time + ProcCooldown;

        var frost = Mathf.Max(GustFrost, SkillAttacks.Matk(p) * GustMatkShare);
        if (SecondJobVisuals.StormGust) FxBuilder.Spawn(SecondJobVisuals.StormGust, p.transform.position);
        DamageText.instance.ShowText(DamageText.TextType.Bonus, p.GetTopPoint() + Vector3.up * 0.3f,
            "Windstorm", false);

        var list = new List<Character>();
        Character.GetCharactersInRange(p.transform.position, GustRadius, list);
        var hurt = 0;
        foreach (var victim in list)
        {
            // The wearer, dead characters and anyone BaseAI does not count as an enemy are
            // skipped; hurt counts only the hits actually sent.
            if (!victim || victim == p || victim.IsDead() || !BaseAI.IsEnemy(p, victim)) continue;
            SkillAttacks.SendHit(p, victim, new HitData.DamageTypes { m_frost = frost }, Skills.SkillType.ElementalMagic,
                SkillDamage.FreezeMarker(FreezeSeconds));
            hurt++;
        }
        Plugin.Log.LogInfo($"Windstorm Talisman: Storm Gust of {frost:0} frost on {hurt} enemies");
    }
}

/// <summary>Incoming frost cut and proc for the local player wearing the Windstorm Talisman.</summary>
[HarmonyPatch(typeof(Character), "RPC_Damage")]
public static class WindstormTalismanPatch
{
    /// <summary>
    /// First priority runs this prefix ahead of lower-priority prefixes on the same method, so they
    /// see the reduced frost.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Character __instance, HitData hit)
    {
        // Only the local player is handled; hits on other players pass through unchanged.
        if (hit == null || __instance is not Player p || p != Player.m_localPlayer || !StormyKnightItems.Worn(p)) return;
        hit.m_damage.m_frost *= 1 - StormyKnightItems.FrostCut;
        // The total is read after the cut, so a hit carrying no damage at all never triggers a
        // proc.
        if (hit.GetTotalDamage() > 0) StormyKnightItems.OnStruck(p, hit.GetAttacker());
    }
}
