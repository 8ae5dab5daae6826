/*
 * Harmony patches scale damage by Acolyte and Priest skills and buffs. A prefix on
 * Character.RPC_Damage changes a hit before it lands. If the local player is hit by a warded
 * attacker, Divine Protection and Sacramenti cut the damage. Hits on creatures are raised by Lex
 * Aeterna and the Valkyrie mark, and player hits on unholy creatures also get Demon Bane and
 * Signum. A postfix on Attack.ModifyDamage syncs Demon Bane for the local player and cuts creature
 * attacks by the attacker's Bless/Curse level.
 */
using HarmonyLib;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Patches
{
  // Acolytes take less damage from what their gods forbid.
  [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
  public static class AcolyteDamageTakenPatch
  {
    /// <summary>
    /// High priority puts this prefix ahead of normal-priority RPC_Damage prefixes, so those see
    /// the scaled damage.
    /// </summary>
    [HarmonyPriority(Priority.High)]
    private static void Prefix(Character __instance, HitData hit)
    {
      // Only the peer that owns the target's net view changes the hit, so each scaling is applied
      // once.
      if (hit == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;

      Character attacker = hit.GetAttacker();
      Player player = __instance as Player;
      if (player != null)
      {
        if (player != Player.m_localPlayer || !Acolyte.IsWarded(attacker)) return;

        int lv = SkillData.EffectiveLevel(player, "divine_protection");
        // Each cut multiplies by 1 minus a fraction, floored at zero so damage never turns
        // negative, and the two cuts stack: 0.2 and 0.1 leave 0.8 × 0.9 = 0.72.
        if (lv > 0 && Acolyte.IsAcolyte(player))
          hit.m_damage.Modify(Mathf.Max(0f, 1f - Acolyte.DivineProtection(lv)));

        int sacramenti = AcolyteBuffs.Level(player, "bs_sacramenti");
        if (sacramenti > 0)
          hit.m_damage.Modify(Mathf.Max(0f, 1f - Priest.SacramentiCut(sacramenti)));
        return;
      }

      // Creatures take more, from anyone
      if (hit.GetTotalDamage() > 0f && AcolyteBuffs.UseLexAeterna(__instance))
      {
        // Because of the short-circuit above, UseLexAeterna is only called for hits that carry
        // damage.
        hit.m_damage.Modify(2f);
        FxBuilder.Spawn(PriestVisuals.LexAeternaHit, __instance.GetTopPoint(), default(Quaternion));
      }

      if (hit.GetTotalDamage() > 0f && AcolyteBuffs.IsValkyrieMarked(__instance))
        hit.m_damage.Modify(1.3f);

      if (!(attacker is Player) || !Acolyte.IsUnholy(__instance)) return;

      // The bonuses add before one multiply: Demon Bane 0.15 plus Signum 0.1 gives ×1.25, and a
      // boost left at exactly 1 is skipped.
      float boost = 1f + Acolyte.DemonBane(Acolyte.DemonBaneLevel(attacker));
      int signum = AcolyteBuffs.SignumLevel(__instance);
      if (signum > 0) boost += Acolyte.SignumDamage(signum);
      if (boost != 1f) hit.m_damage.Modify(boost);
    }
  }

  // Demon Bane's hit bonus and Bless/Curse's creature side both start from a
  // weapon attack.
  [HarmonyPatch(typeof(Attack), nameof(Attack.ModifyDamage))]
  public static class AcolyteDamageDealtPatch
  {
    private static void Postfix(Attack __instance, HitData hitData)
    {
      Humanoid attacker = __instance.m_character;
      if (attacker == null) return;

      // Attacks by other players are left unchanged, and only creature attacks are cut by
      // Bless/Curse.
      if (attacker == Player.m_localPlayer)
      {
        Acolyte.SyncDemonBane(Player.m_localPlayer);
        return;
      }

      if (attacker.IsPlayer()) return;

      int lv = AcolyteBuffs.BlessCurseLevel(attacker);
      if (lv > 0)
        hitData.m_damage.Modify(Mathf.Max(0f, 1f - Acolyte.BlessCurse(lv)));
    }
  }
}
