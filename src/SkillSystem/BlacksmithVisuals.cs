/*
 * Builds eleven Blacksmith skill effect prefabs and preloads their sounds once VanillaPrefabs
 * reports it is ready. Register only queues Create through WhenReady. Create fills each public
 * property through Get, which reuses a prefab already known by that name or else runs the matching
 * Build method, and then applies materials and the Textures table in both cases. Each Build method
 * makes a root with FxBuilder.Create, adds sprite layers and Unity particle systems, attaches a
 * sound and finishes with FxBuilder.Register. The properties stay null until Create has run, and
 * HammerFallEffect checks for that.
 */
using RagnarokJobs;
using UnityEngine;
using static RagnarokJobs.SkillSystem.AcolyteVisuals;
using static RagnarokJobs.SkillSystem.FxBuilder;

namespace RagnarokJobs.SkillSystem;

/// <summary>
///     Blacksmith / MakingItem skill visuals built from Ragnarok client effect
///     sprites and sounds. Hammer fall, weapon perfection, weapon repair,
///     adrenaline rush, over thrust, maximize power, greed, forging outcomes.
/// </summary>
public static class BlacksmithVisuals
{
    /// <summary>
    /// Prefix used only by the preload loop in Create, so "black_hammerfall.wav" is requested as
    /// data\wav\effect\black_hammerfall.wav; the AddSound calls in the Build methods pass bare file
    /// names instead.
    /// </summary>
    private const string Snd = "data\\wav\\effect\\";
    /// <summary>
    /// All eleven properties are null until the deferred Create runs, and only Create can assign
    /// them because the setters are private.
    /// </summary>
    public static GameObject? HammerFallCast { get; private set; }
    public static GameObject? HammerFallHit { get; private set; }
    public static GameObject? WeaponPerfection { get; private set; }
    public static GameObject? WeaponRepair { get; private set; }
    public static GameObject? AdrenalineRush { get; private set; }
    public static GameObject? OverThrust { get; private set; }
    public static GameObject? MaximizePower { get; private set; }
    public static GameObject? Greed { get; private set; }
    public static GameObject? ForgeSuccess { get; private set; }
    public static GameObject? ForgeFail { get; private set; }
    public static GameObject? ForgeBreak { get; private set; }

    public static void Register()
    {
        // Nothing is built here; Create runs through the WhenReady callback, so code that reads
        // the properties before then gets null.
        VanillaPrefabs.WhenReady(Create);
    }

    private static void Create()
    {
        HammerFallCast = Get("RO_Fx_HammerFallCast", BuildHammerFallCast);
        HammerFallHit = Get("RO_Fx_HammerFall", BuildHammerFallHit);
        WeaponPerfection = Get("RO_Fx_WeaponPerfection", BuildWeaponPerfection);
        WeaponRepair = Get("RO_Fx_WeaponRepair", BuildWeaponRepair);
        AdrenalineRush = Get("RO_Fx_AdrenalineRush", BuildAdrenalineRush);
        OverThrust = Get("RO_Fx_OverThrust", BuildOverThrust);
        MaximizePower = Get("RO_Fx_MaximizePower", BuildMaximizePower);
        Greed = Get("RO_Fx_Greed", BuildGreed);
        ForgeSuccess = Get("RO_Fx_ForgeSuccess", BuildForgeSuccess);
        ForgeFail = Get("RO_Fx_ForgeFail", BuildForgeFail);
        ForgeBreak = Get("RO_Fx_ForgeBreak", BuildForgeBreak);
        // The return value is discarded, so these calls are made only for what RoClientAudio.Get
        // itself does. The list covers every sound the Build methods attach; bs_refinefailed.wav
        // appears once although both ForgeFail and ForgeBreak use it.
        foreach (string h in new[]
                 {
                     "black_hammerfall.wav", "black_weapon_perfection.wav", "black_weapon_repair.wav",
                     "black_adrenalinerush.wav", "black_overthrust.wav", "black_maximize_power_circle.wav",
                     "ef_coin.wav", "bs_refinesuccess.wav", "bs_refinefailed.wav"
                 })
        {
            RoClientAudio.Get(Snd + h);
        }
    }

