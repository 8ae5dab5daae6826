using RagnarokJobs.Jobs;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// Cold Bolt, Fire Bolt and Lightning Bolt each read as a bolt dropped on the target.
///
/// The bolt falls for <see cref="Fall"/> seconds before it lands. The sprites are RO
/// textures (<see cref="Textures"/>) and the sound is an RO clip, cached up front
/// through RoClientAudio.
///
/// Fire and ice are a bitmap dropping onto the body with a burst on landing. Lightning
/// is a tall stretched column with a flash and a light where it lands.
/// </summary>
public static class BoltVisuals
{
    // Sky → the landing point on the body, in seconds: the bolt, its embers and the
    // lightning flash are all timed from it.
    public const float Fall = 0.2f;

    /// <summary>
    /// Spawn height of a falling bolt above the effect's origin; with Fall it sets the drop speed,
    /// 6 / 0.2 = 30 units per second.
    /// </summary>
    private const float Height = 6f;
    /// <summary>
    /// Folder of the RO client sounds, joined to a bare file name in Sound and in the warm-up in
    /// Register.
    /// </summary>
    private const string Snd = "data\\wav\\effect\\";

    public static GameObject Fire, Cold, Lightning;

    public static void Register()
    {
        // Building waits for the vanilla prefabs; until then the three fields stay null.
        VanillaPrefabs.WhenReady(() =>
        {
            Fire = Get("RO_Fx_FireBolt", BuildFire);
            Cold = Get("RO_Fx_ColdBolt", BuildCold);
            Lightning = Get("RO_Fx_LightningBolt", BuildLightning);
            // Fetch each clip once here, so the first cast does not stall loading it.
            foreach (string file in new[] { "ef_firearrow.wav", "ef_icearrow.wav", "ef_lightbolt.wav" })
                RoClientAudio.Get(Snd + file);
        });
    }

    private static GameObject Get(string name, System.Func<string, GameObject> build)
    {
        // A prefab already registered under this name is reused instead of building a second one.
        var go = VanillaPrefabs.Existing(name) ?? build(name);
        // Materials and textures are applied on both paths, so a reused prefab gets them as well.
        FxBuilder.ApplyMaterials(go);
        FxBuilder.ApplyRoTextures(go, Textures);
        return go;
    }

    /// <summary>The frame the bolt lands on.</summary>
    private static int Landed => Mathf.RoundToInt(Fall * 60f);

