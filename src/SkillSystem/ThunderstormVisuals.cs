/*
 * Builds the two prefabs the thunderstorm skill uses once the game's prefabs are available: a
 * short-lived area object that carries ThunderstormArea, and a strike effect. The strike effect is
 * layered from sprite animations, rings, a debris burst, four flashes, a point light and a sound.
 * Prefabs that already exist under the same names are reused instead of rebuilt. Materials and
 * textures are then applied to the strike, with StrikeTextures pairing each sprite name used in
 * BuildStrike with a texture file.
 */
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    public static class ThunderstormVisuals
    {
        public const string StrikeSound = "data\\wav\\effect\\magician_thunderstorm.wav";

        /// <summary>
        /// Scale from sprite units to world units: a 96-unit sprite becomes 1.536 units wide.
        /// </summary>
        private const float Px = 0.016f;
        /// <summary>
        /// Reference level for Height: a value of 330 maps to zero height.
        /// </summary>
        private const float GroundY = 330f;

        public static GameObject Strike { get; private set; }
        public static GameObject Area { get; private set; }

        /// <summary>
        /// Strike and Area stay null until WhenReady runs Create, and ThunderstormArea.Spawn
        /// returns early while Area is null.
        /// </summary>
        public static void Register() => VanillaPrefabs.WhenReady(Create);

        private static void Create()
        {
            Strike = VanillaPrefabs.Existing("RO_Fx_ThunderStrike") ?? BuildStrike("RO_Fx_ThunderStrike");
            FxBuilder.ApplyMaterials(Strike);
            // Materials and textures are applied on both branches, so a reused prefab gets them
            // too.
            FxBuilder.ApplyRoTextures(Strike, StrikeTextures);

            Area = VanillaPrefabs.Existing("RO_Fx_Thunderstorm") ?? BuildArea("RO_Fx_Thunderstorm");

            // So the client's load cannot miss the first strike.
            RoClientAudio.Get(StrikeSound);
        }

        private static GameObject BuildArea(string name)
        {
            var go = FxBuilder.Create(name, lifetime: 2.65f);
            go.AddComponent<ThunderstormArea>();
            FxBuilder.Register(go);
            return go;
        }

        /// <summary>
        /// Lower values sit higher: Height(17) is (330 - 17) * 0.016 = 5.008, Height(-10) is 5.44,
        /// and Height(GroundY) is zero.
        /// </summary>
        private static float Height(float roY) => (GroundY - roY) * Px;

        private static GameObject BuildStrike(string name)
        {
            var go = FxBuilder.Create(name, lifetime: 1.2f);
            go.AddComponent<RoSound>().Path = StrikeSound;

            var navy = new Color(0.5411765f, 0.75686276f, 0.9764706f);

            FxBuilder.Sprite(go, "Ball", 5, 50, Vector2.one * 96f * Px, Color.white,
                new[] { (0f, 0.2f), (0.2f, 1f), (0.8f, 1f), (1f, 0.33f) },
                new[] { (0f, 0.8f), (0.8f, 0.8f), (1f, 0f) }, Height(17f), 0f);
            FxBuilder.Sprite(go, "Wave", 0, 55, Vector2.one * 128f * Px, Color.white,
                new[] { (0f, 1f), (1f, 1f) },
                new[] { (0f, 0f), (0.1f, 0.6f), (0.9f, 0.6f), (1f, 0f) }, Height(-10f), 0f);

            var coneSize = new Vector2(3.0400002f, 5.28f);
            var coneAlpha = new[] {
                (0f, 0.6f),
                (0.15f, 0.25f),
                (0.3f, 0.6f),
                (0.45f, 0.3f),
                (0.6f, 0.6f),
                (0.85f, 0.5f),
                (1f, 0f),
            };
            (string, int, int, float)[] bolts =
            {
                ("BoltA", 20, 52,  0.15f),
                ("BoltC", 15, 55, -0.10f),
                ("BoltD", 12, 51, -0.40f),
                ("BoltE", 23, 55,  0.30f),
            };
            // Half the bolt height, 2.64, passed in the slot where the other sprites take their
            // Height values.
            float h = coneSize.y / 2f;
            // Each bolt plays from its first frame for end minus first frames, e.g. BoltA runs 32
            // frames from frame 20; the vertical billboard keeps the bolts upright while they face
            // the camera.
            foreach (var (bolt, first, end, renderZ) in bolts)
            {
                var s = FxBuilder.Sprite(go, bolt, first, end - first, coneSize, Color.white, new[] { (0f, 1f), (1f, 1f) }, coneAlpha, h, renderZ);
                s.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            }

            (float top, int i, float zoom)[] rings = { (55f, 11, 2f), (100f, 16, 3f), (144f, 21, 3f), (206f, 25, 3f), (GroundY, 16, 3f), (GroundY, 26, 3f) };
            // Rings whose top is at GroundY last 30 frames instead of 15 and are raised 0.1 above
            // zero height. The others sit higher, e.g. a top of 55 gives 4.4.
            foreach (var (top, i, zoom) in rings)
            {
                var ring = FxBuilder.Sprite(go, "Rings", i, top >= GroundY ? 30 : 15, Vector2.one * 128f * Px, navy, new[] { (0f, 1f), (1f, zoom) }, new[] { (0f, 0.6f), (1f, 0f) }, Height(top) + (top >= GroundY ? 0.1f : 0f), 0f);
                FxBuilder.Flat(ring);
            }

            FxBuilder.Sprite(go, "Blast", 15, 20, Vector2.one * 256f * Px, new Color(0.25f, 0.45f, 1f),
                new[] { (0f, 0.6f), (1f, 1.2f) },
                new[] { (0f, 0.6f), (1f, 0f) }, 0.8f, 0f);

            // The burst of 6 fragments starts about 0.217 s in. Rotating the cone by -90 on x
            // turns its axis upward, and gravity at 1.5 pulls the fragments back down.
            FxBuilder.Particles(go, "Debris", ps =>
            {
                var main = ps.main;
                main.duration = 0.1f;
                main.startDelay = 0.21666667f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.6f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 6f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.gravityModifier = 1.5f;
                main.maxParticles = 8;
                FxBuilder.Burst(ps, 6, 0f);
                var sh = ps.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Cone;
                sh.angle = 35f;
                sh.radius = 0.3f;
                sh.rotation = new Vector3(-90f, 0f, 0f);
                FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.6f);
            }, Vector3.up * 0.2f);

            // The four flashes pair up with opposite offsets in the last argument, 0.5 and -0.5,
            // and with different starting frames.
            foreach (var (firstIndex, mirror) in new[] { (15, false), (20, false), (15, true), (19, true) })
            {
                var s = FxBuilder.Sprite(go, "Bang", firstIndex, 25, new Vector2(3.072f, 1.84f), Color.white, new[] { (0f, 1f), (1f, 1.3f) }, new[] { (0f, 0.8f), (1f, 0f) }, 0.92f, mirror ? -0.5f : 0.5f);
                s.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            }

            var lightGo = new GameObject("Light");
            lightGo.transform.SetParent(go.transform, false);
            // The light sits 2.5 units above the strike spot and has its fade duration set to 0.8
            // s.
            lightGo.transform.localPosition = Vector3.up * 2.5f;
            var light = lightGo.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.65f, 0.8f, 1f);
            light.range = 10f;
            light.intensity = 2.5f;
            lightGo.AddComponent<FadingLight>().Duration = 0.8f;

            FxBuilder.Register(go);
            return go;
        }

        /// <summary>
        /// Each first entry must match a child name given to FxBuilder.Sprite or
        /// FxBuilder.Particles in BuildStrike for its texture to be paired.
        /// </summary>
        private static readonly (string, string)[] StrikeTextures =
        {
            ("Ball", "thunder_ball_a.bmp"),
            ("Wave", "shockwave_a.bmp"),
            ("BoltA", "light_a.bmp"), ("BoltC", "light_c.bmp"), ("BoltD", "light_d.bmp"),
            ("BoltE", "light_e.bmp"),
            ("Rings", "explosive_1_128.bmp"),
            ("Blast", "lord_blast_b_small.bmp"),
            ("Debris", "lord_blast_d.bmp"),
            ("Bang", "light_bang_a.bmp"),
        };
    }
}
