/*
 * Builds the visual effect prefabs for Acolyte skills out of particle systems, point lights,
 * sounds and an optional gate model, and tracks the Pneuma zones that are alive. Register defers
 * Create until VanillaPrefabs signals it is ready. Create fills the public static GameObject
 * fields through Get, which reuses a prefab already known by that name or runs a build method,
 * then applies materials and client textures either way. Each build method stacks the shared
 * helpers (Column, Burst, GroundRing, Sign, Light, AddSound) on a root from FxBuilder.Create
 * before registering it. PneumaField keeps a static list of enabled fields that Covers scans to
 * test whether a point is inside one.
 */
namespace RagnarokJobs.SkillSystem;

using System.Collections.Generic;

using RagnarokJobs.Items;

using UnityEngine;

/// <summary>
/// Shapes of the Acolyte healing and supporting spells, built from particle systems that are
/// textured with the client's effect images.
/// </summary>
public static class AcolyteVisuals
{
    /// <summary>
    /// Sound folder prefix. PlaySound and AddSound prepend it only when the given file has no
    /// backslash, so "ef_pneuma.wav" becomes data\wav\effect\ef_pneuma.wav, while a path already
    /// built as Snd + file, or the full heal path, passes through unchanged.
    /// </summary>
    private const string Snd = "data\\wav\\effect\\";

    /// <summary>
    /// These stay null until Create has run, so callers such as HolyHitOn depend on Register having
    /// been called and the prefab source being ready.
    /// </summary>
    public static GameObject Heal, IncreaseAgi, DecreaseAgi, Cure, Angelus, Blessing, Curse, Signum,
        Teleport, HolyHit, HolyCross, PneumaZone, WarpGateFx;

    /// <summary>
    /// Local height of the gate's middle, shared by the vortex sheets, the inward stars and the
    /// gate light so that all of them centre on the same point.
    /// </summary>
    public const float GateCentre = 1.33f;

    private static readonly Color HealGreen = new(0.62f, 1f, 0.66f, 0.9f);

    private static readonly Color HolyWhite = new(1f, 0.97f, 0.85f, 0.95f);

    private static readonly Color Gold = new(1f, 0.85f, 0.4f, 0.9f);

    private static readonly Color AgiBlue = new(0.55f, 0.85f, 1f, 0.9f);

    private static readonly Color DecViolet = new(0.62f, 0.38f, 0.95f, 0.9f);

    private static readonly Color CurseRed = new(0.85f, 0.15f, 0.2f, 0.9f);

    /// <summary>
    /// Name/file pairs passed to FxBuilder.ApplyRoTextures. The Name values match the names given
    /// to particle children below, such as Cross, Bell, Feather, RingRo, Cloud and Safeline.
    /// </summary>
    private static readonly (string Name, string File)[] RoTextures =
    [
        ("Cross", "=cross_old.bmp"), ("Bell", "=jong0001.bmp"), ("Feather", "feather.bmp"),
        ("RingRo", "ring_b.bmp"), ("Sphere", "round_sphere.bmp"), ("Cloud", "freeze_a.bmp"), ("Safeline", "safeline.bmp"),
    ];

    public static void Register()
    {
        // Create is handed over as a callback rather than run now, because Get looks up existing
        // prefabs through VanillaPrefabs.
        VanillaPrefabs.WhenReady(Create);
    }

    private static void Create()
    {
        Heal = Get("RO_Fx_Heal", BuildHeal);
        IncreaseAgi = Get("RO_Fx_IncreaseAgi", n => BuildStreaks(n, AgiBlue, true, "ef_incagility.wav"));
        DecreaseAgi = Get("RO_Fx_DecreaseAgi", n => BuildStreaks(n, DecViolet, false, "ef_decagility.wav"));
        Cure = Get("RO_Fx_Cure", BuildCure);
        Angelus = Get("RO_Fx_Angelus", BuildAngelus);
        Blessing = Get("RO_Fx_Blessing", BuildBlessing);
        Curse = Get("RO_Fx_HolyCurse", BuildCurse);
        Signum = Get("RO_Fx_Signum", BuildSignum);
        Teleport = Get("RO_Fx_Teleport", BuildTeleport);
        HolyHit = Get("RO_Fx_HolyHit", BuildHolyHit);
        HolyCross = Get("RO_Fx_HolyCross", BuildHolyCross);
        PneumaZone = Get("RO_Fx_Pneuma", BuildPneuma);
        WarpGateFx = Get("RO_Fx_WarpPortal", BuildWarpGate);

        // Requests every listed clip from RoClientAudio once at creation and discards the result.
        // The heal clip sits outside the effect folder, so it is written as a full path instead of
        // using Snd.
        foreach (string file in new string[]
            {
                "data\\wav\\_heal_effect.wav", Snd + "ef_incagility.wav", Snd + "ef_decagility.wav", Snd + "acolyte_cure.wav",
                Snd + "ef_angelus.wav", Snd + "ef_blessing.wav", Snd + "ef_signum.wav", Snd + "ef_teleportation.wav",
                Snd + "ef_readyportal.wav", Snd + "ef_portal.wav", Snd + "ef_ruwach.wav", Snd + "ef_holylight.wav",
                Snd + "ef_pneuma.wav",
            })
        {
            RoClientAudio.Get(file);
        }
    }

