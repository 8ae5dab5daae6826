/*
 * Builds a prefab for each TrapKind's placed trap and one for its blast, plus four one-off
 * effects, and keeps them in static dictionaries and fields that the public accessors read.
 * Register hands Create to VanillaPrefabs.WhenReady. Create reuses any prefab that
 * VanillaPrefabs.Existing already finds under the same name, builds the rest, and passes every
 * result through FxBuilder.ApplyMaterials. The trap's base material and the crow template are
 * built on first request and cached, so later calls return the same objects. NewCrow clones the
 * crow template, and Play drives the clone's animator.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using RagnarokJobs.Items;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

// The Hunter's trap prefabs and their blast effects: a trap model tinted in the trap's own
// colour with a pulsing ring and sparks, a per-trap burst of particles, ground rings and
// light, and the crow model the crow skills use. Sound cues are loose .wav files under Snd:
//   hunter_trap_on.wav             placement "tick"
//   hunter_skidtrap.wav            blast cues, one per trap (see Sound)
//   hunter_springtrap.wav
//   hunter_claymoretrap.wav, hunter_blastmine.wav, hunter_freezingtrap.wav,
//   hunter_landmine.wav, hunter_anklesnare.wav, hunter_shockwavetrap.wav, hunter_flasher.wav,
//   hunter_sandman.wav, hunter_blitzbeat.wav
public static class HunterVisuals
{
    /// <summary>
    /// Prefix for every cue path. AddSound adds it only to bare names, and Create builds the same
    /// prefix plus file name when it preloads cues through RoClientAudio.Get.
    /// </summary>
    private const string Snd = "data\\wav\\effect\\";
    /// <summary>
    /// Filled by Create with one entry for each TrapKind value. Running Create again overwrites the
    /// entries instead of adding duplicates.
    /// </summary>
    private static readonly Dictionary<TrapKind, GameObject> Traps = new();
    private static readonly Dictionary<TrapKind, GameObject> Effects = new();
    public static GameObject TrapGone;      // brief dust puff where a trap disappears
    public static GameObject CrowDiveFx;    // the diving crow
    public static GameObject BlitzCall;     // the Blitz Beat cue
    public static GameObject FearBreezeFx;  // swirling wind of the Fearbreeze
    private static Material _template;      // the vanilla material the trap model is built on
    /// <summary>
    /// Also used as the end grow factor of the Skid dust and the mine fire bursts, so those puffs
    /// match the model's size.
    /// </summary>
    public const float TrapScale = 1.8f;    // scale of the trap model
    private static GameObject _crowTemplate;

    /// <summary>
    /// Both lookups return null instead of throwing when Create has not run yet or the kind has no
    /// entry.
    /// </summary>
    public static GameObject Trap(TrapKind k) => Traps.TryGetValue(k, out GameObject go) ? go : null;
    public static GameObject TrapEffect(TrapKind k) => Effects.TryGetValue(k, out GameObject go) ? go : null;

    // each trap's signature colour: the gem on its model, its blast, its radius patch
    public static Color Colour(TrapKind k) => k switch
    {
        TrapKind.LandMine => new Color(1f, 0.75f, 0.15f),
        TrapKind.Claymore => new Color(1f, 0.22f, 0.08f),
        TrapKind.Shockwave or TrapKind.BlastMine => new Color(0.35f, 1f, 0.3f),
        TrapKind.Freezing => new Color(0.25f, 0.65f, 1f),
        TrapKind.Skid => new Color(0.95f, 0.62f, 0.32f),
        TrapKind.AnkleSnare => new Color(1f, 0.9f, 0.55f),
        TrapKind.Flasher => new Color(1f, 1f, 0.95f),
        _ => new Color(0.75f, 0.45f, 1f)                     // Sandman and the rest
    };

    /// <summary>
    /// Shockwave and BlastMine share a colour in Colour but each has its own cue. Any kind not
    /// listed here, Claymore included, falls back to the claymore cue.
    /// </summary>
    private static string Sound(TrapKind k) => k switch
    {
        TrapKind.Skid => "hunter_skidtrap.wav",
        TrapKind.LandMine => "hunter_landmine.wav",
        TrapKind.AnkleSnare => "hunter_anklesnare.wav",
        TrapKind.Shockwave => "hunter_shockwavetrap.wav",
        TrapKind.Flasher => "hunter_flasher.wav",
        TrapKind.Sandman => "hunter_sandman.wav",
        TrapKind.Freezing => "hunter_freezingtrap.wav",
        TrapKind.BlastMine => "hunter_blastmine.wav",
        _ => "hunter_claymoretrap.wav"
    };

    /// <summary>
    /// Only hands Create to VanillaPrefabs.WhenReady. Until that callback runs, Trap, TrapEffect
    /// and the public effect fields stay empty or null.
    /// </summary>
    public static void Register() => VanillaPrefabs.WhenReady(Create);

    private static void Create()
    {
        // Walks every enum value, so a new TrapKind gets a trap, a blast and a cue without further
        // code, taking the default branches of Colour, Sound and BuildTrapEffect. The kind's name
        // goes into the prefab names: Claymore gives "RO_Trap_Claymore" and "RO_Fx_TrapClaymore".
        foreach (TrapKind k in System.Enum.GetValues(typeof(TrapKind)))
        {
            Traps[k] = Get($"RO_Trap_{k}", n => BuildTrap(n, k));
            Effects[k] = Get($"RO_Fx_Trap{k}", n => BuildTrapEffect(n, k));
            RoClientAudio.Get(Snd + Sound(k));
        }
        TrapGone = Get("RO_Fx_TrapGone", BuildTrapGone);
        CrowDiveFx = Get("RO_Fx_CrowDive", BuildCrowDive);
        BlitzCall = Get("RO_Fx_BlitzCall", BuildBlitzCall);
        FearBreezeFx = Get("RO_Fx_FearBreeze", BuildFearBreeze);
        // preload the cues client-side
        foreach (string cue in new[] { "hunter_trap_on.wav", "hunter_springtrap.wav",
                                        "hunter_blitzbeat.wav" })
            RoClientAudio.Get(Snd + cue);
    }

    /// <summary>
    /// An existing prefab of that name wins, and build only runs when there is none. ApplyMaterials
    /// runs on either result, so reused prefabs pass through it too.
    /// </summary>
    private static GameObject Get(string name, System.Func<string, GameObject> build)
    {
        GameObject go = VanillaPrefabs.Existing(name) ?? build(name);
        FxBuilder.ApplyMaterials(go);
        return go;
    }

    // a sound cue on the prefab; a bare file name is looked up under Snd
    private static void AddSound(GameObject go, string file, float volume = 1f)
    {
        var sound = go.AddComponent<RoSound>();
        // "hunter_trap_on.wav" becomes Snd followed by that name. A value that already contains a
        // backslash is taken as a full path and kept unchanged.
        sound.Path = file.Contains("\\") ? file : Snd + file;
        sound.Volume = volume;
    }

    // a light that grows out and dies: the bright wash of a flash or a fire
    private static void Light(GameObject go, Color color, float height, float range,
        float intensity, float duration)
    {
        // The light lives on its own child so it can sit height above the effect's origin without
        // moving the root. Passing false to SetParent keeps the new child's zeroed local
        // transform.
        var holder = new GameObject("Light");
        holder.transform.SetParent(go.transform, false);
        holder.transform.localPosition = Vector3.up * height;
        var light = holder.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = range;
        light.intensity = intensity;
        holder.AddComponent<FadingLight>().Duration = duration;
    }

    /// <summary>
    /// Adds one named system at height above the origin that fires count particles at once, with
    /// maxParticles capped to that count. Lifetime, speed and size are each drawn between a
    /// fraction of the given value and the full value. For example, life 0.8 and speed 3 give
    /// lifetimes of 0.56–0.8 s and speeds of 1.5–3.
    /// </summary>
    private static ParticleSystem Burst(GameObject go, string name, float delay, float life, Color color,
        short count, float speed, float size, float radius, float height, float gravity = 0f, float grow = 1f)
        => FxBuilder.Particles(go, name, ps =>
        {
            var main = ps.main;
            main.duration = 0.1f; main.startDelay = delay;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size);
            // A random start rotation over a full turn (2π radians) keeps repeated sprites from
            // all facing the same way.
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 6.2831855f);
            main.startColor = color;
            main.gravityModifier = gravity;
            main.maxParticles = count;
            FxBuilder.Burst(ps, count);
            FxBuilder.Sphere(ps, radius);
            FxBuilder.Grow(ps, 1f, grow);
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, color.a);
        }, Vector3.up * height);

    /// <summary>
    /// A single flat, motionless particle lifted 0.08 above the ground. Its size is twice the
    /// radius, so radius 0.9 gives a 1.8-wide ring. The delay lets a second ring follow the first,
    /// as Shockwave does 0.12 s later.
    /// </summary>
    private static void GroundRing(GameObject go, string name, Color color, float radius, float life,
        float delay = 0f) => FxBuilder.Particles(go, name, ps =>
        {
            var main = ps.main;
            main.duration = 0.1f; main.startDelay = delay;
            main.startLifetime = life;
            main.startSpeed = 0f;
            main.startSize = radius * 2f;
            main.startColor = color;
            main.maxParticles = 1;                          // diameter = size
            FxBuilder.Burst(ps, 1);
            FxBuilder.Flat(ps);
            FxBuilder.Grow(ps, 0.2f, 1f);
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, color.a);
        }, Vector3.up * 0.08f);

    /// <summary>
    /// The root carries TrapArea and the placement tick at 0.8 volume. When TrapModel returns null,
    /// the trap still gets its rings and sparks, just without a model.
    /// </summary>
    private static GameObject BuildTrap(string name, TrapKind k)
    {
        GameObject go = FxBuilder.Create(name, 125f);
        go.AddComponent<TrapArea>();
        AddSound(go, "hunter_trap_on.wav", 0.8f);           // the armed tick when it goes down
        Color c = Colour(k);
        // the trap model, its gem tinted to the trap's colour
        GameObject model = TrapModel(c);
        if (model)
        {
            model.transform.SetParent(go.transform, false);
            // Inactive lights are included. Their range and intensity from the model's glow data
            // are overridden here to 3.5 and 2.
            foreach (Light l in model.GetComponentsInChildren<Light>(true))
            {
                l.range = 3.5f; l.intensity = 2f;
                l.gameObject.AddComponent<PulsingLight>();
            }
        }
        // One 2.2-wide ring per second, each living 1.2 s, so at most two overlap, well under the
        // cap of 4.
        ParticleSystem rings = FxBuilder.Particles(go, "RingPulse", ps =>
        {
            var main = ps.main;
            main.duration = 1f; main.startLifetime = 1.2f;
            main.startSpeed = 0f;
            main.startSize = 2.2f;
            main.startColor = new Color(c.r, c.g, c.b, 0.9f);
            main.maxParticles = 4;
            var emission = ps.emission;
            emission.rateOverTime = 1f;                     // one pulse per second
            FxBuilder.Flat(ps);
            FxBuilder.Grow(ps, 0.25f, 1f);
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.9f);
        }, Vector3.up * 0.06f);
        // The spark colour is the trap colour moved 30% toward white: Claymore's (1, 0.22, 0.08)
        // becomes (1, 0.454, 0.356). At 7 per second with lifetimes up to 1.4 s, about ten sparks
        // are alive at once, within the cap of 16. The circle is tipped −90° on X so it lies flat,
        // and the small negative gravity lets the sparks drift upward.
        ParticleSystem sparks = FxBuilder.Particles(go, "Sparks", ps =>
        {
            var main = ps.main;
            main.duration = 1f; main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 0.7f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
            main.startColor = new Color(Mathf.Lerp(c.r, 1f, 0.3f), Mathf.Lerp(c.g, 1f, 0.3f),
                Mathf.Lerp(c.b, 1f, 0.3f), 1f);
            main.gravityModifier = -0.05f;
            main.maxParticles = 16;
            var emission = ps.emission;
            emission.rateOverTime = 7f;
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.35f;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 1f);
        }, Vector3.up * 0.1f);
        // Both systems have a one-second duration. Looping them keeps the armed trap pulsing and
        // sparking past that first second.
        foreach (var ps in new[] { rings, sparks })
        {
            var main = ps.main;
            main.loop = true;
        }
        FxBuilder.Register(go);
        return go;
    }

    // the first vanilla weapon material found serves as the base of the trap model
    internal static Material Template()
    {
        // The first name, in list order, whose prefab exists and yields a material wins and is
        // cached. If none does, _template stays null, so every later call searches again and logs
        // the warning again.
        if (_template) return _template;
        foreach (string name in new[] { "SwordIron", "KnifeSkollAndHati", "SpearBronze",
                                         "AxeBronze", "BronzeNails" })
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            // A missing prefab sets the field to null, so the loop goes on to the next name.
            _template = prefab
                ? WornPlacement.MeshMaterial(prefab)
                : null;
            if (_template) return _template;
        }
        Plugin.Log.LogWarning("No vanilla material found for the Hunter's Trap model");
        return null;
    }

    public static GameObject TrapModel(Color gem)
    {
        // Returns null when either the model data or the base material is missing, which BuildTrap
        // tolerates. The root is scaled by TrapScale, so the mesh and the child glow positions
        // grow together.
        var m = WeaponModels.Load("RO_HuntersTrap");
        if (m == null || Template() == null) return null;
        var go = new GameObject("RO_Model");
        go.transform.localScale = Vector3.one * TrapScale;
        go.AddComponent<MeshFilter>().sharedMesh = WeaponModels.MakeMesh(m, "RO_HuntersTrap");
        var mats = WeaponModels.Materials(m, Template(), "RO_HuntersTrap");
        // Only the last material in the array is tinted. The HasProperty checks leave shaders
        // without these properties untouched.
        Material last = mats[mats.Length - 1];
        if (last.HasProperty("_Color")) last.SetColor("_Color", gem);
        // Multiplying a Color by a float scales all four channels. Land Mine's (1, 0.75, 0.15, 1)
        // therefore becomes (0.7, 0.525, 0.105, 0.7).
        if (last.HasProperty("_EmissionColor")) last.SetColor("_EmissionColor", gem * 0.7f);
        go.AddComponent<MeshRenderer>().sharedMaterials = mats;
        // Adds one shadowless point light per glow entry, placed at its local position and
        // coloured with the gem colour.
        foreach (WeaponModels.Glow g in m.Lights)
        {
            var l = new GameObject("RO_Glow");
            l.transform.SetParent(go.transform, false);
            l.transform.localPosition = g.Position;
            var light = l.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = gem; light.range = g.Range; light.intensity = g.Intensity;
            light.shadows = LightShadows.None;
        }
        return go;
    }

    private static GameObject BuildTrapEffect(string name, TrapKind k)
    {
        GameObject go = FxBuilder.Create(name, 3f);
        AddSound(go, Sound(k));
        Color c = Colour(k);
        // The floor of 1 keeps rings and lights visible for kinds with a small radius: a radius of
        // 0.5 is treated as 1.
        float radius = Mathf.Max(1f, Hunter.Radius(k));   // the patch's own radius
        // boom selects the larger values in the default branch and adds a camera shake, stronger
        // for Claymore (1.6) than for Blast Mine (1.1).
        bool boom = k == TrapKind.Claymore || k == TrapKind.BlastMine;
        switch (k)
        {
            case TrapKind.Skid:
                Burst(go, "Dust", 0f, 0.8f, new Color(0.7f, 0.58f, 0.42f, 0.7f), 16, 3f, 0.7f, 0.3f, 0.2f,
                    gravity: 0.2f, grow: TrapScale);
                break;
            case TrapKind.AnkleSnare:
                GroundRing(go, "RingSnare", new Color(c.r, c.g, c.b, 0.9f), 0.9f, 0.6f);
                Burst(go, "Dust", 0f, 0.6f, new Color(0.6f, 0.5f, 0.38f, 0.6f), 10, 1.5f, 0.5f, 0.3f, 0.1f,
                    gravity: 0.3f, grow: 1.5f);
                break;
            case TrapKind.Flasher:
                // a dazzling flare: a bright star burst over a puff of white
                Burst(go, "Flash", 0f, 0.35f, new Color(1f, 1f, 0.95f, 1f), 1, 0f, radius * 2.6f, 0f, 1f,
                    gravity: 0f, grow: 1.4f);
                Burst(go, "Star", 0f, 0.6f, new Color(1f, 1f, 0.85f, 0.9f), 14, 5f, 0.5f, 0.2f, 1f);
                Light(go, Color.white, 1.2f, radius * 4f, 6f, 0.4f);
                break;
            case TrapKind.Sandman:
                // Sand starts inside a sphere half the patch's radius wide. Its slight negative
                // gravity lets the cloud hang and rise as it grows to twice its size.
                Burst(go, "Sand", 0f, 1.4f, new Color(c.r, c.g, c.b, 0.7f), 40, 2.2f, 0.6f, radius * 0.5f, 0.5f,
                    gravity: -0.05f, grow: 2f);
                GroundRing(go, "Ring", new Color(c.r, c.g, c.b, 0.6f), radius, 1f);
                break;
            case TrapKind.Freezing:
                Burst(go, "Shard", 0f, 0.9f, new Color(0.75f, 0.95f, 1f, 0.95f), 24, 5f, 0.45f, 0.3f, 0.3f,
                    gravity: 0.6f);
                GroundRing(go, "Ring", new Color(c.r, c.g, c.b, 0.8f), radius, 0.8f);
                Light(go, c, 0.8f, radius * 3f, 3f, 0.6f);
                break;
            case TrapKind.Shockwave:
                GroundRing(go, "RingShock", new Color(c.r, c.g, c.b, 0.9f), radius, 0.5f);
                // The second ring starts 0.12 s later at 80% of the radius, giving a double shock.
                GroundRing(go, "RingShock2", new Color(0.8f, 0.9f, 1f, 0.7f), radius * 0.8f, 0.4f, 0.12f);
                Burst(go, "Streak", 0f, 0.3f, new Color(0.7f, 0.85f, 1f, 1f), 12, 8f, 0.5f, 0.2f, 0.4f);
                Light(go, c, 0.8f, radius * 4f, 4f, 0.4f);
                break;
            default:
                // Land Mine, Claymore, Blast Mine: flash, fire, smoke and debris
                Burst(go, "Flash", 0f, 0.3f, new Color(1f, 0.95f, 0.8f, 1f), 1, 0f, radius * (boom ? 2.4f : 1.6f), 0f, 0.8f,
                    grow: 1.3f);
                // The ternary counts are ints, so they are cast to short to match Burst's
                // parameter.
                Burst(go, "Fire", 0f, boom ? 1.1f : 0.8f, new Color(c.r, c.g, c.b, 0.95f),
                    (short)(boom ? 50 : 24), boom ? 7f : 4f, boom ? 1.4f : 0.9f, 0.4f, 0.4f,
                    gravity: -0.1f, grow: TrapScale);
                // Smoke starts 0.1 s after the flash and fire and lasts longer than both.
                Burst(go, "Smoke", 0.1f, boom ? 2.2f : 1.4f, new Color(0.25f, 0.22f, 0.2f, 0.6f),
                    (short)(boom ? 30 : 14), boom ? 3f : 2f, boom ? 2f : 1.2f, 0.5f, 0.6f, gravity: -0.08f, grow: 2f);
                // Debris gets the strongest gravity here, 1.5, so it falls back down after the
                // blast.
                Burst(go, "Debris", 0f, 1.2f, new Color(0.35f, 0.28f, 0.2f, 1f),
                    (short)(boom ? 24 : 12), boom ? 9f : 6f, 0.2f, 0.2f, 0.2f, gravity: 1.5f);
                GroundRing(go, "Ring", new Color(c.r, c.g, c.b, 0.8f), radius, 0.6f);
                Light(go, c, 1f, radius * (boom ? 6f : 4f), boom ? 8f : 5f, boom ? 0.8f : 0.5f);
                if (boom)
                    go.AddComponent<ShakeOnSpawn>().Strength = k == TrapKind.Claymore ? 1.6f : 1.1f;
                break;
        }
        FxBuilder.Register(go);
        return go;
    }

    /// <summary>
    /// Only a dust puff, with no sound or light.
    /// </summary>
    private static GameObject BuildTrapGone(string name)
    {
        GameObject go = FxBuilder.Create(name, 1.5f);
        Burst(go, "Dust", 0f, 0.7f, new Color(0.6f, 0.55f, 0.48f, 0.6f), 10, 1.2f, 0.4f, 0.2f, 0.1f,
            gravity: 0.2f, grow: 1.6f);
        FxBuilder.Register(go);
        return go;
    }

    /// <summary>
    /// Carries nothing but the Blitz Beat cue.
    /// </summary>
    private static GameObject BuildBlitzCall(string name)
    {
        GameObject go = FxBuilder.Create(name, 2f);
        AddSound(go, "hunter_blitzbeat.wav");
        FxBuilder.Register(go);
        return go;
    }

    private static GameObject BuildFearBreeze(string name)
    {
        GameObject go = FxBuilder.Create(name, 2.5f);
        // Emits for 0.6 s at 30 per second, about 18 particles, from a 0.9-radius circle. Each one
        // orbits the Y axis while rising at 2, forming the swirl.
        FxBuilder.Particles(go, "Swirl", ps =>
        {
            var main = ps.main;
            main.duration = 0.6f;
            main.startLifetime = 1f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1f);
            main.startColor = new Color(0.65f, 1f, 0.7f, 0.8f);
            var emission = ps.emission;
            emission.rateOverTime = 30f;
            FxBuilder.Circle(ps, 0.9f);
            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.orbitalY = 4f;
            vel.y = 2f;
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.8f);
        }, default);
        // a gust of streaks
        Burst(go, "Streak", 0.1f, 0.6f, new Color(0.85f, 1f, 0.85f, 0.9f), 10, 4f, 0.5f, 0.3f, 1f);
        FxBuilder.Register(go);
        return go;
    }

    // height of the crow model in metres, 0 when unknown
    public static float CrowSize { get; private set; }

    // an inactive, stripped copy of the crow model that NewCrow clones
    public static GameObject CrowTemplate()
    {
        // Built once and cached. Hugin's visual is preferred, with Crow and then Seagal as
        // fallbacks. Without any source, null is returned and nothing is cached, so the next call
        // tries again.
        if (_crowTemplate) return _crowTemplate;
        GameObject source = HuginVisual() ?? FallbackBird();
        if (!source) return null;
        var root = new GameObject("RO_CrowTemplate");
        // The root is deactivated before the bird is copied under it, so the copy's own scripts
        // never wake before StripToVisual removes them. DontDestroyOnLoad keeps the template alive
        // across scene loads.
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        var crow = new GameObject("Crow");
        crow.transform.SetParent(root.transform, false);
        crow.AddComponent<CrowWings>();
        // The model sits under a "Crow" child that carries CrowWings. NewCrow clones that child,
        // not the inactive root.
        GameObject model = Object.Instantiate(source, crow.transform, false);
        model.name = "Model";
        StripToVisual(model);
        var skinned = model.GetComponentInChildren<SkinnedMeshRenderer>(true);
        var filter = model.GetComponentInChildren<MeshFilter>(true);
        // Height is the mesh's bounds height times the world Y scale, trying the skinned mesh
        // first and then a plain mesh. For example, bounds of 0.5 at scale 0.8 give 0.4. Results
        // of 0.01 or less are stored as 0, meaning unknown.
        float height = skinned && skinned.sharedMesh
            ? skinned.sharedMesh.bounds.size.y * skinned.transform.lossyScale.y
            : filter && filter.sharedMesh
                ? filter.sharedMesh.bounds.size.y * filter.transform.lossyScale.y
                : 0f;
        CrowSize = height > 0.01f ? height : 0f;
        // Shadows are switched off on every renderer, inactive ones included.
        foreach (Renderer r in model.GetComponentsInChildren<Renderer>(true))
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        _crowTemplate = root;
        return root;
    }

    // Hugin's own model out of the ravens' asset bundle
    private static GameObject HuginVisual()
    {
        try
        {
            // Finds the ravens prefab's asset ID by its path, loads it through a soft reference
            // and picks the Raven component named Hugin. Its m_visual is the model returned.
            if (!SoftReferenceableAssets.Runtime.GetAllAssetPathsInBundleMappedToAssetID()
                    .TryGetValue("Assets/Characters/Raven/Ravens.prefab", out SoftReferenceableAssets.AssetID id))
                return null;
            var reference = new SoftReferenceableAssets.SoftReference<GameObject>(id);
            reference.Load();
            GameObject ravens = reference.Asset;
            Raven hugin = ravens
                ? ravens.GetComponentsInChildren<Raven>(true).FirstOrDefault(r => r.name == "Hugin")
                : null;
            return hugin ? hugin.m_visual : null;
        }
        catch (System.Exception e)
        {
            // Any exception during the lookup or load is logged and turned into null, so
            // CrowTemplate falls back to the vanilla birds.
            Plugin.Log.LogWarning($"Hugin's model not loaded ({e.Message}): the crow uses Valheim's small crow");
            return null;
        }
    }

    private static GameObject FallbackBird()
    {
        // The first of the two prefabs that exists is used as is. Its components are stripped
        // later on the copy, not on the prefab.
        foreach (string name in new[] { "Crow", "Seagal" })
        {
            var prefab = PrefabManager.Instance.GetPrefab(name);
            if (prefab) return prefab;
        }
        Plugin.Log.LogWarning("No bird model found for the Hunter's crow");
        return null;
    }

    public static GameObject NewCrow(Transform parent, bool flying)
    {
        GameObject template = CrowTemplate();
        if (!template) return null;
        // Child 0 of the template is the "Crow" object made in CrowTemplate. The clone is inactive
        // like its source, so it is switched on before it animates.
        GameObject crow = Object.Instantiate(template.transform.GetChild(0).gameObject, parent, false);
        crow.SetActive(true);
        if (flying) crow.GetComponent<CrowWings>().Fly();
        else Play(crow, "Idle");
        return crow;
    }

    public static void Play(GameObject crow, string state)
    {
        Animator animator = crow ? crow.GetComponentInChildren<Animator>() : null;
        // Does nothing for a null crow, a missing animator or one without a controller.
        if (!animator || !animator.runtimeAnimatorController) return;
        int hash = Animator.StringToHash(state);
        // Restarts the state from its beginning on layer 0, but only if that state exists. The
        // flying flag below is set either way: "Idle" gives false, and any other name gives true.
        if (animator.HasState(0, hash)) animator.Play(hash, 0, 0f);
        animator.SetBool("flying", state != "Idle");
    }

    // keeps only what draws the model; several passes, as some components hold on to others
    internal static void StripToVisual(GameObject go)
    {
        // Each pass reads the component list again and destroys everything except transforms,
        // renderers, mesh filters, animators and LOD groups. Null entries are skipped. Components
        // that still resist after the fourth pass are left in place.
        for (int pass = 0; pass < 4; pass++)
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null || c is Transform || c is Renderer || c is MeshFilter || c is Animator || c is LODGroup)
                    continue;
                Object.DestroyImmediate(c, true);
            }
    }

    private static GameObject BuildCrowDive(string name)
    {
        // The trail is simulated in world space, so its streaks stay behind as the diving object
        // moves. At 30 per second with 0.3 s lifetimes, about nine are alive at once, far under
        // the cap of 60.
        GameObject go = FxBuilder.Create(name, 2.2f);
        go.AddComponent<CrowDive>();
        FxBuilder.Particles(go, "StreakTrail", ps =>
        {
            var main = ps.main;
            main.duration = 2.2f;
            main.startLifetime = 0.3f;
            main.startSpeed = 0f;
            main.startSize = 0.3f;
            main.startColor = new Color(0.4f, 0.4f, 0.5f, 0.5f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 60;
            var emission = ps.emission;
            emission.rateOverTime = 30f;
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.4f);
        }, default);
        FxBuilder.Register(go);
        return go;
    }
}
