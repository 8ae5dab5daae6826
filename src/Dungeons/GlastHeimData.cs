/*
 * Holds fixed scene data for the Glast Heim dungeon as one static array of level definitions,
 * built once when GlastHeimData is first used. Each LevelDef bundles a level's name, its chunk
 * names, several lists of world positions and a set of PointDef entries that pair a labelled spot
 * with a yaw. These types only store values: nothing here loads chunks or places objects, so
 * whatever reads Levels decides how each list is used.
 */
using UnityEngine;

namespace RagnarokJobs.Dungeons
{
    // Recorded geometry for the Glast Heim dungeon: the room chunks of each level, fire
    // positions, warp and arrival points, Andvari spots, mob spawn spots and bear spots.
    internal static class GlastHeimData
    {
        /// <summary>
        /// Two levels in fixed order, L1 at index 0 and L2 at index 1. The field is readonly, but
        /// the array and its elements are not, so code holding it could still swap a level or edit
        /// a list in place, and every reader would see that change. L1 lists 19 chunk names and has
        /// no Andvari spot. L2 lists 36 chunk names, and its single Andvari spot repeats the
        /// position of its Andvari point.
        /// </summary>
        internal static readonly LevelDef[] Levels =
        {
            new LevelDef("L1", new[]{"RO_GlastHeim_L1_m2_m2","RO_GlastHeim_L1_m2_m1","RO_GlastHeim_L1_m2_0","RO_GlastHeim_L1_m2_1","RO_GlastHeim_L1_m2_2","RO_GlastHeim_L1_m1_m2","RO_GlastHeim_L1_m1_m1","RO_GlastHeim_L1_m1_0","RO_GlastHeim_L1_m1_1","RO_GlastHeim_L1_0_m3","RO_GlastHeim_L1_0_m2","RO_GlastHeim_L1_0_m1","RO_GlastHeim_L1_0_0","RO_GlastHeim_L1_0_1","RO_GlastHeim_L1_1_m3","RO_GlastHeim_L1_1_m2","RO_GlastHeim_L1_1_m1","RO_GlastHeim_L1_1_0","RO_GlastHeim_L1_1_1"}, new []{new Vector3(23.13f,1.28f,52.01f),new Vector3(-15.6f,1.27f,66.6f),new Vector3(-50.4f,1.34f,34.2f),new Vector3(-9.6f,1.19f,46.2f),new Vector3(-27.6f,1.27f,46.2f),new Vector3(-55.2f,1.23f,24.6f),new Vector3(-54f,1.24f,-0.6f),new Vector3(-3.6f,3.24f,-52.19f),new Vector3(-51.6f,1.22f,-18.6f),new Vector3(-36f,4.48f,12.6f),new Vector3(-9.06f,6.77f,9.59f),new Vector3(-21.08f,7.32f,-2.42f),new Vector3(-24.56f,2.9f,-30.08f),new Vector3(-55.87f,4.04f,-48.04f),new Vector3(4.8f,1.11f,46.2f),new Vector3(44.4f,2.28f,52.19f),new Vector3(58.8f,1.25f,35.4f),new Vector3(43.2f,2.46f,15f),new Vector3(24.49f,5.53f,14.45f),new Vector3(4.17f,7.64f,4.79f),new Vector3(20.66f,6.42f,-12.13f),new Vector3(12.53f,1.53f,-39.63f),new Vector3(44.4f,1.25f,-64.2f),new Vector3(59.46f,1.23f,-43.26f),new Vector3(53.43f,1.22f,-14.49f),new Vector3(-8.4f,1.23f,66.6f)}, new []{new PointDef("WarpOut", new Vector3(42.6f,0.04f,-78.6f), 0f),new PointDef("WarpDown", new Vector3(-12.6f,2.4f,76.8f), 180f),new PointDef("ArriveStart", new Vector3(42.6f,0.02f,-76.2f), 0f),new PointDef("ArriveFromBelow", new Vector3(-12.6f,2.33f,73.2f), 180f)}, new Vector3[]{}, new []{new Vector3(31.8f,0.06f,-43.2f),new Vector3(-37.2f,0.02f,67.8f),new Vector3(-25.2f,0.79f,-54f),new Vector3(-22.2f,0f,60f),new Vector3(12.6f,-0f,45.6f),new Vector3(-39f,2.68f,-22.2f),new Vector3(52.8f,0f,28.2f),new Vector3(49.8f,0.13f,-12.6f),new Vector3(63f,0f,-30.6f),new Vector3(39f,0f,-61.2f),new Vector3(38.4f,0.12f,48f),new Vector3(-25.8f,2.27f,-27f),new Vector3(-22.2f,6.05f,0.6f),new Vector3(-8.4f,0f,60.6f),new Vector3(44.4f,0.93f,60f),new Vector3(-8.4f,1.74f,-52.8f),new Vector3(48f,0.24f,7.2f),new Vector3(31.8f,0.44f,-35.4f),new Vector3(-59.4f,0f,63f),new Vector3(10.8f,6.49f,-0.6f),new Vector3(54f,0.09f,12.6f),new Vector3(6f,2.68f,22.2f),new Vector3(-31.8f,3.98f,10.2f),new Vector3(37.8f,0.01f,-48f),new Vector3(-20.4f,1.1f,-34.2f),new Vector3(69f,0.1f,-9f),new Vector3(49.8f,2.29f,47.4f),new Vector3(-19.2f,3.67f,16.8f),new Vector3(-15f,6.17f,7.2f),new Vector3(55.2f,0f,-56.4f),new Vector3(-22.8f,0.06f,52.8f),new Vector3(3f,-0.02f,42f),new Vector3(22.8f,4.06f,-17.4f),new Vector3(-8.4f,-0.07f,49.2f),new Vector3(-47.4f,0.9f,-27.6f),new Vector3(30f,3.35f,-19.2f),new Vector3(56.4f,0.01f,-17.4f),new Vector3(-3.6f,1.66f,-46.8f),new Vector3(-61.2f,0f,-5.4f),new Vector3(60f,0f,29.4f),new Vector3(55.2f,0.27f,-5.4f),new Vector3(38.4f,2.07f,-24.6f),new Vector3(49.2f,0.12f,18.6f),new Vector3(8.4f,6.06f,7.8f)}, new []{new Vector3(19.2f,0f,50.4f),new Vector3(-50.4f,1.16f,-45.6f),new Vector3(15f,0.66f,-48f),new Vector3(57f,0f,29.4f),new Vector3(-58.8f,0f,-7.8f),new Vector3(-24f,4.63f,-15.6f)}),
            new LevelDef("L2", new[]{"RO_GlastHeim_L2_m3_m3","RO_GlastHeim_L2_m3_m2","RO_GlastHeim_L2_m3_m1","RO_GlastHeim_L2_m3_0","RO_GlastHeim_L2_m3_1","RO_GlastHeim_L2_m3_2","RO_GlastHeim_L2_m2_m3","RO_GlastHeim_L2_m2_m2","RO_GlastHeim_L2_m2_m1","RO_GlastHeim_L2_m2_0","RO_GlastHeim_L2_m2_1","RO_GlastHeim_L2_m2_2","RO_GlastHeim_L2_m1_m3","RO_GlastHeim_L2_m1_m2","RO_GlastHeim_L2_m1_m1","RO_GlastHeim_L2_m1_0","RO_GlastHeim_L2_m1_1","RO_GlastHeim_L2_m1_2","RO_GlastHeim_L2_0_m3","RO_GlastHeim_L2_0_m2","RO_GlastHeim_L2_0_m1","RO_GlastHeim_L2_0_0","RO_GlastHeim_L2_0_1","RO_GlastHeim_L2_0_2","RO_GlastHeim_L2_1_m3","RO_GlastHeim_L2_1_m2","RO_GlastHeim_L2_1_m1","RO_GlastHeim_L2_1_0","RO_GlastHeim_L2_1_1","RO_GlastHeim_L2_1_2","RO_GlastHeim_L2_2_m3","RO_GlastHeim_L2_2_m2","RO_GlastHeim_L2_2_m1","RO_GlastHeim_L2_2_0","RO_GlastHeim_L2_2_1","RO_GlastHeim_L2_2_2"}, new []{new Vector3(49.18f,1.21f,-70.84f),new Vector3(-17.27f,-7.59f,-71.62f),new Vector3(-62f,-0.05f,-17.18f),new Vector3(-17.12f,-5.96f,-35.1f),new Vector3(-61.86f,-8.92f,-82.88f),new Vector3(-47.53f,-8.25f,-52.42f),new Vector3(-7.59f,-5.36f,18.02f),new Vector3(48.31f,-3.55f,67.67f),new Vector3(8.26f,-3.48f,9.8f),new Vector3(5.25f,-0.94f,-31.3f),new Vector3(0.6f,-8.92f,-82.94f),new Vector3(56.46f,-8.59f,-82.86f),new Vector3(0.49f,-3.78f,72.28f),new Vector3(38.76f,-3.26f,21.19f),new Vector3(54.68f,-3.71f,11.51f),new Vector3(18.08f,-3.02f,21.15f),new Vector3(-77.98f,-6.46f,-81.3f),new Vector3(18.2f,-8.7f,-66.84f),new Vector3(56.4f,-5.75f,-36.61f),new Vector3(64.61f,-3.97f,0.55f),new Vector3(91.59f,-4.13f,16.32f),new Vector3(112.46f,-0.92f,-13.97f),new Vector3(98.02f,-3.46f,-36.6f),new Vector3(77.17f,-6.98f,-55.57f),new Vector3(75.62f,-2.91f,29.19f),new Vector3(109.23f,-6.11f,51.68f),new Vector3(87f,-5.83f,75.65f),new Vector3(-81.45f,-3.53f,43.39f),new Vector3(-89.14f,-7.24f,17.89f),new Vector3(-102f,-6.36f,-9.24f),new Vector3(-93.2f,-4.17f,-44.53f)}, new []{new PointDef("WarpUp", new Vector3(-37.2f,-10.71f,-56.4f), -90f),new PointDef("WarpExit", new Vector3(-66f,3.17f,105.2f), 0f),new PointDef("ArriveStart", new Vector3(-39.6f,-10.08f,-56.4f), -90f),new PointDef("Andvari", new Vector3(-26.34f,-3.79f,3.19f), 230f)}, new []{new Vector3(-26.34f,-3.79f,3.19f)}, new []{new Vector3(101.2f,-4.4f,-39.6f),new Vector3(85.2f,-6.59f,67.6f),new Vector3(101.2f,-5.38f,15.6f),new Vector3(-44.4f,1.44f,33.2f),new Vector3(28.4f,-11.84f,-104.4f),new Vector3(106f,-3.36f,-34f),new Vector3(55.6f,-10.23f,-85.2f),new Vector3(58f,-5.37f,7.6f),new Vector3(-6f,-11.84f,-94.8f),new Vector3(53.2f,-0.76f,-18f),new Vector3(32.4f,-3.2f,43.6f),new Vector3(-9.2f,-11.84f,-102.8f),new Vector3(-45.2f,-4.09f,14f),new Vector3(83.6f,-3.03f,-1.2f),new Vector3(61.2f,-10.12f,-101.2f),new Vector3(-24.4f,-11.84f,-105.2f),new Vector3(18f,-6.91f,76.4f),new Vector3(-111.6f,-9.2f,-82.8f),new Vector3(22f,-3.2f,36.4f),new Vector3(-85.2f,-6.89f,-45.2f),new Vector3(84.4f,-4.36f,-24.4f),new Vector3(-104.4f,-4.98f,-111.6f),new Vector3(-93.2f,-4.88f,-102f),new Vector3(100.4f,-9.6f,-114.8f),new Vector3(-79.6f,-7.78f,-68.4f),new Vector3(-62f,-4.16f,-23.6f),new Vector3(-19.6f,-8.91f,-69.2f),new Vector3(-113.2f,-5.23f,-110.8f),new Vector3(-38f,-6.89f,-22f),new Vector3(-42.8f,-4.09f,-2.8f),new Vector3(10f,0f,-17.2f),new Vector3(-67.6f,-3.12f,-7.6f),new Vector3(-16.4f,-1.63f,34f),new Vector3(-109.2f,-9.23f,-66f),new Vector3(11.6f,-4.75f,21.2f),new Vector3(-62.8f,-10.23f,-85.2f),new Vector3(85.2f,-5.22f,15.6f),new Vector3(-11.6f,-5.15f,62f),new Vector3(51.6f,-4.8f,57.2f),new Vector3(14f,-4.8f,29.2f),new Vector3(-29.2f,-5.87f,-37.2f),new Vector3(-36.4f,-9.3f,-72.4f),new Vector3(20.4f,-3.23f,50f),new Vector3(72.4f,-4.3f,34.8f),new Vector3(41.2f,-4.77f,46f),new Vector3(32.4f,-3.2f,51.6f),new Vector3(30f,-10.29f,-88.4f),new Vector3(-90.8f,-5.15f,-109.2f),new Vector3(-2.8f,-10.22f,-70f),new Vector3(110.8f,-7.22f,38.8f),new Vector3(-26.8f,-8.92f,-69.2f),new Vector3(6f,-10f,-69.2f),new Vector3(-16.4f,-4.09f,-6f),new Vector3(-92.4f,-8.73f,14f),new Vector3(-3.6f,-9.89f,-20.4f),new Vector3(-98f,-5.39f,-96.4f),new Vector3(89.2f,-9.6f,-109.2f),new Vector3(42.8f,-4.79f,54f),new Vector3(26f,-7.93f,-0.4f),new Vector3(106f,-5.39f,113.2f),new Vector3(-48.4f,2.72f,42.8f),new Vector3(84.4f,-5.39f,51.6f),new Vector3(35.6f,-4.8f,15.6f),new Vector3(47.6f,-7.57f,-37.2f),new Vector3(81.2f,-4.82f,26.8f),new Vector3(112.4f,-3.4f,-3.6f),new Vector3(44.4f,-4.8f,21.2f),new Vector3(113.2f,-6.99f,29.2f),new Vector3(94f,-9.6f,-79.6f)}, new []{new Vector3(26f,-3.2f,34.8f),new Vector3(-10f,-11.84f,-96.4f),new Vector3(46.8f,-11.83f,-95.6f),new Vector3(94f,-5.44f,97.2f),new Vector3(-106f,-4.74f,-110f),new Vector3(-106.8f,-8.93f,-21.2f)})
        };
    }

