using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// Thunderstorm (Wizard): a ground-targeted storm. The cast plays the staff attack without its
/// projectile, then a lightning area at the aimed point strikes once per level, each strike
/// dealing a share of MATK.
/// </summary>
public static class Thunderstorm
{
    public const float Radius = 3f;   // metres
    public const float Interval = 0.2f;
    public const float MatkPerHit = 0.4f;

    /// <summary>
    /// Levels below 1 still strike once and levels above 10 strike at most ten times.
    /// </summary>
    public static int Strikes(int lv) => Mathf.Clamp(lv, 1, 10);

    public static bool Cast(SkillContext c)
    {
        Player p = c.Player;
        float matk = SkillAttacks.Matk(p) * MatkPerHit;
        // A zero MATK means no staff is equipped, so the cast is refused before any animation
        // plays.
        if (matk <= 0f) return SkillAttacks.Fail(p, "Equip a staff to cast");
        // The target point is taken before the cast animation, so the storm lands where the player
        // aimed at cast time.
        Vector3 center = SkillAttacks.AimedGround(p, 10f);
        // Play the staff cast with no fireball projectile or effects; the damage comes from the area.
        if (!SkillAttacks.Spell(c, "StaffFireball", default, 1, 0f, null, a =>
        {
            a.m_attackType = Attack.AttackType.None;
            a.m_attackProjectile = null;
            a.m_startEffect = new EffectList();
            a.m_triggerEffect = new EffectList();
        })) return false;
        ThunderstormArea.Spawn(p, center, matk, Strikes(c.Level));
        p.RaiseSkill(Skills.SkillType.ElementalMagic);
        return true;
    }
}
