/*
 * Holds a fixed table of attachment rows for Eddga's extra body parts, each pairing a model name
 * with a bone name and a set of floats. The table is only data, and the floats get their meaning
 * from whatever reads Parts.
 */
namespace RagnarokJobs.Creatures;

/// <summary>
/// There are twenty-six rows. RO_EddgaNail repeats eighteen times, and each toe bone appears in
/// four rows, so neither model nor bone is unique.
/// </summary>
internal static class EddgaPartsData
{
    /// <summary>
    /// Each row has eight elements: model, bone, five floats, and a nested tail of five more floats
    /// reached through tail. Right-side rows mirror the left ones, with x, fx and ux changing sign
    /// and the other values matching. The first eight rows carry zeros, with 1f in fz, uy and s.
    /// </summary>
    internal static readonly (string model, string bone, float x, float y, float z, float fx, float fy,
        (float fz, float ux, float uy, float uz, float s) tail)[] Parts =
    {
        ("RO_EddgaMask", "Head", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_EddgaTail", "Hips", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_EddgaBelt", "Hips", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_EddgaArmBand", "RightArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_EddgaBracerL", "LeftForeArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_EddgaBracerR", "RightForeArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_EddgaShinL", "LeftLeg", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_EddgaShinR", "RightLeg", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_EddgaNail", "LeftHandThumb3", -0.5662f, 0.874f, 0.0478f, -0.5529f, -0.7868f, (0.2744f, 0f, 1f, 0f, 1f)),
        ("RO_EddgaNail", "LeftHandIndex3", -0.6145f, 0.8419f, 0.0024f, -0.47f, -0.8745f, (0.1201f, -0.8808f, 0.4734f, 0f, 1f)),
        ("RO_EddgaNail", "LeftHandMiddle3", -0.6225f, 0.8377f, -0.0315f, -0.4594f, -0.8871f, (0.0453f, -0.888f, 0.4598f, 0f, 1f)),
        ("RO_EddgaNail", "LeftHandRing3", -0.6194f, 0.8398f, -0.0675f, -0.4642f, -0.8837f, (-0.0591f, -0.8853f, 0.4651f, 0f, 1f)),
        ("RO_EddgaNail", "LeftHandPinky3", -0.5997f, 0.8622f, -0.1001f, -0.457f, -0.8852f, (-0.0875f, -0.8886f, 0.4587f, 0f, 1f)),
        ("RO_EddgaNail", "LeftToeBase", -0.045f, 0.035f, 0.093f, 0f, -0.2425f, (0.9701f, 0f, 0.9701f, 0.2425f, 1.3f)),
        ("RO_EddgaNail", "LeftToeBase", -0.078f, 0.035f, 0.101f, 0f, -0.2425f, (0.9701f, 0f, 0.9701f, 0.2425f, 1.3f)),
        ("RO_EddgaNail", "LeftToeBase", -0.111f, 0.035f, 0.101f, 0f, -0.2425f, (0.9701f, 0f, 0.9701f, 0.2425f, 1.3f)),
        ("RO_EddgaNail", "LeftToeBase", -0.144f, 0.035f, 0.093f, 0f, -0.2425f, (0.9701f, 0f, 0.9701f, 0.2425f, 1.3f)),
        ("RO_EddgaNail", "RightHandThumb3", 0.5662f, 0.874f, 0.0478f, 0.5529f, -0.7868f, (0.2744f, 0f, 1f, 0f, 1f)),
        ("RO_EddgaNail", "RightHandIndex3", 0.6145f, 0.8419f, 0.0024f, 0.47f, -0.8745f, (0.1201f, 0.8808f, 0.4734f, -0f, 1f)),
        ("RO_EddgaNail", "RightHandMiddle3", 0.6225f, 0.8377f, -0.0315f, 0.4594f, -0.8871f, (0.0453f, 0.888f, 0.4598f, -0f, 1f)),
        ("RO_EddgaNail", "RightHandRing3", 0.6194f, 0.8398f, -0.0675f, 0.4642f, -0.8837f, (-0.0591f, 0.8853f, 0.4651f, -0f, 1f)),
        ("RO_EddgaNail", "RightHandPinky3", 0.5997f, 0.8622f, -0.1001f, 0.457f, -0.8852f, (-0.0875f, 0.8886f, 0.4587f, -0f, 1f)),
        ("RO_EddgaNail", "RightToeBase", 0.045f, 0.035f, 0.093f, 0f, -0.2425f, (0.9701f, 0f, 0.9701f, 0.2425f, 1.3f)),
        ("RO_EddgaNail", "RightToeBase", 0.078f, 0.035f, 0.101f, 0f, -0.2425f, (0.9701f, 0f, 0.9701f, 0.2425f, 1.3f)),
        ("RO_EddgaNail", "RightToeBase", 0.111f, 0.035f, 0.101f, 0f, -0.2425f, (0.9701f, 0f, 0.9701f, 0.2425f, 1.3f)),
        ("RO_EddgaNail", "RightToeBase", 0.144f, 0.035f, 0.093f, 0f, -0.2425f, (0.9701f, 0f, 0.9701f, 0.2425f, 1.3f)),
    };
}