    private static GameObject Get(string name, System.Func<string, GameObject> build)
    {
        // A prefab already present under this name is reused and its build method is skipped.
        // Materials and textures are applied on both paths.
        GameObject go = VanillaPrefabs.Existing(name) ?? build(name);
        FxBuilder.ApplyMaterials(go);
        FxBuilder.ApplyRoTextures(go, RoTextures);
        return go;
    }

    public static void PlaySound(Vector3 pos, string file, float volume = 1f)
    {
        // Same prefix rule as AddSound, but the clip plays once at pos right away instead of being
        // attached to a prefab.
        RoClientAudio.Play(RoClientAudio.Get(file.Contains("\\") ? file : Snd + file), pos, volume);
    }

    internal static void AddSound(GameObject go, string file, float volume = 1f)
    {
        RoSound sound = go.AddComponent<RoSound>();
        sound.Path = file.Contains("\\") ? file : Snd + file;
        sound.Volume = volume;
    }

    /// <summary>
    /// Adds a point light as a child raised by height. A positive duration adds FadingLight. Zero
    /// leaves a steady light, which the looping warp gate and memo mark rely on.
    /// </summary>
    internal static void Light(GameObject go, Color color, float height, float range, float intensity, float duration)
    {
        GameObject l = new("Light");
        l.transform.SetParent(go.transform, false);
        l.transform.localPosition = Vector3.up * height;
        Light light = l.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = range;
        light.intensity = intensity;
        if (duration > 0)
        {
            FadingLight fade = l.AddComponent<FadingLight>();
            fade.Duration = duration;
        }
    }

