using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>movement slow, kept in the creature's replicated ZDO</summary>
public static class Slow
{
    private const string UntilKey = "RO_SlowUntil";
    private const string FractionKey = "RO_SlowFraction";

    public static float Fraction(Character c)
    {
        ZDO zdo = c && c.m_nview ? c.m_nview.GetZDO() : null;
        if (zdo == null || ZNet.instance == null) return 0f;
        // an expired slow reads as 0 even though the fraction stays stored; times are server
        // ticks, so every client agrees on the expiry
        return ZNet.instance.GetTime().Ticks >= zdo.GetLong(UntilKey, 0L) ? 0f : zdo.GetFloat(FractionKey, 0f);
    }

    /// <summary>players are never slowed, bosses take half the slow</summary>
    public static void Apply(Character c, float fraction, float seconds)
    {
        // only the ZDO owner writes, so other clients never race on the keys
        if (!c.m_nview.IsOwner()) return;
        if (c is Player) return;
        // a boss hit with 0.4 is slowed by 0.2
        if (c.IsBoss()) fraction *= 0.5f;
        ZDO zdo = c.m_nview.GetZDO();
        long until = ZNet.instance.GetTime().Ticks + System.TimeSpan.FromSeconds(seconds).Ticks;

        // only ever strengthened or refreshed, never weakened by a lesser cast
        float current = Fraction(c);
        // a weaker slow is ignored while a stronger one lasts; the 0.001 margin keeps float noise
        // from counting as stronger
        if (current > fraction + 0.001f) return;
        zdo.Set(FractionKey, fraction);
        // the end time is moved when the fraction changes, or extended when the new end is later,
        // so an equal recast never cuts a running slow short
        if (Mathf.Abs(current - fraction) > 0.001f || zdo.GetLong(UntilKey, 0L) < until) zdo.Set(UntilKey, until);
    }
}
