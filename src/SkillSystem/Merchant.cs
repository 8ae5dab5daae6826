using System.Collections.Generic;
using RagnarokJobs.Jobs;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;
/// <summary>Merchant skills: Discovery bonus drops, Mammonite, Burden Swing and Crazy Uproar.</summary>
public static class Merchant
{
    // Discovery: the caster's levels, published on the player's ZDO by its owner.
    const string KeyLumber = "RO_LumberDiscovery";
    const string KeyOre = "RO_OreDiscovery";
    /// <summary>The breaker's ZDOID for the pickaxe-hit window - point of use only, so loot
    /// RPCs (which arrive long after the window closes) resolve to no bonus.</summary>
    internal static ZDOID Breaker = ZDOID.None;

    public const float MammoniteEfficiency = 1.6f;
    const string CoinsName = "$item_coins";

    public static bool IsMerchant(Player p) =>
        p != null && JobInfo.IsFamily(JobData.GetJob(p), Job.Merchant);

    public static bool IsMerchantWeapon(ItemDrop.ItemData w)
    {
        if (!SkillAttacks.IsMeleeWeapon(w)) return false;
        Skills.SkillType t = w.m_shared.m_skillType;
        return t == Skills.SkillType.Axes || t == Skills.SkillType.Clubs || t == Skills.SkillType.Swords;
    }

    public const int DiscoveryBonus = 2;

    /// <summary>Enlarge Weight Limit: +20 carry weight per level.</summary>
    public static float EnlargeWeight(int lv) => 20f * lv;

    /// <summary>Discovery: 5% per level chance that a broken tree or rock drops extra wood
    /// or ore.</summary>
    public static float DiscoveryChance(int lv) => 0.05f * lv;

    /// <summary>Caster side: publish the Discovery levels onto the player's ZDO.</summary>
    public static void PublishLevels(Player p)
    {
        ZDO zdo = p.m_nview ? p.m_nview.GetZDO() : null;
        // Only the owner writes these values; other clients just read them in AddDiscovery.
        if (zdo == null || !p.m_nview.IsOwner()) return;
        // Non-merchants publish 0, so a job change clears levels left from earlier.
        int lumber = IsMerchant(p) ? SkillData.EffectiveLevel(p, "lumber_discovery") : 0;
        int ore = IsMerchant(p) ? SkillData.EffectiveLevel(p, "ore_discovery") : 0;
        // An unchanged value causes no ZDO write.
        if (zdo.GetInt(KeyLumber, 0) != lumber) zdo.Set(KeyLumber, lumber);
        if (zdo.GetInt(KeyOre, 0) != ore) zdo.Set(KeyOre, ore);
    }

    public static readonly HashSet<string> Wood = new() { "Wood", "FineWood", "RoundLog", "YggdrasilWood", "Blackwood" };
    public static readonly HashSet<string> Ore = new()
    { "CopperOre", "TinOre", "IronScrap", "IronOre", "SilverOre", "BlackMetalScrap", "CopperScrap", "FlametalOre", "FlametalOreNew" };

    /// <summary>Discovery: for each distinct wood or ore prefab in the drop list, roll once
    /// and on success add extra copies of it.</summary>
    internal static void AddDiscovery(List<GameObject> drops)
    {
        // Without a breaker inside the pickaxe-hit window, no bonus is given.
        if (Breaker.IsNone() || drops == null || drops.Count == 0 || ZDOMan.instance == null) return;
        ZDO zdo = ZDOMan.instance.GetZDO(Breaker);
        if (zdo == null) return;
        int lumber = zdo.GetInt(KeyLumber, 0), ore = zdo.GetInt(KeyOre, 0);
        if (lumber <= 0 && ore <= 0) return;

        HashSet<string> rolled = new();
        // n is captured first, so copies appended below are never rolled again.
        for (int i = 0, n = drops.Count; i < n; i++)
        {
            GameObject prefab = drops[i];
            // Repeated entries of one prefab share a single roll.
            if (!prefab || !rolled.Add(prefab.name)) continue;
            int level = Wood.Contains(prefab.name) ? lumber : Ore.Contains(prefab.name) ? ore : 0;
            // The chance is 5% per level: level 4 rolls 20%, and level 20 reaches 1.0.
            if (level <= 0 || Random.value >= DiscoveryChance(level)) continue;
            for (int d = 0; d < DiscoveryBonus; d++) drops.Add(prefab);
        }
    }

    /// <summary>
    /// For example, level 5 gives 1.5 + 0.5 = 2.0.
    /// </summary>
    public static float MammoniteMultiplier(int lv) => 1.5f + 0.10f * lv;
    public static int MammoniteCoins(int lv) => lv; // 1 per level