    /// <summary>
    /// Plain holder for one level's data. The constructor stores the array references it is given
    /// as they are, with no null or length check, so anyone still holding those arrays shares them
    /// with the definition.
    /// </summary>
    internal sealed class LevelDef
    {
        /// <summary>
        /// Matches the prefix inside the level's chunk names, such as L1 for the RO_GlastHeim_L1
        /// chunks.
        /// </summary>
        public readonly string Name;
        /// <summary>
        /// Chunk names kept in the order the literal gives them; nothing here sorts them or checks
        /// them against the scene.
        /// </summary>
        public readonly string[] Chunks;
        /// <summary>
        /// World positions of fires, given as full x, y, z values rather than ground-level points.
        /// </summary>
        public readonly Vector3[] Fires;
        /// <summary>
        /// The set of kinds differs by level: L1 has WarpOut, WarpDown, ArriveStart and
        /// ArriveFromBelow, while L2 has WarpUp, WarpExit, ArriveStart and Andvari. A lookup by
        /// kind must therefore handle a kind being absent on some levels.
        /// </summary>
        public readonly PointDef[] Points;
        /// <summary>
        /// May be empty, as on L1. Missing data is passed as an empty array, never null, so readers
        /// can loop over it directly.
        /// </summary>
        public readonly Vector3[] AndvariSpots;
        /// <summary>
        /// Spawn positions for mobs; the same spot is not repeated within a level's list, but
        /// nothing enforces that.
        /// </summary>
        public readonly Vector3[] MobSpots;
        /// <summary>
        /// Each level in the data lists six bear positions.
        /// </summary>
        public readonly Vector3[] Bears;
        // Flora entries (x,z,scale,yaw); empty unless set.
        public Vector4[] Trees = new Vector4[0];
        /// <summary>
        /// Like Trees, this field is not readonly and is not set by the constructor, so it stays
        /// empty until assigned after construction. Each instance starts with its own empty array,
        /// not null.
        /// </summary>
        public Vector4[] Bushes = new Vector4[0];
        /// <summary>
        /// Left empty for both levels in this data. Replacing the array is allowed, since the field
        /// is not readonly.
        /// </summary>
        public Vector4[] Grass = new Vector4[0];

