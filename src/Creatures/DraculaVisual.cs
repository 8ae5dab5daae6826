using UnityEngine;

namespace RagnarokJobs.Creatures;

/// Animation timing for Dracula: the strike, the summon pose and the footsteps.
public class DraculaVisual : RoMobVisual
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
        // comes after 0.6 more distance.
        if (Speed < 0.4f) { _walked = 0.6f; return; }
        if ((_walked += Speed * dt) < Stride) return;
        // The counter resets to zero rather than carrying the overshoot into the next step.
        _walked = 0f;
        Play("move", 0.4f);
    }
}
