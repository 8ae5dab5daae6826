/*
 * Builds three particle effect prefabs for swordman skills and hands them out for playback.
 * Register defers Create until VanillaPrefabs reports the game's prefabs are ready. Create then
 * takes each prefab already registered under its name or builds it, reapplies materials and
 * textures to it either way, and fetches the three sounds. BuildMagnum, BuildBash and BuildEndure
 * assemble child particle systems through FxBuilder, and Bash is made from keyframed sprite bursts
 * via the local Burst helper. MagnumEffect and BashEffect wrap the built prefabs in EffectList
 * values, and until Create has run they return empty lists.
 */
using Jotunn.Managers;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// RO casting effects for the swordman arts: Magnum's red detonation,
/// Endure's green ring with its skill emblem and Bash's hit sprites.
/// </summary>
public static class SwordmanVisuals
{
    public const string MagnumSound = @"data\wav\effect\ef_magnumbreak.wav";
    public const string EndureSound = @"data\wav\effect\ef_endure.wav";
    public const string EndureTexture = @"data\texture\effect\endure.tga";
    public const string BashSound = @"data\wav\effect\ef_bash.wav";

    /// <summary>
    /// Null until Create runs; each of the three is assigned there and read by the EffectList
    /// properties below.
    /// </summary>
    public static GameObject MagnumBreak { get; private set; }
    public static GameObject Endure { get; private set; }
    public static GameObject BashHit { get; private set; }

    /// <summary>
    /// Builds the effects once the game's prefabs are ready, reusing any
    /// that are already registered.
    /// </summary>
    public static void Register() => VanillaPrefabs.WhenReady(Create);

    private static void Create()
    {
        MagnumBreak = VanillaPrefabs.Existing("RO_Fx_MagnumBreak")
                      ?? BuildMagnum("RO_Fx_MagnumBreak");
        // Runs on a reused prefab as well as on a freshly built one.
        FxBuilder.ApplyMaterials(MagnumBreak);

        Endure = VanillaPrefabs.Existing("RO_Fx_Endure") ?? BuildEndure("RO_Fx_Endure");
        FxBuilder.ApplyMaterials(Endure);
        // Called after ApplyMaterials, so within Create the ring's emblem material is the last one
        // assigned.
        ApplyEmblem(Endure);

        BashHit = VanillaPrefabs.Existing("RO_Fx_Bash") ?? BuildBash("RO_Fx_Bash");
        FxBuilder.ApplyMaterials(BashHit);
        FxBuilder.ApplyRoTextures(BashHit, BashTextures);

        // The returned clips are discarded; the sounds are fetched here at registration rather
        // than first at cast time.
        RoClientAudio.Get(BashSound);
        RoClientAudio.Get(MagnumSound);
        RoClientAudio.Get(EndureSound);
    }

    /// <summary>
    /// Builds a new EffectList on every read, and the Unity truth test on MagnumBreak yields an
    /// empty list if the prefab was never built or has been destroyed.
    /// </summary>
    public static EffectList MagnumEffect => new()
    {
        m_effectPrefabs = MagnumBreak
            ? new[] { new EffectList.EffectData { m_prefab = MagnumBreak, m_enabled = true } }
            : System.Array.Empty<EffectList.EffectData>()
    };

    public static EffectList BashEffect => new()
    {
        m_effectPrefabs = BashHit
            ? new[] { new EffectList.EffectData { m_prefab = BashHit, m_enabled = true } }
            : System.Array.Empty<EffectList.EffectData>()
    };

