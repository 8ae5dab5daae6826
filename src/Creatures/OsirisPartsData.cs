/*
 * Eleven fixed rows, one crown and five claws per hand, each pairing a model name with the bone it
 * belongs to and a set of numeric placement values. Only the crown row differs in its numbers,
 * with y = 1.7; every other numeric field is identical across all rows.
 */
namespace RagnarokJobs.Creatures;

/// <summary>Extra meshes attached to Osiris's bones: the crown on the head and a claw on the tip of
/// each finger.</summary>
internal static class OsirisPartsData
{
    /// <summary>
    /// The last five floats sit in a nested tuple, so callers read them as Parts[i].tail.fz,
    /// Parts[i].tail.s and so on, not as top-level fields.
    /// </summary>
    internal static readonly (string model, string bone, float x, float y, float z, float fx, float fy,
        (float fz, float ux, float uy, float uz, float s) tail)[] Parts =
    {
        ("RO_OsirisCrown", "Head", 0f, 1.7f, 0f, 0f, 0f,
            (1f, 0f, 1f, 0f, 1f)),
        ("RO_OsirisClawLThumb", "LeftHandThumb3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OsirisClawLIndex", "LeftHandIndex3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OsirisClawLMiddle", "LeftHandMiddle3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OsirisClawLRing", "LeftHandRing3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OsirisClawLPinky", "LeftHandPinky3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OsirisClawRThumb", "RightHandThumb3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OsirisClawRIndex", "RightHandIndex3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OsirisClawRMiddle", "RightHandMiddle3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OsirisClawRRing", "RightHandRing3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OsirisClawRPinky", "RightHandPinky3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
    };
}
