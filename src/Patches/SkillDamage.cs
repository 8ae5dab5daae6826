using RagnarokJobs.SkillSystem;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Patches;

/// <summary>
/// Skill hits skip Valheim's damage RPC and are handled by SkillDamage.Receive instead.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
public static class SkillDamageReceivePatch
{
    private static bool Prefix(Character __instance, HitData hit)
    {
        // Returning false skips Valheim's RPC body, so skill hits never also take Valheim's damage
        // path.
        if (!SkillDamage.IsSkillHit(hit))
        {
            return true;
        }
        SkillDamage.Receive(__instance, hit);
        return false;
    }
}

/// <summary>
/// Gives every character the freeze, stone and poison views, and every non-player the stun view.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Awake))]
public static class FreezeViewPatch
{
    private static void Postfix(Character __instance)
    {
        // Players get no stun view, which matches stun being applied only to mobs.
        __instance.gameObject.AddComponent<FreezeView>();
        if (__instance is not Player)
        {
            __instance.gameObject.AddComponent<StunView>();
        }
        __instance.gameObject.AddComponent<StoneView>();
        __instance.gameObject.AddComponent<PoisonView>();
    }
}

/// <summary>
/// Freeze, stun and stone stop a mob's AI: it stops moving and does nothing while the effect lasts.
/// </summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateAI))]
public static class FreezeNoAiPatch
{
    private static bool Prefix(BaseAI __instance, ref bool __result)
    {
        var mob = __instance.m_character;
        if (!Freeze.IsFrozen(mob) && !Stun.IsStunned(mob) && !Stone.IsPetrified(mob))
        {
            return true;
        }
        __instance.StopMoving();
        // The AI update reports false and the original is skipped, so the mob does nothing this
        // frame.
        __result = false;
        return false;
    }
}

/// <summary>
/// Magnum Break's fire bonus: a non-magic hit by the local player adds a separate fire hit worth the bonus share of
/// its damage.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class MagnumFirePatch
{
    private static bool _sending;

    private static void Prefix(Character __instance, HitData hit)
    {
        float bonus = Passives.MagnumFireBonus();
        // _sending stops the extra fire hit from spawning another fire hit when it reenters
        // Damage.
        if (_sending || bonus <= 0f || hit is null || SkillDamage.IsSkillHit(hit))
        {
            return;
        }
        var player = Player.m_localPlayer;
        if (player == null || __instance == player || hit.GetAttacker() != player)
        {
            return;
        }
        if (hit.m_skill is Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic)
        {
            return;
        }
        // A bonus of 0.2 on a 50-damage hit sends a separate 10 fire damage.
        float fire = hit.m_damage.GetTotalDamage() * bonus;
        if (fire <= 0f)
        {
            return;
        }
        var fireHit = hit.Clone();
        fireHit.m_damage = new HitData.DamageTypes { m_fire = fire };
        fireHit.m_pushForce = 0f;
        fireHit.m_staggerMultiplier = 1f;
        // The skill marker makes the fire hit a skill hit, so it goes through SkillDamage.Receive
        // and not Valheim's RPC.
        fireHit.m_statusEffectHash = SkillDamage.Marker;
        _sending = true;
        try
        {
            __instance.Damage(fireHit);
        }
        finally
        {
            _sending = false;
        }
    }
}

