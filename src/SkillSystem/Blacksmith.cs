using System;
using System.Collections.Generic;
using RagnarokJobs.Jobs;
using RagnarokJobs.Items;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

public static class Blacksmith
{
    public const float BonusDamage = 0.15f;
    public const float BonusCarry = 100f;
    public const float HiltAtk = 4f;
    public const float HiltBuffTime = 0.1f;
    public const float HammerFallMultiplier = 0.5f;
    public const float HammerFallRadius = 3f;
    public const float PartyRadius = 15f;
    public const float OverThrustWear = 0.05f;
    public const float PerfectionAtk = 5f;
    public const float PerfectionDamage = 0.05f;
    public const float MaximizeStamina = 60f;
    private const string WoodName = "$item_wood";

    public static bool IsBlacksmith(Player p)
        => p != null && JobData.GetJob(p) == Job.Blacksmith;

    /// <summary>A melee axe or mace.</summary>
    public static bool IsAxeOrMace(ItemDrop.ItemData w)
    {
        if (!SkillAttacks.IsMeleeWeapon(w)) return false;
        var t = w.m_shared.m_skillType;
        return t == Skills.SkillType.Axes || t == Skills.SkillType.Clubs;
    }

    /// <summary>The Merchant's +15 % melee, only with an axe or mace.</summary>
    public static float JobBonusDamage(Player p, ItemDrop.ItemData w)
        => !IsAxeOrMace(w) ? 0f
            : BonusDamage * JobData.JobBonus(p, Job.Merchant)
                + HiltBuffTime * JobData.FirstJobBonus(p, Job.Merchant);

    public static float JobBonusCarry(Player p) =>
        BonusCarry * JobData.JobBonus(p, Job.Merchant) + BonusCarry * JobData.FirstJobBonus(p, Job.Merchant);

    /// <summary>Hilt Binding — the smith's buff bonuses apply only with it.</summary>
    public static bool HasHilt(Player p) => SkillData.EffectiveLevel(p, "hilt_binding") > 0;

    // =====================================================================
    //  PASSIVES — Weaponry Research, Skin Tempering
    // =====================================================================

    /// <summary>+1 % per level.</summary>
    public static float WeaponryResearch(int lv) => 0.01f * lv;

    /// <summary>+4 % fire per Skin Tempering level.</summary>
    public static float SkinFire(int lv) => 0.04f * lv;

    /// <summary>+1 % physical per Skin Tempering level.</summary>
    public static float SkinPhysical(int lv) => 0.01f * lv;

    // =====================================================================
    //  HAMMER FALL — area stun
    // =====================================================================

    /// <summary>20 % + 10 % per level.</summary>
    public static float HammerFallStunChance(int lv) =>
        0.2f + HiltBuffTime * lv;

    /// <summary>Hammer Fall — a borrowed sledge swing turned into a 3 m area blow
    /// at half damage that may stun.</summary>
    public static bool HammerFall(SkillContext c)
    {
        Player p = c.Player;
        bool cast = SkillAttacks.BorrowedAttack(c, "SledgeStagbreaker", new SkillHit
        {
            SkillId = "hammer_fall",
            StunChance = HammerFallStunChance(c.Level),
            PushMultiplier = HammerFallMultiplier
        }, a =>
        {
            a.m_triggerEffect = SkillAttacks.Combine(a.m_triggerEffect, BlacksmithVisuals.HammerFallEffect);
            a.m_attackType = Attack.AttackType.Area; // the whole area, not a ray
            // The damage multiplier and the push multiplier in the SkillHit are both 0.5, halving
            // the borrowed swing.
            a.m_damageMultiplier = HammerFallMultiplier;
            // Range and offset 0 centre the area on the attacker, and the ray width of 3 m becomes
            // the radius of the blow.
            a.m_attackRange = 0f;
            a.m_attackOffset = 0f;
            a.m_attackRayWidth = HammerFallRadius;
            a.m_attackHeight = 0.5f;
            a.m_staggerMultiplier = 1f;
            a.m_hitTerrain = false;
        }, false);
        // The cast effect is spawned only if the borrowed attack actually started.
        if (cast) FxBuilder.Spawn(BlacksmithVisuals.HammerFallCast,
            p.transform.position + p.transform.forward * 1.2f, p.transform.rotation);
        return cast;
    }

    // =====================================================================
    //  ADRENALINE RUSH / OVER THRUST — party buffs
    // =====================================================================

    /// <summary>+0.05 movement speed per level, for 30 s × level.</summary>
    public static float AdrenalineSpeed(int lv) => 0.05f * lv;
    public static float AdrenalineSeconds(int lv) => 30f * lv;

