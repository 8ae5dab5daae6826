using System.Collections.Generic;
using HarmonyLib;
using RagnarokJobs.Items;
using UnityEngine;

namespace RagnarokJobs.Patches;

/// <summary>
/// Unless the "Summoning staffs" option is on, the local player's summoning strikes are refused
/// with a message: a vanilla summoning staff, or an attack whose projectile or trigger spawns a creature.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
public static class SummoningStaffPatch
{
    /// <summary>Still vanilla staffs, so the block never depends on a third-party mod's names.</summary>
    private static readonly HashSet<string> Vanilla =
        ["StaffSkeleton", "StaffRedTroll", "StaffSpiritCaller", "StaffGreenRoots"];

    private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
    {
        // Returning true lets vanilla decide. Other players and creatures are never blocked here,
        // only the local player.
        if (ModConfig.SummoningStaffs.Value || __instance is not Player player || player != Player.m_localPlayer) return true;

        var weapon = player.GetCurrentWeapon();
        if (weapon == null || !IsSummon(weapon, secondaryAttack)) return true;

        player.Message(MessageHud.MessageType.Center, "Summoning staffs are turned off on this server");
        // Setting __result false with a skipped original reports the attack as not started, so no
        // stamina, eitr or animation is spent.
        __result = false;
        return false;
    }

    /// <summary>
    /// Is this a summoning staff: a vanilla one, or a summoning attack on it (a foreign staff
    /// only summons with its secondary attack).
    /// </summary>
    private static bool IsSummon(ItemDrop.ItemData weapon, bool secondary)
    {
        if (weapon.m_dropPrefab && Vanilla.Contains(weapon.m_dropPrefab.name)) return true;
        // A foreign staff's primary stroke is the mod's plain shot, so it is never counted as a
        // summon even when its projectile data would say so.
        if (!secondary && Staffs.IsForeignStaff(weapon)) return false;  // only their secondary attack summons

        var attack = secondary ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        // Either field may spawn the creature; a null attack, such as a staff without a secondary,
        // counts as no summon.
        return attack != null && (Summons(attack.m_attackProjectile) || Summons(attack.m_spawnOnTrigger));
    }

    /// <summary>Does this projectile/prefab bring a creature into the world?</summary>
    private static bool Summons(GameObject go)
    {
        if (!go) return false;

        // the spawn ability doesn't always sit on the root
        var spawner = go.GetComponentInChildren<SpawnAbility>(true);
        // A spawn list counts only if at least one entry carries a Character; props, effects and
        // null entries don't.
        if (spawner && spawner.m_spawnPrefab != null
            && System.Array.Exists(spawner.m_spawnPrefab, (GameObject s) => s && s.GetComponent<Character>()))
            return true;

        var projectile = go.GetComponent<Projectile>();
        // Follows the spawn-on-hit chain recursively. The self-reference check stops the simplest
        // loop, a projectile that spawns itself.
        return projectile && projectile.m_spawnOnHit && projectile.m_spawnOnHit != go
               && Summons(projectile.m_spawnOnHit);
    }
}

/// <summary>
/// The straight staff shot: when a player attacks with a foreign staff's first stroke, that
/// stroke is plugged with a copy of the shot, and the staff's own attack is put back once
/// the attack has started. Vanilla staffs are untouched.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
public static class StaffShotAttackPatch
{
    private static void Prefix(Humanoid __instance, bool secondaryAttack, out (ItemDrop.ItemData.SharedData, Attack) __state)
    {
        __state = default;
        // Only primary strokes by players are swapped, and only once the shot template exists.
        if (secondaryAttack || __instance is not Player || Staffs.Shot == null) return;

        var weapon = __instance.GetCurrentWeapon();
        if (!Staffs.IsForeignStaff(weapon)) return;

        // A clone, so the per-staff eitr cost and joint fix never touch the shared template.
        var shot = Staffs.Shot.Clone();
        shot.m_attackEitr = Staffs.ShotEitr(weapon);  // the staff's own cost

        // the shot's origin joint if the visual has it, otherwise the game's fallback
        if (!string.IsNullOrEmpty(shot.m_attackOriginJoint)
            && Utils.FindChild(__instance.GetVisual().transform, shot.m_attackOriginJoint) == null)
            shot.m_attackOriginJoint = "";

        // put the original attack back once the attack has started; the staff is someone else's
        // and must not stay bent out of shape
        __state = (weapon.m_shared, weapon.m_shared.m_attack);
        // Only the shared data's attack is swapped, so every item sharing this SharedData sees the
        // shot until the finalizer restores it; the original must come back even when StartAttack
        // throws.
        weapon.m_shared.m_attack = shot;
    }

