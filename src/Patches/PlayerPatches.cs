using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using RagnarokJobs.Items;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Patches;

/// <summary>
/// Aborts an attack the local player is stuck in: one that is done or gone while the character
/// still counts as attacking, or any attack that has run too long. The state is logged first.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.Update))]
public static class StuckAttackWatchdogPatch
{
    private const float Grace = 1.5f;
    private const float MaxAttackSeconds = 6f;

    private static float _stuckSince = -1f;
    private static float _inAttackSince = -1f;

    private static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;

        var inAttack = __instance.InAttack();
        // Tracks how long the player has counted as attacking, across frames.
        if (!inAttack) _inAttackSince = -1f;
        else if (_inAttackSince < 0f) _inAttackSince = Time.time;

        var attack = __instance.m_currentAttack;
        // The stuck timer runs only while InAttack is true but the attack is gone or done.
        if (!(inAttack && (attack == null || attack.IsDone()))) _stuckSince = -1f;
        else if (_stuckSince < 0f) _stuckSince = Time.time;

        var tooLong = _inAttackSince >= 0f && Time.time - _inAttackSince > MaxAttackSeconds;
        // Abort after 1.5 s of a done attack, or after 6 s in any attack.
        if (!tooLong && (_stuckSince < 0f || Time.time - _stuckSince < Grace)) return;

        var animator = __instance.m_animator;
        var animState = animator ? animator.GetCurrentAnimatorStateInfo(0) : default;
        var clips = animator ? animator.GetCurrentAnimatorClipInfo(0) : null;
        var clip = clips != null && clips.Length != 0 && clips[0].clip ? clips[0].clip.name : "?";
        var attackState = attack == null ? "none"
            : attack.IsDone() ? "done"
            : $"running '{attack.m_attackAnimation}' {attack.m_time:0.0} s";
        var speed = animator ? animator.speed : 0f;

        Plugin.Log.LogWarning($"Stuck in an attack animation for {Time.time - _inAttackSince:0.0} s " +
                              $"(attack: {attackState}): " +
                              $"clip '{clip}', state {animState.fullPathHash}, speed {speed:0.##}, " +
                              $"last skill '{SkillCaster.LastCast}' {Time.time - SkillCaster.LastCastTime:0.0} s ago, " +
                              $"previous attack '{__instance.m_previousAttack?.m_attackAnimation}', emote '{__instance.m_emoteState}'. Aborting it.");

        // Both triggers and the speed reset are needed; the animator alone can hold the attack
        // pose with no attack object.
        attack?.Abort();
        __instance.m_zanim.SetTrigger("attack_abort");
        __instance.m_zanim.SetTrigger("emote_stop");
        if (animator) animator.speed = 1f;
        // The timers restart so the next attack is measured afresh.
        _stuckSince = -1f;
        _inAttackSince = -1f;
    }
}

