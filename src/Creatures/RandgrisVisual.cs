using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>
///     Randgris — sounds for her thrusts, her summon and her wing beats. Gait, emotes and the
///     hurt are the shared mob motion.
/// </summary>
public class RandgrisVisual : RoMobVisual
{
    private const float ThrustSound = 0.2f;

    private RandgrisBody _body;
    private float _lastPhase;

    protected override float AttackTime => 0.8f;
    protected override float HurtTime => 0.5f;

    /// <summary>
    /// The body may sit above or below the visual in the hierarchy, so both directions are
    /// searched.
    /// </summary>
    protected override void Build() => _body = GetComponentInParent<RandgrisBody>()
                                               ?? GetComponentInChildren<RandgrisBody>();

    public override void Signal(string name)
    {
        // Matches the "ro_summon" signal, sent when she calls her valkyries.
        if (name == "ro_summon") Play("attack2", 1f); // she reaches out for them
    }

    protected override void Pose(float dt)
    {
        // the thrust sounds partway into the strike
        if (Crossed(AttackT, dt, ThrustSound)) Play("attack", 0.9f);

        // one sound per wing beat
        if (!_body) return;
        var p = _body.Phase;
        // The phase only falls when it wraps past 1, so this plays exactly once per beat.
        if (p < _lastPhase) Play("move", 0.4f);
        _lastPhase = p;
    }
}