        /// <summary>
        /// Arguments are positional, and four of them share the Vector3[] type, so swapping the
        /// fires, Andvari, mob or bear lists still compiles without error. L1 writes new
        /// Vector3[]{} for its Andvari spots because an empty new[]{} gives the compiler no element
        /// type to infer.
        /// </summary>
        public LevelDef(string name, string[] chunks, Vector3[] fires, PointDef[] points, Vector3[] andvariSpots, Vector3[] mobSpots, Vector3[] bears)
        { Name = name; Chunks = chunks; Fires = fires; Points = points; AndvariSpots = andvariSpots; MobSpots = mobSpots; Bears = bears; }
    }

    /// <summary>
    /// Immutable pairing of a label, a position and a yaw, used for warps, arrivals and the Andvari
    /// point.
    /// </summary>
    internal sealed class PointDef
    {
        /// <summary>
        /// Free-form string; nothing here restricts it to the kinds that appear in the data.
        /// </summary>
        public readonly string Kind;
        /// <summary>
        /// Position as given, with no snapping; L1's ArriveStart at z -76.2 lies 2.4 from WarpOut
        /// at z -78.6.
        /// </summary>
        public readonly Vector3 Position;
        /// <summary>
        /// Heading stored as given. For example, it is 180 for L1's WarpDown and ArriveFromBelow,
        /// -90 for L2's WarpUp and ArriveStart, and 230 for the Andvari point.
        /// </summary>
        public readonly float Yaw;
        public PointDef(string kind, Vector3 position, float yaw) { Kind = kind; Position = position; Yaw = yaw; }
    }
}