/// <summary>Hotbar keys use items only when the skill bar isn't taking them (gamepad input always passes).</summary>
[HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
public static class SkillModeHotbarPatch
{
    private static bool Prefix(Player __instance)
        => __instance != Player.m_localPlayer || PadInput.Active || SkillBar.InSkillMode == SkillBar.AltHeld;
}

/// <summary>
/// Pressing an empty hotbar slot puts the hands' items away, and moves the hidden item into
/// that slot if it came from outside the hotbar row.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UseHotbarItem))]
public static class EmptyHotbarSlotPatch
{
    private static void Postfix(Player __instance, int index, bool __runOriginal)
    {
        // Skipped when a prefix blocked the original, so skill-mode presses don't stash items.
        if (!__runOriginal || __instance != Player.m_localPlayer) return;

        var knife = Assassin.OffhandKnife(__instance);
        // A held offhand knife isn't put away by an empty slot.
        if (knife != null && __instance.m_leftItem == knife) return;

        var inventory = __instance.GetInventory();
        // Hotbar slot keys are 1-based; the row is y 0. Stops when the slot is occupied or nothing
        // was hidden.
        if (inventory.GetItemAt(index - 1, 0) != null || !__instance.HideHandItems(false, true)) return;

        var hidden = __instance.m_hiddenRightItem ?? __instance.m_hiddenLeftItem;
        // An item already in the hotbar row stays where it is.
        if (hidden == null || !inventory.ContainsItem(hidden) || hidden.m_gridPos.y == 0) return;

        hidden.m_gridPos = new Vector2i(index - 1, 0);
        inventory.Changed(false, false);
    }
}

/// <summary>No interacting while Alt is held.</summary>
[HarmonyPatch(typeof(Player), nameof(Player.Interact))]
public static class AltInteractPatch
{
    private static bool Prefix() => !Input.GetKey(KeyCode.LeftAlt) && !Input.GetKey(KeyCode.RightAlt);
}

/// <summary>Skills marked free-ammo fire without using ammo up.</summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.UseAmmo))]
public static class FreeAmmoPatch
{
    private static bool Prefix(Attack __instance, ref ItemDrop.ItemData ammoItem, ref bool __result)
    {
        var tag = SkillAttacks.GetTag(__instance);
        if (tag is not { FreeAmmo: true } || __instance.m_character is not Humanoid player) return true;

        // ammo carried over from another weapon can't fire this one: take matching ammo from the
        // inventory, or the previous attack's
        var ammoType = __instance.m_weapon.m_shared.m_ammoType;
        var carried = player.GetAmmoItem();
        // Carried ammo must still be in the inventory and of this weapon's type; otherwise a
        // matching stack, then the last attack's ammo.
        if (carried == null || !player.GetInventory().ContainsItem(carried) || carried.m_shared.m_ammoType != ammoType)
            carried = player.GetInventory().GetAmmoItem(ammoType) ?? player.m_previousAttack?.m_ammoItem;
        // With no ammo at all, vanilla handles the failure.
        if (carried == null) return true;

        __instance.m_ammoItem = carried;
        ammoItem = carried;
        // Reports success without removing ammo from the inventory.
        __result = true;
        return false;
    }
}

/// <summary>Runs a skill's follow-up on the frame after its last projectile burst is fired.</summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
public static class SkillFollowUpPatch
{
    private static void Postfix(Attack __instance)
    {
        if (__instance.m_character != Player.m_localPlayer) return;
        var tag = SkillAttacks.GetTag(__instance);
        if (tag is not { OnFired: not null }) return;
        // For multi-burst attacks, waits for the final burst; a single burst fires at once.
        if (__instance.m_projectileBursts > 1 && __instance.m_projectileBurstsFired < __instance.m_projectileBursts - 1) return;  // fire after the last one

        var action = tag.OnFired;
        // Cleared before scheduling so a later burst or call can't run it twice.
        tag.OnFired = null;
        Player.m_localPlayer.StartCoroutine(NextFrame(action));
    }

    internal static System.Collections.IEnumerator NextFrame(System.Func<bool> action)
    {
        yield return null;
        action();
    }
}

/// <summary>
/// The skill cast the projectiles are coming out of. The cast's range lives on the projectile
/// itself, so the lifetime is shortened there.
/// </summary>
[HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
public static class SkillFirePatch
{
    /// <summary>The cast the current projectile is coming out of — read by the Projectile patch.</summary>
    internal static SkillHit Firing;

    private static void Prefix(Attack __instance)
        => Firing = __instance.m_character == Player.m_localPlayer ? SkillAttacks.GetTag(__instance) : null;

    /// <summary>
    /// Read synchronously by Projectile.Setup; cleared even on throw so unrelated projectiles
    /// aren't tagged.
    /// </summary>
    private static void Finalizer() => Firing = null;
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
public static class SkillProjectilePatch
{
    private static void Postfix(Projectile __instance, Vector3 velocity)
    {
        var tag = SkillFirePatch.Firing;
        if (tag == null) return;

        var speed = velocity.magnitude;
        if (tag.MaxRange > 0f && speed > 0.1f)
        {
            // Range over speed gives seconds; 30 m at 60 m/s ends the projectile after 0.5 s,
            // unless its own TTL is shorter.
            var life = tag.MaxRange / speed;
            __instance.m_ttl = __instance.m_ttl > 0f ? Mathf.Min(__instance.m_ttl, life) : life;
        }

        // projectiles that only get one chance to hit each target
        if (tag.OneHitPerProjectile && __instance.m_statusEffectHash == SkillDamage.Marker && __instance.m_originalHitData != null)
        {
            // A fresh marker per projectile, written to both places so the projectile and its hit
            // data agree.
            var hash = SkillDamage.NewOncePerTargetMarker();
            __instance.m_statusEffectHash = hash;
            __instance.m_originalHitData.m_statusEffectHash = hash;
        }

        // no item dropped or respawned where it lands, and the Knight's boomerang hit effect on top
        if (tag.NoItemDrop)
        {
            __instance.m_spawnItem = null;
            __instance.m_respawnItemOnHit = false;
            __instance.m_hitEffects = SkillAttacks.Combine(__instance.m_hitEffects, KnightVisuals.Effect(KnightVisuals.BoomerangHit));
        }
    }
}

/// <summary>
/// The Hunter's Blitz arrow: the local player's ordinary (non-skill) bow hits on creatures.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class AutoBlitzPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        var player = Player.m_localPlayer;
        if (player == null || hit == null || __instance == player || __instance.IsPlayer()) return;
        // Only the local player's plain bow hits on creatures; skill arrows are excluded.
        if (hit.m_skill != Skills.SkillType.Bows || SkillDamage.IsSkillHit(hit) || hit.GetAttacker() != player) return;

        Hunter.OnArrowHit(player, __instance);
    }
}

/// <summary>
/// The staff's element bonus on elemental and blood magic skill hits, read from the caster's
/// right-hand item.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class StaffElementBonusPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        if (hit == null || !SkillDamage.IsSkillHit(hit)) return;
        if (hit.m_skill != Skills.SkillType.ElementalMagic && hit.m_skill != Skills.SkillType.BloodMagic) return;

        // the staff is resolved where the hit came from: other players cast with their own, and
        // the right-hand item is read off the caster's ZDO
        if (hit.GetAttacker() is not Player caster || caster == __instance) return;
        var zdo = caster.m_nview != null && caster.m_nview.IsValid() ? caster.m_nview.GetZDO() : null;
        if (zdo == null || !Staffs.TryGetElementBonus(zdo.GetInt(ZDOVars.s_rightItem), out var element, out var bonus)) return;
        var scale = 1f + bonus;

        switch (element)
        {
            case Element.Fire: hit.m_damage.m_fire *= scale; break;
            case Element.Water: hit.m_damage.m_frost *= scale; break;
            case Element.Wind: hit.m_damage.m_lightning *= scale; break;
            case Element.Earth:
                // Earth and Holy scale only hits carrying their own marker; Poison has no bonus
                // here.
                if (hit.m_statusEffectHash == SkillDamage.EarthMarker) hit.m_damage.m_blunt *= scale;
                break;
            case Element.Holy:
                if (hit.m_statusEffectHash == SkillDamage.HolyMarker) hit.m_damage.m_spirit *= scale;
                break;
            case Element.Poison: break;
        }
    }
}