    /// <summary>+4 % attack power per level, for 20 s × level.</summary>
    public static float OverThrustDamage(int lv) => 0.04f * lv;
    public static float OverThrustSeconds(int lv) => 20f * lv;

    public static bool RushWeapon(ItemDrop.ItemData w) => Merchant.IsMerchantWeapon(w);

    public static bool AdrenalineRush(SkillContext c)
        => BuffParty(c, "adrenaline_rush", BlacksmithVisuals.AdrenalineRush);

    /// <summary>Costs 5 % of the held weapon's max durability per cast.</summary>
    public static bool OverThrust(SkillContext c)
    {
        Player p = c.Player;
        bool cast = BuffParty(c, "over_thrust", BlacksmithVisuals.OverThrust);
        if (cast)
        {
            var weapon = p.GetCurrentWeapon();
            // Weapons without durability, and having no weapon, cost nothing extra.
            if (weapon != null && weapon.m_shared.m_useDurability)
                weapon.m_durability = Mathf.Max(0f,
                    weapon.m_durability - OverThrustWear * weapon.GetMaxDurability());
        }
        return cast;
    }

    /// <summary>Gives the buff to every living player within the party radius;
    /// Hilt Binding adds its bonus.</summary>
    private static bool BuffParty(SkillContext c, string buff, GameObject fx)
    {
        Player p = c.Player;
        SkillAttacks.PayCosts(c);
        p.m_zanim.SetTrigger("emote_flex");
        // With Hilt Binding the buff gets an extension of 0.1, the value of HiltBuffTime.
        float extension = HasHilt(p) ? HiltBuffTime : 0f;
        foreach (Player ally in Player.GetAllPlayers())
        {
            // The caster is among GetAllPlayers and is buffed like any ally; dead or fallen
            // players and anyone beyond 15 m are skipped.
            if (ally.IsDead() || Fallen.IsFallen(ally)
                || Vector3.Distance(ally.transform.position, p.transform.position) > PartyRadius)
                continue;
            AcolyteBuffs.Give(ally, buff, c.Level, extension);
            FxBuilder.Spawn(fx, ally.transform.position);
        }
        return true;
    }

    // =====================================================================
    //  WEAPON BUFFS — Weapon Perfection, Maximize Power
    // =====================================================================

    /// <summary>10 s × level.</summary>
    public static float PerfectionSeconds(int lv) => 10f * lv;

    public static bool WeaponPerfection(SkillContext c)
    {
        Player p = c.Player;
        SkillAttacks.PayCosts(c);
        // Hilt Binding lengthens the duration by 10 %, so level 3 lasts 30 s, or 33 s with it.
        Buffs.Start("weapon_perfection", c.Level, PerfectionSeconds(c.Level) * (HasHilt(p) ? 1.1f : 1f));
        FxBuilder.Spawn(BlacksmithVisuals.WeaponPerfection, p.transform.position);
        return true;
    }

    /// <summary>12 s × level.</summary>
    public static float MaximizeSeconds(int lv) => 12f * lv;

    public static bool MaximizePower(SkillContext c)
    {
        Player p = c.Player;
        SkillAttacks.PayCosts(c);
        Buffs.Start("maximize_power", c.Level, MaximizeSeconds(c.Level));
        FxBuilder.Spawn(BlacksmithVisuals.MaximizePower, p.transform.position);
        return true;
    }

    /// <summary>Stops Maximize Power once the player is no longer a smith or has died.</summary>
    public static void Tick(Player p, float dt)
    {
        // Nothing is checked while Maximize Power is not running.
        if (Buffs.Level("maximize_power") <= 0) return;
        if (!IsBlacksmith(p) || p.IsDead()) Buffs.Stop("maximize_power");
    }

    /// <summary>The best damage roll — the skill factor lifts it from 0.4 toward 1.0,
    /// plus the bonus damage.</summary>
    public static float BestRoll(Skills skills, Skills.SkillType type)
        => Mathf.Clamp01(Mathf.Lerp(0.4f, 1f, skills.GetSkillFactor(type))
            + BonusDamage);

    // =====================================================================
    //  SMOULDER — trade Wood for Coal
    // =====================================================================

    /// <summary>Wood spent per cast, Rank 1 … 5.</summary>
    private static readonly int[] SmoulderCost = { 10, 8, 6, 5, 3 };

    /// <summary>
    /// Levels outside 1…5 are clamped, so level 0 costs 10 wood and level 7 costs 3.
    /// </summary>
    public static int SmoulderWood(int lv) => SmoulderCost[Mathf.Clamp(lv, 1, SmoulderCost.Length) - 1];

