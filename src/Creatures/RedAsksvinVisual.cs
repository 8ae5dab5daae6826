using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>
///     Sounds for the red asksvin's attacks and steps; its gait and attacks are the shared mob
///     motion.
/// </summary>
public class RedAsksvinVisual : RoMobVisual
{
    /// <summary>
    /// Distance in metres between step sounds.
    /// </summary>
    private const float Stride = 2.4f;

    private float _walked;

    protected override float AttackTime => 0.6f;
    protected override float HurtTime => 0.4f;

    protected override void Build()
    {
    }

    protected override void Pose(float dt)
    {
        // the attack sounds a quarter of the way in
        if (Crossed(AttackT, dt, 0.25f)) Play("attack", 0.8f);

        // a step sound every stride, run or walk
        if ((_walked += Speed * dt) < Stride) return;
        _walked = 0f;
        Play("move", 0.35f);
    }
}