    /// <summary>
    /// The whole table is passed to ApplyRoTextures for every effect, whether built here or reused.
    /// Each left-hand key matches a base sprite name used in the Build methods, such as "Hammer" or
    /// "Rock", and the right-hand entry is the client bitmap.
    /// </summary>
    private static readonly (string Name, string Bmp)[] Textures =
    {
        ("Hammer", "=hammer.bmp"), ("SmallHammer", "=black_hammer_small.bmp"), ("Sword", "=black_sword.bmp"),
        ("Anvil", "=black_moru.bmp"), ("Mud", "smoke_mud.bmp"), ("Burst", "explosive_1_128.bmp"),
        ("Gold", "lord_blast_f.bmp"), ("Rock", "storn_a.bmp"), ("Teal", "lord_blast_e.bmp"), ("RingBs", "ring.bmp"),
        ("StreakBs", "lens_b.bmp")
    };

    /// <summary>
    /// RingBlue and RingGreen colour only the two WeaponPerfection rings.
    /// </summary>
    private static readonly Color RingBlue = new(0.7098039f, 0.8078432f, 0.99215686f);
    private static readonly Color RingGreen = new(0.68235296f, 0.9843137f, 0.72156864f);
    /// <summary>
    /// Gold is the start and fade colour of the Greed and ForgeSuccess particles.
    /// </summary>
    private static readonly Color Gold = new(1f, 0.8f, 0.35f);
    /// <summary>
    /// Rush tints both layers of AdrenalineRush, the ring and the streaks.
    /// </summary>
    private static readonly Color Rush = new(1f, 0.25f, 0.15f);

    private static GameObject Get(string name, System.Func<string, GameObject> build)
    {
        // An existing prefab with this name takes priority, so the build delegate runs only when
        // none is found. Materials and textures are still applied afterwards in both cases.
        GameObject go = VanillaPrefabs.Existing(name) ?? build(name);
        ApplyMaterials(go);
        ApplyRoTextures(go, Textures);
        return go;
    }

    /// <summary>Hit burst for an enemy struck by the falling hammer.</summary>
    public static EffectList HammerFallEffect => new()
    {
        m_effectPrefabs = HammerFallHit != null
            ? new[] { new EffectList.EffectData { m_prefab = HammerFallHit, m_enabled = true } }
            : new EffectList.EffectData[0]
    };