    public static bool Smoulder(SkillContext c)
    {
        Player p = c.Player;
        Inventory inventory = p.GetInventory();
        int cost = SmoulderWood(c.Level);
        // Free casts skip both the wood check and the wood removal below.
        if (!c.Free && inventory.CountItems(WoodName) < cost)
            return SkillAttacks.Fail(p, $"Smoulder needs {cost} wood");

        SkillAttacks.PayCosts(c);
        // Wood is taken only after the count check above, so RemoveItem is never asked for more
        // than the inventory holds.
        if (!c.Free) inventory.RemoveItem(WoodName, cost);

        var coal = ObjectDB.instance.GetItemPrefab("Coal");
        // When the inventory is full the coal is dropped in front of the player rather than lost;
        // if the Coal prefab is missing, no coal is given at all, though wood is still spent.
        if (coal && !inventory.AddItem(coal, 1))
        {
            var drop = coal.GetComponent<ItemDrop>().m_itemData.Clone();
            drop.m_dropPrefab = coal;
            drop.m_stack = 1;
            ItemDrop.DropItem(drop, 1, p.transform.position + p.transform.forward + Vector3.up,
                p.transform.rotation);
        }
        p.Message(MessageHud.MessageType.TopLeft, $"Smoulder: {cost} wood → 1 coal");
        FxBuilder.Spawn(BlacksmithVisuals.WeaponRepair, p.transform.position);
        return true;
    }

    // =====================================================================
    //  WEAPON REPAIR — spend Coal; mend your held weapon, or an ally's in 10 m
    // =====================================================================

    /// <summary>RPC that repairs on the receiving player's own client.</summary>
    public const string RepairRpc = "RO_WeaponRepair";
    public const float RepairRange = 10f;
    public const int RepairCoal = 5;
    private const string CoalName = "$item_coal";

    /// <summary>Spends coal to mend the smith's own gear, or the aimed ally's.</summary>
    public static bool WeaponRepair(SkillContext c)
    {
        Player p = c.Player;
        Inventory inventory = p.GetInventory();
        // The coal check runs before any target is chosen, so a failed cast costs nothing.
        if (!c.Free && inventory.CountItems(CoalName) < RepairCoal)
            return SkillAttacks.Fail(p, $"Weapon Repair needs {RepairCoal} coal");

        // An aimed ally that is not a Player, or no ally at all, falls back to the caster, so the
        // smith repairs their own gear.
        Player target = Acolyte.AimedAlly(p, RepairRange, RepairRange) as Player ?? p;

        SkillAttacks.PayCosts(c);
        if (!c.Free) inventory.RemoveItem(CoalName, RepairCoal);
        SkillAttacks.CastPose(c, "StaffShield", 1.3f);

        if (target == p) RepairHere(p);
        else
        {
            // A remote player's inventory lives on their own client, so the repair is sent as an
            // RPC rather than done here; the coal is already spent whether or not that client acts
            // on it.
            target.m_nview.InvokeRPC(RepairRpc);
            p.Message(MessageHud.MessageType.TopLeft, $"Weapon Repair → {target.GetPlayerName()}");
        }
        FxBuilder.Spawn(BlacksmithVisuals.WeaponRepair, target.transform.position);
        return true;
    }

    /// <summary>Only the local player repairs, so the work runs on the target's own client.</summary>
    public static void RPC_Repair(Player p, long sender)
    {
        // Every client can receive this call for the target's object, so only the one whose local
        // player it is runs the repair.
        if (p != null && p == Player.m_localPlayer) RepairHere(p);
    }

    private static void RepairHere(Player p)
    {
        int repaired = Repair(p.GetInventory());
        // The Adventurer's Pack is repaired too, but only when its skill level is above 0; the
        // count covers both inventories.
        if (AdventurersPack.Level(p) > 0) repaired += Repair(AdventurersPack.Get(p));
        p.Message(MessageHud.MessageType.TopLeft,
            repaired > 0 ? $"Weapon Repair: {repaired} item{(repaired == 1 ? "" : "s")} repaired"
                         : "Weapon Repair: nothing to repair");
    }

    private static int Repair(Inventory inventory)
    {
        if (inventory == null) return 0;
        int count = 0;
        foreach (var item in inventory.GetAllItems())
        {
            if (!item.m_shared.m_useDurability) continue;
            // Items already at full durability are neither touched nor counted.
            if (item.m_durability >= item.GetMaxDurability()) continue;
            item.m_durability = item.GetMaxDurability();
            count++;
        }
        // The inventory is flagged as changed only when something was repaired.
        if (count > 0) inventory.Changed(false, false);
        return count;
    }

    // =====================================================================
    //  IRON TEMPERING — 5 % per level
    // =====================================================================

    /// <summary>5 % per Iron Tempering level.</summary>
    public static float TemperingChance(int lv) => 0.05f * lv;

