using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// Sight: a timed self-buff that summons one glowing wisp following the caster for as long
/// as the buff lasts.
/// </summary>
public static class Sight
{
    public const float Seconds = 180f;
    private static SightWisp _current;

    public static void End(Player p)
    {
        // The wisp is only dismissed when it follows this player, so another's wisp is left alone.
        Buffs.Stop("sight");
        if (_current && _current.Follows(p)) _current.Dismiss();
        _current = null;
    }

    public static bool Cast(SkillContext c)
    {
        Player p = c.Player;
        if (!SpellVisuals.SightWisp) return SkillAttacks.Fail(p, "Sight's wisp is missing");
        SkillAttacks.PayCosts(c);

        Buffs.Start("sight", c.Level, Seconds);
        // A wisp already following the caster is reused and its time renewed, so recasting never
        // stacks wisps.
        if (!_current || !_current.Follows(p))
            _current = Object.Instantiate(SpellVisuals.SightWisp, p.GetCenterPoint() + p.transform.forward * 0.5f, Quaternion.identity)
                .GetComponent<SightWisp>();
        if (_current) _current.Bind(p, Seconds);
        return true;
    }
}
