/*
 * Builds the Merchant skill effect prefabs once vanilla prefabs are ready, reusing any prefab
 * already found under the same name instead of building it again. Merchant skills use the results
 * in two ways: Mammonite and Cart Revolution wrap theirs in EffectLists that are merged into the
 * attack, and Uproar and UproarAlly are spawned at the caster and at each ally in range. Until
 * Create runs, the properties are null and the wrappers return empty lists, so the skills still
 * work, just without visuals. Sounds are fetched once in Create to preload them.
 */
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// Owns Merchant skill hit and buff readouts.
/// </summary>
/// <remarks>
/// Mammonite gets a hit flash and a coin fountain. Cart Revolution uses counter-rotating
/// ground rings, orbiting speed streaks and staggered bursts. Uproar uses a ring and sparks,
/// larger on the caster. Client sounds under data/wav/effect are preloaded on creation.
/// </remarks>
public static class MerchantVisuals
{
    static readonly Color RoOrange = new(1.0f, 0.62352943f, 0.30980393f), RoDarkRed = new Color(0.60784316f, 0f, 0f);
    /// <summary>
    /// Create joins this prefix to each file name before passing it to RoClientAudio.
    /// </summary>
    public const string Snd = "data\\wav\\effect\\";
    public const string MammoniteSound = $"{Snd}ef_coin2.wav";
    public static GameObject MammoniteHit { get; private set; }
    public static GameObject CartRevolution { get; private set; }
    public static GameObject Uproar { get; private set; }
    public static GameObject UproarAlly { get; private set; }
    /// <summary>
    /// Alias-to-file table handed to ApplyRoTextures for every effect made through Get; the child
    /// particle names below begin with these aliases (RingCrA, StreakCr, BurstCr7 and so on).
    /// </summary>
    static readonly (string Alias, string Name)[] Textures =
    {
        ("RingCr", "invenom_ring.bmp"), ("StreakCr", "lens_b.bmp"),
        ("BurstCr", "explosive_1_128.bmp")
    };
    public static void Register() => VanillaPrefabs.WhenReady(Create);

    static void Create()
    {
        // Mammonite bypasses Get, so it gets materials but not the texture table; none of its
        // children use those aliases.
        MammoniteHit = VanillaPrefabs.Existing("RO_Fx_Mammonite")
                       ?? BuildMammonite("RO_Fx_Mammonite");
        FxBuilder.ApplyMaterials(MammoniteHit);
        CartRevolution = Get("RO_Fx_CartRevolution", BuildCartRevolution);
        Uproar = Get("RO_Fx_CrazyUproar", n => BuildUproar(n, true));
        UproarAlly = Get("RO_Fx_CrazyUproarAlly", n => BuildUproar(n, false));
        RoClientAudio.Get(MammoniteSound);
        foreach (string file in new[] { "mc_cart_revolution.wav", "mc_crazy_uproar.wav", "mc_pack_open.wav", "ef_coin3.wav" })
            RoClientAudio.Get(Snd + file);
    }

    /// <summary>
    /// A new EffectList is built on every read. Unity's bool check on MammoniteHit yields an empty
    /// array both before Create and after the object is destroyed.
    /// </summary>
    public static EffectList MammoniteEffect => new()
    {
        m_effectPrefabs = MammoniteHit
            ? new[] { new EffectList.EffectData { m_prefab = MammoniteHit, m_enabled = true } }
            : System.Array.Empty<EffectList.EffectData>()
    };

    static GameObject Get(string name, System.Func<string, GameObject> build)
    {
        GameObject effect = VanillaPrefabs.Existing(name) ?? build(name);
        FxBuilder.ApplyMaterials(effect);
        FxBuilder.ApplyRoTextures(effect, Textures);
        return effect;
    }

