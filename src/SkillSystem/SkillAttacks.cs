using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RagnarokJobs.Items;
using RagnarokJobs.Jobs;
using UnityEngine;
using Staffs = RagnarokJobs.Items.Staffs;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// What a skill-cast attack carries: which skill, its damage and effects. Tagged onto the
/// attack as it starts, so the projectiles it spawns carry it.
/// </summary>
public sealed class SkillHit
{
    public string SkillId;
    public HitData.DamageTypes? SpellDamage; // spells: their own damage; null for weapon strikes
    public float FreezeChance;
    public float FreezeSeconds;
    public bool PlainHit;
    public float AnimSpeed;                  // cast poses: the animation's speed
    public System.Func<bool> OnFired;
    public System.Func<bool> OnHit;
    public int Hits;
    public bool FreeAmmo;
    public float StunChance;
    public int OncePerTargetMarker;
    public int HitMarker;
    public bool NoItemDrop;
    public float PushMultiplier = 1f;
    public float MaxRange;                   // spells: the cast's range
    public bool OneHitPerProjectile;
    public bool DualWield;
    public bool ToPoison;
    public float PoisonChance;
    public bool EndLoopAfterBursts;
    public bool LoopEnded;
}

/// <summary>
/// The ways a skill fires: the caster's own weapon attack, another item's attack swung with
/// the caster's weapon, or a staff spell. Also the target and ground finders the casts need,
/// magic attack scaling and cost payment.
/// </summary>
public static class SkillAttacks
{
    internal static bool SendingHit;
    /// <summary>
    /// A weak table lets tags die with their attacks, so no cleanup is needed when an attack ends.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, SkillHit> Tags = new ConditionalWeakTable<Attack, SkillHit>();

    /// <summary>The skill tag a skill-cast attack carries, null otherwise.</summary>
    public static SkillHit GetTag(Attack attack) => Tags.TryGetValue(attack, out SkillHit tag) ? tag : null;

    public static bool CanStartAction(Player p) =>
        !p.InAttack() && !p.InDodge() && p.CanMove() && !p.IsKnockedBack() && !p.IsStaggering() && !p.InMinorAction();

    private const float DungeonHeight = 4000f;

    /// <summary>Matk growth per job level beyond the Mage levels, and for jobs outside the Mage family.</summary>
    public const float WizardMatkPerLevel = 0.004f;

    public const float SpellRange = 10f;

    public static bool IsMeleeWeapon(ItemDrop.ItemData w)
    {
        if (w == null || !w.IsWeapon() || w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch)
            return false;
        Skills.SkillType skill = w.m_shared.m_skillType;
        if (skill == Skills.SkillType.Unarmed || skill == Skills.SkillType.Bows
            || skill == Skills.SkillType.Crossbows || skill == Skills.SkillType.ElementalMagic
            || skill == Skills.SkillType.BloodMagic)
            return false;
        Attack.AttackType t = w.m_shared.m_attack.m_attackType;
        return t == Attack.AttackType.Horizontal || t == Attack.AttackType.Vertical || t == Attack.AttackType.Area;
    }
    public static bool IsBow(ItemDrop.ItemData w) => w != null
        && w.m_shared.m_skillType == Skills.SkillType.Bows;
    public static bool IsDagger(ItemDrop.ItemData w) => w != null
        && w.m_shared.m_skillType == Skills.SkillType.Knives;
    public static bool IsSword(ItemDrop.ItemData w) => w != null
        && w.m_shared.m_skillType == Skills.SkillType.Swords && IsMeleeWeapon(w);
    public static bool IsTwoHandSword(ItemDrop.ItemData w) =>
        IsSword(w) && w.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
    /// <summary>A spear, or an atgeir: the polearm line.</summary>
    public static bool IsSpear(ItemDrop.ItemData w) => w != null
        && (w.m_shared.m_skillType == Skills.SkillType.Spears || IsAtgeir(w));
    /// <summary>An atgeir: a weapon of the polearms skill.</summary>
    public static bool IsAtgeir(ItemDrop.ItemData w) => w != null
        && w.m_shared.m_skillType == Skills.SkillType.Polearms;

