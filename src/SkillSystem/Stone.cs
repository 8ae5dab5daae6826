using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
///     Stone Curse: the end time is kept in the target's replicated ZDO. A creature stops its attack and movement
///     and is frozen; players, bosses and undead are immune to a cast, big creatures are held for half the time.
/// </summary>
public static class Stone
{
    /// <summary>
    /// matched by prefix, so variants of these names count too
    /// </summary>
    private static readonly string[] BigCreatures =
        { "Troll", "Abomination", "Lox", "Gjall", "StoneGolem", "Serpent", "Morgen" };

    private const string ZdoKey = "RO_StoneUntil";
    public const string CastSound = "data\\wav\\effect\\magician_storncurse_a.wav";
    public const string StoneSound = "data\\wav\\effect\\magician_storncurse_b.wav";

    public static bool IsPetrified(Character c) => RemainingSeconds(c) > 0f;

    public static float RemainingSeconds(Character c)
    {
        var zdo = c && c.m_nview ? c.m_nview.GetZDO() : null;
        if (zdo == null || ZNet.instance == null) return 0f;
        long until = zdo.GetLong(ZdoKey, 0L);
        // 0 means never petrified, apart from a time that has passed
        if (until == 0L) return 0f;
        return Mathf.Max(0f, (float)new System.TimeSpan(until - ZNet.instance.GetTime().Ticks).TotalSeconds);
    }

    /// <summary>
    /// undead are immune, as read from the creature's base element
    /// </summary>
    public static bool IsImmune(Character c) => c is Player || c.IsBoss() || SkillDamage.BaseElementOf(c) == Element.Undead;

    /// <summary>self-cast path for players. Called on the caster's client; the ZDO is replicated to everyone.</summary>
    public static void ApplyPlayer(Player p, float seconds)
    {
        // a player already stone is not extended by a recast
        if (!p.m_nview || !p.m_nview.IsOwner() || p.IsDead() || IsPetrified(p)) return;
        // the view is added so this player shows the tint on every client that reads the ZDO
        if (!p.GetComponent<StoneView>()) p.gameObject.AddComponent<StoneView>();
        p.m_nview.GetZDO().Set(ZdoKey, ZNet.instance.GetTime().Ticks + System.TimeSpan.FromSeconds(seconds).Ticks);
        p.FreezeFrame(seconds);
        p.Message(MessageHud.MessageType.Center, "You are turned to stone!");
    }

    /// <summary>cast path for creatures. A no-op where the creature isn't owned (Character.m_nview.IsOwner check).</summary>
    public static void TryApply(Character c, float seconds, Player attacker)
    {
        // only the owner applies, so the attacker's messages show only when the attacker's client
        // owns the creature
        if (!c.m_nview.IsOwner() || c.IsDead()) return;
        string name = Localization.instance.Localize(c.m_name);
        if (IsImmune(c))
        {
            if (attacker) attacker.Message(MessageHud.MessageType.TopLeft, $"{name} can't be petrified");
            return;
        }

        // a petrified creature is never extended, unlike a stun
        if (IsPetrified(c))
        {
            if (attacker) attacker.Message(MessageHud.MessageType.TopLeft, $"{name} is already stone ({RemainingSeconds(c):0.0} s left)");
            return;
        }

        string prefab = Utils.GetPrefabName(c.gameObject);
        foreach (string big in BigCreatures)
        {
            // only the first matching name halves the time, so the cut is never doubled
            if (!prefab.StartsWith(big)) continue;
            seconds *= 0.5f;
            break;
        }

        c.m_nview.GetZDO().Set(ZdoKey, ZNet.instance.GetTime().Ticks + System.TimeSpan.FromSeconds(seconds).Ticks);
        // the running attack is stopped and cleared, so it doesn't land while the creature is
        // stone
        if (c is Humanoid h && h.m_currentAttack != null)
        {
            h.m_currentAttack.Stop();
            h.m_currentAttack = null;
        }

        c.GetBaseAI()?.StopMoving();
        // FreezeFrame holds the animation for the same span as the ZDO timer
        c.FreezeFrame(seconds);
        if (attacker) attacker.Message(MessageHud.MessageType.TopLeft, $"{name} petrified for {seconds:0.0} s");
    }
}