    private static GameObject BuildFire(string name)
    {
        var go = FxBuilder.Create(name, 1f);
        Sound(go, "ef_firearrow.wav");

        // Tall and narrow, 0.9 by 2.2, because the ball falls vertically.
        Drop(go, "BoltFire", new Vector2(0.9f, 2.2f), 0f, Color.white); // fire_fall_b, the bolt falling
        FxBuilder.Sprite(go, "BoltBurst", Landed, 24, Vector2.one * 1.8f, Color.white,
            new[] { (0f, 0.5f), (0.4f, 1f), (1f, 1.2f) }, // fire_a: the flash and blowout on landing
            new[] { (0f, 1f), (0.5f, 0.8f), (1f, 0f) }, 0.6f);
        // Embers take their delay from Fall, so they burst as the bolt lands.
        Embers(go, "Ember", new Color(1f, 0.6f, 0.2f), 10);

        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildCold(string name)
    {
        var go = FxBuilder.Create(name, 0.8f);
        Sound(go, "ef_icearrow.wav");

        // Turned 90 degrees so the arrowhead points down as it falls.
        Drop(go, "BoltIce", Vector2.one * 1.4f, 90f, Color.white); // icearrow.tga, turned on its side
        FxBuilder.Sprite(go, "BoltShard", Landed, 18, Vector2.one * 1.3f, Color.white,
            new[] { (0f, 0.6f), (0.3f, 1f), (1f, 1f) }, // freeze_ice: the shard bursting into frost
            new[] { (0f, 1f), (0.6f, 0.8f), (1f, 0f) }, 0.55f);
        // A second, larger sprite on the same frame, layered over the shard.
        FxBuilder.Sprite(go, "BoltGlint", Landed, 24, Vector2.one * 1.6f, Color.white, // freeze_ice_part, a pale flash of frost
            new[] { (0f, 0.4f), (1f, 1.3f) }, new[] { (0f, 1f), (1f, 0f) }, 0.6f);
        Embers(go, "Frost", new Color(0.75f, 0.9f, 1f), 8);

        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildLightning(string name)
    {
        var go = FxBuilder.Create(name, 0.8f);
        Sound(go, "ef_lightbolt.wav");

        // lightning.bmp stretched into a tall column, flickering as it drops.
        FxBuilder.Sprite(go, "BoltLightning", Landed - 3, 14,
            new Vector2(1.4f, 8f), Color.white, new[] { (0f, 1f), (1f, 1f) },
            new[] { (0f, 1f), (0.25f, 0.35f), (0.45f, 1f), (0.7f, 0.5f), (1f, 0f) }, 4f);
        FxBuilder.Sprite(go, "Flash", Landed, 12, Vector2.one * 2.4f, new Color(0.7f, 0.8f, 1f),
            new[] { (0f, 0.6f), (1f, 1.2f) }, new[] { (0f, 0.9f), (1f, 0f) }, 0.4f);
        Embers(go, "Spark", new Color(0.8f, 0.85f, 1f), 8);

        // A child one unit up, so the light is placed at body height and not at the feet.
        var flash = new GameObject("FlashAt");
        flash.transform.SetParent(go.transform, false);
        flash.transform.localPosition = Vector3.up;
        // The light waits Fall seconds, matching the flash sprite, then lasts 0.15 s.
        flash.AddComponent<DelayedFlash>().Setup(Fall,
            new Color(0.6f, 0.7f, 1f), intensity: 8f, range: 2.5f, duration: 0.15f);

        FxBuilder.Register(go);
        return go;
    }

    /// <summary>
    /// One RO bitmap dropping out of the sky to land on the hit, flat or turned by
    /// <paramref name="turn"/> degrees.
    /// </summary>
    private static void Drop(GameObject go, string name, Vector2 size, float turn, Color colour) =>
        FxBuilder.Particles(go, name, ps =>
        {
            var main = ps.main;
            main.duration = 0.1f;
            // The particle lives exactly as long as the fall, so it vanishes on landing.
            main.startLifetime = Fall;
            main.startSpeed = 0f;
            main.startSize3D = true;
            main.startSizeX = size.x;
            main.startSizeY = size.y;
            main.startSizeZ = 1f;
            main.startRotation = turn * Mathf.Deg2Rad;
            main.startColor = colour;
            // One particle, emitted by a single burst at time zero.
            main.maxParticles = 1;
            // World space, so the bolt keeps falling straight even if the target moves.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            FxBuilder.Burst(ps, 1, 0f);

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = 0f;
            // 6 / 0.2 = -30 per second: the bolt covers Height in Fall seconds and ends at the
            // origin.
            velocity.y = -Height / Fall; // the whole drop within the fall time
            velocity.z = 0f;
        }, Vector3.up * (Height + size.y * 0.5f));

    /// <summary>Small motes bursting at the feet when the bolt lands.</summary>
    private static void Embers(GameObject go, string name, Color colour, short count) =>
        FxBuilder.Particles(go, name, ps =>
        {
            var main = ps.main;
            main.duration = 0.1f;
            // The burst is delayed to the landing moment.
            main.startDelay = Fall;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.55f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 4.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.18f);
            main.startColor = colour;
            main.gravityModifier = 0.8f;
            main.maxParticles = count;
            // Local space, so the motes stay with the target while they scatter.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            FxBuilder.Burst(ps, count, 0f);

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.3f;
            // Turned -90 on x so the hemisphere opens upward and the motes fly up and out.
            shape.rotation = new Vector3(-90f, 0f, 0f);

            FxBuilder.Fade(ps, Color.white, colour, colour, 1f);
        }, Vector3.up * 0.3f);

    private static void Sound(GameObject go, string file) => go.AddComponent<RoSound>().Path = Snd + file;

    /// <summary>
    /// Sprite names here must match the names given to Drop and Sprite above; the BMP file is set
    /// on each by name.
    /// </summary>
    private static readonly (string name, string bmp)[] Textures =
    {
        ("BoltFire", "fire_fall_b.bmp"),    // the ball falling
        ("BoltBurst", "fire_a.bmp"),        // the flash on landing
        ("BoltIce", "=icearrow.tga"),       // the arrowhead
        ("BoltShard", "freeze_ice.bmp"),    // the frost bursting as it lands
        ("BoltGlint", "freeze_ice_part.bmp"),
        ("BoltLightning", "lightning.bmp"), // the bolt itself
    };
}