    /// <summary>
    /// A single hammer sprite that drifts down and to the left while spinning, before the hit
    /// effect plays.
    /// </summary>
    private static GameObject BuildHammerFallCast(string name)
    {
        GameObject go = FxBuilder.Create(name, 0.8f);
        ParticleSystem h = Sprite(go, "Hammer", 0, 36, Vector2.one * 2f, Color.white,
            new[] { (0f, 0.8f), (0.8f, 1f), (1f, 1f) }, new[] { (0f, 0f), (0.3f, 0.9f), (0.85f, 0.9f), (1f, 0f) }, 3f,
            0.8f);
        // Unity reads these velocities in units per second along the effect's local axes, so the
        // hammer moves 1.6 left and 4.4 down each second.
        ParticleSystem.VelocityOverLifetimeModule vel = h.velocityOverLifetime;
        vel.enabled = true;
        vel.space = ParticleSystemSimulationSpace.Local;
        vel.x = new ParticleSystem.MinMaxCurve(-1.6f);
        vel.y = new ParticleSystem.MinMaxCurve(-4.4f);
        vel.z = new ParticleSystem.MinMaxCurve(0f);
        ParticleSystem.RotationOverLifetimeModule r = h.rotationOverLifetime;
        r.enabled = true;
        // Unity expects rotation over lifetime in radians from script, so -720 degrees per second
        // becomes about -12.57 radians, which is two full turns each second.
        r.z = -720f * Mathf.Deg2Rad;
        AddSound(go, "black_hammerfall.wav", 1f);
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildHammerFallHit(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.5f);
        // size is shared by the rock sprite and the burst below, so changing it scales both layers
        // together.
        float size = 6f;
        Sprite(go, "Rock", 0, 20, Vector2.one * size, Color.white, new[] { (0f, 0.5f), (1f, 1f) },
            new[] { (0f, 0.8f), (0.7f, 0.8f), (1f, 0f) }, 0.3f);
        // Each tuple gives the sprite's int argument and its last float argument. Appending the
        // int keeps the three child names distinct: Mud0, Mud5 and Mud2.
        foreach ((int, float) m in new[] { (0, -0.6f), (5, 0.6f), (2, 0f) })
        {
            Sprite(go, "Mud" + m.Item1, m.Item1, 40, Vector2.one * 1.8f, Color.white,
                new[] { (0f, 0.66f), (0.4f, 1f), (1f, 1.3f) }, new[] { (0f, 0.4f), (0.25f, 0.6f), (1f, 0f) },
                0.4f, m.Item2);
        }

        // With size 6 the burst is 3.6 wide and 1.8 tall, giving a flattened splash.
        Sprite(go, "Burst", 0, 15, new Vector2(size * 0.6f, size * 0.3f), new Color(1f, 0.85f, 0.6f),
            new[] { (0f, 0.4f), (1f, 1f) }, new[] { (0f, 0.4f), (1f, 0f) }, 0.3f);
        Sprite(go, "Gold", 0, 25, Vector2.one * 2.5f, Color.white, new[] { (0f, 0.8f), (1f, 1.3f) },
            new[] { (0f, 0f), (0.2f, 0.8f), (1f, 0f) }, 0.6f);
        Particles(go, "MudChunks", ps =>
        {
            ParticleSystem.MainModule m = ps.main;
            m.duration = 0.1f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(3f, 5f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
            // A gravity modifier of 1.4 makes the chunks, launched at 3 to 5 units per second, arc
            // up and fall back within their 0.5 to 0.9 second lives.
            m.gravityModifier = 1.4f;
            m.startColor = new Color(0.55f, 0.42f, 0.25f);
            // The 24-particle burst fits under the cap of 30, so no chunk is dropped.
            m.maxParticles = 30;
            Burst(ps, 24);
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 55f;
            sh.radius = 0.4f;
            // Unity's cone emits along local +Z, and a -90 degree tilt about X points it straight
            // up, which spreads the chunks in a 55 degree fountain.
            sh.rotation = new Vector3(-90f, 0f, 0f);
            Fade(ps, new Color(0.7f, 0.55f, 0.35f), new Color(0.5f, 0.4f, 0.25f), new Color(0.4f, 0.3f, 0.2f));
        }, Vector3.up * 0.2f);
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildWeaponPerfection(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.8f);
        // Two swords share one motion. The tuple supplies the int sprite argument and the peak
        // alpha, so the second sword shows fainter at 0.35.
        foreach ((int, float) s in new[] { (0, 0.6f), (3, 0.35f) })
        {
            ParticleSystem ps = Sprite(go, "Sword" + s.Item1, s.Item1, 60, new Vector2(0.8f, 1.6f), Color.white,
                new[] { (0f, 3f), (0.33f, 1f), (1f, 1f) },
                new[]
                {
                    (0f, 0f), (0.33f, s.Item2), (0.9f, s.Item2), (1f, 0f)
                }, 2.4f);
            ParticleSystem.VelocityOverLifetimeModule vol = ps.velocityOverLifetime;
            vol.enabled = true;
            vol.space = ParticleSystemSimulationSpace.Local;
            // Unity requires all three velocity axes to use the same curve mode. Because y needs a
            // curve, x and z are set as constant-zero curves rather than plain constants.
            vol.x = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Constant(0f, 1f, 0f));
            // Curve time is normalised lifetime. The sword hangs still until 0.42, plunges at 6
            // units per second by 0.45, slows to 2 by 0.7 and stops at 0.75, which gives the
            // downward strike.
            vol.y = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0f),
                new Keyframe(0.42f, 0f), new Keyframe(0.45f, -6f), new Keyframe(0.7f, -2f), new Keyframe(0.75f, 0f),
                new Keyframe(1f, 0f)));
            vol.z = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Constant(0f, 1f, 0f));
            ParticleSystem.RotationOverLifetimeModule rol = ps.rotationOverLifetime;
            rol.enabled = true;
            // The spin starts at 1080 degrees per second and reaches zero at 0.33 of lifetime, the
            // same point where the size curve shrinks from 3 to 1, so the sword settles at full
            // size.
            rol.z = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1080f * Mathf.Deg2Rad),
                new Keyframe(0.33f, 0f), new Keyframe(1f, 0f)));
        }

        // The int values repeat, since 60 appears three times, so the float is appended as well to
        // keep each of the six child names unique, for example Teal60-0.4 against Teal600.
        foreach ((int, float) b in new[] { (60, -0.4f), (63, -0.4f), (60, 0f), (62, 0f), (60, 0.4f), (63, 0.4f) })
        {
            Sprite(go, "Teal" + b.Item1 + b.Item2, b.Item1, 40, Vector2.one * 2.2f, Color.white,
                new[] { (0f, 0.8f), (1f, 1.2f) }, new[] { (0f, 0f), (0.25f, 0.6f), (1f, 0f) }, 0.6f, b.Item2);
        }

        // Two rings share one shape, and only the int argument (35 or 38) and the colour differ
        // between them.
        foreach ((int, Color) key in new[] { (35, RingBlue), (38, RingGreen) })
        {
            Sprite(go, "RingBs" + key.Item1, key.Item1, 40, Vector2.one * 2.2f, key.Item2,
                new[] { (0f, 0.1f), (0.25f, 1f), (1f, 1.3f) },
                new[] { (0f, 0.2f), (0.25f, 0.6f), (1f, 0f) }, 2f);
        }

        AddSound(go, "black_weapon_perfection.wav", 1f);
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildWeaponRepair(string name)
    {
        GameObject go = FxBuilder.Create(name, 2.2f);
        Sprite(go, "Anvil", 0, 115, Vector2.one * 1.1f, Color.white, new[] { (0f, 3f), (0.17f, 1f), (1f, 1f) },
            new[] { (0f, 0f), (0.17f, 0.8f), (0.9f, 0.8f), (1f, 0f) }, 2.2f);
        Sprite(go, "Sword", 30, 70, new Vector2(1.1f, 1.25f), Color.white, new[] { (0f, 1f), (1f, 1f) },
            new[] { (0f, 0f), (0.15f, 1f), (0.9f, 1f), (1f, 0f) }, 2.3f);
        // Each pass adds a small hammer whose int argument is 5 below that of its gold flash, so
        // the hammers use 40 and 80 and the flashes use 45 and 85.
        foreach (int h in new[] { 45, 85 })
        {
            Sprite(go, "SmallHammer" + h, h - 5, 12, Vector2.one * 1.2f, Color.white, new[] { (0f, 1f), (1f, 1.1f) },
                new[] { (0f, 0.9f), (0.8f, 0.9f), (1f, 0f) }, 2.8f, 0.6f);
            Sprite(go, "Gold" + h, h, 25, Vector2.one * 1.6f, Color.white, new[] { (0f, 0.6f), (1f, 1.2f) },
                new[] { (0f, 0.9f), (1f, 0f) }, 2.3f);
        }

        AddSound(go, "black_weapon_repair.wav", 1f);
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildAdrenalineRush(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.4f);
        // The ring sprite is passed straight to Flat, the only layer in this file that goes
        // through it.
        Flat(Sprite(go, "RingBsRush", 0, 30, Vector2.one * 2.4f, Rush, new[] { (0f, 0.3f), (1f, 1f) },
            new[] { (0f, 0.9f), (1f, 0f) }, 0.1f));
        Particles(go, "StreakBsRush", ps =>
        {
            ParticleSystem.MainModule m = ps.main;
            m.duration = 0.4f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(5f, 8f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
            m.startColor = Rush;
            m.maxParticles = 40;
            Burst(ps, 30);
            Circle(ps, 0.7f);
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.rotation = new Vector3(-90f, 0f, 0f);
            // In stretch mode a particle's length gains speed times velocityScale, so the 5 to 8
            // unit speeds add 0.75 to 1.2 units and turn the burst into streaks.
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.15f;
            Fade(ps, new Color(1f, 0.7f, 0.5f), Rush, Rush);
        }, Vector3.up * 0.2f);
        AddSound(go, "black_adrenalinerush.wav", 1f);
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildOverThrust(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.4f);
        // Three flares, with int arguments 0, 6 and 12 and last arguments rising 0.6, 1.2 and 1.8,
        // are layered over each other.
        foreach ((int, float) f in new[] { (0, 0.6f), (6, 1.2f), (12, 1.8f) })
        {
            Sprite(go, "Gold" + f.Item1, f.Item1, 40, Vector2.one * 2.2f, new Color(1f, 0.6f, 0.3f),
                new[] { (0f, 0.6f), (1f, 1.4f) }, new[] { (0f, 0f), (0.25f, 0.9f), (1f, 0f) }, f.Item2);
        }

        Particles(go, "Flare", ps =>
        {
            ParticleSystem.MainModule m = ps.main;
            m.duration = 0.5f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2.5f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            m.startColor = new Color(1f, 0.55f, 0.2f);
            m.maxParticles = 40;
            Burst(ps, 30);
            // The sphere of radius 0.6 is placed one unit up by the offset below, so the sparks
            // surround the body rather than the ground.
            Sphere(ps, 0.6f);
            Fade(ps, new Color(1f, 0.9f, 0.5f), new Color(1f, 0.5f, 0.15f), new Color(0.8f, 0.2f, 0.05f));
        }, Vector3.up);
        AddSound(go, "black_overthrust.wav", 1f);
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildMaximizePower(string name)
    {
        GameObject go = FxBuilder.Create(name, 1f);
        // A bright flash and a gold flare are built with the same last argument of 1, on top of
        // the root that FxBuilder.Create makes with 1.
        Sprite(go, "Flash", 0, 18, Vector2.one * 2.6f, new Color(1f, 0.95f, 0.75f), new[] { (0f, 0.4f), (1f, 1.2f) },
            new[] { (0f, 1f), (1f, 0f) }, 1f);
        Sprite(go, "Gold", 2, 30, Vector2.one * 2.4f, Color.white, new[] { (0f, 0.7f), (1f, 1.3f) },
            new[] { (0f, 0.9f), (1f, 0f) }, 1f);
        AddSound(go, "black_maximize_power_circle.wav", 1f);
        FxBuilder.Register(go);
        return go;
    }

    /// <summary>
    ///     Greed range pickup: a coin glint (ef_coin.wav) plus gold sparkles
    ///     drawn inward from a wide circle.
    /// </summary>
    private static GameObject BuildGreed(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.2f);
        Particles(go, "StarGreed", ps =>
        {
            ParticleSystem.MainModule m = ps.main;
            m.duration = 0.2f;
            m.startLifetime = 0.6f;
            // A negative speed sends particles opposite to their outward circle direction. At
            // 10/0.6, about 16.7 units per second over a fixed 0.6 second life, each sparkle
            // travels the full 10-unit radius and reaches the centre just as it dies.
            m.startSpeed = new ParticleSystem.MinMaxCurve(-10f / 0.6f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.25f);
            m.startColor = Gold;
            m.maxParticles = 60;
            // The burst of 50 stays under the cap of 60.
            Burst(ps, 50);
            Circle(ps, 10f);
            Fade(ps, Gold, new Color(1f, 0.95f, 0.6f), Color.white);
        }, Vector3.up * 0.6f);
        AddSound(go, "ef_coin.wav", 1f);
        FxBuilder.Register(go);
        return go;
    }

    /// <summary>Forging success: a golden flare and glinting sparkles (mirrors bs_refinesuccess.wav).</summary>
    private static GameObject BuildForgeSuccess(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.4f);
        Sprite(go, "Gold", 0, 40, Vector2.one * 2f, Color.white, new[] { (0f, 0.6f), (1f, 1.4f) },
            new[] { (0f, 1f), (1f, 0f) }, 1.2f);
        Particles(go, "StarForge", ps =>
        {
            ParticleSystem.MainModule m = ps.main;
            // A 0.1 second duration with a single 30-particle burst releases every spark at once.
            // Gravity 0.8 then lets them fall away from the sphere 1.2 units up.
            m.duration = 0.1f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(2f, 4f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            m.gravityModifier = 0.8f;
            m.startColor = Gold;
            m.maxParticles = 40;
            Burst(ps, 30);
            Sphere(ps, 0.2f);
            Fade(ps, Color.white, Gold, new Color(1f, 0.5f, 0.1f));
        }, Vector3.up * 1.2f);
        AddSound(go, "bs_refinesuccess.wav", 1f);
        FxBuilder.Register(go);
        return go;
    }

    /// <summary>Forging failure: a muddy puff (mirrors bs_refinefailed.wav).</summary>
    private static GameObject BuildForgeFail(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.4f);
        Sprite(go, "Mud", 0, 50, Vector2.one * 1.6f, Color.white, new[] { (0f, 0.6f), (1f, 1.4f) },
            new[] { (0f, 0.7f), (1f, 0f) }, 1.2f);
        AddSound(go, "bs_refinefailed.wav", 1f);
        FxBuilder.Register(go);
        return go;
    }

    /// <summary>Forging breakage: debris + dust puff.</summary>
    private static GameObject BuildForgeBreak(string name)
    {
        // This builds the ForgeFail mud puff, with int argument 4 instead of 0, and adds a rock
        // debris layer beneath it. It attaches the same bs_refinefailed.wav as ForgeFail.
        GameObject go = FxBuilder.Create(name, 1.4f);
        Sprite(go, "Rock", 0, 30, Vector2.one * 2.2f, Color.white, new[] { (0f, 0.5f), (1f, 1.2f) },
            new[] { (0f, 0.9f), (1f, 0f) }, 1.2f);
        Sprite(go, "Mud", 4, 50, Vector2.one * 1.6f, Color.white, new[] { (0f, 0.6f), (1f, 1.4f) },
            new[] { (0f, 0.7f), (1f, 0f) }, 1.2f);
        AddSound(go, "bs_refinefailed.wav", 1f);
        FxBuilder.Register(go);
        return go;
    }
}
