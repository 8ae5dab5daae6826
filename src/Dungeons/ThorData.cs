/*
 * Holds the Thor dungeon's level data as fixed constants, with no logic of its own: a single
 * read-only array of LevelDef entries built once when the static class is first used. Each entry
 * is built from the same positional arguments in order: a level tag, a list of RO_Thor_ names
 * carrying that tag, a set of positions, a set of named PointDef markers, and three more position
 * arrays. Levels[0] is "L1" and Levels[1] is "L2", so code that indexes by level gets them in that
 * order. Any edit must keep each argument in its position.
 */
using UnityEngine;

namespace RagnarokJobs.Dungeons
{
    // Captured layout of the Thor dungeon, level by level.
    internal static class ThorData
    {
        /// <summary>
        /// L1 passes empty arrays as its fourth and sixth position sets, while L2 fills both. L2's
        /// fourth set has one point, (-63.3, -2.93, -48.68), which matches its "Andvari" PointDef,
        /// so moving one means moving the other. Each arrival marker sits four units from its
        /// paired warp marker and shares its angle. L1's ArriveStart z is 55.2 against WarpOut's
        /// 51.2. L1's ArriveFromBelow x is 37.2 against WarpDown's 41.2, both at -90. L2's
        /// ArriveStart x is -94.8 against WarpUp's -98.8, both at 90. Keep these offsets when
        /// editing either marker of a pair.
        /// </summary>
        internal static readonly LevelDef[] Levels = new[]
        {
            new LevelDef(
                "L1",
                new[]
                {
                    "RO_Thor_L1_m3_m2", "RO_Thor_L1_m3_m1", "RO_Thor_L1_m3_0", "RO_Thor_L1_m3_1",
                    "RO_Thor_L1_m3_2", "RO_Thor_L1_m2_m3", "RO_Thor_L1_m2_m2", "RO_Thor_L1_m2_m1",
                    "RO_Thor_L1_m2_0", "RO_Thor_L1_m2_1", "RO_Thor_L1_m2_2", "RO_Thor_L1_m1_m3",
                    "RO_Thor_L1_m1_m2", "RO_Thor_L1_m1_m1", "RO_Thor_L1_m1_0", "RO_Thor_L1_m1_1",
                    "RO_Thor_L1_m1_2", "RO_Thor_L1_0_m3", "RO_Thor_L1_0_m2", "RO_Thor_L1_0_m1",
                    "RO_Thor_L1_0_0", "RO_Thor_L1_0_1", "RO_Thor_L1_0_2", "RO_Thor_L1_1_m3",
                    "RO_Thor_L1_1_m2", "RO_Thor_L1_1_m1", "RO_Thor_L1_1_0", "RO_Thor_L1_1_1",
                    "RO_Thor_L1_2_m2", "RO_Thor_L1_2_m1", "RO_Thor_L1_2_0", "RO_Thor_L1_2_1",
                },
                new[]
                {
                    new Vector3(26.8f, -1.88f, -41.6f), new Vector3(70.8f, 2.25f, 32f), new Vector3(-42f, 5.21f, 83.2f), new Vector3(-84.4f, 4.96f, 66.4f),
                    new Vector3(-22.8f, -4.69f, -69.6f), new Vector3(67.6f, -1.17f, -35.2f), new Vector3(-58f, -0.19f, -18.4f), new Vector3(-1.2f, 0.51f, -3.2f),
                    new Vector3(26f, 2.82f, 33.6f), new Vector3(15.6f, -4.68f, -88.8f), new Vector3(-18.8f, 2.91f, 43.2f), new Vector3(87.6f, 2.79f, 48.8f),
                    new Vector3(-71.6f, 2.33f, 26.4f), new Vector3(-73.2f, -1.47f, -37.6f), new Vector3(-14f, 5.47f, 86.4f), new Vector3(-83.6f, 8f, 92f),
                    new Vector3(77.2f, 1.17f, 7.2f), new Vector3(14f, -3.56f, -57.6f), new Vector3(-42f, -0.68f, -27.2f), new Vector3(-34f, -4.55f, -72.8f),
                    new Vector3(42f, -1.26f, -35.2f), new Vector3(-64.4f, 3.02f, 45.6f), new Vector3(45.2f, -2.46f, -62.4f), new Vector3(34.8f, -4.82f, -104f),
                    new Vector3(-8.4f, -4.78f, -95.2f), new Vector3(52.4f, 2.34f, 30.4f), new Vector3(-53.2f, 0.2f, -8.8f), new Vector3(-105.2f, 8.08f, 59.2f),
                    new Vector3(78f, -2.21f, -47.2f), new Vector3(-57.2f, 5.32f, 82.4f), new Vector3(37.2f, -1.03f, -32f), new Vector3(-1.2f, 0.77f, 0.8f),
                    new Vector3(-32.4f, -3.34f, -56f), new Vector3(-86f, -1.38f, -40f), new Vector3(85.2f, 1.22f, 8f),
                },
                new[]
                {
                    new PointDef("WarpOut", new Vector3(-102.8f, 6.84f, 51.2f), 0f),
                    new PointDef("WarpDown", new Vector3(41.2f, -5.96f, -98.4f), -90f),
                    new PointDef("ArriveStart", new Vector3(-102.8f, 6.83f, 55.2f), 0f),
                    new PointDef("ArriveFromBelow", new Vector3(37.2f, -5.98f, -98.4f), -90f),
                },
                new Vector3[0],
                new[]
                {
                    new Vector3(-33.2f, -1.14f, -15.2f), new Vector3(-61.2f, -3.13f, -40.8f), new Vector3(-80.4f, 3.36f, 64f), new Vector3(74.8f, -2.13f, -32f),
                    new Vector3(74f, 0.44f, 17.6f), new Vector3(-59.6f, 0.14f, 8.8f), new Vector3(-89.2f, 6.82f, 84.8f), new Vector3(16.4f, 1.65f, 36f),
                    new Vector3(73.2f, -2.96f, -40.8f), new Vector3(-60.4f, -2.14f, -27.2f), new Vector3(-40.4f, 4.2f, 88.8f), new Vector3(-70.8f, 0.34f, 12.8f),
                    new Vector3(45.2f, 1.24f, 32f), new Vector3(86.8f, -2.28f, -33.6f), new Vector3(50.8f, -2.78f, -39.2f), new Vector3(24.4f, -3.43f, -44.8f),
                    new Vector3(-42f, -0.87f, -6.4f), new Vector3(-38f, -5.62f, -71.2f), new Vector3(46.8f, -3.6f, -51.2f), new Vector3(36.4f, -1.84f, -27.2f),
                    new Vector3(76.4f, -0.95f, -10.4f), new Vector3(52.4f, 1.43f, 37.6f), new Vector3(-86.8f, 6.95f, 103.2f), new Vector3(46.8f, 0.93f, 21.6f),
                    new Vector3(17.2f, -2.61f, -36f), new Vector3(3.6f, -2.63f, -36.8f), new Vector3(-50.8f, -1.47f, -19.2f), new Vector3(93.2f, -2.47f, -36.8f),
                    new Vector3(-33.2f, 3.05f, 65.6f), new Vector3(-48.4f, 5.17f, 100f), new Vector3(-16.4f, 4.3f, 91.2f), new Vector3(-73.2f, 3.32f, 66.4f),
                    new Vector3(-22.8f, 1.74f, 45.6f), new Vector3(58f, -2.35f, -35.2f), new Vector3(-92.4f, -1.22f, -24.8f), new Vector3(13.2f, -5.4f, -68.8f),
                    new Vector3(83.6f, -0.3f, 4f), new Vector3(-47.6f, -4.21f, -55.2f), new Vector3(-13.2f, -0.87f, -9.6f), new Vector3(73.2f, -1.38f, -21.6f),
                    new Vector3(-11.6f, 1.24f, 25.6f), new Vector3(32.4f, -4.04f, -55.2f), new Vector3(-74f, 6.33f, 99.2f), new Vector3(-33.2f, 4.32f, 92f),
                },
                new Vector3[0]),
            new LevelDef(
                "L2",
                new[]
                {
                    "RO_Thor_L2_m4_m4", "RO_Thor_L2_m4_m3", "RO_Thor_L2_m4_m2", "RO_Thor_L2_m4_m1",
                    "RO_Thor_L2_m4_0", "RO_Thor_L2_m4_1", "RO_Thor_L2_m4_2", "RO_Thor_L2_m3_m4",
                    "RO_Thor_L2_m3_m3", "RO_Thor_L2_m3_m2", "RO_Thor_L2_m3_m1", "RO_Thor_L2_m3_0",
                    "RO_Thor_L2_m3_1", "RO_Thor_L2_m3_2", "RO_Thor_L2_m2_m4", "RO_Thor_L2_m2_m3",
                    "RO_Thor_L2_m2_m2", "RO_Thor_L2_m2_m1", "RO_Thor_L2_m2_0", "RO_Thor_L2_m2_1",
                    "RO_Thor_L2_m2_2", "RO_Thor_L2_m1_m4", "RO_Thor_L2_m1_m3", "RO_Thor_L2_m1_m2",
                    "RO_Thor_L2_m1_m1", "RO_Thor_L2_m1_0", "RO_Thor_L2_m1_1", "RO_Thor_L2_m1_2",
                    "RO_Thor_L2_0_m4", "RO_Thor_L2_0_m3", "RO_Thor_L2_0_m2", "RO_Thor_L2_0_m1",
                    "RO_Thor_L2_0_0", "RO_Thor_L2_0_1", "RO_Thor_L2_0_2", "RO_Thor_L2_1_m4",
                    "RO_Thor_L2_1_m3", "RO_Thor_L2_1_m2", "RO_Thor_L2_1_m1", "RO_Thor_L2_1_0",
                    "RO_Thor_L2_1_1", "RO_Thor_L2_1_2", "RO_Thor_L2_2_m4", "RO_Thor_L2_2_m3",
                    "RO_Thor_L2_2_m2", "RO_Thor_L2_2_m1", "RO_Thor_L2_2_0", "RO_Thor_L2_2_1",
                    "RO_Thor_L2_2_2",
                },
                new[]
                {
                    new Vector3(-70.8f, -2.01f, -65.2f), new Vector3(58f, -1.43f, -72.4f), new Vector3(64.4f, 1.63f, 32.4f), new Vector3(-48.4f, -1.39f, -26.8f),
                    new Vector3(78f, 3.82f, 78f), new Vector3(26.8f, 3.37f, 51.6f), new Vector3(15.6f, -1.84f, -76.4f), new Vector3(-66f, 7.99f, 80.4f),
                    new Vector3(-30.8f, 3.69f, 46f), new Vector3(-93.2f, -0.71f, -26.8f), new Vector3(-14f, 1.08f, 6f), new Vector3(66f, 1.2f, -30f),
                    new Vector3(20.4f, 4.13f, 79.6f), new Vector3(-77.2f, 2.57f, 43.6f), new Vector3(82f, -1.59f, -81.2f), new Vector3(-70f, -2.02f, -84.4f),
                    new Vector3(-26.8f, 10.15f, 81.2f), new Vector3(30.8f, 1.27f, -4.4f), new Vector3(94f, 7.99f, 94f), new Vector3(-82.8f, 10.21f, 92.4f),
                    new Vector3(-34.8f, -1.93f, -67.6f), new Vector3(47.6f, 3.97f, 71.6f), new Vector3(-90.8f, -2.01f, -74f), new Vector3(-7.6f, 3.95f, 48.4f),
                    new Vector3(88.4f, 1.75f, 39.6f), new Vector3(54.8f, -1.91f, -98f), new Vector3(39.6f, -1.88f, -66f), new Vector3(46f, 1.19f, 16.4f),
                    new Vector3(-46.8f, 1.25f, 22f), new Vector3(82f, 1.05f, -55.6f), new Vector3(-0.4f, -1.93f, -100.4f), new Vector3(-50f, 8.95f, 86f),
                    new Vector3(-13.2f, -1f, -8.4f), new Vector3(-98.8f, 1.31f, 41.2f), new Vector3(-49.2f, 1.18f, -20.4f), new Vector3(57.2f, 8.79f, 89.2f),
                    new Vector3(54.8f, 1.19f, 9.2f), new Vector3(72.4f, 1.19f, -38f), new Vector3(-99.6f, -0.4f, -26f), new Vector3(3.6f, 8.57f, 70.8f),
                    new Vector3(-71.6f, -1.99f, -62f), new Vector3(95.6f, 3.03f, 55.6f),
                },
                new[]
                {
                    new PointDef("WarpUp", new Vector3(-98.8f, 9.54f, 88.4f), 90f),
                    new PointDef("WarpExit", new Vector3(-96.4f, -3.2f, -76.4f), 0f),
                    new PointDef("ArriveStart", new Vector3(-94.8f, 9.56f, 88.4f), 90f),
                    new PointDef("Andvari", new Vector3(-63.3f, -2.93f, -48.68f), 210f),
                },
                new[]
                {
                    new Vector3(-63.3f, -2.93f, -48.68f),
                },
                new[]
                {
                    new Vector3(40.4f, -3.13f, -94f), new Vector3(27.6f, 2.63f, 60.4f), new Vector3(-13.2f, 7.09f, 56.4f), new Vector3(66f, -0.04f, -16.4f),
                    new Vector3(58.8f, -1.99f, -66f), new Vector3(41.2f, 2.63f, 63.6f), new Vector3(50f, 0.04f, -10f), new Vector3(10f, -0.04f, -67.6f),
                    new Vector3(57.2f, 7.12f, 85.2f), new Vector3(-26f, 8.99f, 83.6f), new Vector3(-82.8f, 9.07f, 98.8f), new Vector3(-68.4f, 9.01f, 101.2f),
                    new Vector3(-38f, -3.19f, -61.2f), new Vector3(-80.4f, -3.22f, -62.8f), new Vector3(6f, -3.05f, -90.8f), new Vector3(-46f, 0.2f, 24.4f),
                    new Vector3(-76.4f, -3.2f, -90f), new Vector3(71.6f, -0.03f, -42.8f), new Vector3(107.6f, 5.2f, 94f), new Vector3(-54.8f, 6.82f, 78f),
                    new Vector3(49.2f, -3.14f, -93.2f), new Vector3(-32.4f, -3.23f, -54.8f), new Vector3(-28.4f, -1.59f, -10f), new Vector3(75.6f, -0.02f, -20.4f),
                    new Vector3(32.4f, 1.76f, 44.4f), new Vector3(86.8f, 2.2f, 73.2f), new Vector3(-28.4f, -2.6f, -18f), new Vector3(47.6f, 1.57f, 42.8f),
                    new Vector3(85.2f, 1.9f, 65.2f), new Vector3(-34f, 2.66f, 50f), new Vector3(33.2f, -0.01f, 24.4f), new Vector3(2f, -0.94f, -78f),
                    new Vector3(15.6f, 8.87f, 98.8f), new Vector3(64.4f, 1.91f, 56.4f), new Vector3(-6f, -0f, 16.4f), new Vector3(-55.6f, -3.23f, -57.2f),
                    new Vector3(-34f, 8.44f, 80.4f), new Vector3(-75.6f, 9f, 94.8f), new Vector3(-28.4f, -0.29f, 2.8f), new Vector3(71.6f, 0.02f, 22.8f),
                    new Vector3(37.2f, 6.62f, 80.4f), new Vector3(-47.6f, -0.02f, -6.8f), new Vector3(-72.4f, -3.2f, -96.4f), new Vector3(-105.2f, -0.06f, -6f),
                    new Vector3(44.4f, 2.21f, 53.2f), new Vector3(-37.2f, 6.92f, 67.6f), new Vector3(-2.8f, -0.09f, 2.8f), new Vector3(-57.2f, 6.64f, 66.8f),
                    new Vector3(-50f, -3.21f, -64.4f), new Vector3(80.4f, 1.3f, 48.4f), new Vector3(6f, 0f, 2.8f), new Vector3(17.2f, -0.02f, -58f),
                    new Vector3(-69.2f, -3.21f, -90f), new Vector3(-51.6f, 2.14f, 46.8f), new Vector3(74.8f, -0.66f, -58f), new Vector3(-70f, -3.2f, -42f),
                    new Vector3(78.8f, -2.54f, -78f), new Vector3(-66.8f, 6.7f, 66.8f), new Vector3(-12.4f, 1.2f, 36.4f), new Vector3(20.4f, -3.16f, -87.6f),
                    new Vector3(-102f, -3.22f, -63.6f), new Vector3(-87.6f, -3.23f, -86f), new Vector3(-72.4f, 0.94f, 40.4f), new Vector3(26f, -1.02f, -62f),
                    new Vector3(-82.8f, -3.22f, -49.2f), new Vector3(-42f, 8.67f, 95.6f), new Vector3(-22f, 1.46f, 38.8f), new Vector3(50f, -0.87f, -55.6f),
                    new Vector3(-91.6f, -0.65f, -22.8f), new Vector3(-66f, -3.13f, -32.4f),
                },
                new[]
                {
                    new Vector3(77.2f, 2.1f, 65.2f), new Vector3(58f, -0.29f, -46.8f), new Vector3(-54f, -3.21f, -74f),
                    new Vector3(39.6f, 1.87f, 45.2f), new Vector3(-29.2f, 8.6f, 74.8f), new Vector3(45.2f, -2.94f, -69.2f),
                }),
        };
    }
}