    /// <summary>
    /// Magnum Break's fiery detonation: flash, ground ring, fire, embers and
    /// a fading light.
    /// </summary>
    private static GameObject BuildMagnum(string name)
    {
        var go = FxBuilder.Create(name, 2f);
        // Attaches the clip path to the effect root, so the sound is part of the prefab and comes
        // with each instance of it.
        Sound(go, MagnumSound);

        // Detonation flash: a large sphere above the feet
        FxBuilder.Particles(go, "Flash", ps =>
        {
            var m = ps.main;
            m.duration = 0.1f;
            m.startLifetime = 0.25f;
            m.startSpeed = 0f;
            m.startSize = 4f;
            m.maxParticles = 1;
            FxBuilder.Burst(ps, 1, 0f);
            FxBuilder.Grow(ps, 0.6f, 1.2f);
            FxBuilder.Fade(ps, new Color(1f, 0.95f, 0.8f), new Color(1f, 0.6f, 0.2f),
                new Color(0.9f, 0.25f, 0.05f), 1f);
        }, Vector3.up * 1f);

        // Shockwave ring expanding along the ground
        FxBuilder.Particles(go, "Ring", ps =>
        {
            var m = ps.main;
            m.duration = 0.1f;
            m.startLifetime = 0.45f;
            m.startSpeed = 0f;
            m.startSize = 9f;
            m.maxParticles = 1;
            FxBuilder.Burst(ps, 1, 0f);
            FxBuilder.Flat(ps);
            FxBuilder.Grow(ps, 0.1f, 1f);
            FxBuilder.Fade(ps, new Color(1f, 0.85f, 0.4f), new Color(1f, 0.45f, 0.1f),
                new Color(0.8f, 0.15f, 0.05f), 1f);
        }, Vector3.up * 0.1f);

        // Fire burst thrown out from a circle on the ground
        FxBuilder.Particles(go, "Fire", ps =>
        {
            var m = ps.main;
            m.duration = 0.1f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.55f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(6f, 9f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            m.maxParticles = 64;
            // All 44 fire particles leave in one burst at time zero, below the cap of 64; their
            // starting speeds of 6 to 9 are then pulled down toward the limit of 2.
            FxBuilder.Burst(ps, 44, 0f);
            FxBuilder.Circle(ps, 0.5f);
            FxBuilder.Grow(ps, 0.7f, 1.6f);
            FxBuilder.Fade(ps, new Color(1f, 0.9f, 0.5f), new Color(1f, 0.45f, 0.1f),
                new Color(0.35f, 0.08f, 0.02f), 1f);
            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;       // the burst takes off fast, then slows
            limit.dampen = 0.15f;
            limit.limit = 2f;
        }, Vector3.up * 0.5f);

        // Ember specks blown outward
        FxBuilder.Particles(go, "Star", ps =>
        {
            var m = ps.main;
            m.duration = 0.1f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(1f, 3f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.18f);
            m.gravityModifier = -0.3f; // drift upward and linger
            m.maxParticles = 40;
            FxBuilder.Burst(ps, 28, 0f);
            FxBuilder.Sphere(ps, 2f);
            FxBuilder.Fade(ps, new Color(1f, 0.85f, 0.4f), new Color(1f, 0.5f, 0.1f),
                new Color(0.8f, 0.2f, 0.05f), 1f);
        }, Vector3.up * 0.5f);

        // Orange point light reaching 10 units around the blast; FadingLight is given 0.5 s, about
        // the span of the 0.25 s flash and 0.45 s ring.
        var lightGo = new GameObject("Light");
        lightGo.transform.SetParent(go.transform, false);
        lightGo.transform.localPosition = Vector3.up;
        var light = lightGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.55f, 0.2f);
        light.range = 10f;
        light.intensity = 3f;
        lightGo.AddComponent<FadingLight>().Duration = 0.5f;

        FxBuilder.Register(go);
        return go;
    }

