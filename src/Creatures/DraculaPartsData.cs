/*
 * Supplies a fixed table of attachment entries that DraculaBody joins with its head entry to build
 * the parts it exposes and its list of distinct model names. No code here changes the table, so
 * its order stays as listed: two spine pieces first, then the left-hand claws, then the right-hand
 * claws.
 */
namespace RagnarokJobs.Creatures;

/// Dracula's gear pieces: the ruff and the jabot on the upper spine, and a claw on each
/// fingertip.
internal static class DraculaPartsData
{
    /// <summary>
    /// Every entry has zero offsets and rotations and the same tail tuple, (1, 0, 1, 0, 1). The
    /// claws ride the bones whose names end in 3, one per finger, so there are ten claw entries.
    /// </summary>
    internal static readonly (string model, string bone, float x, float y, float z, float fx, float fy,
        (float fz, float ux, float uy, float uz, float s) tail)[] Parts =
    {
        ("RO_DraculaRuff", "Spine2", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DraculaJabot", "Spine2", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DraculaClawLThumb", "LeftHandThumb3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DraculaClawLIndex", "LeftHandIndex3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DraculaClawLMiddle", "LeftHandMiddle3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DraculaClawLRing", "LeftHandRing3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DraculaClawLPinky", "LeftHandPinky3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DraculaClawRThumb", "RightHandThumb3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DraculaClawRIndex", "RightHandIndex3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DraculaClawRMiddle", "RightHandMiddle3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DraculaClawRRing", "RightHandRing3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DraculaClawRPinky", "RightHandPinky3", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f))
    };
}
