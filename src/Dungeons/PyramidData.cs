/*
 * Holds fixed placement data for the two Pyramid levels as one static array of LevelDef values,
 * built once when the class is first used and never changed by code in this class. Each level gets
 * a name, sixteen piece names, several lists of Unity Vector3 positions, and a set of named
 * points. The named points pair up across levels: L1's WarpDown and ArriveFromBelow sit at the
 * same x and z as L2's WarpUp and ArriveStart, at (-70, -67.6) and (-70, -65.2). Each arrival
 * point sits a few units along z from its warp point: 4 units for L1's WarpOut and ArriveStart,
 * and 2.4 units for the L1 and L2 pairs at x = -70.
 */
using UnityEngine;

namespace RagnarokJobs.Dungeons;

/// <summary>
/// Level data for Pyramid (Levels 1-2): piece names, positions, warp and arrival points,
/// and the Andvari spawn on the second level.
/// </summary>
internal static class PyramidData
{
    /// <summary>
    /// Index 0 is L1 and index 1 is L2, in the order they are listed. Each level's sixteen piece
    /// names follow one pattern: two suffixes, each taking one of m2, m1, 0 or 1, so 4 × 4 = 16
    /// names. The Vector3 arguments are positional, so their order must match the LevelDef
    /// constructor. L1 passes 31, then 44 positions and two empty arrays. L2 passes 35 positions, a
    /// one-element array, 70 positions and 6 positions. L2's one-element array repeats the position
    /// of its Andvari PointDef, (14, -5.71, -41.4), so changing one of them means changing the
    /// other to keep them the same.
    /// </summary>
    internal static readonly LevelDef[] Levels = new LevelDef[]
    {
        new LevelDef("L1",
            new[]
            {
                "RO_Pyramid_L1_m2_m2", "RO_Pyramid_L1_m2_m1", "RO_Pyramid_L1_m2_0", "RO_Pyramid_L1_m2_1",
                "RO_Pyramid_L1_m1_m2", "RO_Pyramid_L1_m1_m1", "RO_Pyramid_L1_m1_0", "RO_Pyramid_L1_m1_1",
                "RO_Pyramid_L1_0_m2", "RO_Pyramid_L1_0_m1", "RO_Pyramid_L1_0_0", "RO_Pyramid_L1_0_1",
                "RO_Pyramid_L1_1_m2", "RO_Pyramid_L1_1_m1", "RO_Pyramid_L1_1_0", "RO_Pyramid_L1_1_1",
            },
            new Vector3[]
            {
                new Vector3(4.4f, -0.44f, -1.2f), new Vector3(56.4f, -2.98f, 14f), new Vector3(-56.4f, 0.02f, -14f), new Vector3(14f, 1.67f, -56.4f),
                new Vector3(-11.6f, -0.4f, 55.6f), new Vector3(-27.6f, -0.86f, 13.2f), new Vector3(39.6f, -0.36f, -25.2f), new Vector3(-23.6f, 1.29f, -39.6f),
                new Vector3(-45.2f, -0.4f, 55.6f), new Vector3(23.6f, -1.64f, 40.4f), new Vector3(-66f, -2.95f, -54f), new Vector3(65.2f, -1.88f, 54.8f),
                new Vector3(55.6f, 4.71f, -65.2f), new Vector3(-1.2f, -0.25f, -19.6f), new Vector3(17.2f, -0.4f, 14.8f), new Vector3(-55.6f, -0.4f, 15.6f),
                new Vector3(-55.6f, 1.27f, 70.8f), new Vector3(-19.6f, -0.4f, 29.2f), new Vector3(12.4f, 3.35f, -73.2f), new Vector3(54.8f, -3.51f, -2.8f),
                new Vector3(-15.6f, -0.4f, 72.4f), new Vector3(-73.2f, -0.98f, -15.6f), new Vector3(-26f, -0.38f, -30.8f), new Vector3(74f, -3.51f, 13.2f),
                new Vector3(-30.8f, 2.09f, -56.4f), new Vector3(-75.6f, -3.53f, -75.6f), new Vector3(42f, -2.71f, 36.4f), new Vector3(69.2f, -1.88f, 55.6f),
                new Vector3(42f, 0.11f, -56.4f), new Vector3(26.8f, -0.42f, -26f), new Vector3(2.8f, -0.4f, 13.2f),
            },
            new[]
            {
                new PointDef("WarpOut", new Vector3(0.4f, -1.6f, -2f), 180f),
                new PointDef("WarpDown", new Vector3(-70f, -4.73f, -67.6f), 0f),
                new PointDef("ArriveStart", new Vector3(0.4f, -1.6f, -6f), 180f),
                new PointDef("ArriveFromBelow", new Vector3(-70f, -4.63f, -65.2f), 0f),
            },
            System.Array.Empty<Vector3>(),
            new Vector3[]
            {
                new Vector3(-26f, -1.58f, -28.4f), new Vector3(-55.6f, 0.07f, 74f), new Vector3(5.2f, 0.09f, -42f), new Vector3(-65.2f, 0.87f, 66f),
                new Vector3(18.8f, -1.29f, -30f), new Vector3(10f, 2.15f, -75.6f), new Vector3(-40.4f, -1.03f, -17.2f), new Vector3(40.4f, -3.91f, 6.8f),
                new Vector3(-5.2f, -1.6f, 29.2f), new Vector3(-30.8f, 0.09f, -40.4f), new Vector3(6.8f, -1.6f, 16.4f), new Vector3(26f, -1.6f, 55.6f),
                new Vector3(-29.2f, -2.15f, 10.8f), new Vector3(-33.2f, -0.73f, 70f), new Vector3(-22f, -0.82f, 43.6f), new Vector3(68.4f, -3.85f, 38.8f),
                new Vector3(27.6f, -3.13f, 42.8f), new Vector3(31.6f, -3.11f, -3.6f), new Vector3(6.8f, -1.6f, 53.2f), new Vector3(-41.2f, -0.48f, -27.6f),
                new Vector3(15.6f, 2.15f, -65.2f), new Vector3(-72.4f, -2.08f, -7.6f), new Vector3(-27.6f, -2.06f, -13.2f), new Vector3(6.8f, -1.6f, 26.8f),
                new Vector3(32.4f, -0.56f, -53.2f), new Vector3(66f, -4.71f, 4.4f), new Vector3(42f, -3.26f, -11.6f), new Vector3(74f, -2.6f, 59.6f),
                new Vector3(23.6f, 2.41f, -66.8f), new Vector3(8.4f, 0.78f, -54.8f), new Vector3(-5.2f, 0.09f, -43.6f), new Vector3(-55.6f, -1.6f, 45.2f),
                new Vector3(-40.4f, -0.1f, -34.8f), new Vector3(-18f, -1.6f, 11.6f), new Vector3(-15.6f, -1.14f, -30.8f), new Vector3(14f, -1.63f, 13.2f),
                new Vector3(40.4f, -3.91f, 34.8f), new Vector3(2f, 1.53f, -65.2f), new Vector3(37.2f, -1.6f, 55.6f), new Vector3(18.8f, 0.09f, -40.4f),
                new Vector3(-10f, -1.6f, 70f), new Vector3(71.6f, -3.86f, 31.6f), new Vector3(14f, -1.6f, -14.8f), new Vector3(-66f, -3.45f, -37.2f),
            },
            System.Array.Empty<Vector3>()),
        new LevelDef("L2",
            new[]
            {
                "RO_Pyramid_L2_m2_m2", "RO_Pyramid_L2_m2_m1", "RO_Pyramid_L2_m2_0", "RO_Pyramid_L2_m2_1",
                "RO_Pyramid_L2_m1_m2", "RO_Pyramid_L2_m1_m1", "RO_Pyramid_L2_m1_0", "RO_Pyramid_L2_m1_1",
                "RO_Pyramid_L2_0_m2", "RO_Pyramid_L2_0_m1", "RO_Pyramid_L2_0_0", "RO_Pyramid_L2_0_1",
                "RO_Pyramid_L2_1_m2", "RO_Pyramid_L2_1_m1", "RO_Pyramid_L2_1_0", "RO_Pyramid_L2_1_1",
            },
            new Vector3[]
            {
                new Vector3(10.9f, -4.51f, -39.7f), new Vector3(-53.2f, -2.04f, 23.6f), new Vector3(55.6f, -1.66f, -22.8f), new Vector3(-10f, -1.66f, 55.6f),
                new Vector3(-53.2f, -2.04f, -22.8f), new Vector3(55.6f, -1.66f, 21.2f), new Vector3(-29.2f, -1.66f, -55.6f), new Vector3(33.2f, -1.04f, 57.2f),
                new Vector3(48.4f, -0.54f, -58.8f), new Vector3(-54.8f, -1.31f, 56.4f), new Vector3(14f, -9.97f, 22f), new Vector3(-22f, -9.97f, -8.4f),
                new Vector3(-62f, -0.11f, -58f), new Vector3(62.8f, 0.16f, 58f), new Vector3(7.6f, 1.2f, -71.6f), new Vector3(23.6f, -9.71f, -7.6f),
                new Vector3(-22f, -8.26f, 29.2f), new Vector3(-62.8f, 0.16f, 3.6f), new Vector3(72.4f, 1.2f, -56.4f), new Vector3(-12.4f, -8.79f, -26f),
                new Vector3(66f, 1.15f, -4.4f), new Vector3(-22.8f, 1.2f, 69.2f), new Vector3(10.8f, -1.04f, 57.2f), new Vector3(-70.8f, 1.2f, 54.8f),
                new Vector3(-75.6f, 1.2f, -37.2f), new Vector3(32.4f, -1.86f, -54.8f), new Vector3(-30.8f, 1.2f, -75.6f), new Vector3(55.6f, -1.66f, 32.4f),
                new Vector3(-73.2f, 1.2f, 12.4f), new Vector3(30f, -3.04f, -50f), new Vector3(41.2f, -1.86f, 54.8f), new Vector3(34f, -6.84f, 12.4f),
                new Vector3(-70f, 1.2f, -75.6f), new Vector3(70.8f, 1.2f, -54f), new Vector3(46.8f, -1.86f, 54.8f),
            },
            new[]
            {
                new PointDef("WarpUp", new Vector3(-70f, 0f, -67.6f), 0f),
                new PointDef("WarpExit", new Vector3(70.8f, 0f, 67.6f), 0f),
                new PointDef("ArriveStart", new Vector3(-70f, 0f, -65.2f), 0f),
                new PointDef("Andvari", new Vector3(14f, -5.71f, -41.4f), 180f),
            },
            new[] { new Vector3(14f, -5.71f, -41.4f) },
            new Vector3[]
            {
                new Vector3(6.8f, -7.88f, 35.6f), new Vector3(-8.4f, -9.26f, 30f), new Vector3(25.2f, -3.24f, -53.2f), new Vector3(-14.8f, -1.04f, -62.8f),
                new Vector3(37.2f, -3.37f, 52.4f), new Vector3(-52.4f, -3.37f, 33.2f), new Vector3(26.8f, -6.37f, -41.2f), new Vector3(-68.4f, 0f, -13.2f),
                new Vector3(-46.8f, -1.31f, 62f), new Vector3(-45.2f, -3.06f, 54.8f), new Vector3(23.6f, 0f, -70.8f), new Vector3(-42.8f, -6.06f, 39.6f),
                new Vector3(-28.4f, -4.68f, 48.4f), new Vector3(61.2f, -1.48f, -32.4f), new Vector3(-2.8f, -0.01f, -66.8f), new Vector3(50f, 0f, -67.6f),
                new Vector3(24.4f, 0f, 67.6f), new Vector3(70f, 0f, -32.4f), new Vector3(66.8f, -0.01f, 28.4f), new Vector3(-72.4f, 0f, -5.2f),
                new Vector3(-32.4f, -8.34f, 10f), new Vector3(34.8f, -7.97f, 33.2f), new Vector3(61.2f, -1.48f, 6f), new Vector3(69.2f, 0f, -23.6f),
                new Vector3(-40.4f, -6.44f, 22.8f), new Vector3(62.8f, -1.04f, 18f), new Vector3(12.4f, -1.31f, 62f), new Vector3(-0.4f, -6.45f, -40.4f),
                new Vector3(-24.4f, -10.64f, -19.6f), new Vector3(4.4f, -10.64f, -24.4f), new Vector3(-66.8f, -0.01f, 59.6f), new Vector3(-40.4f, -6.44f, -31.6f),
                new Vector3(40.4f, 0f, 70.8f), new Vector3(14.8f, -4.24f, 50f), new Vector3(-64.4f, -0.39f, -0.4f), new Vector3(34.8f, -0.05f, -66f),
                new Vector3(57.2f, -2.24f, 51.6f), new Vector3(-54f, -3.17f, -5.2f), new Vector3(-2.8f, -1.63f, 59.6f), new Vector3(-35.6f, -7.88f, 29.2f),
                new Vector3(-21.2f, -6.44f, 40.4f), new Vector3(-42.8f, -6.06f, -10.8f), new Vector3(-17.2f, 0f, 72.4f), new Vector3(40.4f, -6.44f, -14.8f),
                new Vector3(-23.6f, -0.01f, 66.8f), new Vector3(-14.8f, -4.68f, 48.4f), new Vector3(20.4f, -9.26f, 30f), new Vector3(36.4f, -7.71f, -26f),
                new Vector3(22.8f, -11.08f, -0.4f), new Vector3(-56.4f, -2.56f, -36.4f), new Vector3(30f, -2.86f, 55.6f), new Vector3(-38f, -0.71f, 63.6f),
                new Vector3(-56.4f, -2.56f, 8.4f), new Vector3(44.4f, -5.44f, 13.2f), new Vector3(-0.4f, -6.38f, 41.2f), new Vector3(-6f, -3.91f, 50.8f),
                new Vector3(-28.4f, -9.56f, -26f), new Vector3(32.4f, 0f, 75.6f), new Vector3(-5.2f, -8.34f, -32.4f), new Vector3(71.6f, 0f, 50f),
                new Vector3(-1.2f, -12.8f, 14f), new Vector3(-71.6f, 0f, 23.6f), new Vector3(-47.6f, -4.77f, 6.8f), new Vector3(54f, -3.17f, 14.8f),
                new Vector3(54f, -1.57f, 60.4f), new Vector3(-42.8f, -6.06f, -18f), new Vector3(-47.6f, 0f, -70.8f), new Vector3(48.4f, -2.56f, -56.4f),
                new Vector3(-33.2f, -1.04f, -62.8f), new Vector3(68.4f, 0f, 40.4f),
            },
            new[]
            {
                new Vector3(54.8f, -3.06f, -50.8f), new Vector3(52.4f, -3.37f, -5.2f), new Vector3(-55.6f, -2.86f, -6f), new Vector3(-48.4f, -1.48f, -61.2f),
                new Vector3(55.6f, -2.86f, 51.6f), new Vector3(-46f, -4.89f, 44.4f),
            }),
    };
}
