/*
 * Stores a stun as an end time in the creature's ZDO, written only by the ZDO's owner and read
 * back on any client through RemainingSeconds. TryApply turns players and bosses away with a
 * message to the attacker, halves the time for big creatures and keeps a longer stun already
 * running. Otherwise it stops the creature's current attack and movement.
 */
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
///     Stun: the end time is kept in the creature's replicated ZDO. Players and bosses are immune, big creatures
///     are stunned for half the time, and a stun is never shortened by a later one.
/// </summary>
public static class Stun
{
    public const string Sound = "data\\wav\\effect\\_stun.wav";

    /// <summary>10% per level above 5</summary>
    public static float BashChance(int lv) => Mathf.Max(0, lv - 5) * 0.1f;

    /// <summary>
    /// Only loads the stun sound once vanilla prefabs are ready.
    /// </summary>
    public static void Register() => VanillaPrefabs.WhenReady(() => RoClientAudio.Get(Sound));

    private static readonly string[] BigCreatures = { "Troll", "Abomination", "Lox", "Gjall", "StoneGolem", "Serpent", "Morgen" };
    private const string ZdoKey = "RO_StunnedUntil";
    /// <summary>
    /// A default length; TryApply takes its own seconds argument.
    /// </summary>
    public const float Seconds = 2.5f;

    public static bool IsStunned(Character c) => RemainingSeconds(c) > 0f;

    public static float RemainingSeconds(Character c)
    {
        // A missing ZDO, no ZNet or an unset key gives 0, and an end time in the past is clamped
        // to 0 rather than going negative.
        var zdo = c && c.m_nview ? c.m_nview.GetZDO() : null;
        if (zdo == null || ZNet.instance == null) return 0f;
        long until = zdo.GetLong(ZdoKey, 0L);
        if (until == 0L) return 0f;
        return Mathf.Max(0f, (float)new System.TimeSpan(until - ZNet.instance.GetTime().Ticks).TotalSeconds);
    }

    public static void TryApply(Character c, float seconds, Player attacker)
    {
        if (!c.m_nview.IsOwner() || c.IsDead()) return;
        string name = Localization.instance.Localize(c.m_name);
        if (c is Player || c.IsBoss())
        {
            if (attacker) attacker.Message(MessageHud.MessageType.TopLeft, $"{name} can't be stunned");
            return;
        }

        string prefab = Utils.GetPrefabName(c.gameObject);
        foreach (string big in BigCreatures)
        {
            // A prefix match, so any prefab name starting with Troll counts; 2.5 s becomes 1.25 s,
            // and the break keeps it from being halved twice.
            if (!prefab.StartsWith(big)) continue;
            seconds *= 0.5f;
            break;
        }

        long until = ZNet.instance.GetTime().Ticks + System.TimeSpan.FromSeconds(seconds).Ticks;
        ZDO zdo = c.m_nview.GetZDO();
        // A running stun that ends later is kept, with no message and no attack stop; an equal or
        // earlier one is replaced.
        if (zdo.GetLong(ZdoKey, 0L) > until) return;
        zdo.Set(ZdoKey, until);

        if (c is Humanoid h && h.m_currentAttack != null)
        {
            // The attack underway is stopped and cleared, so the creature does not carry on with
            // it while stunned.
            h.m_currentAttack.Stop();
            h.m_currentAttack = null;
        }

        c.GetBaseAI()?.StopMoving();
        // Reports the time after any halving, with at most one decimal.
        if (attacker) attacker.Message(MessageHud.MessageType.TopLeft, $"{name} stunned for {seconds:0.#} s");
    }
}