    public static EffectList CartRevolutionEffect => new()
    {
        m_effectPrefabs = CartRevolution
            ? new[] { new EffectList.EffectData { m_prefab = CartRevolution, m_enabled = true } }
            : System.Array.Empty<EffectList.EffectData>()
    };
    static GameObject BuildCartRevolution(string name)
    {
        GameObject root = FxBuilder.Create(name, 1.2f);
        float size = 8f;
        // s = 1 and s = -1 build two rings, A and B, with the same size and fade that spin in
        // opposite directions.
        foreach (float s in new[] { 1f, -1f })
        {
            ParticleSystem r = FxBuilder.Sprite(root, s > 0 ? "RingCrA" : "RingCrB", 3, 12,
                Vector2.one * size, RoOrange,
                new[] { (0f, 0.33f), (0.67f, 0.9f), (1f, 1f) },
                new[] { (0f, 0.75f), (0.67f, 0.5f), (1f, 0.15f) }, 0.3f, 0f);
            FxBuilder.Flat(r);
            ParticleSystem.RotationOverLifetimeModule spin = r.rotationOverLifetime;
            spin.enabled = true;
            // Unity takes radians per second here: 270 degrees per 0.2 s is 1350 degrees/s, or
            // about 23.6 rad/s, signed by s.
            spin.z = s * 270f * Mathf.Deg2Rad / 0.2f;
        }
        FxBuilder.Particles(root, "StreakCr", ps =>
        {
            ParticleSystem.MainModule main = ps.main;
            // 0.15 / 0.5625 gives a lifetime of about 0.267 s.
            main.duration = 0.1f; main.startLifetime = 0.15f / 0.5625f; main.startSpeed = 0f;
            main.startSize = 1.6f; main.startColor = Color.white; main.maxParticles = 6;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            FxBuilder.Burst(ps, 6, 0); FxBuilder.Circle(ps, 2.8f);
            // BurstSpread places the 6 burst particles evenly around the 2.8 m circle, 60 degrees
            // apart, rather than at random points.
            ParticleSystem.ShapeModule shape = ps.shape; shape.arcMode = ParticleSystemShapeMultiModeValue.BurstSpread;
            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            // The orbit uses the same 1350 degrees/s rate as the rings. Local space keeps the
            // streaks circling the effect's own centre.
            vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local; vel.orbitalY = -((270f / 0.2f) * Mathf.Deg2Rad);
            FxBuilder.Grow(ps, 1f, 0.85f); FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 1f);
            ParticleSystemRenderer m = ps.GetComponent<ParticleSystemRenderer>();
            // Stretch mode with a velocity scale draws each particle lengthened along its orbital
            // motion, which turns the dots into speed streaks.
            m.renderMode = ParticleSystemRenderMode.Stretch; m.velocityScale = 0.12f; m.lengthScale = 1f;
        }, Vector3.up * 1f);
        // Three dark red bursts, each 4.8 m wide (0.6 × 8), that differ only in their name and the
        // third argument: 7, 9 or 11.
        foreach (int burst in new[] { 7, 9, 11 })
            FxBuilder.Sprite(root, "BurstCr" + burst, burst, 9, Vector2.one * size * 0.6f, RoDarkRed,
                new[] { (0f, 1f), (1f, 1.7f) }, new[] { (0f, 1f), (0.9f, 0.5f), (1f, 0f) }, 1.4f, 0f);
        AcolyteVisuals.AddSound(root, "mc_cart_revolution.wav");
        FxBuilder.Register(root);
        return root;
    }

    /// <summary>
    /// Crazy Uproar ground ring and sparks; the caster's version is larger, with more sparks
    /// and a sound.
    /// </summary>
    /// <param name="name">Registration name for this construct.</param>
    /// <param name="caster">True for the caster's larger ring, extra sparks and sound.</param>
    /// <returns>Registered one-shot RO sparks and ground ring.</returns>
    static GameObject BuildUproar(string name, bool caster)
    {
        GameObject root = FxBuilder.Create(name, 1.6f);
        // This red is shared by the ring and by the end of the spark fade.
        Color red = new(1f, 0.3f, 0.2f);
        // The caster ring is 6 m wide; the ally mark is 2.6 m.
        FxBuilder.Flat(FxBuilder.Sprite(root, "RingCr", 0, 30, Vector2.one * (caster ? 6f : 2.6f),
            red, new[] { (0f, 0.3f), (1f, 1f) }, new[] { (0f, 0.9f), (1f, 0f) }, 0.15f, 0));
        FxBuilder.Particles(root, "Sparks", ps =>
        {
            ParticleSystem.MainModule main = ps.main;
            main.duration = 0.3f; main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3f); main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.2f);
            main.startColor = new Color(1f, 0.45f, 0.25f); main.maxParticles = 40;
            // The casts to short select the Burst overload. 30 or 16 sparks both stay under the 40
            // particle cap.
            FxBuilder.Burst(ps, caster ? (short)30 : (short)16); FxBuilder.Circle(ps, 0.5f);
            // Rotating the circle emitter -90 degrees about X lays it flat on the ground.
            ParticleSystem.ShapeModule shape = ps.shape; shape.rotation = new Vector3(-90f, 0f, 0f);
            FxBuilder.Fade(ps, new Color(1f, 0.8f, 0.5f), red, red, 1f);
        }, Vector3.up * 0.3f);
        if (caster) AcolyteVisuals.AddSound(root, "mc_crazy_uproar.wav");
        FxBuilder.Register(root);
        return root;
    }

    static GameObject BuildMammonite(string name)
    {
        Color gold = new(1.0f, 0.82f, 0.25f), pale = new(1f, 0.95f, 0.6f);
        GameObject root = FxBuilder.Create(name, 1.6f);
        // The sound is attached directly with the full prefixed path, not through
        // AcolyteVisuals.AddSound.
        root.AddComponent<RoSound>().Path = MammoniteSound;
        FxBuilder.Particles(root, "Flash", ps =>
        {
            ParticleSystem.MainModule main = ps.main;
            // 0.4 × 0.625 gives a 0.25 s flash.
            main.duration = 0.1f; main.startLifetime = 0.4f * 0.625f; main.startSpeed = 0f;
            main.startSize = 1.4f; main.maxParticles = 1;
            FxBuilder.Burst(ps, 1); FxBuilder.Grow(ps, 0.5f, 1.4f); FxBuilder.Fade(ps, pale, gold, gold, 0.9f);
        });
        FxBuilder.Particles(root, "StarCoins", ps =>
        {
            ParticleSystem.MainModule main = ps.main;
            main.duration = 0.1f; main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 4.5f); main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.2f);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            // With gravity above 1, coins launched upward fall back quickly. The cap of 24 leaves
            // room above the 18-coin burst.
            main.gravityModifier = 1.1f; main.maxParticles = 24;
            FxBuilder.Burst(ps, 18);
            ParticleSystem.ShapeModule shape = ps.shape; shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 40f; shape.radius = 0.15f;
            // This rotation turns the 40 degree cone from Unity's default forward axis to point
            // straight up.
            shape.rotation = new Vector3(-90f, 0f, 0f);
            FxBuilder.Fade(ps, pale, gold, gold, 1f);
        });
        FxBuilder.Register(root);
        return root;
    }
}
