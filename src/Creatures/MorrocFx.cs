using System;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures;

// Art for Morroc's skills, in hues that set him apart from the other bosses.
public static class MorrocFx
{
    public static void Register()
    {
        // Work is deferred until the vanilla prefabs are ready, because Get may reuse an existing
        // prefab and the builders create from the library.
        VanillaPrefabs.WhenReady(() =>
        {
            // The skill registrations at the end of this callback run only after all six effects
            // are assigned, so the registered skills can read the effects once they exist.
            Breath = Get("RO_Fx_MorrocBreath", BuildBreath);
            Judgement = Get("RO_Fx_MorrocJudgement", BuildJudgement);
            Drain = Get("RO_Fx_MorrocDrain", BuildDrain);
            SoulDrain = Get("RO_Fx_MorrocSoulDrain", BuildSoulDrain);
            Stun = Get("RO_Fx_MorrocStun", BuildStun);
            Dispell = Get("RO_Fx_Dispell", BuildDispell);
            RoNpcSkills.RegisterMorroc();
            RoNpcSkills.RegisterDracula();
            RoNpcSkills.RegisterDispell();
            RoNpcSkills.RegisterOsiris();
        });
    }

    // The client textures applied to the parts of these effects.
    static readonly (string Emitter, string File)[] Textures =
    [
        ("FireFall", "fire_fall_b.bmp"),
        ("FireSmoke", "fire_smoke_b.bmp"),
        ("FlameA", "fire_a.bmp"),
        ("FlameB", "fire_b.bmp"),
        ("Wave", "shockwave_a.bmp"),
        ("Pika", "pika01.bmp"),
    ];

    // Dark violet and blood reads as cursed or corrupt rather than fiery.
    static readonly Color Violet = new(0.55f, 0.2f, 0.85f);
    static readonly Color Blood = new(0.6f, 0.05f, 0.08f);
    static readonly Color Ink = new(0.08f, 0.02f, 0.1f);
    static readonly Color Pale = new(0.85f, 0.6f, 1f);