    public static bool WeaponOk(WeaponReq req, ItemDrop.ItemData weapon)
    {
        switch (req)
        {
            case WeaponReq.Melee: return IsMeleeWeapon(weapon);
            case WeaponReq.Bow: return IsBow(weapon);
            case WeaponReq.Staff: return Staffs.IsStaff(weapon);
            case WeaponReq.Dagger: return IsDagger(weapon);
            case WeaponReq.Sword: return IsSword(weapon);
            case WeaponReq.Spear: return IsSpear(weapon);
            case WeaponReq.SwordOrSpear: return IsSword(weapon) || IsSpear(weapon);
            case WeaponReq.TwoHandSword: return IsTwoHandSword(weapon);
            case WeaponReq.MerchantWeapon: return Merchant.IsMerchantWeapon(weapon);
            case WeaponReq.AxeOrMace: return Blacksmith.IsAxeOrMace(weapon);
            default: return true;
        }
    }

    public static string WeaponName(WeaponReq req)
    {
        switch (req)
        {
            case WeaponReq.Melee: return "a melee weapon";
            case WeaponReq.Bow: return "a bow";
            case WeaponReq.Staff: return "a staff";
            case WeaponReq.Dagger: return "a knife";
            case WeaponReq.Sword: return "a sword";
            case WeaponReq.Spear: return "a spear or atgeir";
            case WeaponReq.SwordOrSpear: return "a sword, spear or atgeir";
            case WeaponReq.TwoHandSword: return "a two-handed sword";
            case WeaponReq.MerchantWeapon: return "an axe, mace or sword";
            case WeaponReq.AxeOrMace: return "an axe or mace";
            default: return "a weapon";
        }
    }

    public static void SendHit(Player p, Character target, HitData.DamageTypes damage, Skills.SkillType skill, int marker)
    {
        if (target == null || target.m_nview == null || !target.m_nview.IsValid()) return;
        Vector3 center = target.GetCenterPoint();
        HitData hit = new HitData
        {
            m_damage = damage,
            m_point = center,
            m_dir = (center - p.transform.position).normalized,
            m_skill = skill,
            m_statusEffectHash = marker,
            m_hitType = HitData.HitType.PlayerHit,
            m_pushForce = 0f
        };
        hit.SetAttacker(p);
        // Status-effect attack modifiers apply only for the local player's magic hits with real
        // damage.
        if (p == Player.m_localPlayer && damage.GetTotalDamage() > 0f
            && (skill == Skills.SkillType.ElementalMagic || skill == Skills.SkillType.BloodMagic))
        {
            // The flag is raised only while the caster's status effects modify the hit, and the
            // finally clears it even if that throws.
            SendingHit = true;
            try { p.GetSEMan().ModifyAttack(skill, ref hit); }
            finally { SendingHit = false; }
        }
        target.Damage(hit);
    }

