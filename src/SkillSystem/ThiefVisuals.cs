/*
 * Builds four particle effect prefabs (venom, coin burst, pills, dust) and exposes them through
 * static properties. Register defers Create until VanillaPrefabs reports readiness, and Create
 * passes each builder through Get. Get reuses a prefab already known by that name or builds a new
 * one, then applies FxBuilder's materials and after that the local mesh tints. Each builder stacks
 * child particle nodes on an FxBuilder root, offset and delayed to stage the effect over time.
 * Coin and pill nodes render meshes through MeshMode, and ApplyMeshMaterials picks their tint by
 * node name, using materials and a capsule mesh cached in static fields.
 */
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// Thief skill FX built from particle nodes, with no asset bundle: venom mist, a coin burst,
/// detox pills and hide dust. Envenom doubles as the melee hit effect.
/// </summary>
public static class ThiefVisuals
{
    /// <summary>
    /// These stay null until the deferred Create runs, which is why EnvenomHit tests Envenom before
    /// using it.
    /// </summary>
    public static GameObject Envenom { get; private set; }
    public static GameObject Steal { get; private set; }
    public static GameObject Detoxify { get; private set; }
    public static GameObject HideDust { get; private set; }

    /// <summary>
    /// All three are created together on the first ApplyMeshMaterials call and shared by every
    /// effect; they stay null if the shader cannot be found.
    /// </summary>
    private static Material _gold, _red, _blue;
    private static Mesh _capsule;

    /// <summary>
    /// Nothing is built here; the properties fill in only when WhenReady invokes Create.
    /// </summary>
    public static void Register() => VanillaPrefabs.WhenReady(Create);

    private static void Create()
    {
        Envenom = Get("RO_Fx_Envenom", BuildEnvenom);
        Steal = Get("RO_Fx_Steal", BuildSteal);
        Detoxify = Get("RO_Fx_Detoxify", BuildDetoxify);
        HideDust = Get("RO_Fx_HideDust", BuildHideDust);
    }

    /// <summary>
    /// Materials are applied to reused prefabs as well as new ones. The mesh tint goes second so
    /// that it overrides whatever FxBuilder set on the coin and pill renderers.
    /// </summary>
    private static GameObject Get(string name, System.Func<string, GameObject> build)
    {
        GameObject fx = VanillaPrefabs.Existing(name) ?? build(name);
        FxBuilder.ApplyMaterials(fx);
        ApplyMeshMaterials(fx);
        return fx;
    }

    /// <summary>
    /// A new EffectList is created on each read. When Envenom is missing, the list holds an empty
    /// prefab array rather than a null entry.
    /// </summary>
    public static EffectList EnvenomHit => new()
    {
        m_effectPrefabs = Envenom ? new[] { new EffectList.EffectData { m_prefab = Envenom, m_enabled = true } }
                                  : new EffectList.EffectData[0]
    };

    public static void Spawn(GameObject fx, Vector3 pos)
    {
        FxBuilder.Spawn(fx, pos, default);
    }