    /// <summary>
    /// A sprite particle that plays a recorded keyframe sequence: one burst
    /// whose size and opacity step through the keys by lifetime fraction.
    /// </summary>
    private static void Burst(GameObject go, string name, Color color, float fps,
        float px, (int frame, int w, int h, int alpha)[] keys)
    {
        // Keys must not be empty, and the first frame sets a delay: t24_1 starts at frame 4, so at
        // 60 fps its particle is born after 4 / 60 = 0.067 s and lives (19 - 4) / 60 = 0.25 s.
        float start = keys[0].frame / fps;
        float lifetime = (keys[keys.Length - 1].frame - keys[0].frame) / fps;
        int maxW = 0; int maxH = 0;
        // The particle is sized to the largest key on each axis, and the curves below scale it
        // down as fractions of that maximum.
        foreach (var k in keys) { maxW = Mathf.Max(maxW, k.w); maxH = Mathf.Max(maxH, k.h); }

        FxBuilder.Particles(go, name, ps =>
        {
            var m = ps.main;
            // The duration is padded by the start delay so that the delayed burst still falls
            // inside the system's cycle.
            m.duration = 0.1f + start;
            m.startLifetime = lifetime;
            m.startSpeed = 0f;
            m.startSize3D = true;
            // With t12_1 and px 0.012 the full size is 128 × 0.012 = 1.536 by 256 × 0.012 = 3.072
            // units.
            m.startSizeX = maxW * px;
            m.startSizeY = maxH * px;
            m.maxParticles = 1;
            FxBuilder.Burst(ps, 1, start);

            var wCurve = new AnimationCurve();
            var hCurve = new AnimationCurve();
            var alphaKeys = new GradientAlphaKey[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                // Normalises each key's frame to 0..1 of the lifetime: in t12_1, frame 7 gives 7 /
                // 60 / 0.35 = 0.33, where the width is 52 / 128 = 0.41 of full and the alpha is
                // 200 / 255 = 0.78.
                float t = (keys[i].frame - keys[0].frame) / fps / lifetime;
                wCurve.AddKey(t, keys[i].w / (float)maxW);   // per-axis steps
                hCurve.AddKey(t, keys[i].h / (float)maxH);
                alphaKeys[i] = new GradientAlphaKey(keys[i].alpha / 255f, t);
            }

            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.separateAxes = true;
            sol.x = new ParticleSystem.MinMaxCurve(1f, wCurve);
            sol.y = new ParticleSystem.MinMaxCurve(1f, hCurve);

            var col = ps.colorOverLifetime;
            col.enabled = true;
            var gradient = new Gradient();
            // The colour stays fixed at the given tint and only opacity follows the keys; a Unity
            // gradient holds at most eight alpha keys.
            gradient.SetKeys(
                new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                alphaKeys);
            col.color = gradient;
        });
    }

    /// <summary>
    /// Pairs a sprite name with a client texture file; Create hands this table to
    /// FxBuilder.ApplyRoTextures for BashHit.
    /// </summary>
    private static readonly (string Sprite, string File)[] BashTextures =
    {
        ("Burst", "explosive_1_128.bmp"),
        ("Spray", "pok2.bmp"),
    };

