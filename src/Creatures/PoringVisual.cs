using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>The Poring hops while it moves: squashed on the ground, stretched in the air. It breathes
/// when idle, lunges forward to attack and flattens with a wobble when hurt.</summary>
public class PoringVisual : RoMobVisual
{
    private const float HopHeight = 0.22f, HopLength = 0.65f;
    private Transform _pivot;
    private float _hop = -1f;  // phase of the current hop, 0..1, or -1 when not hopping

    protected override float AttackTime => 0.85f;
    protected override float HurtTime => 0.35f;

    protected override void Build()
    {
        _pivot = new GameObject("Pivot").transform;
        _pivot.SetParent(transform, false);
        Part(_pivot, "RO_Poring", "Body");
    }

    /// <summary>The hop rate follows the movement speed. A hop in progress is finished even after
    /// the mob stops; attacking cancels it.</summary>
    protected override void Pose(float dt)
    {
        float sy = 1, sxz = 1, sz = 1, y = 0, lean = 0;
        if (AttackT >= 0)
        {
            if (Crossed(AttackT, dt, 0.33f)) Play("attack", 0.8f);
            AttackPose(AttackT + dt, ref sy, ref sxz, ref sz, ref y, ref lean);
            _hop = -1f;
        }
        else if (Speed > 0.2f || _hop >= 0)
        {
            // Kept going through a full stop, so stalls read as pauses between hops
            float t = Mathf.Max(_hop, 0);
            // At speed 1.6 this is about 2.5 hops per second, kept between 1.6 and 3.4.
            _hop = t + dt * Mathf.Clamp(Speed / HopLength, 1.6f, 3.4f);
            // Plays only on the frame the phase first passes 0.45, where the squash ends and the
            // airborne part starts.
            if (t < 0.45f && _hop >= 0.45f) Play("move", 0.35f);  // the take-off
            // Keeping the remainder past 1 keeps the hop rhythm steady; stopping at a landing ends
            // the hopping.
            if (_hop >= 1f) _hop = Speed > 0.2f ? _hop - 1f : -1f;
            if (_hop >= 0) HopPose(_hop, out sy, out sxz, out y);
        }
        else
        {
            // Idle - barely, mostly so the thing feels alive rather than stuck
            float b = Mathf.Sin((Time.time + Seed) * Mathf.PI * 2f * 0.9f);
            sy = 1f + 0.025f * b;
            sxz = 1f - 0.0125f * b;
        }

        if (HurtT >= 0)
        {
            float u = Mathf.Clamp01((HurtT + dt) / HurtTime);
            float flinch = Mathf.Sin(u * Mathf.PI);
            float wob = Mathf.Sin(u * Mathf.PI * 5f) * (1f - u);
            // Flinch is zero at both ends and wob decays with (1 - u), so the scale returns
            // exactly to the base pose.
            sy *= 1f - 0.16f * flinch + 0.05f * wob;   // flattened, then rings
            sxz *= 1f + 0.1f * flinch - 0.03f * wob;
            // The lean here is a forward offset in metres, not an angle.
            lean -= 0.12f * flinch;
        }

        // The z of the pivot carries the attack lunge and the flinch recoil.
        _pivot.localPosition = new Vector3(0, y, lean);
        // Forward stretch only applies along z, on top of the width.
        _pivot.localScale = new Vector3(sxz, sy, sxz * sz);
    }

    /// <summary>Squashed on the ground for the first part of the hop, then a sine arc through the
    /// air, stretched most at take-off and landing.</summary>
    private static void HopPose(float t, out float sy, out float sxz, out float y)
    {
        y = 0;
        if (t < 0.45f)                                 // pressing into the floor
        {
            // Squash peaks at the middle of the ground phase and eases back to 1 before take-off.
            float k = Mathf.Sin(t / 0.45f * Mathf.PI);
            sy = 1f - 0.14f * k;
            sxz = 1f + 0.09f * k;
        }
        else                                           // airborne
        {
            float u = (t - 0.45f) / 0.55f;
            y = HopHeight * Mathf.Sin(u * Mathf.PI);          // up, then back onto the ground
            float stretch = 0.12f * Mathf.Abs(Mathf.Cos(u * Mathf.PI));
            sy = 1f + stretch;
            sxz = 1f - stretch * 0.5f;
        }
    }

    /// <summary>The attack over its 0.85s: squash, spring forward, then recover with one last
    /// bounce.</summary>
    private static void AttackPose(float t, ref float sy, ref float sxz, ref float sz, ref float y, ref float z)
    {
        if (t < 0.30f)
        {
            // Squash: coiling down, and about to rise
            float u = Mathf.SmoothStep(0, 1, t / 0.30f);
            sy = 1f - 0.20f * u;
            sxz = 1f + 0.13f * u;
            z = -0.05f * u;
        }
        else if (t < 0.45f)
        {
            // Spring: up into the thrust, the squash released past normal - that release is the hit
            float u = (t - 0.30f) / 0.15f;
            // Ease-out, so the lunge reaches most of its 0.35 m reach early.
            float ease = 1f - (1f - u) * (1f - u);
            z = Mathf.Lerp(-0.05f, 0.35f, ease);
            y = 0.06f * Mathf.Sin(u * Mathf.PI);
            sy = Mathf.Lerp(0.80f, 0.94f, u);
            sxz = Mathf.Lerp(1.13f, 0.96f, u);
            // Reuses the hop height as the forward stretch amount: up to 22% longer.
            sz = 1f + HopHeight * Mathf.Sin(u * Mathf.PI);     // stretched forward into the lunge
        }
        else
        {
            // Recover: settling back to rest
            float u = Mathf.Clamp01((t - 0.45f) / 0.40f);
            float ease = Mathf.SmoothStep(0, 1, u);
            z = 0.35f * (1f - ease);
            float settle = Mathf.Sin(u * Mathf.PI);  // one last landing bounce
            y = 0.12f * settle;
            // The bounce adds up to 7% height midway and is gone when u reaches 1, leaving sy at
            // 1.
            sy = 0.94f + 0.06f * u + 0.07f * settle;
            sxz = 0.96f + 0.04f * u;
        }
    }
}