    static GameObject Get(string name, Func<string, GameObject> build)
    {
        // An effect of this name that already exists is reused rather than built twice. Materials,
        // textures and the size cap are still applied to it on every call.
        var go = VanillaPrefabs.Existing(name) ?? build(name);
        FxBuilder.ApplyMaterials(go);
        FxBuilder.ApplyRoTextures(go, Textures);

        // Close to the camera the particles would cover the whole screen, so
        // nothing is allowed to grow past this size.
        foreach (var renderer in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            renderer.maxParticleSize = 0.5f;

        return go;
    }

    public static GameObject Breath;
    public static GameObject Judgement;
    public static GameObject Drain;
    public static GameObject SoulDrain;
    public static GameObject Stun;
    public static GameObject Dispell;

    // A cone of flame.
    static GameObject BuildBreath(string name)
    {
        var go = FxBuilder.Create(name, 2.4f);
        const float length = 1.2f;

        var layers = new (string Part, float Rate, float Size)[]
        {
            ("FlameA", 80, 1.1f),
            ("FlameB", 60, 1.4f),
            // A core of brighter flame running down the middle.
            ("GlowCore", 40, 0.8f),
        };

        foreach (var (part, rate, size) in layers)
            FxBuilder.Particles(go, part, ps =>
            {
                var main = ps.main;
                main.duration = length;
                // At 12 to 16 units a second for 0.5 to 0.7 seconds, each flame travels roughly 6
                // to 11 units before it dies.
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.7f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(12f, 16f);
                main.startSize = size;
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = Color.white;
                // At the highest rate, 80 a second over a 0.7 second lifetime, about 56 particles
                // are alive at once, well under this cap.
                main.maxParticles = 140;
                main.simulationSpace = ParticleSystemSimulationSpace.World;

                var emission = ps.emission;
                emission.enabled = true;
                emission.rateOverTime = rate;

                // Emitted from the mouth at the nose and flung out along it.
                var shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Cone;
                // The inner flame stays tight; the outer licks wider.
                shape.angle = part == "GlowCore" ? 10f : 24f;
                shape.radius = 0.3f;

                // The core grows to 3 times its size and the outer flames to 6, so the outer edge
                // of the cone swells more.
                FxBuilder.Grow(ps, 1f, part == "GlowCore" ? 3f : 6f);
                FxBuilder.Fade(ps, part == "GlowCore" ? Pale : Violet, Blood, Ink, 0.95f);
            });

        // This is a cone of smoke travelling 6.3 to 9 units a second, with a 0.5 radius to match
        // the flame.
        Smoke(go, length, 2f, new Color(0.12f, 0.04f, 0.14f, 0.7f),
            ParticleSystemShapeType.Cone, 9f, 0.5f);

        IfritFx.Light(go, Violet, 10f, 2.5f, 1.2f);
        IfritFx.Sound(go, "ef_firewall.wav");

        FxBuilder.Register(go);
        return go;
    }

    // A pillar of flame right where the spell lands.
    static GameObject BuildJudgement(string name)
    {
        var go = FxBuilder.Create(name, 3.5f);

        var layers = new (string Part, float Size, float Life, Color Colour)[]
        {
            ("Wave", 24f, 0.7f, Blood),
            // A ring of violet scorch left on the ground once the flame dies down.
            ("RingDark", 20f, 1f, Violet),
        };

        // The ring layers all share one setup and differ only by part name, size, lifetime and
        // colour.
        for (int i = 0; i < layers.Length; i++)
        {
            var (part, size, life, colour) = layers[i];

            FxBuilder.Particles(go, part, ps =>
            {
                var main = ps.main;
                main.duration = 0.1f;
                main.startLifetime = life;
                main.startSpeed = 0f;
                main.startSize = 3f;
                main.startColor = colour;
                main.maxParticles = 3;

                FxBuilder.Burst(ps, 1);
                // The start size is 3, so dividing by 3 makes each ring end at exactly its listed
                // size: 24 for Wave and 20 for RingDark.
                FxBuilder.Grow(ps, 1f, size / 3f);
                FxBuilder.Fade(ps, Pale, colour, Ink, 0.95f);
                FxBuilder.Flat(ps);
            }, Vector3.up * 0.2f);
        }

        // A burst of flame rising up out of the circle.
        FxBuilder.Particles(go, "FlameA", ps =>
        {
            var main = ps.main;
            main.duration = 0.5f;
            // This delay lets the ground rings appear a moment before the flame rises.
            main.startDelay = 0.15f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 6f);
            main.startSize = new ParticleSystem.MinMaxCurve(2f, 3.5f);
            main.startColor = Color.white;
            main.maxParticles = 300;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            emission.enabled = true;
            // 500 a second over 0.5 seconds asks for about 250 particles, which fits under the cap
            // of 300.
            emission.rateOverTime = 500f;

            // Scattered around the rim of the circle rather than in it.
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 10f;
            // A thickness of 0.25 spawns particles only in the outer quarter of the 10 unit
            // radius, roughly from 7.5 to 10.
            shape.radiusThickness = 0.25f;
            shape.rotation = new Vector3(90f, 0f, 0f);

            var velocity = ps.velocityOverLifetime;
            velocity.enabled = true;
            velocity.space = ParticleSystemSimulationSpace.World;
            velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            velocity.y = new ParticleSystem.MinMaxCurve(4f, 8f);
            velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);

            FxBuilder.Grow(ps, 1f, 1.8f);
            FxBuilder.Fade(ps, Violet, Blood, Ink, 0.9f);
        }, Vector3.up * 0.3f);

        // Here the smoke starts from a flat circle with a radius of 9, so it matches the flame
        // ring rather than spreading from the centre.
        Smoke(go, 0.4f, 4f, new Color(0.1f, 0.03f, 0.1f, 0.65f),
            ParticleSystemShapeType.Circle, 3f, 9f);

        IfritFx.Light(go, Blood, 30f, 5f, 2f);
        IfritFx.Sound(go, "ef_meteor.wav");

