/*
 * Implements the Assassin skills. Each skill entry takes a SkillContext and checks its conditions
 * before calling SkillAttacks.PayCosts. It then spawns effects, starts Buffs or sends hits, and
 * the level formulas turn a skill level into ranges, durations and multipliers. Dual wield state
 * lives in static fields for the local player only: the chosen off-hand knife, whether dual mode
 * is on, and whether that knife sits in the left slot. Update reconciles this state every frame,
 * and the player's custom data stores it. Weapon damage is split between a scaled right hand and
 * an added left knife; for normal dual attacks the left part arrives as a separate delayed hit.
 * VenomDustArea is the networked patch Venom Dust leaves behind, which ticks poison while its
 * owner runs it.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

public static class Assassin
{
    /// <summary>
    /// Prefab name looked up in ObjectDB by StartDualAttack; only its attack animations are
    /// borrowed, not its damage.
    /// </summary>
    public const string DualTemplate  = "KnifeSkollAndHati";
    /// <summary>
    /// Seconds the left-knife strike trails the right-hand hit. RightShare also uses it as its
    /// per-level step.
    /// </summary>
    public const float LeftHitDelay   = 0.10f;
    public const float DualAttackSpeed = 0.5f;
    /// <summary>
    /// Radius in metres around the Grimtooth target within which every enemy takes the same hit.
    /// </summary>
    public const float GrimtoothSplash = 1.5f;

    // --- Cloaking / Enchant Poison / Poison React ---

    public const float CloakStamina  = 40f;
    /// <summary>
    /// Used twice by Enchant Poison: as the distance limit in metres and as the starting angle cap
    /// in degrees for AimedAlly.
    /// </summary>
    public const float EnchantRange  = 10f;
    public const float ReactSeconds  = 20f;
    /// <summary>
    /// Used only when Poison React is provoked by a non-poison hit: this chance rolls a counter
    /// Envenom at ReactEnvenomLevel.
    /// </summary>
    public const float ReactEnvenomChance = 0.5f;
    public const int ReactEnvenomLevel    = 5;
    public const float VenomDustRange    = 8f;
    public const float VenomDustRadius   = 2f;
    /// <summary>
    /// Item name counted and removed, one per cast, by Venom Dust unless the cast is free.
    /// </summary>
    public const string Catalyst         = "$item_ooze";

    /// <summary>
    /// Routed RPC name. RegisterRpc and EnchantPoison refer to it by the same stable hash.
    /// </summary>
    const string EnchantRpc = "RO_EnchantPoison";

    /// <summary>
    /// Scales linearly with level; for example, level 5 gives 0.15.
    /// </summary>
    public static float KnifeDamage(int lv) { return 0.03f * lv; }
    /// <summary>
    /// Dual mode uses the smaller step; at level 5 this is 0.10 dual against 0.25 single.
    /// </summary>
    public static float KnifeStaminaCut(int lv, bool dual) { return (dual ? 0.02f : 0.05f) * lv; }

    // Right-hand knife is the main shape; the left follows the levels.
    public static float RightShare(int lv) { return 0.5f + LeftHitDelay * lv; }
    /// <summary>
    /// Multiplier for the left knife's own damage. At left mastery 0 the left adds nothing; at
    /// level 5 it adds 0.6 of the knife's damage.
    /// </summary>
    public static float LeftShare(int lv) { return 0.12f * lv; }

    // --- Grimtooth & Cloaking ---

    public static float GrimtoothRange(int lv) { return 2f + lv; }
    /// <summary>
    /// Grimtooth reach grows a metre per level, so level 5 reaches 7 m.
    /// </summary>
    public static float GrimtoothMultiplier(int lv) { return 1f + 0.2f * lv; }     // 1.2–2.0

    /// <summary>
    /// Capped at 1, which level 10 reaches exactly; level 5 gives 0.7.
    /// </summary>
    public static float CloakSpeed(int lv) { return Mathf.Min(1f, 0.4f + 0.06f * lv); }
    public static float CloakSeconds(int lv) { return 5f + lv; }      // 6–10
    /// <summary>
    /// Cooldown shrinks one second per level, e.g. 23 s at level 5.
    /// </summary>
    public static float CloakCooldown(int lv) { return 28f - lv; }

    // Enchant Poison -----------------------------------------------------------

    public static float EnchantSeconds(int lv) { return 30f + 9f * lv; }           // 39–75
    /// <summary>
    /// Per-hit chance of the poison marker while the buff runs; level 5 gives 0.05.
    /// </summary>
    public static float EnchantPoisonChance(int lv) { return 0.025f + 0.005f * lv; }

    // Poison React -----------------------------------------------------------

    public static float ReactMultiplier(int lv) { return 1f + 0.3f * lv; }
    /// <summary>
    /// Integer division rounds up half-levels: level 1 gives 1, level 3 gives 2, level 5 gives 3
    /// counter Envenoms before the buff ends.
    /// </summary>
    public static int ReactEnvenoms(int lv) { return (lv + 1) / 2; }               // 1–3

    // Venom Dust ---------------------------------------------------------------

    public static float VenomDustSeconds(int lv) { return 4f + 2f * lv; }          // 6–14
    /// <summary>
    /// Fraction of total weapon damage dealt as poison per tick, so level 5 gives 0.30.
    /// </summary>
    public static float VenomDustDose(int lv) { return 0.15f + 0.03f * lv; }       // per second

    /// <summary>
    /// A missing weapon yields the default record, all zeros. Otherwise the weapon's damage, with
    /// chop and pickaxe removed, is scaled by mult, the random skill factor and the passive
    /// multiplier, and AddLeftKnife may then fold in the off-hand knife.
    /// </summary>
    public static HitData.DamageTypes WeaponDamage(Player p, float mult)
    {
        ItemDrop.ItemData w = p.GetCurrentWeapon();
        if (w == null)
            return default;
        HitData.DamageTypes d = w.GetDamage();
        d.m_chop = d.m_pickaxe = 0f;
        // The mult from the skill is applied here together with the per-swing random factor, so
        // every caller gets one roll.
        d.Modify(mult * p.GetRandomSkillFactor(w.m_shared.m_skillType) * Passives.WeaponDamageMultiplier(p, w));
        AddLeftKnife(p, ref d, mult);
        return d;
    }

    // Folds the offhand knife into the damage record: the right is scaled by
    // its share, the left's damage is added on top
    public static void AddLeftKnife(Player p, ref HitData.DamageTypes damage, float mult)
    {
        // LeftKnife is null unless this is the local player with the off-hand knife drawn into the
        // left slot, so other players' damage stays single-handed.
        ItemDrop.ItemData off = LeftKnife(p);
        if (off == null) return;
        // With right mastery 0 the right-hand damage is halved (share 0.5); at level 5 it is left
        // unchanged (share 1.0).
        damage.Modify(RightShare(SkillData.EffectiveLevel(p, "righthand_mastery")));
        HitData.DamageTypes d = off.GetDamage();
        d.m_chop = d.m_pickaxe = 0f;
        // Example: a left knife of 20 total damage, mult 1.4 and left mastery 5 adds about 20 ×
        // 1.4 × 0.6 = 16.8, before the random and passive factors.
        d.Modify(mult * LeftShare(SkillData.EffectiveLevel(p, "lefthand_mastery"))
            * p.GetRandomSkillFactor(Skills.SkillType.Knives) * Passives.WeaponDamageMultiplier(p, off));
        damage.Add(d);
    }

    // Whole hit as poison.
    static HitData.DamageTypes Poison(Player p, float mult)
    {
        // Sums every damage type of the full weapon calculation, left knife included, into one
        // poison value.
        return new HitData.DamageTypes { m_poison = WeaponDamage(p, mult).GetTotalDamage() };
    }

    // Chance for the hit to carry the poison marker.
    static int EnchantMarker()
    {
        // Falls back to the plain skill marker whenever the buff is off or the roll fails, so the
        // caller always gets a marker.
        return Buffs.IsActive("enchant_poison") && Random.value < EnchantPoisonChance(Buffs.Level("enchant_poison"))
            ? SkillDamage.PoisonMarker : SkillDamage.Marker;
    }

    // --- Enchant Poison ---

    // Turns the whole hit into poison damage and labels it
    public static void EnchantHit(HitData hit)
    {
        // Nothing to convert when the hit has no damage or is already all poison.
        float total = hit.m_damage.GetTotalDamage();
        if (total <= 0f || hit.m_damage.m_poison >= total)
            return;
        // Stagger is scaled by the fraction that still staggers after conversion: total 100 with
        // 60 stagger-damage and no poison multiplies stagger by 0.6.
        hit.m_staggerMultiplier *= (hit.m_damage.GetTotalStaggerDamage() + hit.m_damage.m_poison) / total;
        // The whole total becomes poison, so the hit's size stays the same but its type changes.
        hit.m_damage = new HitData.DamageTypes { m_poison = total };
        // A blow already tagged never gets a second entry.
        if (hit.m_statusEffectHash == 0 || hit.m_statusEffectHash == Forging.InstantFireMarker)
            hit.m_statusEffectHash = SkillDamage.Marker;
        // Only a hit carrying the plain marker after the step above may be upgraded; any other
        // existing tag is left untouched.
        if (hit.m_statusEffectHash == SkillDamage.Marker)
            hit.m_statusEffectHash = EnchantMarker();
    }

    /// <summary>
    /// Free casts skip the cost. Otherwise one catalyst is removed, or the SkillAttacks.Fail result
    /// is returned when none is held.
    /// </summary>
    static bool UseCatalyst(SkillContext c)
    {
        if (c.Free)
            return true;
        Inventory inv = c.Player.GetInventory();
        if (inv.CountItems(Catalyst) <= 0)
            return SkillAttacks.Fail(c.Player, $"{c.Def.Name} needs an Ooze");
        inv.RemoveItem(Catalyst, 1);
        return true;
    }

    /// <summary>
    /// Check-only counterpart of UseCatalyst, so Venom Dust can refuse before anything is spent.
    /// </summary>
    static bool HasCatalyst(SkillContext c)
    {
        return c.Free || c.Player.GetInventory().CountItems(Catalyst) > 0
            || SkillAttacks.Fail(c.Player, $"{c.Def.Name} needs an Ooze");
    }

    // --- Grimtooth (Hiding or Cloaking) ---

    public static bool Grimtooth(SkillContext c)
    {
        // Costs are paid only after the hidden check and the target search both pass, so a failed
        // attempt spends nothing.
        Player p = c.Player;
        if (!Thief.IsHidden(p))
            return SkillAttacks.Fail(p, "Grimtooth only works while hidden (Hiding or Cloaking)");
        float range = GrimtoothRange(c.Level);
        Character target = SkillAttacks.AimedEnemy(p, range, 15f);
        if (!target)
            return SkillAttacks.Fail(p, $"No enemy in range ({range:0} m)");
        SkillAttacks.PayCosts(c);
        Vector3 aim = target.transform.position;
        FxBuilder.Spawn(AssassinVisuals.Grimtooth, aim, default);
        // The damage is rolled once and the same record goes to each enemy EnemiesNear returns
        // around the target's position.
        HitData.DamageTypes d = WeaponDamage(p, GrimtoothMultiplier(c.Level));
        foreach (Character e in Wizard.EnemiesNear(p, aim, GrimtoothSplash))
            SkillAttacks.SendHit(p, e, d, Skills.SkillType.Knives, SkillDamage.Marker);
        p.RaiseSkill(Skills.SkillType.Knives, 1f);
        return true;
    }

    // --- Cloaking ---

    public static bool Cloaking(SkillContext c)
    {
        // Acts as a toggle: casting while hidden reveals instead of cloaking again, and skips
        // PayCosts.
        if (Thief.IsHidden(c.Player))
        {
            Thief.Reveal(c.Player);
            return true; // re-skill drops it early, no new cooldown
        }
        SkillAttacks.PayCosts(c);
        Thief.Cloak(c.Player, c.Level);
        return true;
    }

    // --- Enchant Poison ---

    public static void RegisterRpc()
    {
        // Without a routed RPC instance there is nothing to register with, so the call does
        // nothing.
        if (ZRoutedRpc.instance == null)
            return;
        // Clears any handler already stored under the same hash first, so a repeated call replaces
        // rather than stacks on the existing entry.
        ZRoutedRpc.instance.m_functions.Remove(StringExtensionMethods.GetStableHashCode(EnchantRpc));
        ZRoutedRpc.instance.Register<ZDOID, int>(EnchantRpc, OnEnchant);
    }

    /// <summary>
    /// Never fails: costs are paid up front and the enchant lands on an aimed ally or, failing
    /// that, on the caster.
    /// </summary>
    public static bool EnchantPoison(SkillContext c)
    {
        Player p = c.Player;
        SkillAttacks.PayCosts(c);
        Player ally = AimedAlly(p, EnchantRange);
        Player target = ally ? ally : p;
        FxBuilder.Spawn(AssassinVisuals.EnchantPoison, target.transform.position, default);
        if (ally == null)
            StartEnchant(c.Level);
        else
        {
            // Sent to target 0 with the ally's ZDOID. Each receiving client's OnEnchant compares
            // that id with its own local player, so only the ally starts the buff.
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, EnchantRpc, ally.GetZDOID(), c.Level);
            p.Message(MessageHud.MessageType.TopLeft, "Enchant Poison on " + ally.GetPlayerName(), 0, null);
        }
        return true;
    }

    /// <summary>
    /// Runs on every client that receives the RPC; the ZDOID check limits the effect to the
    /// matching local player.
    /// </summary>
    static void OnEnchant(long sender, ZDOID target, int lv)
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.GetZDOID() != target) return;
        StartEnchant(lv);
        p.Message(MessageHud.MessageType.TopLeft, "Your weapon is enchanted with poison", 0, null);
    }

    /// <summary>
    /// Starts the buff for EnchantSeconds(lv), e.g. 75 s at level 5. EnchantMarker reads the same
    /// buff name.
    /// </summary>
    static void StartEnchant(int lv) { Buffs.Start("enchant_poison", lv, EnchantSeconds(lv)); }

    /// <summary>
    /// Distance is measured from the caster's body but the angle from the camera (or eye) point.
    /// The closest-to-centre living player within range and under 10 degrees wins.
    /// </summary>
    static Player AimedAlly(Player p, float range)
    {
        Vector3 eye = GameCamera.instance ? GameCamera.instance.transform.position : p.GetEyePoint();
        Vector3 dir = GameCamera.instance ? GameCamera.instance.transform.forward : p.GetLookDir();
        Player best = null;
        // Starting the best angle at the cap means a player must be aimed within 10 degrees to be
        // chosen at all.
        float bestAngle = EnchantRange;
        foreach (Player q in Player.GetAllPlayers())
        {
            if (q == p || q.IsDead() || Vector3.Distance(p.transform.position, q.transform.position) > range)
                continue;
            float a = Vector3.Angle(dir, q.GetCenterPoint() - eye);
            if (a < bestAngle)
            {
                best = q;
                bestAngle = a;
            }
        }
        return best;
    }

    // --- Poison React ---

    public static bool PoisonReact(SkillContext c)
    {
        // The counter for Envenom replies restarts with every cast, so each buff gets its full
        // allowance.
        SkillAttacks.PayCosts(c);
        _reactEnvenoms = 0;
        Buffs.Start("poison_react", c.Level, ReactSeconds);
        FxBuilder.Spawn(AssassinVisuals.PoisonReact, c.Player.transform.position, default);
        return true;
    }

    // Only acts while the buff is up and the attacker is a living, nearby
    // non-player foe.
    public static void OnHitTaken(Player p, HitData hit)
    {
        // A level of 0 or less means the buff is not running.
        int lv = Buffs.Level("poison_react");
        Character attacker = hit.GetAttacker();
        if (lv <= 0 || p.IsDead() || attacker == null || attacker.IsDead()
            || attacker.IsPlayer() || Time.time < _nextReact)
            return;
        // Reach is 4 m plus the attacker's radius, so larger foes can be countered from farther
        // away.
        if (Vector3.Distance(p.transform.position, attacker.transform.position) > 4f + attacker.GetRadius())
            return;
        // Counter only with a dagger equipped.
        if (!SkillAttacks.IsDagger(p.GetCurrentWeapon()))
            return;
        // A poison hit or a poison-element attacker triggers one strong counter at
        // ReactMultiplier(lv), e.g. 2.5 at level 5, and ends the buff at once.
        if (hit.m_damage.m_poison > 0f || SkillDamage.BaseElementOf(attacker) == Element.Poison)
        {
            Buffs.Stop("poison_react");
            p.StartCoroutine(StrikeBack(p, attacker, ReactMultiplier(lv), 0f, "Poison React!"));
        }
        else
        {
            // Otherwise, half the time, a level-five Envenom.
            if (Random.value >= ReactEnvenomChance)
                return;
            // Counts replies. At level 3, ReactEnvenoms gives 2, so the second Envenom ends the
            // buff.
            if (++_reactEnvenoms >= ReactEnvenoms(lv))
                Buffs.Stop("poison_react");
            p.StartCoroutine(StrikeBack(p, attacker, SkillDb.EnvenomMultiplier(ReactEnvenomLevel), SkillDb.EnvenomPoisonChance(ReactEnvenomLevel), "Envenom!"));
        }
        // Reached only when a counter actually starts, so a failed 50% roll does not set the 0.4 s
        // lockout.
        _nextReact = Time.time + 0.4f;
    }

    /// <summary>
    /// Waits one frame, then rechecks the player, the target and the dagger, since any may have
    /// changed since the hit.
    /// </summary>
    static System.Collections.IEnumerator StrikeBack(Player p, Character target, float mult, float poisonChance, string shout)
    {
        yield return null;
        if (p == null || p.IsDead() || target == null)
            yield break;
        ItemDrop.ItemData w = p.GetCurrentWeapon();
        if (!SkillAttacks.IsDagger(w))
            yield break;
        // The counter has to look at the foe that struck.
        Vector3 toTarget = target.transform.position - p.transform.position;
        toTarget.y = 0f;
        // Turning is skipped when the target is within about 0.1 m horizontally, where the
        // direction would be near zero.
        if (toTarget.sqrMagnitude > 0.01f)
        {
            Quaternion q = Quaternion.LookRotation(toTarget.normalized);
            p.transform.rotation = q;
            p.m_body.rotation = q;
            p.SetLookDir(toTarget.normalized, 0f);
        }
        SkillHit h = new SkillHit
        {
            SkillId = "poison_react", AnimSpeed = 2f,
            ToPoison = true, PoisonChance = poisonChance,
            OnHit = () => { FxBuilder.Spawn(AssassinVisuals.ReactHit,
                target != null ? target.GetCenterPoint() : p.transform.position + p.transform.forward, default); return true; }
        };
        // Reuses the dagger's own primary attack with the skill hit attached; the setup callback
        // overrides the damage multiplier and adds the Envenom hit effect.
        SkillAttacks.StartAttack(p, w.m_shared.m_attack, w, h, a =>
        {
            a.m_damageMultiplier = mult;
            a.m_lowerDamagePerHit = false;
            a.m_hitEffect = SkillAttacks.Combine(a.m_hitEffect, ThiefVisuals.EnvenomHit);
        }, false);
        SkillShout.Send(p, shout);
    }

    // --- Venom Dust ---

    public static bool VenomDust(SkillContext c)
    {
        // The catalyst is checked before the ground aim or any cost, so a cast without an Ooze
        // spends nothing.
        Player p = c.Player;
        if (!HasCatalyst(c))
            return false;
        Vector3 at = SkillAttacks.AimedGround(p, VenomDustRange);
        UseCatalyst(c);
        SkillAttacks.PayCosts(c);
        p.m_zanim.SetTrigger("interact");
        // Dose comes from the full weapon calculation. Example: 40 total weapon damage at level 5
        // gives 40 × 0.30 = 12 poison per tick, before the random factor, for 14 s.
        float dose = Poison(p, VenomDustDose(c.Level)).m_poison;
        VenomDustArea.Spawn(p, at, dose, VenomDustSeconds(c.Level));
        return true;
    }

    /// <summary>
    /// Shared by every Poison React use: the time before which no new counter may fire, and the
    /// count of Envenom replies under the current buff.
    /// </summary>
    static float _nextReact;
    static int _reactEnvenoms;

    // --- Dual Wield ---

    static bool _dualMode;
    /// <summary>
    /// Stays set when dual mode ends, so turning the skill on again reuses the same knife.
    /// </summary>
    static ItemDrop.ItemData _offhand;  // the weapon held in the LEFT hand
    static bool _drawn;          // the offhand knife is actually out

    static bool Learned(Player p) { return SkillData.EffectiveLevel(p, "dual_wield") > 0; }

    /// <summary>
    /// Non-null only for the local player, with the knife drawn and still the item in the left
    /// slot; this is the knife that adds damage.
    /// </summary>
    public static ItemDrop.ItemData LeftKnife(Player p)
    {
        if (p == null || p != Player.m_localPlayer)
            return null;
        return _drawn && _offhand != null && p.m_leftItem == _offhand ? _offhand : null;
    }

    /// <summary>
    /// Unlike LeftKnife, this reports the chosen knife whenever dual mode is on, drawn or not.
    /// </summary>
    public static ItemDrop.ItemData OffhandKnife(Player p)
    {
        return p != null && p == Player.m_localPlayer && _dualMode ? _offhand : null;
    }

    public static bool OneHandedKnife(ItemDrop.ItemData w)
    {
        return SkillAttacks.IsDagger(w) && w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
    }

    public static bool CanOffhandKnife(Player p)
    {
        // All conditions for an off-hand knife: local player, dual mode on, skill learned and no
        // two-handed weapon in the right hand.
        return p != null && p == Player.m_localPlayer && _dualMode && Learned(p) && !TwoHanded(p.m_rightItem);
    }

    static bool TwoHanded(ItemDrop.ItemData w)
    {
        return w != null && (w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon
            || w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
    }

    /// <summary>
    /// A knife currently in the right hand is unequipped first. It is then drawn only if another
    /// one-handed knife is still in the right hand, which cannot be the case when it was just taken
    /// out of it.
    /// </summary>
    public static bool PutOffhand(Player p, ItemDrop.ItemData knife)
    {
        if (!CanOffhandKnife(p) || !OneHandedKnife(knife) || !p.GetInventory().ContainsItem(knife))
            return false;
        if (knife == p.m_rightItem)
            p.UnequipItem(knife);
        if (_drawn)
            Stow(p);
        _offhand = knife;
        // Saving right away keeps the stored slot in line with the new choice.
        Remember(p);
        if (OneHandedKnife(p.m_rightItem))
            Draw(p);
        return true;
    }

    public static bool TakeOffhand(Player p)
    {
        if (_drawn)
            Stow(p);
        _offhand = null;
        Remember(p);
        return true;
    }

    /// <summary>
    /// Acts as a toggle: a second cast ends dual mode without paying costs.
    /// </summary>
    public static bool DualWield(SkillContext c)
    {
        Player p = c.Player;
        if (_dualMode)
        {
            EndDual(p);
            p.Message(MessageHud.MessageType.TopLeft, "Single knife", 0, null);
            return true;
        }
        if (TwoHanded(p.m_rightItem))
            return SkillAttacks.Fail(p, "Dual Wield doesn't pair with a two-handed weapon");
        SkillAttacks.PayCosts(c);
        _dualMode = true;
        BuffIcons.Show(p, "dual_wield", 0f);
        // Any other left-hand item, such as a shield, is taken off as dual mode starts.
        if (p.m_leftItem != null && p.m_leftItem != _offhand)
            p.UnequipItem(p.m_leftItem, false);
        if (_offhand == null || !p.GetInventory().ContainsItem(_offhand))
            PickOffhand(p);
        // Draws only when the saved knife is still carried and a different one-handed knife is in
        // the right hand; otherwise it shows a hint.
        if (_offhand != null && p.GetInventory().ContainsItem(_offhand) && OneHandedKnife(p.m_rightItem) && p.m_rightItem != _offhand)
        {
            Draw(p);
        }
        else
        {
            FxBuilder.Spawn(AssassinVisuals.DualWield, p.transform.position, default);
            p.Message(MessageHud.MessageType.Center, _offhand == null ? "Put a one-handed knife in the Off Hand slot" : "Dual Wield", 0, null);
        }
        return true;
    }

    /// <summary>
    /// Returns false whenever dual mode cannot take the item; returns true while an attack is
    /// running without changing anything.
    /// </summary>
    public static bool UseKnife(Player p, ItemDrop.ItemData item)
    {
        if (p != Player.m_localPlayer || !_dualMode || !Learned(p) || !OneHandedKnife(item)
            || !OneHandedKnife(p.m_rightItem) || item == p.m_rightItem || !p.GetInventory().ContainsItem(item))
            return false;
        if (p.InAttack())
            return true;
        string name = Localization.instance.Localize(item.m_shared.m_name);
        // A different knife becomes the new off-hand choice instead of being equipped.
        if (item != _offhand)
        {
            if (!PutOffhand(p, item))
                return false;
            p.Message(MessageHud.MessageType.TopLeft, "Off hand: " + name, 0, null);
            return true;
        }
        // Switch hands: the pair exchanges places.
        ItemDrop.ItemData right = p.m_rightItem;
        if (_drawn)
            Stow(p);
        p.UnequipItem(right, false);
        // During EquipItem, _offhand is null, so LeftKnife and OffhandKnife report no off-hand
        // while the swap is in progress.
        _offhand = null;
        p.EquipItem(item);
        _offhand = right;
        Remember(p);
        Draw(p);
        p.Message(MessageHud.MessageType.TopLeft, "Main hand: " + name, 0, null);
        return true;
    }

    /// <summary>
    /// Picks the one-handed knife with the highest total damage, excluding the right-hand item;
    /// ties keep the earlier item. If none qualifies, the current choice is left as is.
    /// </summary>
    static void PickOffhand(Player p)
    {
        ItemDrop.ItemData best = null;
        foreach (ItemDrop.ItemData w in p.GetInventory().GetAllItems())
        {
            if (w == p.m_rightItem || !OneHandedKnife(w)) continue;
            if (best == null || w.GetDamage().GetTotalDamage() > best.GetDamage().GetTotalDamage())
                best = w;
        }
        if (best == null) return;
        _offhand = best;
        Remember(p);
        p.Message(MessageHud.MessageType.TopLeft, "Off hand: " + Localization.instance.Localize(best.m_shared.m_name), 0, null);
    }

    /// <summary>
    /// Writes the left slot and the equipped flag directly rather than equipping the item, then
    /// calls SetupEquipment to refresh. Callers must ensure _offhand is not null.
    /// </summary>
    static void Draw(Player p)
    {
        if (p.m_leftItem != null && p.m_leftItem != _offhand)
            p.UnequipItem(p.m_leftItem, false);
        _drawn = true;
        p.m_leftItem = _offhand;
        _offhand.m_equipped = true;
        p.SetupEquipment();
        FxBuilder.Spawn(AssassinVisuals.DualWield, p.transform.position, default);
    }

    public static void Stow(Player p)
    {
        // Clears the flag before unequipping, and unequips only if the left slot still holds the
        // chosen knife.
        _drawn = false;
        if (p != null && _offhand != null && p.m_leftItem == _offhand)
            p.UnequipItem(_offhand, false);
        p?.SetupEquipment();
    }

    public static void EndDualWield(Player p)
    {
        if (_dualMode)
            EndDual(p);
    }

    /// <summary>
    /// Stows and clears the mode and icon, but keeps _offhand for the next activation.
    /// </summary>
    static void EndDual(Player p)
    {
        if (_drawn)
            Stow(p);
        _dualMode = false;
        BuffIcons.Remove(p, "dual_wield");
    }

    // --- Persistence (player custom data, client side only) ---

    const string OffhandKey = "RO_OffhandKnife";

    /// <summary>
    /// Stores the prefab name and grid x and y separated by bars, e.g. name|2|0. Restore parses
    /// this back into a slot lookup.
    /// </summary>
    static void Remember(Player p)
    {
        if (_offhand == null) { p.m_customData.Remove(OffhandKey); return; }
        p.m_customData[OffhandKey] = $"{_offhand.m_dropPrefab?.name}|{_offhand.m_gridPos.x}|{_offhand.m_gridPos.y}";
    }

    static Player _restoredFor;

    /// <summary>
    /// Runs once per player instance. Dual mode resumes only if the skill is still learned and its
    /// buff icon is still shown.
    /// </summary>
    static void Restore(Player p)
    {
        _restoredFor = p;
        _offhand = null;
        _drawn = false;
        _dualMode = Learned(p) && BuffIcons.IsShown(p, "dual_wield");  // picks back up where it left off
        if (!p.m_customData.TryGetValue(OffhandKey, out string v)) return;
        string[] parts = v.Split('|');
        // A malformed entry leaves no off-hand chosen.
        if (parts.Length != 3 || !int.TryParse(parts[1], out int x) || !int.TryParse(parts[2], out int y))
            return;
        ItemDrop.ItemData item = p.GetInventory().GetItemAt(x, y);
        // The item in the saved slot is taken only if its prefab name matches and it is a
        // one-handed knife.
        if (item != null && item.m_dropPrefab != null && item.m_dropPrefab.name == parts[0] && OneHandedKnife(item))
            _offhand = item;
        // Counts as drawn only if that item already occupies the left slot.
        _drawn = _offhand != null && p.m_leftItem == _offhand;
    }

    /// <summary>
    /// Per-frame upkeep in a fixed order: restore for a new player, end dual mode when its
    /// conditions fail, drop a knife that is gone, then stow or draw to match the hands.
    /// </summary>
    public static void Update(Player p)
    {
        if (p == null) return;
        if (_restoredFor != p) Restore(p);
        // Dual mode ends when the skill is lost, you die, a two-handed weapon
        // is taken up, or something else goes into the left hand.
        if (_dualMode && (!Learned(p) || p.IsDead() || TwoHanded(p.m_rightItem)
            || (p.m_leftItem != null && p.m_leftItem != _offhand)))
            EndDual(p);
        // Every check below needs a chosen knife.
        if (_offhand == null) return;
        // Forget it once it left the inventory or the skill is unlearned.
        if (!p.GetInventory().ContainsItem(_offhand) || !Learned(p))
        {
            if (_drawn) Stow(p);
            _offhand = null;
            Remember(p);
            return;
        }
        // The off-hand knife was taken into the right hand.
        if (p.m_rightItem == _offhand) { _drawn = false; _offhand = null; Remember(p); return; }
        // Re-saves every 30 frames because the knife's grid position may change without any call
        // here.
        if (Time.frameCount % 30 == 0) Remember(p); // treating / dropping moved the slot
        // The left shows only while the right knife is also drawn.
        if (_drawn && (p.m_leftItem != _offhand || !OneHandedKnife(p.m_rightItem)))
        {
            Stow(p);
            return;
        }
        // Draws again automatically once the left hand is empty and a one-handed knife is back in
        // the right.
        if (!_drawn && _dualMode && p.m_leftItem == null && OneHandedKnife(p.m_rightItem))
            Draw(p);
    }

    // --- Dual attacks: the paired-knife animation, faster when doubled ---

    public static bool StartDualAttack(Player p, bool secondary, bool doubled = false)
    {
        // Needs the template prefab and a one-handed knife in the right hand; otherwise nothing
        // starts and false is returned.
        ItemDrop.ItemData right = p.GetCurrentWeapon();
        ItemDrop template = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(DualTemplate)?.GetComponent<ItemDrop>() : null;
        if (template == null || !OneHandedKnife(right)) return false;
        ItemDrop.ItemData.SharedData s = template.m_itemData.m_shared;
        Attack attack = secondary ? s.m_secondaryAttack : s.m_attack;
        // A doubled swing costs no stamina. A secondary costs three times the right weapon's
        // attack stamina, e.g. 10 becomes 30.
        float stamina = doubled ? 0f : right.m_shared.m_attack.m_attackStamina * (secondary ? 3 : 1);
        SkillHit h = new SkillHit { SkillId = doubled ? "double_attack" : "dual_wield", PlainHit = true, DualWield = true,
                                    AnimSpeed = DualAttackSpeed * (doubled ? 2.2f : 1f) };
        bool ok = SkillAttacks.StartAttack(p, attack, right, h, a =>
        {
            a.m_attackStamina = stamina;
            // Hit, terrain and trigger effects come from the real right weapon, not from the
            // template.
            a.m_hitEffect = right.m_shared.m_attack.m_hitEffect;
            a.m_hitTerrainEffect = right.m_shared.m_attack.m_hitTerrainEffect;
            a.m_triggerEffect = right.m_shared.m_attack.m_triggerEffect;
        }, false);
        // Marked as secondary only when the attack actually started.
        if (ok) p.m_currentAttackIsSecondary = secondary;
        return ok;
    }

    // Original hit → left-knife hit, kept until SendLeftHit.
    static readonly ConditionalWeakTable<HitData, HitData> LeftHits = new ConditionalWeakTable<HitData, HitData>();

    /// <summary>
    /// Scales the right-hand hit in place and builds the left-knife part as a separate clone with
    /// no push and half stagger. The clone is stored until SendLeftHit delivers it.
    /// </summary>
    public static void DualHit(Player p, Attack attack, HitData hit)
    {
        // The right share grows with right-hand practice; the left knife
        // tops it up.
        ItemDrop.ItemData off = LeftKnife(p);
        if (off == null) return;
        hit.m_damage.Modify(RightShare(SkillData.EffectiveLevel(p, "righthand_mastery")));
        HitData.DamageTypes d = off.GetDamage();
        d.m_chop = d.m_pickaxe = 0f;
        d.Modify(attack.m_damageMultiplier * LeftShare(SkillData.EffectiveLevel(p, "lefthand_mastery"))
            * p.GetRandomSkillFactor(Skills.SkillType.Knives) * Passives.WeaponDamageMultiplier(p, off));
        HitData strike = hit.Clone();
        strike.m_damage = d;
        strike.m_pushForce = 0f;
        strike.m_staggerMultiplier = 0.5f;
        // ConditionalWeakTable.Add throws on a key already present, so any old entry for this hit
        // is removed first.
        LeftHits.Remove(hit);
        LeftHits.Add(hit, strike);
    }

    public static void SendLeftHit(Character target, HitData hit)
    {
        // Each stored strike is sent at most once, because the entry is removed on use.
        if (!LeftHits.TryGetValue(hit, out HitData strike)) return;
        LeftHits.Remove(hit);
        if (Player.m_localPlayer)
            Player.m_localPlayer.StartCoroutine(LeftStrike(target, strike));
    }

    static System.Collections.IEnumerator LeftStrike(Character target, HitData hit)
    {
        // Delays the strike by LeftHitDelay, then rechecks the target and aims the hit at its
        // centre, since the target may have moved or died.
        yield return new WaitForSeconds(LeftHitDelay);
        if (target == null || target.IsDead()) yield break;
        hit.m_point = target.GetCenterPoint();
        target.Damage(hit);
    }
}

// A patch of venom on the ground: local damage over time, owner-run but
// visible (and felt) to everyone nearby.
public class VenomDustArea : MonoBehaviour
{
    /// <summary>
    /// ZDO keys shared by every client seeing the patch: caster id, poison per tick, lifetime in
    /// seconds, and the appearance-only flag.
    /// </summary>
    const string ByKey = "RO_VD_By", DoseKey = "RO_VD_Dose", SecondsKey = "RO_VD_Sec";
    const string LookKey = "RO_VD_Look";

    ZNetView _nview;
    float _start;
    float _nextTick;
    Player _caster;

    /// <summary>
    /// Does nothing without the visual prefab or a ZDO. Otherwise it writes the caster, dose and
    /// lifetime that the owner's Update reads.
    /// </summary>
    public static void Spawn(Player caster, Vector3 spot, float dose, float seconds)
    {
        if (!AssassinVisuals.VenomDust) return;
        GameObject go = Instantiate(AssassinVisuals.VenomDust, spot, Quaternion.identity);
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null) return;
        zdo.Set(ByKey, caster.GetZDOID());
        zdo.Set(DoseKey, dose);
        zdo.Set(SecondsKey, seconds);
    }

    // Appearance only: no caster and no damage.
    public static void SpawnLook(Vector3 spot, float seconds)
    {
        if (!AssassinVisuals.VenomDust) return;
        GameObject go = Instantiate(AssassinVisuals.VenomDust, spot, Quaternion.identity);
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo == null) return;
        zdo.Set(LookKey, true);
        zdo.Set(SecondsKey, seconds);
    }

    /// <summary>
    /// The first tick is 0.3 s after creation, and ticks follow every second after that.
    /// </summary>
    void Awake()
    {
        _nview = GetComponent<ZNetView>();
        _start = Time.time;
        _nextTick = Time.time + 0.3f;
    }

    void Update()
    {
        // Only the owner of the networked object times and deals damage, so each tick is applied
        // once.
        if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
        ZDO zdo = _nview.GetZDO();
        // Resolves the caster from the stored ZDOID each frame until it is found.
        if (!_caster)
        {
            GameObject cg = ZNetScene.instance ? ZNetScene.instance.FindInstance(zdo.GetZDOID(ByKey)) : null;
            _caster = cg ? cg.GetComponent<Player>() : null;
        }
        // Ends once the stored lifetime (1 s if unset) has passed, or after 2 s without a found
        // caster unless the patch is appearance-only.
        if (Time.time - _start >= zdo.GetFloat(SecondsKey, 1f)
            || (_caster == null && !zdo.GetBool(LookKey, false) && Time.time - _start > 2f))
        {
            _nview.Destroy();
            return;
        }
        // Appearance-only patches never reach the damage step, because they have no caster.
        if (_caster == null || Time.time < _nextTick)
            return;
        _nextTick = Time.time + 1f;
        float dose = zdo.GetFloat(DoseKey, 0f);
        // Every enemy within VenomDustRadius of the patch takes the stored poison dose, tagged
        // with the dose marker.
        foreach (Character e in Wizard.EnemiesNear(_caster, transform.position, Assassin.VenomDustRadius))
            SkillAttacks.SendHit(_caster, e, new HitData.DamageTypes { m_poison = dose },
                Skills.SkillType.Knives, SkillDamage.PoisonDoseMarker);
    }
}