    /// <summary>
    /// The target a cast snaps to: the caster's lock-on if it is within range, else the enemy
    /// inside a forward cone that best fits the aim, bearing weighed well above distance.
    /// </summary>
    public static Character AimedEnemy(Player p, float range, float coneDegrees = 12f)
    {
        Character locked = LockOn.Target;
        if (locked && Vector3.Distance(p.transform.position, locked.transform.position) <= range + locked.GetRadius())
            return locked;
        // Aim from the game camera, or from the eyes when there is none.
        Vector3 eye = GameCamera.instance ? GameCamera.instance.transform.position : p.GetEyePoint();
        Vector3 fwd = GameCamera.instance ? GameCamera.instance.transform.forward : p.GetLookDir();
        Character best = null;
        float bestScore = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == p || c.IsDead() || c.IsPlayer() || !BaseAI.IsEnemy(p, c)) continue;
            Vector3 to = c.GetCenterPoint() - eye;
            float distance = to.magnitude;
            if (distance > range + c.GetRadius()) continue;
            // The angle is measured to the foe's edge: a 1 m radius foe at 5 m gains about 11.3
            // degrees, so big or near foes fit the cone sooner.
            float angle = Vector3.Angle(fwd, to) - Mathf.Rad2Deg * Mathf.Atan2(c.GetRadius(), Mathf.Max(0.5f, distance));
            if (angle > coneDegrees) continue;
            // Bearing counts 40 times more than distance: 1 degree off weighs as much as 20 m
            // farther.
            float score = Mathf.Max(0f, angle) * 2f + distance * 0.05f;
            if (score < bestScore)
            {
                best = c;
                bestScore = score;
            }
        }
        return best;
    }

    /// <summary>
    /// The ground a cast aims at: where the aim line strikes anything solid within range, else
    /// the point at range, set down onto the floor.
    /// </summary>
    public static Vector3 AimedGround(Player p, float range)
    {
        // The ray starts at the camera, so its reach grows by the camera's distance from the eyes.
        Vector3 eye = GameCamera.instance ? GameCamera.instance.transform.position : p.GetEyePoint();
        Vector3 fwd = GameCamera.instance ? GameCamera.instance.transform.forward : p.GetLookDir();
        // Example: camera 3 m behind the eyes and range 10 gives a 13 m ray, so it still reaches
        // 10 m past the caster.
        float rayRange = range + Vector3.Distance(eye, p.GetEyePoint());
        bool struck = Physics.Raycast(eye, fwd, out RaycastHit hit, rayRange, AimMask);
        Vector3 spot = struck ? hit.point : eye + fwd * rayRange;
        Vector3 flat = spot - p.transform.position;
        flat.y = 0f;
        // A hit beyond range on the ground plane is pulled back to range and treated as a miss so
        // it is set down on the floor.
        if (flat.magnitude > range)
        {
            spot = p.transform.position + flat.normalized * range;
            struck = false;
        }
        if (!struck)
        {
            // Above the dungeon height the spot falls back to the caster's height before the floor
            // is sought.
            if (spot.y > DungeonHeight)
                spot.y = p.transform.position.y;
            if (Floor(spot, out float floor))
                spot.y = floor;
        }
        return spot;
    }

    public static bool Floor(Vector3 spot, out float y)
    {
        y = spot.y;
        // Inside dungeons the ground height is of no use, so the floor is found by a 40 m ray down
        // from 3 m above; it reports true even if nothing is struck.
        if (spot.y > DungeonHeight)
        {
            if (Physics.Raycast(spot + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 40f, AimMask))
                y = hit.point.y;
            return true;
        }
        return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(spot, out y);
    }

    public static float Matk(Player p)
    {
        ItemDrop.ItemData weapon = p.GetCurrentWeapon();
        // Without a staff, Matk is only Blessing times the ring bonus; forging power then scales
        // either result.
        float baseMatk = Staffs.TryGetStats(weapon, out Staffs.Stats staff) ? Matk(p, staff) : BlessingMatk(p) * RingMatk(p);
        return baseMatk * (1f + Forging.PowerOf(weapon, Forging.Power.Matk));
    }

    /// <summary>
    /// A spell's Matk off the staff being wielded: the staff's rating, scaled by the magic
    /// skill (40% untrained, full when mastered) and grown by job levels, plus Blessing, times
    /// the ring's bonus.
    /// </summary>
    public static float Matk(Player p, Staffs.Stats staff)
    {
        // Example: skill factor 0.5 gives 0.4 + 0.3 = 0.7 of the staff's rating.
        float skillScale = 0.4f + 0.6f * p.GetSkillFactor(MagicSkill(p));
        return (staff.Matk * skillScale * (1f + MatkGrowth(p) + JobInheritance.Matk(p)) + BlessingMatk(p)) * RingMatk(p);
    }

    private static float RingMatk(Player p) => DarkLordItems.Worn(p) ? 1.15f : 1f; // the Dark Lord's ring

    /// <summary>Matk growth by job level: acolytes by their magic level, the Mage family by its Mage and later levels, others by their own job.</summary>
    public static float MatkGrowth(Player p)
    {
        if (JobData.BonusesOff) return 0f;
        Job job = JobData.GetJob(p);
        float main;
        if (Acolyte.IsAcolyte(p))
            main = 0.01f * Mathf.Min(Passives.MagicJobLevel(p), Priest.MatkLevelCap);
        else if (JobInfo.IsFamily(job, Job.Mage))
            main = 0.006f * JobData.GetJobLevel(p, Job.Mage) + WizardMatkPerLevel * (Passives.MagicJobLevel(p) - JobData.GetJobLevel(p, Job.Mage));
        else
            main = WizardMatkPerLevel * JobData.GetJobLevel(p, job);
        return main + 0.2f * JobData.JobBonus(p, Job.Mage);
    }

    private static float BlessingMatk(Player p) => Acolyte.BlessMatk(AcolyteBuffs.Level(p, "blessing"));

    /// <summary>The magic skill a caster's Matk grows with: blood magic for acolytes, elemental magic for the rest.</summary>
    public static Skills.SkillType MagicSkill(Player p) =>
        p != null && Acolyte.IsAcolyte(p) ? Skills.SkillType.BloodMagic : Skills.SkillType.ElementalMagic;

    /// <summary>
    /// What a weapon's own swing costs in stamina: a drawn weapon's drain over its minimum
    /// draw time, else its attack stamina, else 8.
    /// </summary>
    public static float SwingStamina(ItemDrop.ItemData w)
    {
        if (w == null) return 8f;
        Attack a = w.m_shared.m_attack;
        // A drawn weapon with drain 10 and a 0.5 s minimum draw costs 10, since draw time counts
        // as at least 1 s.
        return a.m_drawStaminaDrain > 0f ? a.m_drawStaminaDrain * Mathf.Max(1f, a.m_drawDurationMin) : a.m_attackStamina > 0f ? a.m_attackStamina : 8f;
    }

    /// <summary>
    /// Starts a clone of an attack on the caster with the given weapon, its costs zeroed,
    /// tweaked further if asked, and tags it with the skill.
    /// </summary>
    public static bool StartAttack(Player p, Attack template, ItemDrop.ItemData weapon, SkillHit tag, System.Action<Attack> tweak, bool firstSwing = false)
    {
        if (template == null || weapon == null) return false;
        Attack attack = template.Clone();
        // Costs are zeroed on the clone so the template stays untouched and the caller's tweak
        // sets the skill's own costs.
        attack.m_attackStamina = 0f;
        attack.m_attackEitr = 0f;
        attack.m_attackHealth = 0f;
        attack.m_attackHealthPercentage = 0f;
        attack.m_requiresReload = false;
        tweak?.Invoke(attack);
        // A joint the caster's body lacks is cleared so the attack falls back to its default
        // origin.
        if (!string.IsNullOrEmpty(attack.m_attackOriginJoint) && Utils.FindChild(p.GetVisual().transform, attack.m_attackOriginJoint, Utils.IterativeSearchType.Invalid) == null)
            attack.m_attackOriginJoint = "";
        // A running attack is stopped and kept as the previous one so a chained swing can follow
        // from it.
        if (p.m_currentAttack != null)
        {
            p.m_currentAttack.Stop();
            p.m_previousAttack = p.m_currentAttack;
            p.m_currentAttack = null;
        }
        // With firstSwing no previous attack is passed, so the chain starts at its first step.
        if (!attack.Start(p, p.m_body, p.m_zanim, p.m_animEvent, p.m_visEquipment, weapon, firstSwing ? null : p.m_previousAttack, p.m_timeSinceLastAttack, 1f))
            return false;
        // Anything but a projectile attack turns the caster toward the melee target.
        if (attack.m_attackType != Attack.AttackType.Projectile)
            LockOn.FaceForMelee(p);
        p.ClearActionQueue();
        p.m_currentAttack = attack;
        p.m_currentAttackIsSecondary = false;
        p.m_lastCombatTimer = 0f;
        // The tag is added only after a successful start, so failed casts leave no entry.
        if (tag != null) Tags.Add(attack, tag);
        return true;
    }

    /// <summary>
    /// Swings the caster's current weapon (its secondary attack when asked for and present),
    /// paying the skill's stamina. <c>firstSwing</c> starts afresh instead of chaining from the
    /// previous attack.
    /// </summary>
    public static bool WeaponSkill(SkillContext c, bool preferSecondary, SkillHit tag, System.Action<Attack> tweak, bool firstSwing = false)
    {
        ItemDrop.ItemData weapon = c.Player.GetCurrentWeapon();
        // Assumes a current weapon; callers must check it before.
        ItemDrop.ItemData.SharedData shared = weapon.m_shared;
        // The secondary attack is used only when it has an animation to play.
        Attack template = preferSecondary && shared.m_secondaryAttack != null && !string.IsNullOrEmpty(shared.m_secondaryAttack.m_attackAnimation)
            ? shared.m_secondaryAttack : shared.m_attack;
        return StartAttack(c.Player, template, weapon, tag, a =>
        {
            a.m_attackStamina = c.Stamina;
            tweak?.Invoke(a);
        }, firstSwing);
    }

    /// <summary>Swings another item's attack with the caster's current weapon, paying the skill's stamina.</summary>
    public static bool BorrowedAttack(SkillContext c, string templateItem, SkillHit tag, System.Action<Attack> tweak, bool secondary = false)
    {
        ItemDrop.ItemData.SharedData shared = ItemPrefabData(templateItem)?.m_shared;
        Attack template = secondary ? shared?.m_secondaryAttack : shared?.m_attack;
        if (template == null) return Fail(c.Player, $"Missing vanilla item '{templateItem}'");
        return StartAttack(c.Player, template, c.Player.GetCurrentWeapon(), tag, a =>
        {
            a.m_attackStamina = c.Stamina;
            tweak?.Invoke(a);
        });
    }

    /// <summary>
    /// Casts a spell with a real staff's attack: eitr and stamina paid, <paramref name="bolts"/>
    /// bolts <paramref name="interval"/> apart, each dealing <paramref name="damage"/>. A single
    /// bolt from a looping staff plays the fireball animation instead.
    /// </summary>
    public static bool Spell(SkillContext c, string staffItem, HitData.DamageTypes damage, int bolts, float interval, System.Action<SkillHit> setup = null, System.Action<Attack> tweak = null)
    {
        ItemDrop.ItemData item = SpellItem(staffItem);
        if (item == null) return Fail(c.Player, $"Missing vanilla item '{staffItem}'");
        return Spell(c, item, damage, bolts, interval, setup, tweak);
    }

    public static bool Spell(SkillContext c, ItemDrop.ItemData item, HitData.DamageTypes damage, int bolts, float interval, System.Action<SkillHit> setup = null, System.Action<Attack> tweak = null)
    {
        // Looping staffs are flagged to end after their bursts, since the loop itself is turned
        // off below.
        SkillHit tag = new SkillHit { SkillId = c.Def.Id, SpellDamage = damage, EndLoopAfterBursts = item.m_shared.m_attack.m_loopingAttack, MaxRange = SpellRange, OneHitPerProjectile = true };
        setup?.Invoke(tag);
        return StartAttack(c.Player, item.m_shared.m_attack, item, tag, a =>
        {
            a.m_attackEitr = c.Eitr;
            a.m_attackStamina = c.Stamina;
            a.m_loopingAttack = false;
            // One projectile per burst, so bolts equals the number of bursts, at least 1.
            a.m_projectiles = 1;
            a.m_projectileBursts = Mathf.Max(1, bolts);
            a.m_burstInterval = interval;
            a.m_destroyPreviousProjectile = false;
            // Costs are paid once for the whole cast, not per burst.
            a.m_perBurstResourceUsage = false;
            // A lone bolt from a looping staff takes the fireball pose instead of a held loop.
            if (bolts <= 1 && item.m_shared.m_attack.m_loopingAttack)
            {
                a.m_attackAnimation = "staff_fireball";
                a.m_attackChainLevels = 2;
                a.m_attackRandomAnimations = 0;
            }
            tweak?.Invoke(a);
        });
    }

    /// <summary>
    /// The staff's cast animation without firing or costing anything; <paramref name="speed"/>
    /// is carried on the tag as the animation's speed.
    /// </summary>
    public static bool CastPose(SkillContext c, string staffItem = "StaffShield", float speed = 1.3f)
    {
        ItemDrop.ItemData item = SpellItem(staffItem);
        if (item == null) return false;
        SkillHit tag = new SkillHit { SkillId = c.Def.Id, AnimSpeed = speed };
        return StartAttack(c.Player, item.m_shared.m_attack, item, tag, a =>
        {
            // No attack type and no projectile, so the pose hits nothing.
            a.m_attackType = Attack.AttackType.None;
            a.m_attackProjectile = null;
            a.m_loopingAttack = false;
            a.m_attackEitr = 0f;
            a.m_attackStamina = 0f;
            // The pose plays no effects and makes no noise.
            a.m_startEffect = new EffectList();
            a.m_triggerEffect = new EffectList();
            a.m_hitEffect = new EffectList();
            a.m_attackHitNoise = 0f;
        });
    }

    /// <summary>Pays a skill's stamina and eitr up front.</summary>
    public static void PayCosts(SkillContext c)
    {
        if (c.Stamina > 0f) c.Player.UseStamina(c.Stamina);
        if (c.Eitr > 0f) c.Player.UseEitr(c.Eitr);
    }

    public static bool Fail(Player p, string message)
    {
        p.Message(MessageHud.MessageType.Center, message);
        return false;
    }

    public static GameObject Prefab(string name) => ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;

    /// <summary>The impact effects a projectile prefab carries.</summary>
    public static EffectList ImpactEffects(string projectile) => Prefab(projectile)?.GetComponent<Projectile>()?.m_hitEffects
        ?? new EffectList();

    public static EffectList Combine(EffectList a, EffectList b) => new EffectList
    {
        m_effectPrefabs = (a?.m_effectPrefabs ?? System.Array.Empty<EffectList.EffectData>())
            .Concat(b?.m_effectPrefabs ?? System.Array.Empty<EffectList.EffectData>()).ToArray()
    };

    private static ItemDrop.ItemData ItemPrefabData(string name) =>
        ObjectDB.instance != null && ObjectDB.instance.GetItemPrefab(name) is GameObject go && go.GetComponent<ItemDrop>() is ItemDrop drop
            ? drop.m_itemData : null;

    /// <summary>Cloned staff items the spells are cast with, one per name, at full durability.</summary>
    private static readonly Dictionary<string, ItemDrop.ItemData> SpellItems = new Dictionary<string, ItemDrop.ItemData>();

    private static ItemDrop.ItemData SpellItem(string name)
    {
        // A cached clone is reused; a dead entry is rebuilt.
        if (SpellItems.TryGetValue(name, out ItemDrop.ItemData cached) && cached != null) return cached;
        ItemDrop.ItemData original = ItemPrefabData(name);
        if (original == null) return null;
        ItemDrop.ItemData item = original.Clone();
        // Full durability keeps the borrowed staff usable however the prefab's copy stands.
        item.m_durability = item.GetMaxDurability();
        // The drop prefab is set so the clone is tied back to its item prefab.
        item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(name);
        SpellItems[name] = item;
        return item;
    }

    private static readonly int AimMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
}
