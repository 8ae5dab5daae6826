using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>Poison Spore hops along with its cap hinged at the front rim. It breathes when idle,
/// wobbles its cap after each landing, flinches when hurt, and on attack rears back, whips the cap
/// forward and releases a spore cloud.</summary>
public class PoisonSporeVisual : RoMobVisual
{
    private const float HopHeight = 0.1f, HopLength = 0.5f;
    private const float WindUp = 0.28f, Slam = 0.38f, HitAt = 0.33f;
    private Transform _pivot;
    private Transform _hinge;  // the cap swinging on its rim
    private float _hop = -1f;
    private float _flop = -1f;  // the landing wobble, seconds since touching down

    protected override float AttackTime => 0.8f;
    protected override float HurtTime => 0.3f;

    protected override void Build()
    {
        _pivot = new GameObject("Pivot").transform;
        _pivot.SetParent(transform, false);
        Part(_pivot, "RO_PoisonSpore", "Body");
        _hinge = new GameObject("CapHinge").transform;
        _hinge.SetParent(_pivot, false);
        // The hinge is at the front rim and the cap is offset back by the same amount, so at rest
        // the cap stays centred over the body while rotation pivots on the rim.
        _hinge.localPosition = new Vector3(0, PoisonSpore.CapY, PoisonSpore.Rim * 0.9f);
        var cap = Part(_hinge, "RO_PoisonSporeCap", "Cap");
        cap.localPosition = new Vector3(0, 0, -PoisonSpore.Rim * 0.9f);
    }

    /// <summary>The body is squashed, leaned and lifted through the pivot; the cap is pitched and
    /// raised through its hinge.</summary>
    protected override void Pose(float dt)
    {
        float sy = 1, sxz = 1, lean = 0, y = 0, capPitch = 0, lift = 0;

        if (AttackT >= 0)
        {
            // On the strike the sound plays and the spore cloud is released in front of the cap.
            if (Crossed(AttackT, dt, HitAt))
            {
                Play("attack", 0.8f);
                // Cloud height sits 0.05 below the cap line and scales with the mob's own scale,
                // so larger spores release larger puffs.
                SporeCloud.Spawn(transform.position + transform.forward * 0.7f + Vector3.up * (PoisonSpore.CapY - 0.05f),
                    7, 0.5f, transform.localScale.x);
            }
            // Posed one frame ahead, matching the dt already added to the clock this frame.
            AttackPose(AttackT + dt, ref sy, ref lean, ref capPitch, ref y);
            _hop = -1f;  // no hopping while attacking
        }
        else if (Speed > 0.2f || _hop >= 0)
        {
            // A stopped mob that is mid-hop keeps advancing the phase until it reaches 1.
            float t = Mathf.Max(_hop, 0);  // kept going through a full stop, so a stall is a pause between hops
            // Hop rate is speed over hop length, held between 1.5 and 3.2 hops per second; at
            // speed 1 that gives 2 hops per second.
            _hop = t + dt * Mathf.Clamp(Speed / HopLength, 1.5f, 3.2f);
            // A landing starts the wobble and the sound; the overflow past 1 carries into the next
            // hop so timing stays even, or hopping ends if the mob has stopped.
            if (_hop >= 1f) { _flop = 0f; Play("move1", 0.35f); _hop = Speed > 0.2f ? _hop - 1f : -1f; }
            if (_hop >= 0)
            {
                if (_hop < 0.35f)
                {
                    // Crouching before the jump: flattened and wide.
                    float k = Mathf.Sin(_hop / 0.35f * Mathf.PI);
                    sy = 1f - HopHeight * k;
                    sxz = 1f + 0.06f * k;
                }
                else
                {
                    // The airborne part takes the remaining 65% of the phase, remapped to 0..1.
                    float u = (_hop - 0.35f) / 0.65f;
                    y = HopHeight * Mathf.Sin(u * Mathf.PI);
                    // Stretch is greatest at take-off and landing and back to normal at the top of
                    // the arc.
                    sy = 1f + 0.06f * Mathf.Abs(Mathf.Cos(u * Mathf.PI));
                    lift = -0.03f * Mathf.Sin(u * Mathf.PI);
                }
                lean = 6f;
            }
        }
        else
        {
            // Idle breathing, with a slow sway of the cap.
            float b = Mathf.Sin((Time.time + Seed) * Mathf.PI * 2f * 0.7f);
            sy = 1f + 0.02f * b;
            sxz = 1f - 0.01f * b;
            capPitch = 1.5f * Mathf.Sin((Time.time + Seed) * Mathf.PI * 2f * 0.35f);
        }

        // After each landing the cap rings and dips for half a second.
        if (_flop >= 0)
        {
            _flop += dt;
            // Decays to about 1% by 0.5 s, when the wobble is cut off.
            float d = Mathf.Exp(-_flop * 9f);
            capPitch += 7f * Mathf.Sin(_flop * 38f) * d;
            lift -= 0.025f * d;
            if (_flop > 0.5f) _flop = -1f;
        }

        // Hurt is layered over whatever pose was chosen above, so a flinch can happen mid-hop or
        // mid-attack.
        if (HurtT >= 0)
        {
            // Clamped so a late frame never pushes the flinch past its end.
            float u = Mathf.Clamp01((HurtT + dt) / HurtTime);
            float flinch = Mathf.Sin(u * Mathf.PI);
            lean -= 12f * flinch;
            capPitch -= 14f * flinch + 4f * Mathf.Sin(u * Mathf.PI * 4f) * (1f - u);
            sy *= 1f - 0.08f * flinch;
            sxz *= 1f + 0.05f * flinch;
        }

        _pivot.localPosition = new Vector3(0, y, 0);
        _pivot.localRotation = Quaternion.Euler(lean, 0, 0);
        _pivot.localScale = new Vector3(sxz, sy, sxz);

        _hinge.localPosition = new Vector3(0, PoisonSpore.CapY + lift, PoisonSpore.Rim * 0.9f);
        _hinge.localRotation = Quaternion.Euler(capPitch, 0, 0);
    }

    /// <summary>The attack over its 0.8s: the body leans back and the cap rears up, then on the strike
    /// both whip forward and the cap swings past flat. Recovery eases back to rest with a small
    /// ringing of the cap.</summary>
    private static void AttackPose(float t, ref float sy, ref float lean, ref float capPitch, ref float y)
    {
        if (t < WindUp)
        {
            float u = Mathf.SmoothStep(0f, 1f, t / WindUp);
            lean = -14f * u;
            capPitch = -18f * u;
            sy = 1f - 0.06f * u;
        }
        else if (t < Slam)
        {
            // Ease-out: the strike covers most of its swing early in the 0.1 s slam window.
            float u = (t - WindUp) / (Slam - WindUp);
            float ease = 1f - (1f - u) * (1f - u);
            lean = Mathf.Lerp(-14f, 24f, ease);
            capPitch = Mathf.Lerp(-18f, 80f, ease);       // the overshoot past flat
            y = 0.05f * Mathf.Sin(u * Mathf.PI);          // a small hop into the strike
            sy = Mathf.Lerp(0.94f, 1.04f, u);
        }
        else
        {
            // 0.8 is the AttackTime; the recovery spans the time left after the slam.
            float u = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - Slam) / (0.8f - Slam)));
            lean = 24f * (1f - u);
            capPitch = 80f * (1f - u) + 8f * Mathf.Sin(u * Mathf.PI * 3f) * (1f - u);
            sy = 1.04f - 0.04f * u;
        }
    }
}