/// <summary>
/// Replaces Valheim's x2 damage modifier in RPC_Damage (the stagger bonus) with x1.4.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
public static class StaggerBonusPatch
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var apply = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyModifier), [typeof(float)]);
        var code = new List<CodeInstruction>(instructions);
        var done = false;
        for (var i = 0; i + 1 < code.Count; i++)
        {
            // Each ldc.r4 2 immediately followed by an ApplyModifier(float) call is rewritten.
            if (code[i].opcode == OpCodes.Ldc_R4 && (float)code[i].operand == 2f
                && code[i + 1].Calls(apply))
            {
                code[i].operand = 1.4f;
                done = true;
            }
        }
        if (!done) Plugin.Log.LogWarning("StaggerBonusPatch: Valheim's stagger bonus not found, it stays ×2");
        return code;
    }
}

/// <summary>
/// Thief's evasion: a damaging hit from a non-player attacker on the local Thief may miss.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
public static class ThiefEvadePatch
{
    /// <summary>
    /// Runs first so a miss skips other patches and the damage entirely.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(Character __instance, HitData hit)
    {
        if (__instance is not Player player || player != Player.m_localPlayer || !Thief.IsThief(player) || hit.GetTotalDamage() <= 0f) return true;

        // only creatures — damage without an attacker or from players is left alone
        if (hit.GetAttacker() is not { } attacker || attacker.IsPlayer()) return true;
        // Random.value is in [0, 1]; a chance of 0.25 misses about a quarter of hits.
        if (UnityEngine.Random.value >= Thief.EvadeChance(player)) return true;

        DamageText.instance.ShowText(DamageText.TextType.Normal, hit.m_point, "Miss", true);
        return false;
    }
}

