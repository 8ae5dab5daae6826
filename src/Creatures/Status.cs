using System.Linq;
using UnityEngine;
using HarmonyLib;
using RagnarokJobs.SkillSystem;

namespace RagnarokJobs.Creatures
{
  // Dispell: the local player's acolyte buffs and other skill buffs are
  // stripped, and the player is told so.
  public class SE_RoDispell : StatusEffect
  {
    public override void Setup(Character character)
    {
      base.Setup(character);
      // Only the local player is stripped, so each client strips only its own player.
      if (!(character is Player player) || player != Player.m_localPlayer) return;
      SEMan see = player.GetSEMan();
      // The list is copied first because removing effects while walking the live list would change
      // it mid-loop.
      foreach (AcolyteBuff buff in see.GetStatusEffects().OfType<AcolyteBuff>().ToList())
        see.RemoveStatusEffect(buff, true);
      Buffs.Dispel(player);
      player.Message(MessageHud.MessageType.TopLeft, "Dispell: your buffs are stripped away");
    }
  }

  // Energy Drain: the owning player loses 40 eitr and is told so.
  public class SE_RoEnergyDrain : StatusEffect
  {
    public override void Setup(Character character)
    {
      base.Setup(character);
      // Only the player's owner drains eitr, so the drain happens once and not on every client.
      if (!(character is Player player) || !player.m_nview || !player.m_nview.IsOwner()) return;
      player.UseEitr(RoNpcSkills.EnergyDrainEitr);
      player.Message(MessageHud.MessageType.TopLeft, "Energy Drain: your eitr is drunk away");
    }
  }

  // Assumptio for NPCs: while an NPC's ro_assumptio_until holds, it takes
  // half damage.
  [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
  public static class RoAssumptioPatch
  {
    /// <summary>
    /// Running first means later prefixes on the same call see the already halved damage.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(Character __instance, HitData hit)
    {
      if (hit == null || __instance is Player) return;
      // Only the owner halves the hit, so it is applied once.
      if (!__instance.m_nview || !__instance.m_nview.IsOwner()) return;
      if (RoNpcSkills.Active(__instance, "ro_assumptio_until"))
        hit.m_damage.Modify(RoNpcSkills.AssumptioTaken);
    }
  }

  // Reflect for NPCs: while an NPC's ro_reflect_until holds, a melee
  // attacker takes 30% of the hit back.
  [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
  public static class RoReflectShieldPatch
  {
    private static void Postfix(Character __instance, HitData hit)
    {
      if (hit == null || hit.m_ranged || __instance is Player) return;
      // Hits flagged by the belt's own reflect are skipped, so two reflects don't feed each other.
      if (Items.OrcLordBeltReflectPatch.SkillHit) return;
      if (!RoNpcSkills.Active(__instance, "ro_reflect_until")) return;
      Character attacker = hit.GetAttacker();
      if (!attacker || attacker == __instance || attacker.IsDead()) return;
      float back = hit.GetTotalDamage() * RoNpcSkills.ReflectShare;
      // Rebounds under half a point are dropped. For example, a 1.5 hit gives 0.45 and nothing
      // comes back.
      if (back < 0.5f) return;
      Vector3 dir = attacker.transform.position - __instance.transform.position;
      dir.y = 0f;
      HitData rebound = new HitData
      {
        m_point = attacker.GetCenterPoint(),
        m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : __instance.transform.forward,
        m_ranged = true // one reflect deep: the rebound cannot reflect again
      };
      rebound.m_damage.m_damage = back;
      rebound.SetAttacker(__instance);
      attacker.Damage(rebound);
    }
  }
}
