using System.Linq;

namespace RagnarokJobs.Creatures;

/// Dracula's body: his ruff, jabot and fingertip claws plus his head, on a frame with
/// slimmed upper body and clamped limbs.
public class DraculaBody : RoBulkBody
{
    /// <summary>
    /// Key, Bulk and Parts feed the base class. Unlike the Dark Lord, this body slims and clamps
    /// its bones.
    /// </summary>
    protected override string Key => "Dracula";
    protected override System.Collections.Generic.Dictionary<string, (float factor, bool tapered)> Bulk => Build;
    protected override (string model, string bone, float x, float y, float z, float fx, float fy, (float fz, float ux, float uy, float uz, float s) tail)[] Parts => AllParts;

    /// <summary>
    /// The head is appended after the ruff, jabot and claws, so it is the last part.
    /// </summary>
    private static readonly (string model, string bone, float x, float y, float z, float fx, float fy,
        (float fz, float ux, float uy, float uz, float s) tail)[] AllParts =
        DraculaPartsData.Parts
        .Concat(new[] { ("RO_DraculaHead", "Head", 0f, 1.7f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)) })
        .ToArray();

    public static readonly string[] Models = AllParts.Select(p => p.model).Distinct().ToArray();

    /// <summary>
    /// Each bone gets a width factor below 1 to slim it. The limbs also set tapered, while the
    /// trunk, neck and shoulders do not.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, (float factor, bool tapered)> Build = new()
    {
        {"Hips", (0.9f, false)},
        {"Spine", (0.84f, false)},
        {"Spine1", (0.86f, false)},
        {"Spine2", (0.9f, false)},
        {"Neck", (0.85f, false)},
        {"LeftShoulder", (0.9f, false)},
        {"RightShoulder", (0.9f, false)},

        {"LeftArm", (0.76f, true)},
        {"RightArm", (0.76f, true)},
        {"LeftForeArm", (0.74f, true)},
        {"RightForeArm", (0.74f, true)},
        {"LeftUpLeg", (0.8f, true)},
        {"RightUpLeg", (0.8f, true)},
        {"LeftLeg", (0.78f, true)},
        {"RightLeg", (0.78f, true)},
    };
}
