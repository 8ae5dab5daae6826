using UnityEngine;

namespace RagnarokJobs.Creatures;

/// Animation timing for the Dark Lord and his illusion: the strike, the summon pose and
/// the footsteps.
public class DarkLordVisual : RoMobVisual
{
    /// <summary>
    /// The strike clip starts once the attack timer passes 0.25 of its run.
    /// </summary>
    private const float StrikeSound = 0.25f;
    private const float Stride = 1.2f;

    private float _walked;

    protected override float AttackTime => 0.9f;
    protected override float HurtTime => 0.5f;

    protected override void Build()
    {
    }

    public override void Signal(string name)
    {
        if (name == "ro_summon")
            // Summoning plays the second attack pose.
            Play("attack2", 1f);
    }

    protected override void Pose(float dt)
    {
        if (Crossed(AttackT, dt, StrikeSound)) Play("attack", 0.9f);

        // When nearly still, the counter is reset to 0.6, so the first step after moving again
        // comes after 0.6 more distance. At speed 3 that is 0.2s.
        if (Speed < 0.4f) { _walked = 0.6f; return; }
        // A step sound plays every 1.2 units of travel.
        if ((_walked += Speed * dt) < Stride) return;
        _walked = 0f;
        Play("move", 0.4f);
    }
}