    /// <summary>
    /// RO's Bash: two teal and two tan sprite bursts, then a pale spray.
    /// </summary>
    private static GameObject BuildBash(string name)
    {
        var go = FxBuilder.Create(name, 1f);
        Sound(go, BashSound);

        var teal = new Color(0.5f, 1f, 1f);
        var tan = new Color(1f, 1f, 0.5f);
        // Keys: frame, width, height, alpha (0-255)
        var t12_1 = new (int, int, int, int)[]
        { (0, 12, 12, 0), (7, 52, 102, 200), (16, 88, 180, 200), (21, 128, 256, 0) };
        var t12_2 = new (int, int, int, int)[]
        { (0, 12, 12, 0), (5, 64, 24, 153), (11, 52, 102, 200), (16, 76, 152, 0) };
        var t24_1 = new (int, int, int, int)[]
        { (4, 12, 24, 0), (7, 76, 38, 150), (13, 152, 76, 150), (19, 180, 88, 0) };
        var t24_2 = new (int, int, int, int)[]
        { (3, 12, 24, 0), (6, 76, 38, 200), (12, 76, 152, 200), (18, 88, 236, 0) };
        // All four bursts share 60 fps and 0.012 units per pixel. The teal pair starts at frame 0
        // and the tan pair after 3 or 4 frames, so the tan sprites trail slightly.
        Burst(go, "Burst1", teal, 60f, 0.012f, t12_1);
        Burst(go, "Burst2", teal, 60f, 0.012f, t12_2);
        Burst(go, "Burst3", tan, 60f, 0.012f, t24_1);
        Burst(go, "Burst4", tan, 60f, 0.012f, t24_2);
        // A pale cyan spray that grows and fades over the bursts
        FxBuilder.Particles(go, "Spray", ps =>
        {
            var m = ps.main;
            m.duration = 0.1f;
            m.startLifetime = 0.3f;
            m.startSpeed = 0f;
            m.startSize = 1.6f;
            m.maxParticles = 1;
            FxBuilder.Burst(ps, 1, 0f);
            FxBuilder.Grow(ps, 0.4f, 1.3f);
            FxBuilder.Fade(ps, new Color(0.85f, 1f, 1f), new Color(0.85f, 1f, 1f),
                new Color(0.85f, 1f, 1f), 0.9f);
        });

        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildEndure(string name)
    {
        var go = FxBuilder.Create(name, 2f);
        Sound(go, EndureSound);

        // Emblem ring above the head; its texture is set by ApplyEmblem.
        FxBuilder.Particles(go, "RingEmblem", ps =>
        {
            var m = ps.main;
            m.duration = 0.1f;
            m.startLifetime = 1.5f;
            m.startSpeed = 0f;
            m.startSize = 0.9f;
            m.maxParticles = 1;
            FxBuilder.Burst(ps, 1, 0f);
            // pop in: tiny, then bigger, then its real size
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.3f),
                new Keyframe(0.1f, 1.15f),
                new Keyframe(0.18f, 1f),
                new Keyframe(1f, 1f)));
            // keep climbing above the head
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.x = new ParticleSystem.MinMaxCurve(0f);
            // Rising 0.25 units a second over a 1.5 s life lifts the ring 0.375 units above where
            // it was born.
            vel.y = new ParticleSystem.MinMaxCurve(0.25f);
            vel.z = new ParticleSystem.MinMaxCurve(0f);
            // fade in on birth, linger, fade out over the last 30%
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[]
                {
                    new GradientAlphaKey(0f, 0f),
                    new GradientAlphaKey(1f, 0.08f),
                    new GradientAlphaKey(1f, 0.7f),
                    new GradientAlphaKey(0f, 1f)
                });
            col.color = gradient;
        }, Vector3.up * 2.5f);

        // A few green embers rising around the ring
        FxBuilder.Particles(go, "Star", ps =>
        {
            var m = ps.main;
            m.duration = 0.1f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 1.2f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.2f);
            m.gravityModifier = -0.2f;
            m.maxParticles = 12;
            FxBuilder.Burst(ps, 8, 0f);
            FxBuilder.Sphere(ps, 0.4f);
            FxBuilder.Fade(ps, new Color(1f, 1f, 0.7f), new Color(0.8f, 1f, 0.4f),
                new Color(0.6f, 0.9f, 0.3f), 1f);
        }, Vector3.up * 2.5f);

        FxBuilder.Register(go);
        return go;
    }

    /// <summary>
    /// Points the ring's sprite at the Endure texture, or tints it green
    /// when the texture is missing.
    /// </summary>
    private static void ApplyEmblem(GameObject fx)
    {
        var ring = fx.transform.Find("RingEmblem");
        var renderer = ring ? ring.GetComponent<ParticleSystemRenderer>() : null;
        // Returns quietly when the ring child or its renderer is missing, leaving the effect as it
        // was built.
        if (!renderer) return;

        // main is a module handle, so setting startColor on this local changes the ring's particle
        // system itself.
        var main = ring.GetComponent<ParticleSystem>().main;
        var tex = RoClientTexture.Get(EndureTexture);
        if (tex)
        {
            var shader = Shader.Find("Sprites/Default");
            // If the shader is not found, the existing material stays, but startColor is still set
            // to white.
            if (shader)
                renderer.sharedMaterial = new Material(shader)
                { name = "RO_FxEndureEmblem", mainTexture = tex };
            // White leaves the texture's own colours untinted.
            main.startColor = Color.white;
        }
        else
        {
            main.startColor = new Color(0.8f, 1f, 0.45f); // un-textured fallback
        }
    }

    /// <summary>
    /// Used by each Build method to put its clip path on an RoSound component on the effect root.
    /// </summary>
    private static void Sound(GameObject fx, string path) =>
        fx.AddComponent<RoSound>().Path = path;
}
