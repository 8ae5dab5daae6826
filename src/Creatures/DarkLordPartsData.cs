namespace RagnarokJobs.Creatures;

/// The Dark Lord's armour pieces, each on the bone it rides: collar, chest and belt skull,
/// then the paired pauldrons, tassets, knees, greaves, shoes and forearms.
internal static class DarkLordPartsData
{
    /// <summary>
    /// Each entry gives a model file and the bone it attaches to, then an offset and rotations,
    /// then the tail values. Every armour piece here uses zero offsets and the same tail
    /// values.
    /// </summary>
    internal static readonly (string model, string bone, float x, float y, float z, float fx, float fy,
        (float fz, float ux, float uy, float uz, float s) tail)[] Parts =
    {
        ("RO_DarkLordCollar", "Spine2", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordChest", "Spine2", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordBeltSkull", "Hips", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordPauldronL", "LeftArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordTassetL", "LeftUpLeg", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordKneeL", "LeftLeg", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordGreaveL", "LeftLeg", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordShoeL", "LeftFoot", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordForearmL", "LeftForeArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordPauldronR", "RightArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordTassetR", "RightUpLeg", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordKneeR", "RightLeg", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordGreaveR", "RightLeg", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordShoeR", "RightFoot", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_DarkLordForearmR", "RightForeArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f))
    };
}
