using UnityEngine;
namespace RagnarokJobs.Creatures;

/// <summary>Osiris keeps the template's animation. This visual only adds sounds: one on the summon
/// signal, one on each attack strike, and footsteps while walking.</summary>
public class OsirisVisual : RoMobVisual
{
    /// <summary>
    /// Distance walked since the last step sound, reset to half a stride whenever Osiris stops so
    /// the first step after starting sounds after about 0.65 m.
    /// </summary>
    private float _walked;
    private const float StrikeSound = 0.15f, Stride = 1.3f;

    protected override float AttackTime => 0.5f;
    protected override float HurtTime => 0.5f;
    protected override void Build() { }

    /// <summary>Plays the summon sound.</summary>
    public override void Signal(string name)
    {
        if (name == "ro_summon") Play("attack2", 1f);
    }

    /// <summary>The strike sound plays shortly into the attack. A step sound plays about every
    /// 1.3 metres walked.</summary>
    protected override void Pose(float dt)
    {
        // Fires once per attack, when the attack clock passes 0.15 s.
        if (Crossed(AttackT, dt, StrikeSound)) Play("attack", 0.9f);
        // Below 0.4 speed counts as standing.
        if (Speed < 0.4f) { _walked = Stride * 0.5f; return; }
        if ((_walked += Speed * dt) < Stride) return;
        _walked = 0f;
        Play("move", 0.4f);
    }
}
