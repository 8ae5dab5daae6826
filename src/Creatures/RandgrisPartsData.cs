using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>
///     Randgris' mounted parts — helm and wings, each on the bone it sits against — and the
///     numbers for her hover, wing beat and leg pose.
/// </summary>
internal static class RandgrisPartsData
{
    /// <summary>
    /// Also the midpoint the bob formula in RandgrisBody swings around.
    /// </summary>
    internal const float Hover = 0.5f; // her height above ground at rest — the centre of each beat
    internal const float Bob = 0.06f;  // how far she moves up and down over a beat
    /// <summary>
    /// The wing angle runs from −10 degrees when Flap is 0 up to 50 degrees when Flap is 1.
    /// </summary>
    internal const float FlapUp = 50f;
    internal const float FlapDown = -10f;
    /// <summary>
    /// At a 1 beat per second rate: 0.4 s coming down, 0.6 s going back up.
    /// </summary>
    internal const float Downstroke = 0.4f; // fraction of a beat spent coming down
    internal const float BeatHover = 0.9f;  // beats per second at rest
    internal const float BeatPerSpeed = 0.25f;

    // eases down over the downstroke, then back up over the rest of the beat
    internal static float Flap(float phase)
        => phase < Downstroke
            ? 1f - Mathf.SmoothStep(0f, 1f, phase / Downstroke)
            : Mathf.SmoothStep(0f, 1f, (phase - Downstroke) / (1f - Downstroke));

    /// <summary>
    /// At phase 0 and phase 1 the wing is fully up at 50; at the downstroke end (0.4) it is fully
    /// down at −10.
    /// </summary>
    internal static float WingAngle(float phase) => Mathf.Lerp(FlapDown, FlapUp, Flap(phase));

    /// <summary>
    /// The wings' prefab names must also start the part piece names that the wing lookup in
    /// RandgrisBody searches for.
    /// </summary>
    internal static readonly (string model, string bone, float x, float y, float z, float fx, float fy, (float fz, float ux, float uy, float uz, float s) tail)[] Parts =
    [
        ("RO_RandgrisHelm", "Head", 0f, 1.7f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),

        ("RO_RandgrisWingL", "Spine2", -0.10f, 1.40f, -0.16f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_RandgrisWingR", "Spine2",  0.10f, 1.40f, -0.16f, 0f, 0f, (1f, 0f, 1f, 0f, 1f))
    ];

    // each wing turns to its own side
    internal static readonly (string Model, float Axis)[] Wings =
        [("RO_RandgrisWingL", -1f), ("RO_RandgrisWingR", 1f)];

    // the angle each leg bone is held at
    internal static readonly (string Bone, float Angle)[] LegPose =
    [
        ("LeftUpLeg", -12f), ("RightUpLeg", -4f),
        ("LeftLeg", 30f), ("RightLeg", 18f),
        ("LeftFoot", 45f), ("RightFoot", 45f),
    ];
}