    // ----- active skills -----

    /// <summary>Mammonite: weapon attack with a level-scaled damage multiplier that costs coins
    /// (one per level, adjusted by Salesmanship); fails without enough coins.</summary>
    public static bool Mammonite(SkillContext c)
    {
        // Free casts cost no coins, which skips both the check and the removal.
        int cost = c.Free ? 0 : Blacksmith.SalesmanshipCoins(c.Player, MammoniteCoins(c.Level));
        Inventory inv = c.Player.GetInventory();
        // Coins are only checked here; they are removed only after the attack succeeds, so a
        // failed attack costs nothing.
        if (cost > 0 && inv.CountItems(CoinsName) < cost)
            return SkillAttacks.Fail(c.Player, $"Mammonite needs {cost} coins");
        // Hit-stop when the attack lands.
        SkillHit hit = new() { SkillId = "mammonite",
            OnHit = () => { c.Player.FreezeFrame(0.1f); return true; } };
        bool ok = SkillAttacks.WeaponSkill(c, preferSecondary: false, hit, a =>
        {
            a.m_damageMultiplier = MammoniteMultiplier(c.Level);
            a.m_multiHit = false;
            a.m_hitEffect = SkillAttacks.Combine(a.m_hitEffect, MerchantVisuals.MammoniteEffect);
        });
        if (ok && cost > 0) inv.RemoveItem(CoinsName, cost);
        return ok;
    }

    /// <summary>Burden Swing damage multiplier: grows with level and with how full the
    /// Adventurer's Pack is.</summary>
    public static float CartRevolutionMultiplier(int lv, float load) =>
        0.8f + 0.05f * lv + 0.5f * Mathf.Clamp01(load);
    /// <summary>Pack weight as a fraction of the Adventurer's Pack limit; 0 without a pack.</summary>
    public static float PackLoad(Player p)
    {
        Inventory backpack = AdventurersPack.Get(p);
        float limit = AdventurersPack.WeightLimit(AdventurersPack.Level(p));
        // A missing pack or a zero limit gives 0 instead of dividing by zero.
        return backpack != null && limit > 0 ? backpack.GetTotalWeight() / limit : 0f;
    }

    /// <summary>Burden Swing: an area sweep borrowed from the vanilla Atgeir regardless of the
    /// held weapon, with strong knockback; needs the Adventurer's Pack.</summary>
    public static bool CartRevolution(SkillContext c)
    {
        // The pack check comes before anything is borrowed or paid.
        if (AdventurersPack.Level(c.Player) <= 0)
            return SkillAttacks.Fail(c.Player, "Burden Swing needs the Adventurer's Pack");
        float mult = CartRevolutionMultiplier(c.Level, PackLoad(c.Player));
        return SkillAttacks.BorrowedAttack(c, "AtgeirBronze",
            new SkillHit { SkillId = "cart_revolution", PushMultiplier = 3f }, a =>
            {
                a.m_triggerEffect = SkillAttacks.Combine(a.m_triggerEffect, MerchantVisuals.CartRevolutionEffect);
                a.m_attackType = Attack.AttackType.Area;
                a.m_damageMultiplier = mult;
                // Zero range and offset centre the sweep on the caster. The width of 4 equals
                // CartRevolutionRadius.
                a.m_attackRange = 0f;
                a.m_attackOffset = 0f;
                a.m_attackRayWidth = CartRevolutionRadius;
                a.m_attackHeight = 0.6f;
                a.m_staggerMultiplier = 1.5f;
                a.m_hitTerrain = false;
            });
    }

    /// <summary>Crazy Uproar: applies a party buff to everyone within 15m, including the
    /// caster. Area feedback lives in the caster wave and nearby allies' marks.</summary>
    public static bool CrazyUproar(SkillContext c)
    {
        Player caster = c.Player;
        // Costs are always paid, and the cast always succeeds even with nobody else in range.
        SkillAttacks.PayCosts(c);
        caster.m_zanim.SetTrigger("emote_cheer");
        foreach (Player member in Player.GetAllPlayers())
        {
            // Dead players are skipped. The caster is at distance 0, so it always gets the buff.
            if (member.IsDead() || Vector3.Distance(member.transform.position,
                    caster.transform.position) > UproarRadius) continue;
            AcolyteBuffs.Give(member, "crazy_uproar", c.Level, 0f);
            if (member != caster)
                FxBuilder.Spawn(MerchantVisuals.UproarAlly, member.transform.position);
        }
        FxBuilder.Spawn(MerchantVisuals.Uproar, caster.transform.position);
        return true;
    }
    public const float UproarAtk = 4f, UproarSeconds = 300f, UproarRadius = 15f, CartRevolutionRadius = 4f;

}