    /// <summary>
    /// Runs whether StartAttack returned or threw. A default state (vanilla staff, secondary
    /// attack, non-player) has a null SharedData and restores nothing.
    /// </summary>
    private static void Finalizer((ItemDrop.ItemData.SharedData, Attack) __state)
    { if (__state.Item1 != null) __state.Item1.m_attack = __state.Item2; }
}

/// <summary>
/// Marks a charge as the straight staff shot, so it splashes where it lands (see StaffShotSplashPatch).
/// </summary>
public class StaffShot : MonoBehaviour
{
}

/// <summary>
/// When a staff shot lands, hostile creatures around the hit point, other than the one it
/// struck directly, take half its damage as a hit from the shooter. A shot that struck a
/// creature that isn't hostile splashes nothing.
/// </summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
public static class StaffShotSplashPatch
{
    /// <summary>Splash radius in metres.</summary>
    private const float Radius = 2.5f;
    /// <summary>
    /// Shared across calls and cleared per hit, so a creature whose several colliders fall inside
    /// the sphere takes the splash once.
    /// </summary>
    private static readonly HashSet<Character> Hit = [];  // OverlapSphere reports a collider per limb

    private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint)
    {
        var owner = __instance.m_owner;
        // Only the local shooter applies the splash, so a shot seen by several clients doesn't hit
        // twice.
        if (!owner || owner != Player.m_localPlayer || !__instance.GetComponent<StaffShot>()) return;

        Character struck = null;
        if (collider)
        {
            var go = Projectile.FindHitObject(collider);
            struck = go ? go.GetComponent<Character>() : null;
            // A hit on the shooter or on terrain still splashes; only a non-hostile creature
            // struck directly cancels it.
            if (struck && struck != owner && !Hostile(owner, struck)) return;  // never at a friend
        }

        var damage = __instance.m_damage;
        // Modify works on a copy of the struct, so the projectile's own damage stays whole; for
        // example, 40 fire becomes 20 in the splash.
        damage.Modify(0.5f);  // the splash carries half the charge's damage
        if (damage.GetTotalDamage() <= 0f) return;

        Hit.Clear();
        foreach (var col in Physics.OverlapSphere(hitPoint, Radius, Character.s_characterLayerMask))
        {
            var ch = col.GetComponentInParent<Character>();
            // Hit.Add is tested before Hostile, so a creature found on a later limb is skipped
            // even if it wasn't hostile.
            if (!ch || ch == struck || ch == owner || ch.IsDead() || !Hit.Add(ch) || !Hostile(owner, ch)) continue;

            var dir = ch.transform.position - hitPoint;
            dir.y = 0f;
            var hit = new HitData
            {
                m_hitCollider = col,
                m_damage = damage,
                m_point = col.ClosestPoint(hitPoint),
                m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : owner.transform.forward,
                m_ranged = true,
                m_statusEffectHash = __instance.m_statusEffectHash,
                m_skill = __instance.m_skill,
                m_hitType = HitData.HitType.PlayerHit
            };
            hit.SetAttacker(owner);
            ch.Damage(hit);
        }
    }

    /// <summary>Enemies of the owner, or creatures that can be aggravated.</summary>
    private static bool Hostile(Character owner, Character c)
        => BaseAI.IsEnemy(owner, c) || (c.GetBaseAI() is { } ai && ai && ai.IsAggravatable());
}