    /// <summary>The metal bar prefabs.</summary>
    private static readonly HashSet<string> Bars = new()
    {
        "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal", "FlametalNew"
    };
    public static bool IsBar(string prefab) => Bars.Contains(prefab);

    /// <summary>ZDO key holding the smith's Iron Tempering level; written only on a change.</summary>
    public const string KeyTempering = "RO_IronTempering";

    /// <summary>ZDO key for the tempering level kept on a smelter.</summary>
    public const string KeySmelterTempering = "RO_SmelterTempering";

    public static void PublishLevels(Player p)
    {
        ZDO zdo = p.m_nview ? p.m_nview.GetZDO() : null;
        // Only the owner of the character's ZDO writes to it, and a missing view or ZDO leaves the
        // published level unchanged.
        if (zdo == null || !p.m_nview.IsOwner()) return;

        // A player who is not a smith publishes 0, so a smelter never reads a leftover level from
        // a changed job.
        int lv = IsBlacksmith(p) ? SkillData.EffectiveLevel(p, "iron_tempering") : 0;
        // The value is set only when it differs, so calling this every frame causes no network
        // traffic while the level stays the same.
        if (zdo.GetInt(KeyTempering) != lv) zdo.Set(KeyTempering, lv);
    }

    /// <summary>The Iron Tempering level a peer has published on their character's ZDO.</summary>
    public static int TemperingOf(long peer)
    {
        if (ZNet.instance == null) return 0;
        // The local peer is not looked up through the peer list; its level is read from the local
        // player's own ZDO, and 0 if there is no local player.
        if (peer == ZNet.GetUID())
            return Player.m_localPlayer
                ? Player.m_localPlayer.m_nview.GetZDO()?.GetInt(KeyTempering) ?? 0 : 0;
        // An unknown peer or one with no character yields ZDOID.None, which gives a level of 0.
        ZDOID character = ZNet.instance.GetPeer(peer)?.m_characterID ?? ZDOID.None;
        var zdo = character.IsNone() ? null : ZDOMan.instance.GetZDO(character);
        return zdo?.GetInt(KeyTempering) ?? 0;
    }

    /// <summary>With Dubious Salesmanship, half the coins, rounded up.</summary>
    public static int SalesmanshipCoins(Player p, int coins)
        => SkillData.EffectiveLevel(p, "dubious_salesmanship") <= 0 ? coins : (coins + 1) / 2;

    // =====================================================================
    //  GREED
    // =====================================================================

    public const float GreedRadius = 10f;

    /// <summary>Greed — pick up every item in 10 m.</summary>
    public static bool Greed(SkillContext c)
    {
        Player p = c.Player;
        SkillAttacks.PayCosts(c);
        int picked = 0;
        bool refused = false;
        // The sphere is centred 1 m above the feet and uses a fixed 10 m radius, the same as
        // GreedRadius.
        foreach (var col in Physics.OverlapSphere(p.transform.position + Vector3.up, GreedRadius,
                     p.m_autoPickupMask))
        {
            var item = col.attachedRigidbody ? col.attachedRigidbody.GetComponent<ItemDrop>() : null;
            if (item == null || item.IsPiece() || !item.m_nview || !item.m_nview.IsValid() || item.InTar())
                continue;
            // The item's data is loaded before the loot filter and weight checks, which read it.
            item.Load();
            if (LootFilter.Ignored(item)) continue;
            // Skips what would not fit and says so once.
            if (!p.GetInventory().CanAddItem(item.m_itemData)
                || item.m_itemData.GetWeight(-1) + p.GetInventory().GetTotalWeight() > p.GetMaxCarryWeight())
            {
                refused = true;
                continue;
            }
            // An item this client cannot pick up asks for ownership and is skipped; a later cast
            // can take it.
            if (!item.CanPickup(true)) { item.RequestOwn(); continue; }
            if (p.Pickup(item.gameObject, false, false)) picked++;
        }
        FxBuilder.Spawn(BlacksmithVisuals.Greed, p.transform.position);
        // A message is shown only when nothing was picked up, and a full inventory takes priority
        // over an empty area.
        if (picked == 0)
            p.Message(MessageHud.MessageType.TopLeft, refused ? "Greed: you can't carry any more" : "Greed: nothing to pick up");
        // The cast counts as done even when nothing was picked up, since costs were already paid.
        return true;
    }

    // =====================================================================
    //  FORGING
    // =====================================================================

    public const float ForgeRange = 6f;

    /// <summary>10 % per level.</summary>
    public static float ElementChance(int lv) => HiltBuffTime * lv;

    /// <summary>3 % per level.</summary>
    public static float PowerChance(int lv) => 0.03f * lv;

    public static bool OpenForging(SkillContext c)
    {
        ForgingWindow.Open(c.Level);
        return true;
    }
}
