using UnityEngine;

namespace RagnarokJobs.Creatures;

public class IfritVisual : RoMobVisual
{
    private const float PunchSound = 0.25f;    // the fist connects
    private const float Whoosh = 1.6f;         // seconds between move sounds while moving

    protected override float AttackTime => 0.9f;

    protected override float HurtTime => 0.5f;

    private static readonly Color Flame = new(1f, 0.5f, 0.15f);
    private float _sinceWhoosh;

    protected override void Build() { }

    // The summon signal: the second attack sound and a fire-coloured aura.
    public override void Signal(string name)
    {
        if (name != "ro_summon") return;
        Play("attack2", 1f);
        EddgaFx.Aura(transform, transform.lossyScale.x * 0.6f, Flame);
    }

    protected override void Pose(float dt)
    {
        // The punch sound plays once per attack, on the frame where the attack time first passes
        // 0.25.
        if (Crossed(AttackT, dt, PunchSound))
            Play("attack", 0.9f);

        _sinceWhoosh += dt;
        // The timer keeps counting while the Ifrit stands still, so the first step after standing
        // sounds at once if 1.6 s have passed.
        if (Speed < 0.4f || _sinceWhoosh < Whoosh) return;
        _sinceWhoosh = 0f;
        Play("move", 0.45f);
    }
}
