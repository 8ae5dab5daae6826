/*
 * Builds seven Knight skill effect prefabs once VanillaPrefabs reports ready, and exposes them as
 * static properties that skills wrap with Effect. Register hands Create to
 * VanillaPrefabs.WhenReady. Create sends each effect through Get, which reuses an existing prefab
 * of that name or calls a Build method, then applies materials and the per-layer RO textures. Each
 * Build method attaches an RoSound with one of the wav paths and composes named particle layers
 * through Pop, Spray or direct FxBuilder.Particles calls. The layer names passed there are the
 * same strings keyed in the texture tables at the end of the class.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// Knight skill effects: particle prefabs built once the vanilla prefabs are ready, each playing its RO
/// client sound and taking the RO client's effect sprites per particle layer where they are available.
/// </summary>
public static class KnightVisuals
{
    /// <summary>
    /// Relative client paths with escaped backslashes; each is read both by the RoSound on a prefab
    /// and by the request loop in Create.
    /// </summary>
    public const string BrandishSound = "data\\wav\\effect\\knight_brandish_spear.wav";
    public const string BoomerangSound = "data\\wav\\effect\\knight_spear_boomerang.wav";
    public const string QuickenSound = "data\\wav\\effect\\knight_twohandquicken.wav";
    public const string CounterSound = "data\\wav\\effect\\knight_autocounter.wav";
    public const string SpearHitSound = "data\\wav\\_hit_spear.wav";
    public const string ChargeSound = "data\\wav\\charge.wav";

    /// <summary>
    /// Each of these properties is assigned only in Create, so it stays null until Register has
    /// been called and the deferred Create has run.
    /// </summary>
    public static GameObject PierceHit { get; private set; }
    public static GameObject SpearStabHit { get; private set; }
    public static GameObject Brandish { get; private set; }
    public static GameObject BoomerangHit { get; private set; }
    public static GameObject Quicken { get; private set; }
    public static GameObject Counter { get; private set; }

    public static GameObject Charge { get; private set; }

    /// <summary>
    /// Nothing is built until this is called; prefab construction waits on VanillaPrefabs.WhenReady
    /// instead of running here.
    /// </summary>
    public static void Register() => VanillaPrefabs.WhenReady(Create);

    private static void Create()
    {
        PierceHit = Get("RO_Fx_Pierce", BuildPierce, PierceTextures);
        SpearStabHit = Get("RO_Fx_SpearStab", BuildSpearStab, StabTextures);
        Brandish = Get("RO_Fx_Brandish", BuildBrandish, BrandishTextures);
        BoomerangHit = Get("RO_Fx_SpearBoomerang", BuildBoomerang, BoomerangTextures);
        Quicken = Get("RO_Fx_TwoHandQuicken", BuildQuicken, QuickenTextures);
        Counter = Get("RO_Fx_AutoCounter", BuildCounter, CounterTextures);
        Charge = Get("RO_Fx_ChargeAttack", BuildCharge, ChargeTextures);

        // Asks RoClientAudio for every clip path once when the prefabs are built and discards the
        // result, including SpearHitSound, which both Pierce and SpearStab play.
        foreach (string sfx in new[] { BrandishSound, BoomerangSound, QuickenSound, CounterSound, SpearHitSound, ChargeSound })
            RoClientAudio.Get(sfx);
    }

    /// <summary>A one-shot effect list holding the given prefab, or nothing when it is missing.</summary>
    public static EffectList Effect(GameObject prefab) =>
        new()
        {
            m_effectPrefabs = prefab
                ? new[] { new EffectList.EffectData { m_prefab = prefab, m_enabled = true } }
                : new EffectList.EffectData[0],
        };

    /// <summary>
    /// The two paths meet before materials and textures are applied, so a prefab found through
    /// VanillaPrefabs.Existing gets the same ApplyMaterials and ApplyRoTextures treatment as a
    /// freshly built one.
    /// </summary>
    private static GameObject Get(string name, System.Func<string, GameObject> build, (string, string)[] roTextures)
    {
        GameObject go = VanillaPrefabs.Existing(name) ?? build(name);
        FxBuilder.ApplyMaterials(go);
        FxBuilder.ApplyRoTextures(go, roTextures);
        return go;
    }

    private static GameObject BuildPierce(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.5f);
        go.AddComponent<RoSound>().Path = SpearHitSound;
        // Positional arguments to Pop are lifetime, start size, grow-from, grow-to, colour and
        // particle count. GlowCore therefore lives 0.3 s at size 1.4, scaling from 0.4 to 1.3 of
        // that.
        Pop(go, "GlowCore", 0.30f, 1.4f, 0.4f, 1.3f, new Color(1f, 0.95f, 0.80f), 1);
        Pop(go, "StarFlash", 0.25f, 2.0f, 0.3f, 1.1f, new Color(1f, 0.90f, 0.60f), 1);
        Pop(go, "SwirlSpin", 0.4f, 1.6f, 0.6f, 1.4f, new Color(1f, 0.85f, 0.50f), 1, spin: 6f, alpha: 0.7f);
        Spray(go, "GlowSparks", 0.45f, 0.5f, new Color(1f, 0.80f, 0.30f), 10, 3f);
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildSpearStab(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.5f);
        go.AddComponent<RoSound>().Path = SpearHitSound;
        // Three star flashes set back along the thrust, each smaller and slightly later than the last.
        for (int i = 0; i < 3; i++)
            Pop(go, $"StarFlash{i}", 0.22f, 1.6f - i * 0.3f, 0.30f, 1.1f, new Color(1f, 1f, 0.90f), 1, i * 0.05f,
                offset: new Vector3(0f, 0f, -0.5f * i));
        Spray(go, "GlowSparks", 0.40f, 0.6f, new Color(0.85f, 0.95f, 1f), 12, 4f);
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildBrandish(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.5f);
        go.AddComponent<RoSound>().Path = BrandishSound;
        // Dust, sparks, a flat ring wave and smoke.
        Spray(go, "GlowDust", 0.8f, 1.4f, new Color(0.75f, 0.68f, 0.55f), 10, 2f, 1.5f, 0.6f);
        Spray(go, "GlowSparks", 0.5f, 0.6f, new Color(1f, 0.9f, 0.6f), 16, 6f, 1f);
        // Flat with no offset places the ring 0.1 above the origin, which Pop's default offset
        // chooses for flat layers.
        Pop(go, "RingWave", 0.45f, 4f, 0.3f, 1.4f, new Color(0.9f, 0.95f, 1f), 1, flat: true, alpha: 0.7f);
        Pop(go, "GlowSmoke", 0.7f, 2.5f, 0.6f, 1.6f, new Color(0.7f, 0.9f, 1f), 1, alpha: 0.35f);
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildBoomerang(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.5f);
        go.AddComponent<RoSound>().Path = BoomerangSound;
        // Spinning shockwave, orb, sparks and a lens flash.
        Pop(go, "GlowShock", 0.30f, 2.2f, 0.5f, 1.5f, new Color(0.8f, 0.85f, 1f), 1, spin: 3f);
        Pop(go, "GlowOrb", 0.35f, 1.4f, 0.5f, 1.2f, new Color(0.85f, 0.85f, 1f), 1);
        Spray(go, "GlowSparks", 0.4f, 0.5f, new Color(0.9f, 0.95f, 1f), 10, 3.5f);
        Pop(go, "StreakLens", 0.25f, 2.0f, 0.4f, 1.2f, Color.white, 1);
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildQuicken(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.5f);
        go.AddComponent<RoSound>().Path = QuickenSound;
        // Comet glow around the body, a delayed star flash just above it and sparks from the same height.
        Pop(go, "GlowComet", 0.45f, 2.6f, 0.4f, 1.3f, new Color(1f, 0.85f, 0.60f), 1, alpha: 0.75f,
            offset: new Vector3(0f, 1f, 0f));
        Pop(go, "StarFlash", 0.30f, 2.4f, 0.3f, 1.2f, new Color(1f, 0.95f, 0.70f), 1, 0.1f,
            offset: new Vector3(0f, 1.2f, 0f));
        // Arguments after count are speed 2.5, radius 0.2, alpha 1 and an offset of one unit up.
        // The offset has to be given positionally after radius and alpha, so those are restated at
        // their defaults.
        Spray(go, "GlowSparks", 0.6f, 0.5f, new Color(1f, 0.85f, 0.50f), 14, 2.5f, 0.2f, 1f,
            new Vector3(0f, 1f, 0f));
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildCounter(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.5f);
        go.AddComponent<RoSound>().Path = CounterSound;
        // The =counter sign drifts upward, popping open to 1.15 before settling at full size.
        FxBuilder.Particles(go, "GlowSign", ps =>
        {
            var main = ps.main;
            main.duration = 0.1f;
            main.startLifetime = 0.8f;
            main.startSpeed = 0f;
            // startSize3D lets X and Y differ, giving the sign a 2:1 billboard of 1.6 by 0.8
            // instead of a square.
            main.startSize3D = true;
            main.startSizeX = 1.6f;
            main.startSizeY = 0.8f;
            main.maxParticles = 1;
            FxBuilder.Burst(ps, 1);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            // With local-space velocity 0.6 over a 0.8 s lifetime, the sign rises about 0.48 units
            // above its 0.6 start height.
            vel.y = new ParticleSystem.MinMaxCurve(0.6f);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            var ping = new AnimationCurve(
                new Keyframe(0f, 0.4f),
                new Keyframe(0.15f, 1.15f),
                new Keyframe(0.30f, 1f),
                new Keyframe(1f, 1f));
            // The curve multiplies the 1.6 × 0.8 start size: at 15% of life (0.12 s) the sign is
            // at 1.15 times that, and from 30% (0.24 s) onward it stays at 1.
            size.size = new ParticleSystem.MinMaxCurve(1f, ping);
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 1f);
        }, new Vector3(0f, 0.6f, 0f));
        Pop(go, "RingWave", 0.4f, 2.4f, 0.3f, 1.4f, new Color(1f, 0.95f, 0.80f), 1, alpha: 0.8f);
        // Count 2 puts two thunder sprites at independent random start rotations, both spinning at
        // 8 rad/s.
        Pop(go, "GlowThunder", 0.45f, 1.5f, 0.6f, 1.2f, new Color(0.75f, 0.80f, 1f), 2, spin: 8f);
        Spray(go, "GlowSparks", 0.5f, 0.5f, new Color(0.9f, 0.95f, 1f), 10, 3f);
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildCharge(string name)
    {
        // Dust around the wielder plus a narrow cone of stretched, fast upward streaks.
        GameObject go = FxBuilder.Create(name, 1.2f);
        go.AddComponent<RoSound>().Path = ChargeSound;
        Spray(go, "GlowDust", 0.7f, 1.2f, new Color(0.75f, 0.68f, 0.55f), 10, 1.5f, 0.6f, 0.6f);
        FxBuilder.Particles(go, "StreakLines", ps =>
        {
            var main = ps.main;
            main.duration = 0.1f;
            main.startLifetime = 0.35f;
            // Speed is picked per particle between 10 and 16 units per second.
            main.startSpeed = new ParticleSystem.MinMaxCurve(10f, 16f);
            main.startSize3D = true;
            main.startSizeX = 0.15f;
            main.startSizeY = 1.4f;
            // maxParticles leaves room for two more than the burst of 8, so the burst is not
            // clipped.
            main.maxParticles = 10;
            FxBuilder.Burst(ps, 8);
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            // A 6-degree cone from a 0.6-radius base keeps the streaks nearly parallel as they
            // leave the emitter.
            shape.angle = 6f;
            shape.radius = 0.6f;
            var render = ps.GetComponent<ParticleSystemRenderer>();
            render.renderMode = ParticleSystemRenderMode.Stretch;
            // In Stretch mode each streak gains length from its speed times this scale, about 0.8
            // to 1.3 extra units at 10 to 16 units per second, on top of the 1.4 start height.
            render.velocityScale = 0.08f;
            FxBuilder.Fade(ps, Color.white, new Color(0.95f, 0.95f, 1f), new Color(0.9f, 0.9f, 1f), 0.7f);
        }, new Vector3(0f, 1f, 0f));
        FxBuilder.Register(go);
        return go;
    }

    /// <summary>A stationary burst that grows and fades, optionally spinning or lying flat.</summary>
    private static void Pop(GameObject go, string name, float lifetime, float size, float from, float to, Color color,
        short count, float delay = 0f, float spin = 0f, bool flat = false, float alpha = 1f, Vector3? offset = null) =>
        FxBuilder.Particles(go, name, ps =>
        {
            var main = ps.main;
            // The burst fires at delay, so the duration is extended by the same amount to keep the
            // burst time inside the system's emission window.
            main.duration = 0.1f + delay;
            main.startLifetime = lifetime;
            main.startSpeed = 0f;
            main.startSize = size;
            // The random start angle in radians covers a full turn, so repeated pops do not show
            // the sprite at the same orientation.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = count;
            FxBuilder.Burst(ps, count, delay);
            FxBuilder.Grow(ps, from, to);
            FxBuilder.Fade(ps, color, color, color, alpha);
            if (spin != 0f)
            {
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.z = new ParticleSystem.MinMaxCurve(spin);
            }
            // Flat is applied last, after growth, fade and spin have been configured.
            if (flat) FxBuilder.Flat(ps);
        }, offset ?? new Vector3(0f, flat ? 0.1f : 0f, 0f));

    /// <summary>A coloured spray out of a sphere, its speed damped over its lifetime.</summary>
    private static void Spray(GameObject go, string name, float lifetime, float size, Color color, short count,
        float speed, float radius = 0.2f, float alpha = 1f, Vector3? offset = null) =>
        FxBuilder.Particles(go, name, ps =>
        {
            var main = ps.main;
            main.duration = 0.1f;
            // Lifetime, speed and size are each randomised between a fraction of the given value
            // and the full value. Brandish sparks at speed 6, for example, start between 2.4 and
            // 6.
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * 0.6f, lifetime);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.4f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.maxParticles = count;
            FxBuilder.Burst(ps, count);
            FxBuilder.Sphere(ps, radius);
            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            limit.dampen = 0.15f;
            // The speed limit is 30% of the top speed, 1.8 for those Brandish sparks. Dampen 0.15
            // pulls faster particles toward it each frame, giving a quick burst that then slows.
            limit.limit = speed * 0.3f;
            FxBuilder.Fade(ps, color, color, color, alpha);
        }, offset ?? Vector3.zero);

    // RO client effect sprites per particle layer.
    private static readonly (string, string)[] PierceTextures =
    {
        ("GlowCore", "round_kirakira.bmp"),
        ("StarFlash", "pikapika.bmp"),
        ("SwirlSpin", "twirl_soft.bmp"),
        ("GlowSparks", "lord_blast_f.bmp"),
    };
    /// <summary>
    /// Stab has no separate sword layer; its sparks share the ice-part sprite with Quicken and
    /// Counter.
    /// </summary>
    private static readonly (string, string)[] StabTextures =
    {
        ("StarFlash", "pikapika.bmp"),
        ("GlowSparks", "freeze_ice_part.bmp"),
    };
    /// <summary>
    /// Brandish and Counter both map RingWave to ring_b.bmp.
    /// </summary>
    private static readonly (string, string)[] BrandishTextures =
    {
        ("GlowDust", "dust_part.bmp"),
        ("GlowSparks", "pokjuk_c.bmp"),
        ("RingWave", "ring_b.bmp"),
        ("GlowSmoke", "fire_smoke_d.bmp"),
    };
    /// <summary>
    /// The StreakLens layer uses the same lens_b.bmp that Charge uses for its streaks.
    /// </summary>
    private static readonly (string, string)[] BoomerangTextures =
    {
        ("GlowShock", "shockwave_c.bmp"),
        ("GlowOrb", "cir_a.bmp"),
        ("GlowSparks", "pokjuk_d.bmp"),
        ("StreakLens", "lens_b.bmp"),
    };
    /// <summary>
    /// The key StarFlash also appears in the Pierce and Stab tables, all pointing to pikapika.bmp.
    /// </summary>
    private static readonly (string, string)[] QuickenTextures =
    {
        ("GlowComet", "meteo_comet_a.bmp"),
        ("StarFlash", "pikapika.bmp"),
        ("GlowSparks", "freeze_ice_part.bmp"),
    };
    /// <summary>
    /// GlowSign is the layer built directly through FxBuilder.Particles in BuildCounter rather than
    /// through Pop.
    /// </summary>
    private static readonly (string, string)[] CounterTextures =
    {
        ("GlowSign", "=counter.bmp"),
        ("RingWave", "ring_b.bmp"),
        ("GlowThunder", "thunder_ball_a.bmp"),
        ("GlowSparks", "freeze_ice_part.bmp"),
    };
    /// <summary>
    /// StreakLines is likewise built directly in BuildCharge, with the stretched render mode set
    /// there.
    /// </summary>
    private static readonly (string, string)[] ChargeTextures =
    {
        ("GlowDust", "dust_part.bmp"),
        ("StreakLines", "lens_b.bmp"),
    };
}