    /// <summary>
    /// One-shot spray: a 0.1 s emitter fires count particles at once from a sphere of the given
    /// radius. Lifetime, speed and size are randomised between 70%, 50% and 70% of their maximum
    /// and the maximum itself. For example, life 0.4 gives 0.28 to 0.4 s. Size scales from 1 to
    /// grow over each particle's life.
    /// </summary>
    internal static ParticleSystem Burst(GameObject go, string name, float delay, float life, Color color,
        short count, float speed, float size, float radius, float height, float gravity = 0, float grow = 1)
    {
        return FxBuilder.Particles(go, name, ps =>
        {
            ParticleSystem.MainModule m = ps.main;
            m.duration = 0.1f;
            m.startDelay = delay;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            m.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
            m.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startColor = color;
            m.gravityModifier = gravity;
            m.maxParticles = count;
            FxBuilder.Burst(ps, count);
            FxBuilder.Sphere(ps, radius);
            FxBuilder.Grow(ps, 1f, grow);
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, color.a);
        }, Vector3.up * height);
    }

    /// <summary>
    /// Continuous emitter on a flat circle. Start speed is zero, so the only motion is the vertical
    /// velocity over lifetime: positive speedY rises and negative falls. The live count is roughly
    /// rate times life, for example 90 × 0.6 = 54, well under the 400 cap.
    /// </summary>
    internal static ParticleSystem Column(GameObject go, string name, Color color, float duration, float rate, float life,
        float radius, float speedY, float size, float height = 0, bool loop = false)
    {
        ParticleSystem ps = FxBuilder.Particles(go, name, p =>
        {
            ParticleSystem.MainModule m = p.main;
            m.duration = duration;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.6f, life);
            m.startSpeed = 0;
            m.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startColor = color;
            m.maxParticles = 400;
            ParticleSystem.EmissionModule e = p.emission;
            e.rateOverTime = rate;
            FxBuilder.Circle(p, radius);
            ParticleSystem.VelocityOverLifetimeModule v = p.velocityOverLifetime;
            v.enabled = true;
            v.x = 0;
            v.z = 0;
            v.y = speedY;
            FxBuilder.Fade(p, Color.white, Color.white, Color.white, color.a);
        }, Vector3.up * height);

        if (loop)
        {
            // Looping is switched on here, on the returned system, after the setup callback has
            // run.
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
        }

        return ps;
    }

    /// <summary>
    /// A single flat particle whose size is the diameter, radius × 2, growing from the fraction
    /// from to full size. For example, radius 1.1 and from 0.2 start at 0.44 and grow to 2.2. It
    /// sits 0.08 above the root so it clears the ground.
    /// </summary>
    internal static void GroundRing(GameObject go, string name, Color color, float radius, float life, float delay = 0f, float from = 0.2f)
    {
        FxBuilder.Particles(go, name, ps =>
        {
            ParticleSystem.MainModule m = ps.main;
            m.duration = 0.1f;
            m.startDelay = delay;
            m.startLifetime = life;
            m.startSpeed = 0;
            m.startSize = radius * 2f;
            m.startColor = color;
            m.maxParticles = 1;
            FxBuilder.Burst(ps, 1);
            FxBuilder.Flat(ps);
            FxBuilder.Grow(ps, from, 1f);
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, color.a);
        }, Vector3.up * 0.08f);
    }

    /// <summary>
    /// A single particle that drifts upward at rise units per second while growing from 70% to full
    /// size. The Angelus bell at 0.3 with a 1.8 s life rises about 0.54 from its start height of
    /// 2.8.
    /// </summary>
    internal static void Sign(GameObject go, string name, Color color, float size, float height, float life, float delay = 0f, float rise = 0.3f)
    {
        FxBuilder.Particles(go, name, ps =>
        {
            ParticleSystem.MainModule m = ps.main;
            m.duration = 0.1f;
            m.startDelay = delay;
            m.startLifetime = life;
            m.startSpeed = 0;
            m.startSize = size;
            m.startColor = color;
            m.maxParticles = 1;
            FxBuilder.Burst(ps, 1);
            ParticleSystem.VelocityOverLifetimeModule v = ps.velocityOverLifetime;
            v.enabled = true;
            v.x = 0;
            v.z = 0;
            v.y = rise;
            FxBuilder.Grow(ps, 0.7f, 1f);
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, color.a);
        }, Vector3.up * height);
    }

    private static GameObject BuildHeal(string name)
    {
        GameObject go = FxBuilder.Create(name, 2.5f);
        Column(go, "Star", HealGreen, 0.6f, 70f, 1.2f, 0.55f, 2.2f, 0.25f);
        Column(go, "Glow", new Color(0.8f, 1f, 0.82f, 0.45f), 0.5f, 25f, 0.9f, 0.4f, 1.6f, 0.9f);
        GroundRing(go, "Ring", new Color(0.7f, 1f, 0.72f, 0.75f), 1.1f, 0.8f, 0, 0.2f);
        // Speed 0 and radius 0 keep both flare particles at the centre, 1 unit up, and they differ
        // only in random size and rotation.
        Burst(go, "Flare", 0f, 0.4f, new Color(0.85f, 1f, 0.85f, 0.7f), 2, 0, 1.8f, 0, 1f, 0, 1f);
        Light(go, new Color(0.6f, 1f, 0.6f), 1f, 5f, 1.6f, 1.2f);
        AddSound(go, "data\\wav\\_heal_effect.wav");
        FxBuilder.Register(go);
        return go;
    }

    /// <summary>
    /// The up flag flips both direction and origin. Rising streaks start at ground level and move
    /// at +3.5. Falling ones start at 2.4 and move at −3.5, so in both cases they cross the body
    /// height.
    /// </summary>
    private static GameObject BuildStreaks(string name, Color color, bool up, string sound)
    {
        GameObject go = FxBuilder.Create(name, 2.5f);
        Column(go, "Streak", color, 0.6f, 50f, 0.8f, 0.6f, up ? 3.5f : -3.5f, 0.6f, up ? 0 : 2.4f);
        Column(go, "Star", new Color(color.r, color.g, color.b, 0.8f), 0.6f, 30f, 1f, 0.7f, up ? 1.5f : -1.5f, 0.2f, up ? 0.2f : 2.2f);
        GroundRing(go, "Ring", color, 1f, 0.7f, 0, 0.2f);
        AddSound(go, sound);
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildCure(string name)
    {
        GameObject go = FxBuilder.Create(name, 2f);
        // A single centred sphere that grows to 1.4 times its size, followed 0.05 s later by 24
        // stars thrown outward.
        Burst(go, "Sphere", 0f, 0.7f, new Color(0.7f, 0.9f, 1f, 0.8f), 1, 0, 2.4f, 0, 1f, 0, 1.4f);
        Burst(go, "Star", 0.05f, 0.9f, new Color(0.8f, 0.95f, 1f, 0.9f), 24, 2.5f, 0.2f, 0.4f, 1f, 0, 1f);
        AddSound(go, Snd + "acolyte_cure.wav");
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildAngelus(string name)
    {
        GameObject go = FxBuilder.Create(name, 3.5f);
        Sign(go, "Bell", Color.white, 1.2f, 2.8f, 1.8f, 0, 0.3f);
        // Radius 15 gives a 30-unit sheet that starts at 5% (1.5 units), appears after 0.1 s and
        // spreads over 1.6 s.
        GroundRing(go, "RingRo", Gold, 15f, 1.6f, 0.1f, 0.05f);
        GroundRing(go, "Ring", new Color(1f, 0.92f, 0.6f, 0.8f), 2.2f, 1.2f, 0, 0.2f);
        // Feathers spawn 3 units up on a 2.5 radius circle and sink at 0.6 per second, falling
        // about 1.2 over their 2 s life.
        Column(go, "Feather", Color.white, 1.2f, 18f, 2f, 2.5f, -0.6f, 0.35f, 3f);
        Light(go, new Color(1f, 0.85f, 0.5f), 2f, 12f, 1.8f, 2f);
        AddSound(go, Snd + "ef_angelus.wav");
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildBlessing(string name)
    {
        GameObject go = FxBuilder.Create(name, 3f);
        // Stars and feathers both start 2.6 up and fall, so the blessing drops onto the target
        // from above.
        Column(go, "Star", Gold, 1f, 45f, 1.4f, 0.6f, -1.6f, 0.3f, 2.6f);
        Column(go, "Feather", Color.white, 0.8f, 10f, 1.6f, 0.7f, -0.8f, 0.3f, 2.6f);
        Burst(go, "Glow", 0, 0.8f, new Color(1f, 0.92f, 0.6f, 0.5f), 1, 0, 2.2f, 0, 1.3f, 0, 1.3f);
        Light(go, new Color(1f, 0.85f, 0.5f), 1.5f, 5f, 1.5f, 1.5f);
        AddSound(go, Snd + "ef_blessing.wav");
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildCurse(string name)
    {
        GameObject go = FxBuilder.Create(name, 2.5f);
        Sign(go, "Cross", CurseRed, 1f, 2.4f, 1.4f, 0, 0.3f);
        // A dark red glow that falls from 2.2 beneath the rising red cross.
        Column(go, "Glow", new Color(0.5f, 0.05f, 0.1f, 0.6f), 0.5f, 30f, 0.9f, 0.6f, -1.5f, 0.5f, 2.2f);
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildSignum(string name)
    {
        GameObject go = FxBuilder.Create(name, 3f);
        Sign(go, "Cross", Color.white, 1.4f, 2.8f, 1.8f, 0, 0.3f);
        // Built like the Angelus ground sheet, but reddish and paired with a cross instead of a
        // bell.
        GroundRing(go, "RingRo", new Color(1f, 0.35f, 0.3f, 0.85f), 15f, 1.6f, 0.1f, 0.05f);
        Burst(go, "Flare", 0.05f, 0.5f, new Color(1f, 0.9f, 0.85f, 0.7f), 1, 0, 3f, 0, 2.8f, 0, 1f);
        Light(go, new Color(1f, 0.6f, 0.5f), 2f, 12f, 1.6f, 1.8f);
        AddSound(go, Snd + "ef_signum.wav");
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildTeleport(string name)
    {
        GameObject go = FxBuilder.Create(name, 2f);
        // Fast rising column: speed 6 for up to 0.6 s carries streaks about 3.6 units up during
        // the 0.35 s emission.
        Column(go, "Streak", new Color(0.75f, 0.9f, 1f, 0.9f), 0.35f, 90f, 0.6f, 0.5f, 6f, 0.7f);
        Burst(go, "Star", 0, 0.7f, HolyWhite, 30, 3f, 0.2f, 0.5f, 1f, 0, 1f);
        Light(go, new Color(0.7f, 0.85f, 1f), 1f, 6f, 2f, 0.8f);
        AddSound(go, Snd + "ef_teleportation.wav");
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildHolyHit(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.5f);
        Burst(go, "Flare", 0, 0.35f, HolyWhite, 1, 0, 2.4f, 0, 1f, 0, 1.3f);
        Burst(go, "Star", 0, 0.6f, HolyWhite, 20, 4f, 0.2f, 0.3f, 1f, 0, 1f);
        GroundRing(go, "Ring", new Color(1f, 0.95f, 0.75f, 0.7f), 1.2f, 0.5f, 0, 0.2f);
        Light(go, new Color(1f, 0.95f, 0.8f), 1f, 5f, 2f, 0.6f);
        AddSound(go, Snd + "ef_holylight.wav");
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildHolyCross(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.6f);
        // Height 0 here because HolyHitOn spawns this prefab above the character's top point, not
        // at its feet.
        Sign(go, "Cross", new Color(1f, 0.88f, 0.45f, 1f), 0.9f, 0, 1.1f, 0, 0.6f);
        Burst(go, "Star", 0, 0.5f, HolyWhite, 8, 1.5f, 0.12f, 0.2f, 1f, 0, 1f);
        Light(go, new Color(1f, 0.9f, 0.6f), 0.8f, 3f, 1f, 0.5f);
        FxBuilder.Register(go);
        return go;
    }

    public static void HolyHitOn(Character c)
    {
        // Unity's bool conversion also treats a destroyed Character as false, so nothing spawns
        // for a dead reference.
        if (!c)
        {
            return;
        }

        // The hit burst goes at the feet and the cross 0.5 above GetTopPoint. Both are spawned
        // with a default rotation.
        FxBuilder.Spawn(HolyHit, c.transform.position, default);
        FxBuilder.Spawn(HolyCross, c.GetTopPoint() + Vector3.up * 0.5f, default);
    }

    private static GameObject BuildPneuma(string name)
    {
        // A long-lived prefab. The cloud and safeline columns emit for about 9 s and the ground
        // ring lasts 10 s, growing only from 90%, so the zone keeps a near-constant size.
        GameObject go = FxBuilder.Create(name, 11f);
        Column(go, "Cloud", new Color(0.85f, 0.92f, 1f, 0.55f), 8.8f, 6f, 2.2f, 2.1f, 0.15f, 2.2f, 0.6f);
        Column(go, "Safeline", new Color(0.95f, 0.75f, 1f, 0.7f), 9f, 3f, 1.5f, 2.4f, 0.4f, 1.4f, 0.3f);
        GroundRing(go, "Ring", new Color(0.85f, 0.92f, 1f, 0.6f), 3f, 10f, 0, 0.9f);
        // Each spawned instance carries a PneumaField, which adds itself to PneumaField.Active
        // while enabled. This is what Covers checks.
        go.AddComponent<PneumaField>();
        AddSound(go, Snd + "ef_pneuma.wav");
        FxBuilder.Register(go);
        return go;
    }

    /// <summary>
    /// The gate itself: the gate model, turning blue swirls around its middle, star points drawn
    /// in toward it and blue streaks rising for the whole channel.
    /// </summary>
    private static GameObject BuildWarpGate(string name)
    {
        // Channel length from Acolyte.WarpSeconds(4). Every looping part below runs for this many
        // seconds, and the root lives one second longer.
        float seconds = Acolyte.WarpSeconds(4);
        GameObject go = FxBuilder.Create(name, seconds + 1f);
        GameObject model = GateModel();
        // GateModel returns null when the model or template material is missing. The gate then
        // shows only its particles and light.
        if (model)
        {
            model.transform.SetParent(go.transform, false);
        }

        Color blue = new(0.25f, 0.5f, 1f, 0.85f);
        Vortex(go, "Swirl", blue, seconds, 2.5f, 1.6f, 2.05f, 2.5f);
        Vortex(go, "SwirlB", new Color(0.45f, 0.7f, 1f, 0.6f), seconds, 2f, 1.4f, 1.6f, -3.5f);
        Vortex(go, "Glow", new Color(0.2f, 0.45f, 1f, 0.45f), seconds, 4f, 1f, 2.2f, 0);
        Inward(go, "Star", new Color(0.6f, 0.8f, 1f, 0.9f), seconds, 30f, 0.9f, 0.95f, 0.12f);
        Column(go, "Streak", new Color(0.3f, 0.55f, 1f, 0.75f), seconds, 18f, 1.2f, 0.9f, 2.2f, 0.5f, 0.1f, true);
        GroundRing(go, "RingRo", new Color(0.3f, 0.6f, 1f, 0.75f), 1.35f, seconds, 0, 0.6f);
        // Duration 0 keeps the gate light steady instead of fading it, and it sits at GateCentre.
        Light(go, new Color(0.3f, 0.55f, 1f), GateCentre, 7f, 1.8f, 0);
        go.AddComponent<WarpGate>();
        AddSound(go, Snd + "ef_readyportal.wav");
        FxBuilder.Register(go);
        return go;
    }

    /// <summary>the client's ring_portal model, loaded through the weapon model set</summary>
    private static GameObject GateModel()
    {
        WeaponModels.Model model = WeaponModels.Load("RO_WarpPortal");
        Material material = HunterVisuals.Template();
        // Both the mesh data and the material template are needed. If either is missing, the
        // method logs a warning and returns null instead of building a partial object.
        if (model == null || material == null)
        {
            Plugin.Log.LogWarning("Warp Portal: gate model missing, only its light shows");
            return null;
        }

        GameObject go = new("RO_Model");
        go.AddComponent<MeshFilter>().sharedMesh = WeaponModels.MakeMesh(model, "RO_WarpPortal");
        go.AddComponent<MeshRenderer>().sharedMaterials = WeaponModels.Materials(model, material, "RO_WarpPortal");
        return go;
    }

    /// <summary>
    /// Looping sheets turning around the gate's middle, optionally spun over their life.
    /// </summary>
    private static void Vortex(GameObject go, string name, Color color, float duration,
        float rate, float life, float size, float spin)
    {
        // The setup callback configures emission. Looping is set afterwards on the MainModule
        // taken from the returned system.
        ParticleSystem.MainModule m = FxBuilder.Particles(go, name, p =>
        {
            ParticleSystem.MainModule m = p.main;
            m.duration = duration;
            m.startLifetime = life;
            m.startSpeed = 0;
            m.startSize = new ParticleSystem.MinMaxCurve(size * 0.9f, size);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startColor = color;
            // With rate 2.5 and life 1.6, about 4 sheets are alive at once, inside the cap of 20.
            m.maxParticles = 20;
            ParticleSystem.EmissionModule e = p.emission;
            e.rateOverTime = rate;
            // A spin of 0, as the Glow sheet uses, leaves rotation over lifetime off so that sheet
            // does not turn. The sign of spin sets the direction, so Swirl and SwirlB turn
            // opposite ways.
            if (spin != 0)
            {
                ParticleSystem.RotationOverLifetimeModule r = p.rotationOverLifetime;
                r.enabled = true;
                r.z = spin;
            }

            FxBuilder.Grow(p, 0.85f, 1.05f);
            FxBuilder.Fade(p, Color.white, Color.white, Color.white, color.a);

            // aligned to the local axes so the swirl stands sideways rather than facing the camera
            p.GetComponent<ParticleSystemRenderer>().alignment = ParticleSystemRenderSpace.Local;
        }, Vector3.up * GateCentre).main;
        m.loop = true;
    }

    /// <summary>
    /// Star points drawn in from a ring toward the gate's middle.
    /// </summary>
    private static void Inward(GameObject go, string name, Color color, float duration,
        float rate, float life, float radius, float size)
    {
        ParticleSystem.MainModule m = FxBuilder.Particles(go, name, p =>
        {
            ParticleSystem.MainModule m = p.main;
            m.duration = duration;
            m.startLifetime = life;
            // A negative speed equal to radius over life makes each star reach the centre just as
            // it expires: 0.95 / 0.9 ≈ 1.06 units per second inward.
            m.startSpeed = -radius / life;
            m.startSize = new ParticleSystem.MinMaxCurve(size * 0.5f, size);
            m.startColor = color;
            m.maxParticles = 200;
            ParticleSystem.EmissionModule e = p.emission;
            e.rateOverTime = rate;
            ParticleSystem.ShapeModule s = p.shape;
            s.enabled = true;
            s.shapeType = ParticleSystemShapeType.Circle;
            s.radius = radius;
            // Zero thickness emits only from the rim of the circle, so every star travels the full
            // radius.
            s.radiusThickness = 0;
            s.rotation = Vector3.zero;
            FxBuilder.Fade(p, Color.white, Color.white, Color.white, color.a);
        }, Vector3.up * GateCentre).main;
        m.loop = true;
    }

    /// <summary>
    /// The marker of a memorised warp point: a slowly turning blue ring on the ground with soft
    /// streaks and stars rising from it and a faint blue light.
    /// </summary>
    public static GameObject BuildMemoMark()
    {
        // A template kept inactive and preserved across scene loads. Unlike the skill prefabs, it
        // does not go through Get or FxBuilder.Register, so it applies materials and textures
        // itself at the end.
        GameObject go = new("RO_MemoMark");
        go.SetActive(false);
        Object.DontDestroyOnLoad(go);

        ParticleSystem.MainModule ring = FxBuilder.Particles(go, "RingRo", p =>
        {
            ParticleSystem.MainModule m = p.main;
            m.duration = 1f;
            m.startLifetime = 3f;
            m.startSpeed = 0;
            m.startSize = 1.7f;
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startColor = new Color(0.5f, 0.8f, 1f, 0.6f);
            m.maxParticles = 6;
            ParticleSystem.EmissionModule e = p.emission;
            // One ring per second, each living 3 s, keeps about three overlapping turning rings
            // alive, under the cap of 6.
            e.rateOverTime = 1f;
            ParticleSystem.RotationOverLifetimeModule r = p.rotationOverLifetime;
            r.enabled = true;
            r.z = 0.6f;
            FxBuilder.Flat(p);
            FxBuilder.Grow(p, 0.9f, 1.05f);
            FxBuilder.Fade(p, Color.white, Color.white, Color.white, 0.6f);
        }, Vector3.up * 0.06f).main;
        ring.loop = true;

        Column(go, "Streak", new Color(0.45f, 0.75f, 1f, 0.6f), 1f, 4f, 1.5f, 0.35f, 1.2f, 0.35f, 0.05f, true);
        Column(go, "Star", new Color(0.8f, 0.92f, 1f, 0.85f), 1f, 6f, 1.8f, 0.5f, 0.7f, 0.12f, 0.1f, true);
        Light(go, new Color(0.5f, 0.75f, 1f), 0.5f, 3.5f, 0.9f, 0);
        FxBuilder.ApplyMaterials(go);
        FxBuilder.ApplyRoTextures(go, RoTextures);
        return go;
    }
}

/// <summary>
/// The Pneuma zone. <see cref="Covers"/> tells whether a point lies inside an active field of the
/// matching side, within a short radius and a band of height above the field.
/// </summary>
public class PneumaField : MonoBehaviour
{
    /// <summary>
    /// Shared across all fields. It holds only enabled instances, because OnEnable adds and
    /// OnDisable removes.
    /// </summary>
    public static readonly List<PneumaField> Active = [];

    public const string HostileKey = "ro_pneuma_hostile";

    /// <summary>
    /// Reads the networked flag from the object's ZDO. Without a valid ZNetView it returns false,
    /// so the field counts as not hostile.
    /// </summary>
    public bool Hostile
    {
        get
        {
            ZNetView nview = GetComponent<ZNetView>();
            return nview && nview.IsValid() && nview.GetZDO().GetBool(HostileKey);
        }
    }

    private void OnEnable()
    {
        Active.Add(this);
    }

    private void OnDisable()
    {
        Active.Remove(this);
    }

    public static bool Covers(Vector3 pos, bool playerShot = false)
    {
        foreach (PneumaField field in Active)
        {
            // Destroyed entries are skipped. A field matches only when its Hostile flag equals
            // playerShot, so a player's shot is tested against hostile fields and other shots
            // against friendly ones.
            if (!field || field.Hostile != playerShot)
            {
                continue;
            }

            Vector3 d = field.transform.position - pos;
            // The squared distance under 13 means a full 3D distance below √13 ≈ 3.6, and the
            // height band from 1 below to 4 above applies on top of that. A point 3 units out and
            // 2 up gives 9 + 4 = 13 and is not covered.
            if (d.sqrMagnitude < 13f && pos.y > field.transform.position.y - 1f && pos.y < field.transform.position.y + 4f)
            {
                return true;
            }
        }

        return false;
    }
}