        FxBuilder.Register(go);
        return go;
    }

    // A drop of blood from whoever Drain lands on.
    static GameObject BuildDrain(string name)
    {
        var go = FxBuilder.Create(name, 2f);

        FxBuilder.Particles(go, "Pika", ps =>
        {
            var main = ps.main;
            main.duration = 0.1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
            main.startColor = Color.white;
            main.maxParticles = 50;

            // The whole effect is a single burst of 40, within the cap of 50.
            FxBuilder.Burst(ps, 40);
            FxBuilder.Sphere(ps, 0.6f);

            // Red against the blue of Dispell, so the two never read as
            // the same spell.
            FxBuilder.Fade(ps, new Color(1f, 0.3f, 0.35f), Blood, Ink, 0.95f);
        });

        IfritFx.Light(go, Blood, 6f, 2f, 0.8f);

        FxBuilder.Register(go);
        return go;
    }

    // The same, in a cooler colour, so the two never read as the same spell.
    static GameObject BuildDispell(string name)
    {
        var go = FxBuilder.Create(name, 2f);

        FxBuilder.Particles(go, "Pika", ps =>
        {
            var main = ps.main;
            main.duration = 0.1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.3f, 0.6f);
            main.startColor = Color.white;
            main.maxParticles = 50;

            FxBuilder.Burst(ps, 40);
            FxBuilder.Sphere(ps, 0.7f);

            FxBuilder.Fade(ps, new Color(0.9f, 0.95f, 1f), new Color(0.55f, 0.7f, 1f),
                new Color(0.1f, 0.15f, 0.35f), 0.9f);
        });

        IfritFx.Light(go, new Color(0.6f, 0.75f, 1f), 6f, 2f, 0.8f);

        FxBuilder.Register(go);
        return go;
    }

    static GameObject BuildSoulDrain(string name)
    {
        var go = FxBuilder.Create(name, 2.2f);

        // A ring closing in on its target, like a vortex pulling in.
        FxBuilder.Particles(go, "RingDrain", ps =>
        {
            var main = ps.main;
            main.duration = 0.1f;
            main.startLifetime = 1f;
            main.startSpeed = 0f;
            main.startSize = 20f;
            main.startColor = Violet;
            main.maxParticles = 2;

            FxBuilder.Burst(ps, 1);

            // Starts wide and pulls in onto the spot.
            FxBuilder.Grow(ps, 1f, 0.1f);
            FxBuilder.Fade(ps, Pale, Violet, Ink, 0.9f);
            FxBuilder.Flat(ps);
        }, Vector3.up * 0.2f);

        // Sparks drawn in from a wide circle.
        FxBuilder.Particles(go, "Pika", ps =>
        {
            var main = ps.main;
            main.duration = 0.6f;
            main.startLifetime = 1f;
            // Negative, so the particles travel inward.
            main.startSpeed = new ParticleSystem.MinMaxCurve(-11f, -8f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
            main.startColor = Color.white;
            // 220 a second over 0.6 seconds is about 132 particles, under the cap of 160.
            main.maxParticles = 160;

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 220f;

            FxBuilder.Circle(ps, 10f);
            FxBuilder.Fade(ps, Pale, Violet, Ink, 0.9f);
        }, Vector3.up * 1f);

        IfritFx.Light(go, Violet, 14f, 2f, 1.5f);

        FxBuilder.Register(go);
        return go;
    }

    // Stagger: a ring of force out from the strike and a puff where it landed,
    // so the shove reads as a hit rather than as the monster lurching on its own.
    static GameObject BuildStun(string name)
    {
        var go = FxBuilder.Create(name, 1.6f);

        FxBuilder.Particles(go, "Wave", ps =>
        {
            var main = ps.main;
            main.duration = 0.1f;
            main.startLifetime = 0.5f;
            main.startSpeed = 0f;
            main.startSize = 3f;
            main.startColor = Violet;
            main.maxParticles = 2;

            FxBuilder.Burst(ps, 1);

            // The ring travels away from the strike as it goes.
            FxBuilder.Grow(ps, 1f, 5.5f);
            FxBuilder.Fade(ps, Pale, Violet, Ink, 0.9f);
            FxBuilder.Flat(ps);
        }, Vector3.up * 0.2f);

        Smoke(go, 0.1f, 1.5f, new Color(0.15f, 0.05f, 0.18f, 0.6f),
            ParticleSystemShapeType.Circle, 5f, 2f);

        FxBuilder.Register(go);
        return go;
    }

    // Smoke shared by the spells.
    static void Smoke(GameObject go, float duration, float size, Color colour,
        ParticleSystemShapeType shapeType, float speed, float radius = 0.5f)
    {
        FxBuilder.Particles(go, "FireSmoke", ps =>
        {
            var main = ps.main;
            main.duration = duration;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1f, 1.5f);
            // Speed ranges from 70% of the given value up to the full value. For example, 5 gives
            // 3.5 to 5.
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.7f, speed);
            main.startSize = size;
            main.startColor = colour;
            main.maxParticles = 80;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 60f;

            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = shapeType;
            shape.radius = radius;

            // A circle is laid flat on the ground; any other shape gets a
            // spread angle instead.
            if (shapeType == ParticleSystemShapeType.Circle)
                shape.rotation = new Vector3(90f, 0f, 0f);
            else
                shape.angle = 25f;

            FxBuilder.Grow(ps, 1f, 3f);
            // The colour here is always white, so the tint passed in as startColor is what the
            // smoke shows.
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.6f);
        }, Vector3.up * 0.6f);
    }
}
