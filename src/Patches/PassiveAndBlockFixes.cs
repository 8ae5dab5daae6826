using System.Reflection.Emit;
using HarmonyLib;
using RagnarokJobs.Creatures;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Patches;

/// <summary>
/// Hits from RO bosses and mobs flagged for RO defence use RO's armour formula, damage * 100 / (100 + armour), in place
/// of Valheim's armour reduction. Every other hit keeps Valheim's reduction.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
public static class RoDefencePatch
{
    /// <summary>
    /// The armour value at which damage is halved: 100 armour gives 100 / 200, so half damage.
    /// </summary>
    public const float Half = 100f;

    private static System.Collections.Generic.IEnumerable<CodeInstruction> Transpiler(
        System.Collections.Generic.IEnumerable<CodeInstruction> instructions)
    {
        var applyArmor = AccessTools.Method(typeof(HitData), nameof(HitData.ApplyArmor), [typeof(float)]);
        var armour = AccessTools.Method(typeof(RoDefencePatch), nameof(Armour));
        var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
        // Only the first ApplyArmor call in RPC_Damage is replaced.
        int at = code.FindIndex(c => c.Calls(applyArmor));
        if (at < 0)
        {
            Plugin.Log.LogWarning("RoDefencePatch: Valheim's armour call not found: MVPs keep Valheim's armour");
            return code;
        }
        // The instance call becomes a static call; the HitData and armour already on the stack
        // become Armour's two arguments.
        code[at].opcode = OpCodes.Call;
        code[at].operand = armour;
        return code;
    }

    private static void Armour(HitData hit, float armour)
    {
        var attacker = hit.GetAttacker();
        var def = attacker ? RoMobs.Of(attacker) : null;
        if (def is null || (!def.Boss && !def.RoDefence))
        {
            hit.ApplyArmor(armour);
            return;
        }
        // Zero or negative armour leaves RO-mob damage unchanged.
        if (armour > 0f)
        {
            hit.m_damage.Modify(Half / (Half + armour));
        }
    }
}

/// <summary>
/// Skill hits from RO mobs scale with the mob's level, using Valheim's own level damage factor.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class RoMobStarPatch
{
    /// <summary>An attack used only to run Valheim's level damage factor for a given character.</summary>
    private static readonly Attack Probe = new();

    private static void Prefix(HitData hit)
    {
        if (hit is null || !SkillDamage.IsSkillHit(hit))
        {
            return;
        }
        // only RO mobs, never players
        if (hit.GetAttacker() is not Humanoid mob || mob.IsPlayer() || RoMobs.Of(mob) is null)
        {
            return;
        }
        // One shared Attack is reused for every hit, so this relies on the Damage prefixes running
        // one at a time.
        Probe.m_character = mob;
        hit.m_damage.Modify(Probe.GetLevelDamageFactor());
    }
}

/// <summary>
/// RO mobs' magic and ranged resistance: the matching share is taken off magic or ranged damage they receive.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class RoMobResistPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        if (hit is null || __instance.IsPlayer())
        {
            return;
        }
        var def = RoMobs.Of(__instance);
        if (def is null || (def.MagicResist <= 0f && def.RangedResist <= 0f))
        {
            return;
        }
        // Magic takes priority: a hit counts against only one resistance, never both.
        bool magic = hit.m_skill is Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic;
        bool ranged = hit.m_ranged || hit.m_skill is Skills.SkillType.Bows or Skills.SkillType.Crossbows;
        if (magic)
        {
            // A resistance of 0.3 leaves 70% of the damage.
            hit.m_damage.Modify(1f - def.MagicResist);
        }
        else if (ranged)
        {
            hit.m_damage.Modify(1f - def.RangedResist);
        }
    }
}