/// <summary>Valheim's own attack animation speed: a skill's, with the attack speed bonuses on top.</summary>
[HarmonyPatch(typeof(CharacterAnimEvent), nameof(CharacterAnimEvent.CustomFixedUpdate))]
public static class SkillAnimSpeedPatch
{
    private static void Postfix(CharacterAnimEvent __instance)
    {
        if (__instance.m_character is not Player player || player != Player.m_localPlayer || __instance.m_pauseTimer > 0f) return;
        var attack = player.m_currentAttack;
        if (attack == null || attack.IsDone() || !player.InAttack()) return;
        var tag = SkillAttacks.GetTag(attack);
        // A tag with a speed of 0 or less leaves that speed unset, and the bonuses below skip it.
        var speed = tag != null ? tag.AnimSpeed : Knight.QuickenSpeedFor(attack.m_weapon);
        // Increase AGI's attack speed
        var agi = tag == null || tag.AnimSpeed > 0f ? Acolyte.AgiAttackSpeed(AcolyteBuffs.Level(player, "increase_agi")) : 0f;
        // With no base speed, bonuses apply to 1; AGI multiplies separately from the summed
        // bonuses below.
        if (agi > 0f) speed = (speed > 0f ? speed : 1f) * (1f + agi);
        // Adrenaline Rush, only for the weapons it applies to
        var rush = (tag == null || tag.AnimSpeed > 0f) && Blacksmith.RushWeapon(attack.m_weapon)
            ? Blacksmith.AdrenalineSpeed(AcolyteBuffs.Level(player, "adrenaline_rush")) : 0f;
        var forged = tag == null || tag.AnimSpeed > 0f ? Forging.PowerOf(attack.m_weapon, Forging.Power.Aspd) : 0f;
        var passives = Passives.AttackSpeed(player, attack.m_weapon, tag != null);
        var osiris = tag == null || tag.AnimSpeed > 0f ? Items.OsirisItems.AttackSpeed(player) : 0f;
        // Summed bonuses multiply together; for example, 0.1 + 0.15 on a base of 1.2 gives 1.5.
        if (rush + forged + passives + osiris > 0f) speed = (speed > 0f ? speed : 1f) * (1f + rush + forged + passives + osiris);
        // A speed of 0 leaves the animator untouched.
        if (speed > 0f) __instance.m_animator.speed = speed;
    }
}

/// <summary>A hidden Thief can't be sensed.</summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSenseTarget), [typeof(Character), typeof(bool)])]
public static class HiddenSensePatch
{
    private static void Postfix(Character target, ref bool __result)
    {
        // Only clears a positive result; never makes a target sensed.
        if (__result && Thief.IsHidden(target)) __result = false;
    }
}

/// <summary>A hidden Thief can't be seen.</summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanSeeTarget), [typeof(Character)])]
public static class HiddenSeePatch
{
    private static void Postfix(Character target, ref bool __result)
    {
        if (__result && Thief.IsHidden(target)) __result = false;
    }
}

/// <summary>A hidden Thief can't be heard.</summary>
[HarmonyPatch(typeof(BaseAI), nameof(BaseAI.CanHearTarget), [typeof(Character)])]
public static class HiddenHearPatch
{
    private static void Postfix(Character target, ref bool __result)
    {
        if (__result && Thief.IsHidden(target)) __result = false;
    }
}
