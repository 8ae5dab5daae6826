using System;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

// Freeze: the end time lives on the ZDO, and FreezeFrame holds the character
// in place. Big creatures stay frozen half as long; players at most
// PlayerSeconds.
public static class Freeze
{
    const string ZdoKey = "RO_FrozenUntil";
    // Set once the first hit cracks the ice: the remaining ice moves to
    // ShatterDelay from that moment.
    const string CrackedKey = "RO_FrozenCracked";

    // Seconds a cracked creature stays frozen after the hit that cracked it.
    public const float ShatterDelay = 1.5f;

    public static bool KeepOnHit;

    // The longest freeze on a player.
    public const float PlayerSeconds = 1.5f;

    public static void Break(Character c) // a hit landed on the ice
    {
        if (!c.m_nview.IsOwner() || !IsFrozen(c)) return;
        ZDO z = c.m_nview.GetZDO();
        // Only the first hit shortens the ice; later hits cannot keep pushing the end time
        // forward.
        if (z.GetBool(CrackedKey)) return; // already cracked
        z.Set(CrackedKey, true);
        if (c is Player)
        { // a player's ice ends almost at once
            // ZDO time is in ticks of the server clock, so the end time reads the same on every
            // peer: now plus 0.1 s.
            z.Set(ZdoKey, ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(0.1f).Ticks);
            c.FreezeFrame(0.1f);
        }
        else
        {
            z.Set(ZdoKey, ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(ShatterDelay).Ticks);
            c.FreezeFrame(ShatterDelay);
        }
    }

    public static bool IsFrozen(Character c) => RemainingSeconds(c) > 0f;

    public static float RemainingSeconds(Character c)
    {
        ZDO z = c && c.m_nview ? c.m_nview.GetZDO() : null;
        if (z == null || ZNet.instance == null) return 0f;
        long until = z.GetLong(ZdoKey, 0);
        if (until == 0) return 0f;
        // A past end time clamps to 0, so a stale key reads as not frozen without being cleared.
        return Mathf.Max(0f, (float)new TimeSpan(until - ZNet.instance.GetTime().Ticks).TotalSeconds);
    }

    // Players, bosses and Undead creatures cannot be frozen through TryApply.
    public static bool IsImmune(Character c) => c is Player || c.IsBoss()
        || SkillDamage.BaseElementOf(c) == Element.Undead;

    // Applies the freeze and reports the outcome to the attacker, when there
    // is one.
    public static float TryApply(Character c, float seconds, Player attacker)
    {
        float got = TryApply(c, seconds);
        if (attacker != null)
        {
            string name = Localization.instance.Localize(c.m_name);
            attacker.Message(MessageHud.MessageType.TopLeft,
                got > 0f ? $"{name} frozen for {got:0.0} s"
                : IsImmune(c) ? name + " can't be frozen"
                : $"{name} is already frozen ({RemainingSeconds(c):0.0} s left)");
        }
        return got;
    }

    // Only on the target's owner copy, and never over an active freeze.
    public static float TryApply(Character c, float seconds)
    {
        // Only the owner writes the ZDO, so non-owners return 0 instead of racing the owner's
        // values.
        if (seconds <= 0f || !c.m_nview.IsOwner() || IsImmune(c) || IsFrozen(c)) return 0f;
        // Big creatures stay frozen half as long.
        string name = Utils.GetPrefabName(c.gameObject);
        foreach (string big in BigCreatures)
            if (name.StartsWith(big))
            {
                seconds *= 0.5f;
                break;
            }
        return Apply(c, seconds);
    }

    public static float TryApplyPlayer(Player p, float seconds)
    {
        // Players skip IsImmune, which would refuse every Player, and get their own cap instead.
        if (seconds <= 0f || !p.m_nview.IsOwner() || p.IsDead() || IsFrozen(p)) return 0f;
        // The view is added once per player; a second freeze reuses it.
        if (!p.GetComponent<FreezeView>())
            p.gameObject.AddComponent<FreezeView>(); // the crystal cage, player owner copy
        seconds = Apply(p, Mathf.Min(seconds, PlayerSeconds));
        RagnarokJobs.Plugin.Log.LogInfo($"{p.GetPlayerName()} frozen for {seconds:0.0} s");
        return seconds;
    }

    static readonly string[] BigCreatures =
        { "Troll", "Abomination", "Lox", "Gjall", "StoneGolem", "Serpent", "Morgen" };

    static float Apply(Character c, float seconds)
    {
        c.m_nview.GetZDO().Set(ZdoKey, ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(seconds).Ticks);
        // Without clearing, a crack left from the last freeze would make Break ignore the first
        // hit of this one.
        c.m_nview.GetZDO().Set(CrackedKey, false); // a fresh freeze: the crack resets
        // An attack in progress is stopped.
        if (c is Humanoid h && h.m_currentAttack != null)
        {
            h.m_currentAttack.Stop();
            h.m_currentAttack = null;
        }
        c.GetBaseAI()?.StopMoving(); // a walk already underway would outlast the freeze
        // FreezeFrame alone does not stop a queued move, hence the StopMoving above.
        c.FreezeFrame(seconds);
        return seconds;
    }
}

// Owner-side freeze look: the crystal cage around the body and an ice tint on
// its materials while frozen. The cage shatters when the ice ends.
public class FreezeView : MonoBehaviour
{
    // The ice tint.
    static readonly Color IceColor = new Color(0.55f, 0.8f, 1f);
    static readonly Color IceGlow = new Color(0.12f, 0.3f, 0.5f);

    Character _character;
    bool _shown;
    float _nextCheck;
    FrozenShell _shell; // the crystal cage, while frozen
    void Awake() => _character = GetComponent<Character>();

    void Update()
    {
        if (!_character || Time.time < _nextCheck) return;
        // Polled every 0.1 s rather than per frame; the cage and tint lag the ZDO by at most that.
        _nextCheck = Time.time + 0.1f; // the zdo flag changes once per freeze
        bool frozen = Freeze.IsFrozen(_character) && !_character.IsDead();
        if (frozen != _shown) Show(frozen);
    }

    void OnDestroy()
    {
        _shell = null; // destroyed with the creature or on a view teardown
        // MaterialMan may already be gone on scene teardown, in which case the tint reset is
        // skipped.
        if (_shown && MaterialMan.instance != null) Show(false);
    }

    // Frozen: the crystal cage and the ice tint; thawed: the cage shatters
    // and the tint is reset.
    void Show(bool frozen)
    {
        _shown = frozen;
        if (frozen) _shell = FreezeVisuals.Show(_character);
        else if (_shell)
        {
            FreezeVisuals.Shatter(_shell);
            _shell = null;
        }
        GameObject body = _character.GetVisual();
        GameObject target = body ? body : _character.gameObject;
        if (frozen)
        {
            MaterialMan.instance.SetValue(target, ShaderProps._Color, IceColor, false);
            MaterialMan.instance.SetValue(target, ShaderProps._EmissionColor, IceGlow, false);
        }
        else
        {
            MaterialMan.instance.ResetValue(target, ShaderProps._Color);
            MaterialMan.instance.ResetValue(target, ShaderProps._EmissionColor);
        }
    }
}
