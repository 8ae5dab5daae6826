using HarmonyLib;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Patches
{
  // Pneuma's field stops physical projectiles
  [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
  public static class ProjectilePneumaPatch
  {
    private static bool Prefix(Projectile __instance, ZNetView ___m_nview, Character ___m_owner)
    {
      // Checked cheaply first so projectiles run normally while no field exists; only the owner
      // removes the projectile.
      if (PneumaField.Active.Count == 0 || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return true;
      if (___m_owner == null) return true;

      // Tamed creatures count as the player's side for which fields stop them.
      bool fromPlayer = ___m_owner.IsPlayer() || ___m_owner.IsTamed();
      if (!PneumaField.Covers(__instance.transform.position, fromPlayer)
          || !SkillDamage.IsPhysicalShot(__instance, fromPlayer)) return true;

      // Returning false skips the projectile's own update this frame, since it is now destroyed.
      ___m_nview.Destroy();
      return false;
    }
  }

  // With a knife in the left hand, attacks go through the dual-wield swing
  [HarmonyPatch(typeof(Humanoid), "StartAttack")]
  public static class DualWieldAttackPatch
  {
    private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
    {
      Player player = __instance as Player;
      if (player == null || Assassin.LeftKnife(player) == null) return true;

      // The original is skipped in every case once a left knife is held; blocked states report no
      // attack started.
      __result = false;
      // A queued chain may start while attacking; all other busy states block the swing.
      if ((player.InAttack() && !player.HaveQueuedChain()) || player.InDodge() || !player.CanMove()
          || player.IsKnockedBack() || player.IsStaggering() || player.InMinorAction()) return false;

      __result = Assassin.StartDualAttack(player, secondaryAttack, false);
      return false;
    }
  }

  // A knife in each hand uses the knives stance
  [HarmonyPatch(typeof(Humanoid), "SetupAnimationState")]
  public static class DualWieldStancePatch
  {
    private static void Postfix(Humanoid __instance)
    {
      if (__instance is Player player && Assassin.LeftKnife(player) != null)
        player.SetAnimationState(ItemDrop.ItemData.AnimationState.Knives);
    }
  }

  // A left-hand swing's hit rides the right hand's RPC but counts its own
  // weapon's skill
  [HarmonyPatch(typeof(Character), "Damage")]
  public static class DualWieldHitPatch
  {
    /// <summary>
    /// Runs before the other Damage prefixes, so the left-hand hit is settled before they see it.
    /// </summary>
    [HarmonyPriority(Priority.VeryHigh)]
    private static void Prefix(Character __instance, HitData hit)
    {
      if (hit != null) Assassin.SendLeftHit(__instance, hit);
    }
  }

  // The second knife saves as unequipped and is set back on afterwards
  [HarmonyPatch(typeof(Player), nameof(Player.Save))]
  public static class DualWieldSavePatch
  {
    private static void Prefix(Player __instance, out ItemDrop.ItemData __state)
    {
      __state = Assassin.LeftKnife(__instance);
      // The left knife is unequipped only for the save; the postfix always equips it again.
      if (__state != null) __state.m_equipped = false;
    }

    private static void Postfix(ItemDrop.ItemData __state)
    {
      if (__state != null) __state.m_equipped = true;
    }
  }

  // Equipping a knife can put it in the left hand
  [HarmonyPatch(typeof(Player), nameof(Player.ToggleEquipped))]
  public static class DualWieldUseKnifePatch
  {
    private static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result)
    {
      if (!Assassin.UseKnife(__instance, item)) return true;
      __result = true;
      return false;
    }
  }

  // Dagger attacks scale their stamina cost by the knife passive
  [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
  public static class KatarStaminaPatch
  {
    private static void Postfix(Attack __instance, ref float __result)
    {
      // Zero and negative costs are left alone.
      if (__result <= 0f) return;
      Player p = __instance.m_character as Player;
      if (p == null || p != Player.m_localPlayer || !SkillAttacks.IsDagger(__instance.m_weapon)) return;
      __result *= Passives.KnifeStaminaFactor(p);
    }
  }

  // While Enchant Poison is up, the local player's hits carry poison
  [HarmonyPatch(typeof(Character), "Damage")]
  public static class EnchantPoisonPatch
  {
    /// <summary>
    /// Low priority lets other Damage prefixes adjust the hit before poison is added.
    /// </summary>
    [HarmonyPriority(Priority.Low)]
    private static void Prefix(HitData hit)
    {
      if (hit == null || !Buffs.IsActive("enchant_poison")
          || Player.m_localPlayer == null || hit.GetAttacker() != Player.m_localPlayer) return;

      // Magic hits are left alone
      if (hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic) return;
      Assassin.EnchantHit(hit);
    }
  }

  // Cloaked players move at the cloak speed
  [HarmonyPatch(typeof(SEMan), "ApplyStatusEffectSpeedMods")]
  public static class CloakSpeedPatch
  {
    private static void Postfix(SEMan __instance, ref float speed)
    {
      Player p = __instance.m_character as Player;
      if (p != null && Thief.IsCloaked(p)) speed *= Assassin.CloakSpeed(Thief.CloakLevel);
    }
  }

  // Poison React answers hits the local player takes
  [HarmonyPatch(typeof(Character), "RPC_Damage")]
  public static class PoisonReactPatch
  {
    private static void Postfix(Character __instance, HitData hit)
    {
      if (!(__instance is Player p) || p != Player.m_localPlayer || hit == null) return;
      if (!Buffs.IsActive("poison_react")) return;
      Assassin.OnHitTaken(p, hit);
    }
  }
}