/// <summary>
/// Skill RPCs are registered when the game starts, before any skill can send them.
/// </summary>
[HarmonyPatch(typeof(Game), nameof(Game.Start))]
public static class RegisterRpcsPatch
{
    private static void Postfix()
    {
        SkillShout.RegisterRpc();
        Assassin.RegisterRpc();
        Items.TamingLures.RegisterRpc();
        Creatures.RoMvps.RegisterRpc();
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
public static class FreezeBreakPatch
{
    private static void Postfix(Character __instance, HitData hit)
    {
        // Hits of 0.1 damage or less do not break freeze.
        if (Freeze.KeepOnHit || hit is null || hit.GetTotalDamage() <= 0.1f)
        {
            return;
        }
        // This runs on every peer: only the one that owns the target releases it
        if (__instance.m_nview == null || !__instance.m_nview.IsOwner())
        {
            return;
        }
        Freeze.Break(__instance);
    }
}

/// <summary>
/// Freeze and stone stop a player too: all controls are zeroed while either is set.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
public static class FrozenPlayerControlsPatch
{
    private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
        ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
        ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
    {
        if (!Freeze.IsFrozen(__instance) && !Stone.IsPetrified(__instance))
        {
            return;
        }
        movedir = Vector3.zero;
        attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold =
            jump = crouch = run = autoRun = dodge = false;
    }
}

/// <summary>
/// Slow: the slowed share is taken off a non-player's speed.
/// </summary>
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
public static class SlowSpeedPatch
{
    private static void Postfix(SEMan __instance, ref float speed)
    {
        var target = __instance.m_character;
        if (target == null || target is Player)
        {
            return;
        }
        float slow = Slow.Fraction(target);
        if (slow > 0f)
        {
            speed *= 1f - slow;
        }
    }
}

/// <summary>
/// Skills flagged once per target let only their first hit on each target through; later hits are dropped here.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class OncePerTargetPatch
{
    /// <summary>
    /// Runs before the other Damage prefixes so a dropped repeat hit adds no fire bonus or
    /// resistance work.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Character __instance, HitData hit) =>
        SkillDamage.FirstHitOnTarget(hit, __instance);
}

[HarmonyPatch(typeof(Attack), nameof(Attack.ModifyDamage))]
public static class SkillDamagePatch
{
    private static void Postfix(Attack __instance, HitData hitData)
    {
        var player = Player.m_localPlayer;
        if (player == null || __instance.m_character != player)
        {
            return;
        }
        var tag = SkillAttacks.GetTag(__instance);
        // Only a staff shot with no skill tag becomes a plain magic hit, and it returns early so
        // no passives or skill effects apply.
        if (tag is null && __instance.m_attackProjectile && __instance.m_attackProjectile.GetComponent<StaffShot>())
        {
            // a plain staff shot: 40% of MATK as magic damage
            hitData.m_damage = new HitData.DamageTypes { m_damage = SkillAttacks.Matk(player) * 0.4f };
            hitData.m_skill = SkillAttacks.MagicSkill(player);
            hitData.m_statusEffectHash = SkillDamage.Marker;
            hitData.m_pushForce = 0f;
            return;
        }
        if (tag is not null && tag.SpellDamage.HasValue)
        {
            // spell skills bring their own damage and use the magic skill
            hitData.m_damage = tag.SpellDamage.Value;
            hitData.m_skill = SkillAttacks.MagicSkill(player);
        }
        else
        {
            // weapon passives scale the hit
            hitData.m_damage.Modify(Passives.WeaponDamageMultiplier(player, __instance.m_weapon));
            if (tag is null || tag.SkillId == "dual_wield")
            {
                // a primary dagger attack may roll Thief's double attack
                if (!player.m_currentAttackIsSecondary
                    && SkillAttacks.IsDagger(__instance.m_weapon)
                    && Random.value < Thief.DoubleAttackChance(player))
                {
                    Thief.TriggerDoubleAttack(player, __instance);
                }
            }
        }
        // staffs and spells push nothing
        if (Items.Staffs.IsStaff(__instance.m_weapon) || tag is not null && tag.SpellDamage.HasValue)
        {
            hitData.m_pushForce = 0f;
        }
        if (tag is not null)
        {
            tag.Hits++;
            if (tag.OnHit != null)
            {
                var followUp = tag.OnHit;
                // OnHit is cleared before it is queued, so a multi-hit skill runs its follow-up
                // once, on the next frame.
                tag.OnHit = null;
                player.StartCoroutine(SkillFollowUpPatch.NextFrame(followUp));
            }
        }
        if (tag is not null && tag.DualWield)
        {
            Assassin.DualHit(player, __instance, hitData);
        }
        else if (tag is not null && !tag.PlainHit && !tag.SpellDamage.HasValue && SkillAttacks.IsDagger(__instance.m_weapon))
        {
            Assassin.AddLeftKnife(player, ref hitData.m_damage, __instance.m_damageMultiplier);
        }
        if (tag is null || tag.PlainHit)
        {
            return;   // plain hits get none of the skill effects below
        }
        // Magnum's fire bonus, except on spells and on Magnum Break itself
        if (!tag.SpellDamage.HasValue && tag.SkillId != "magnum_break")
        {
            hitData.m_damage.m_fire += hitData.m_damage.GetTotalDamage() * Passives.MagnumFireBonus();
        }
        hitData.m_pushForce *= tag.PushMultiplier;
        hitData.m_statusEffectHash = SkillDamage.Marker;
        // Later markers replace this one; the order decides which effect wins: once-per-target,
        // then stun, then poison, then the skill's own hit marker.
        if (tag.FreezeChance > 0f)
        {
            float roll = Random.value;
            bool freeze = roll < tag.FreezeChance;
            // A failed roll still sends a freeze marker, with zero seconds.
            hitData.m_statusEffectHash = SkillDamage.FreezeMarker(freeze ? tag.FreezeSeconds : 0f);
            if (!freeze)
            {
                player.Message(MessageHud.MessageType.TopLeft,
                    $"Freeze failed ({roll:P0} vs {tag.FreezeChance:P0} chance)");
            }
        }
        if (tag.OncePerTargetMarker != 0)
        {
            hitData.m_statusEffectHash = tag.OncePerTargetMarker;
        }
        if (tag.StunChance > 0f && Random.value < tag.StunChance)
        {
            hitData.m_statusEffectHash = SkillDamage.StunMarker;
        }
        if (tag.ToPoison)
        {
            // the whole hit turns to poison
            float dmg = hitData.m_damage.GetTotalDamage();
            hitData.m_damage = new HitData.DamageTypes { m_poison = dmg };
        }
        if (tag.PoisonChance > 0f && Random.value < tag.PoisonChance)
        {
            hitData.m_statusEffectHash = SkillDamage.PoisonMarker;
        }
        if (tag.HitMarker != 0)
        {
            hitData.m_statusEffectHash = tag.HitMarker;
        }
    }
}

/// <summary>
/// Vulture's Eyes (Archer tree): the local player's bow arrows fly faster and spread less.
/// </summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
public static class VulturesEyePatch
{
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Attack, object> Adjusted = new();

    private static void Prefix(Attack __instance)
    {
        var player = Player.m_localPlayer;
        if (player == null || __instance.m_character != player || !SkillAttacks.IsBow(__instance.m_weapon))
        {
            return;
        }
        // Each Attack is adjusted once; the weak table does not keep finished attacks alive.
        if (Adjusted.TryGetValue(__instance, out _))
        {
            return;
        }
        Adjusted.Add(__instance, null);
        int level = Passives.VulturesEye(player);
        if (level <= 0)
        {
            return;
        }
        // +4% arrow speed and -5% spread per level, spread never below 30%
        float velFactor = 1f + 0.04f * level;
        float spreadFactor = Mathf.Max(0.3f, 1f - 0.05f * level);
        __instance.m_projectileVel *= velFactor;
        __instance.m_projectileVelMin *= velFactor;
        __instance.m_projectileAccuracy *= spreadFactor;
        __instance.m_projectileAccuracyMin *= spreadFactor;
    }
}

/// <summary>
/// RO's HP Recovery passive: each 10 s food heal tick adds the passive's heal, doubled while sitting. A moving player
/// gets none.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
public static class HpRecoveryPatch
{
    private static void Prefix(Player __instance, out float __state)
    {
        // The timer is read before UpdateFood resets it, so the postfix can tell a regen tick
        // occurred.
        __state = __instance.m_foodRegenTimer;
    }

    private static void Postfix(Player __instance, float dt, bool forceUpdate, float __state)
    {
        if (forceUpdate || __instance != Player.m_localPlayer || __instance.IsDead())
        {
            return;
        }
        // A tick occurred only if the timer reached 10 s in this update.
        if (__state + dt < 10f)
        {
            return;   // not a regen tick
        }
        bool sitting = __instance.IsSitting();
        if (!sitting && __instance.GetVelocity().magnitude > 0.5f)
        {
            return;   // no heal while moving
        }
        float heal = Passives.HpRecoveryHeal(__instance) * (sitting ? 2f : 1f);
        if (heal > 0f && __instance.GetHealth() < __instance.GetMaxHealth())
        {
            __instance.Heal(heal, true);
        }
    }
}

/// <summary>
/// RO's SP Recovery passive adds to the local player's eitr regeneration multiplier.
/// </summary>
[HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
public static class SpRecoveryPatch
{
    private static void Postfix(SEMan __instance, ref float eitrMultiplier)
    {
        if (__instance.m_character is Player player && player == Player.m_localPlayer)
        {
            eitrMultiplier += Passives.EitrRegenBonus(player);
        }
    }
}

/// <summary>
/// Class base stats: base eitr and bonus health and stamina are added on top of the food totals.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
public static class MageBaseEitrPatch
{
    private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
    {
        if (__instance != Player.m_localPlayer)
        {
            return;
        }
        eitr += Passives.BaseEitr(__instance);
        hp += Passives.BonusHealth(__instance);
        stamina += Passives.BonusStamina(__instance);
        // the max stat command's values override everything else
        if (Commands.MaxStatCommand.MaxStamina > 0f)
        {
            stamina = Commands.MaxStatCommand.MaxStamina;
        }
        if (Commands.MaxStatCommand.MaxEitr > 0f)
        {
            eitr = Commands.MaxStatCommand.MaxEitr;
        }
    }
}

/// <summary>
/// Passive armour bonuses (Endure and class bonuses) are added to the local player's body armour.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
public static class EndureArmorPatch
{
    private static void Postfix(Player __instance, ref float __result)
    {
        if (__instance == Player.m_localPlayer)
        {
            __result += Passives.ArmorBonus(__instance);
        }
    }
}

/// <summary>
/// Endure grants RO's no-knockback rule: the local player takes no stagger damage while it is active.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.AddStaggerDamage))]
public static class EndureStaggerPatch
{
    private static bool Prefix(Character __instance, ref bool __result)
    {
        if (__instance != Player.m_localPlayer || !Passives.NoStagger())
        {
            return true;
        }
        __result = false;
        return false;
    }
}

/// <summary>
/// Ends a skill attack of the local player once all its bursts have fired (when the skill asks for it), or after five
/// seconds either way, with a warning in the latter case.
/// </summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.Update))]
public static class SkillAttackEndPatch
{
    private const float MaxSkillAttackSeconds = 5f;

    private static void Postfix(Attack __instance)
    {
        if (__instance.IsDone() || __instance.m_character != Player.m_localPlayer)
        {
            return;
        }
        var tag = SkillAttacks.GetTag(__instance);
        if (tag is null || tag.LoopEnded)
        {
            return;
        }
        // True once all of a projectile attack's bursts have fired.
        bool bursting = __instance.m_projectileAttackStarted && __instance.m_projectileBurstsFired >= __instance.m_projectileBursts;
        if (tag.EndLoopAfterBursts && bursting || __instance.m_time > MaxSkillAttackSeconds)
        {
            // The warning is logged only when the 5 s limit ended the attack, not on a normal end
            // after bursts.
            if (!(tag.EndLoopAfterBursts && bursting))
            {
                Plugin.Log.LogWarning($"Skill '{tag.SkillId}' still casting after {MaxSkillAttackSeconds:0} s "
                    + $"('{__instance.m_attackAnimation}', bursts {__instance.m_projectileBurstsFired}/"
                    + $"{__instance.m_projectileBursts}): ending it");
            }
            // Marked ended before the abort, so later updates of the same attack do nothing.
            tag.LoopEnded = true;
            __instance.m_zanim.SetTrigger("attack_abort");
            __instance.Abort();
        }
    }
}
