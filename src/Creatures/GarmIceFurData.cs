namespace RagnarokJobs.Creatures;

/// Where the shards of Garm's ice coat sit on the Wolf body. A plain placeholder: a few shards on
/// the head and the root of the tail.
internal static class GarmIceFurData
{
    /// <summary>
    /// Each shard names the bone it follows, then its position on the unscaled body (x, height,
    /// z with front positive), the unit surface normal it stands along, its size and its yaw
    /// around that normal in degrees.
    /// </summary>
    internal static readonly (string bone, float x, float y, float z, float ux, float uy, float uz, float size, float yaw)[] Shards =
    {
        ("Head", 0f, 0.95f, 0.75f, 0f, 1f, 0f, 0.12f, 0f),
        ("Head", -0.08f, 0.9f, 0.7f, -0.6f, 0.8f, 0f, 0.1f, 30f),
        ("Head", 0.08f, 0.9f, 0.7f, 0.6f, 0.8f, 0f, 0.1f, -30f),
        ("Tail", 0f, 0.85f, -0.6f, 0f, 0.8f, -0.6f, 0.14f, 0f),
        ("Tail1", 0f, 0.8f, -0.8f, 0f, 0.6f, -0.8f, 0.12f, 45f),
    };
}