    private static GameObject BuildEnvenom(string name)
    {
        GameObject g = FxBuilder.Create(name, 1.2f);
        // Envenom: purple venom blooms on impact, then spills as drifting purple mist.
        FxBuilder.Particles(g, "Ring", ps =>
        {
            var main = ps.main;
            main.duration = 0.1f; main.startLifetime = 0.65f; main.startSpeed = 0f;
            main.startSize = 2.4f; main.maxParticles = 1;
            FxBuilder.Burst(ps, 1); FxBuilder.Grow(ps, 1f, 0.45f);
            FxBuilder.Fade(ps, new Color(0.62f, 0.35f, 0.65f), new Color(0.66f, 0.4f, 0.68f), new Color(0.7f, 0.45f, 0.7f), 0.7f);
        });
        // Two mist puffs are staggered by 0.07 s: i=0 starts at once and i=1 at 0.07 s, giving a
        // double bloom over the ring.
        for (int i = 0; i < 2; i++)
        {
            float delay = i * 0.07f;
            FxBuilder.Particles(g, "Mist" + i, ps =>
            {
                var main = ps.main;
                main.duration = 0.2f; main.startDelay = delay; main.startLifetime = 0.3f;
                main.startSpeed = 0f; main.startSize = 2f; main.maxParticles = 1;
                FxBuilder.Burst(ps, 1); FxBuilder.Grow(ps, 1f, 0.75f);
                FxBuilder.Fade(ps, new Color(0.8f, 0.89f, 0.6f), new Color(0.81f, 0.64f, 0.85f), new Color(0.7f, 0.5f, 0.8f), 0.8f);
            });
        }
        FxBuilder.Particles(g, "Star", ps =>
        {
            var main = ps.main;
            main.duration = 0.2f; main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1f, 2.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.1f, 0.22f); main.maxParticles = 32;
            FxBuilder.Burst(ps, 20); FxBuilder.Sphere(ps, 0.4f);
            FxBuilder.Fade(ps, new Color(0.75f, 0.5f, 0.8f), new Color(0.55f, 0.35f, 0.57f), new Color(0.45f, 0.25f, 0.5f), 1f);
        });
        FxBuilder.Register(g);
        return g;
    }

    private static GameObject BuildSteal(string name)
    {
        GameObject g = FxBuilder.Create(name, 2f);
        // A pouch of money: a big coin pops in and fades while coins stream up, arch, and fall.
        Mesh coins = CoinMesh(out float coinSize);
        FxBuilder.Particles(g, "Pouch", ps =>
        {
            var main = ps.main;
            main.duration = 0.1f; main.startLifetime = 1.3f; main.startSpeed = 0f;
            // The size is divided by the coin mesh's largest bound, so the pouch ends up about 0.5
            // m in world units. For example, bounds of 0.1 give startSize 5, which is 0.5 m.
            // Without a mesh, coinSize is 1 and a 0.5 quad is used.
            main.startSize = 0.5f / coinSize; main.maxParticles = 1;
            FxBuilder.Burst(ps, 1);
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Over the 1.3 s life, the size pops from 0.3 to 1.3 by 10% (0.13 s), settles to 1 by
            // 20% (0.26 s), then holds.
            size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                new Keyframe(0f, 0.3f), new Keyframe(0.1f, 1.3f), new Keyframe(0.2f, 1f), new Keyframe(1f, 1f)));
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 1f);
            MeshMode(ps, coins);
        }, Vector3.up * 2.3f);
        FxBuilder.Particles(g, "Coins", ps =>
        {
            var main = ps.main;
            // Coins launch 0.33 s after the pouch appears, once its pop has settled.
            main.duration = 0.1f; main.startDelay = 0.33f;
            main.startLifetime = 0.9f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(2.5f, 3.5f);
            // The gravity modifier pulls the upward-launched coins back down, so they arch and
            // fall within their 0.9 s life.
            main.startSize = 0.18f / coinSize; main.gravityModifier = 0.8f;
            main.maxParticles = 3; main.startRotation3D = true;
            FxBuilder.Burst(ps, 3);
            var shape = ps.shape;
            shape.enabled = true; shape.shapeType = ParticleSystemShapeType.Cone;
            // A cone emits along local +Z, and rotating it -90° about X turns +Z to +Y, so the
            // coins shoot upward within 25°.
            shape.angle = 25f; shape.radius = 0.05f; shape.rotation = new Vector3(-90f, 0f, 0f);
            var rot = ps.rotationOverLifetime;
            // A constant 12 rad/s about Y, about 1.9 turns per second, makes each coin flip as it
            // flies.
            rot.enabled = true; rot.separateAxes = true; rot.y = new ParticleSystem.MinMaxCurve(12f);
            MeshMode(ps, coins);
        }, Vector3.up * 2.3f);
        FxBuilder.Particles(g, "Star", ps =>
        {
            var main = ps.main;
            main.duration = 0.1f; main.startDelay = 0.33f; main.startLifetime = 0.5f;
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.25f); main.maxParticles = 12;
            FxBuilder.Burst(ps, 8); FxBuilder.Sphere(ps, 0.2f);
            FxBuilder.Fade(ps, new Color(1f, 0.95f, 0.6f), new Color(1f, 0.8f, 0.3f), new Color(1f, 0.7f, 0.2f), 1f);
        }, Vector3.up * 2.3f);
        FxBuilder.Register(g);
        return g;
    }

    private static GameObject BuildDetoxify(string name)
    {
        GameObject g = FxBuilder.Create(name, 2f);
        // Detoxify: a blue and a red pill pop out and drift apart, then stars and rings burst.
        Mesh capsule = CapsuleMesh();
        // side is -1 for the blue pill, offset to x = -0.09, and then +1 for the red pill at x =
        // +0.09; the sign also mirrors its drift and spin.
        for (int side = -1; side <= 1; side += 2)
        {
            // A C# for-loop variable is one shared variable, so a lambda run after the loop would
            // see its final value; the copy fixes s per pill.
            int s = side; // capture
            FxBuilder.Particles(g, s < 0 ? "PillBlue" : "PillRed", ps =>
            {
                var main = ps.main;
                main.duration = 0.1f; main.startLifetime = 1.3f; main.startSpeed = 0f;
                main.startSize = 0.16f; main.maxParticles = 1; main.startRotation3D = true;
                // A Z rotation of π/2 rad (90°) lays the capsule on its side.
                main.startRotationZ = Mathf.PI / 2f;
                FxBuilder.Burst(ps, 1);
                var vel = ps.velocityOverLifetime;
                vel.enabled = true; vel.space = ParticleSystemSimulationSpace.Local;
                // Velocity stays zero for the first half of the 1.3 s life (0.65 s), jumps to
                // 0.35·s at 52%, then eases to 0.15·s, so the pills part sideways.
                vel.x = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0f),
                    new Keyframe(0.5f, 0f), new Keyframe(0.52f, 0.35f * s), new Keyframe(1f, 0.15f * s)));
                vel.y = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0f),
                    new Keyframe(0.5f, 0f), new Keyframe(0.52f, 0.2f), new Keyframe(1f, 0f)));
                // Z is set to a flat curve as well, because Unity needs all three velocity axes in
                // the same curve mode.
                vel.z = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(1f, 0f)));
                // Spin back and forth about the exit axis as the pill rises.
                var rot = ps.rotationOverLifetime;
                rot.enabled = true; rot.separateAxes = true;
                // This is a short kick of -1.4·s rad/s between 50% and 62% of life, timed with the
                // sideways push, and then no spin.
                rot.z = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0f),
                    new Keyframe(0.5f, 0f), new Keyframe(0.52f, -1.4f * s), new Keyframe(0.62f, 0f)));
                // Stick to white while alive, so the full-white body tint shows the real colour.
                var col = ps.colorOverLifetime;
                col.enabled = true;
                var grad = new Gradient();
                // Alpha fades in by 30% of life, holds until 80%, and fades out by the end.
                grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f),
                            new GradientAlphaKey(1f, 0.8f), new GradientAlphaKey(0f, 1f) });
                col.color = grad;
                MeshMode(ps, capsule);
            }, new Vector3(0.09f * s, 2.3f, 0f));
        }
        // The start delay of 0.67 s lands just after the pills begin parting at 0.65 s.
        FxBuilder.Particles(g, "Star", ps =>
        {
            var main = ps.main;
            main.duration = 0.1f; main.startDelay = 0.67f; main.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.35f); main.maxParticles = 24;
            FxBuilder.Burst(ps, 16); FxBuilder.Sphere(ps, 0.1f);
            FxBuilder.Fade(ps, new Color(1f, 1f, 0.6f), new Color(1f, 1f, 0f), new Color(1f, 0.9f, 0f), 0.8f);
        }, Vector3.up * 2.3f);
        for (int i = 0; i < 2; i++)
        {
            // The rings start at 0.67 s and 0.80 s, so the second ring follows the star burst.
            float delay = 0.67f + 0.13f * i;
            FxBuilder.Particles(g, "Ring" + i, ps =>
            {
                var main = ps.main;
                main.duration = 0.1f; main.startDelay = delay; main.startLifetime = 0.5f;
                main.startSpeed = 0f; main.startSize = 0.7f; main.maxParticles = 1;
                FxBuilder.Burst(ps, 1); FxBuilder.Grow(ps, 0.2f, 1f);
                FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.8f);
            }, Vector3.up * 2.3f);
        }
        FxBuilder.Register(g);
        return g;
    }

    private static GameObject BuildHideDust(string name)
    {
        GameObject g = FxBuilder.Create(name, 1.6f);
        FxBuilder.Particles(g, "Dust", ps =>
        {
            var main = ps.main;
            main.duration = 0.2f; main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 0.8f);
            // The small negative gravity lets the dust lift slowly instead of settling.
            main.gravityModifier = -0.05f;
            main.maxParticles = 16;
            // Twelve particles burst at once, inside the cap of 16.
            FxBuilder.Burst(ps, 12); FxBuilder.Circle(ps, 0.35f);
            FxBuilder.Grow(ps, 0.8f, 1.8f);
            FxBuilder.Fade(ps, new Color(0.78f, 0.7f, 0.52f), new Color(0.7f, 0.63f, 0.48f), new Color(0.6f, 0.55f, 0.45f), 0.65f);
        }, Vector3.up * 0.15f);
        FxBuilder.Particles(g, "Ring", ps =>
        {
            var main = ps.main;
            main.duration = 0.1f; main.startLifetime = 0.5f; main.startSpeed = 0f;
            main.startSize = 1.8f; main.maxParticles = 1;
            FxBuilder.Burst(ps, 1); FxBuilder.Flat(ps);
            FxBuilder.Grow(ps, 0.2f, 1f);
            FxBuilder.Fade(ps, new Color(0.85f, 0.78f, 0.6f), new Color(0.8f, 0.72f, 0.55f), new Color(0.7f, 0.65f, 0.5f), 0.6f);
        }, Vector3.up * 0.05f);
        FxBuilder.Register(g);
        return g;
    }

    private static void MeshMode(ParticleSystem ps, Mesh mesh)
    {
        var r = ps.GetComponent<ParticleSystemRenderer>();
        // With no mesh the renderer is left as it was, so the node still draws its default
        // particles.
        if (!mesh) return; // fall back to quads
        r.renderMode = ParticleSystemRenderMode.Mesh;
        r.mesh = mesh;
        // World alignment lets the 3D start rotation and the spin turn the mesh in space instead
        // of facing the camera.
        r.alignment = ParticleSystemRenderSpace.World; // tumble in 3D
    }

    /// <summary>The vanilla Coins item's mesh plus its bounds size, so node sizes work out
    /// in world units; null when the item or its mesh is not available.</summary>
    private static Mesh CoinMesh(out float size)
    {
        // The size is set first so that callers dividing by it get 1 whenever null is returned.
        size = 1f;
        GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Coins") : null;
        MeshFilter mf = prefab ? prefab.GetComponentInChildren<MeshFilter>(true) : null;
        if (!mf || !mf.sharedMesh) return null;
        Vector3 b = mf.sharedMesh.bounds.size;
        // This takes the largest bound, floored at 0.01 so a flat or empty mesh cannot cause a
        // huge division. For example, bounds (0.2, 0.05, 0.2) give 0.2, and the pouch startSize
        // becomes 2.5.
        size = Mathf.Max(0.01f, Mathf.Max(b.x, Mathf.Max(b.y, b.z)));
        return mf.sharedMesh;
    }

    /// <summary>A unit capsule mesh from a throwaway primitive, cached (used for the pill bodies).</summary>
    private static Mesh CapsuleMesh()
    {
        // Unity's bool check also treats a destroyed mesh as missing, so the capsule is rebuilt in
        // that case.
        if (_capsule) return _capsule;
        GameObject tmp = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        _capsule = tmp.GetComponent<MeshFilter>().sharedMesh;
        // The built-in capsule mesh is a shared asset, so it remains usable after the temporary
        // object is destroyed.
        Object.DestroyImmediate(tmp);
        return _capsule;
    }

    /// <summary>Coin and pill meshes need a tinted material, not the materials the builder
    /// swaps in; one shared material per colour, by the node's name.</summary>
    private static void ApplyMeshMaterials(GameObject fx)
    {
        // Only _gold is checked because the three materials are always created together.
        if (!_gold)
        {
            Shader shader = Shader.Find("Sprites/Default");
            // Without the shader, mesh nodes keep the materials FxBuilder assigned.
            if (!shader) return;
            _gold = new Material(shader) { name = "RO_FxGold", color = new Color(1f, 0.78f, 0.25f) };
            _red = new Material(shader) { name = "RO_FxPillRed", color = new Color(0.95f, 0.3f, 0.3f) };
            _blue = new Material(shader) { name = "RO_FxPillBlue", color = new Color(0.35f, 0.5f, 0.95f) };
        }
        foreach (var r in fx.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            // Only mesh-rendered nodes are retinted; quad nodes keep FxBuilder's materials.
            if (r.renderMode != ParticleSystemRenderMode.Mesh) continue;
            string n = r.gameObject.name;
            // This depends on node names matching the strings given to FxBuilder.Particles.
            // Renaming a pill node turns it gold, and so does any mesh node other than the two
            // pills, including Pouch and Coins.
            r.sharedMaterial = n == "PillRed" ? _red : n == "PillBlue" ? _blue : _gold;
        }
    }
}
