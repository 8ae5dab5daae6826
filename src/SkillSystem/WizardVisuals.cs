/*
 * Builds the Wizard skill effects as registered prefabs once VanillaPrefabs reports ready.
 * Register hands Create to WhenReady, and Create fetches each prefab by name through Get: Get
 * reuses an existing prefab or runs the given builder, then applies materials, RO bitmaps and
 * animated texture sheets to the result. One-shot effects go into public static fields, while
 * ground-area effects go into a dictionary keyed by WizardArea.Kind that Area reads. Small helpers
 * (Sound, Flash, Alpha, Spray, Spikes) set up the components and particle systems the builders
 * share. BuildIce and Melt serve the placed ice-wall blocks at run time.
 */
using UnityEngine;
namespace RagnarokJobs.SkillSystem;
// =========================================================================
// WIZARD — SKILL VISUALS
//
// Vermilion — a storm of vermilion flame (background CloudDark, SwirlSky,
// RingCircle, GroundGlow + the foreground LordStick burst wedges,
// LordPillar, rising Explo rings, LordBlast blooms, BlastStick, WaveShock,
// GlowSparks) on every beat. Meteor Storm — falling comets with a pop on
// landing. Heaven's Drive — waves of earth spikes, MudSmoke, LordBlastF.
// Quagmire — mud tiles, churn, bubbles. Fire Wall — fire lines + pika.
// Fire Pillar — rune circle, then the pillar with comets, FireSmoke and
// LordBlastD. Frost Nova — ice burst & confetti. Sight Rasher — fireball
// burst. Stone Curse — safe lines, stone chips, round sphere. Sense —
// star/ring. Earth Spike — rock spikes (a tapered cone mesh in earthy brown).
// =========================================================================
public static class WizardVisuals {
    /// <summary>
    /// Only Create fills this, so before Create runs, and for any kind it does not store, Area
    /// returns null instead of throwing.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<WizardArea.Kind, GameObject> Areas = new();
    public static GameObject Area(WizardArea.Kind kind)
        => Areas.TryGetValue(kind, out var g) ? g : null;
    /// <summary>
    /// A compile-time constant joined from Snd, the same folder prefix every other sound path here
    /// starts with.
    /// </summary>
    public const string IceWallSound = Snd + "wizard_icewall.wav";

    /// <summary>
    /// Public handles that Create fills, each with a prefab reused by its RO_Fx_ name or built by
    /// the matching Build method. All of them are null until Create has run.
    /// </summary>
    public static GameObject JupitelHit, Meteor, EarthSpike, FrostNova, SightRasher,
        FirePillarBlast, StoneCurse, Sense, IceWallBlock;

    // A Vermilion inside a Vermilion-cast wall (spawned there)
    public static GameObject MobVermilion;

    // RO texture names used across the Wizard effects (client bitmaps)
    private static readonly (string, string)[] Textures = {
        ("Thunder", "thunder_ball_a.bmp"), ("Wave", "shockwave_a.bmp"),
        ("LordBlastA", "lord_blast_a.bmp"), ("LordBlastB", "lord_blast_b.bmp"),
        ("LordBlastC", "lord_blast_c.bmp"), ("LordBlastD", "lord_blast_d.bmp"),
        ("LordBlastF", "lord_blast_f.bmp"), ("BlastStick", "blast_stick.bmp"),
        ("Comet", "meteo_comet_d.bmp"), ("BigBlast", "fire_blast.bmp"),
        ("Explo", "explosive_1_128.bmp"), ("Rock", "storn_a.bmp"),
        ("MudSmoke", "smoke_mud.bmp"), ("BubbleB", "bubble_b.bmp"),
        ("BubbleC", "bubble_c.bmp"), ("BubbleD", "bubble_d.bmp"),
        ("MudTile", "=quagmire_v.bmp"), ("FireFall", "fire_fall_b.bmp"),
        ("FireSmoke", "fire_smoke_b.bmp"), ("FlameA", "fire_a.bmp"),
        ("FlameB", "fire_b.bmp"), ("Pika", "pika01.bmp"),
        ("SafeLine", "safeline.bmp"), ("StonePiece", "magician_strorn_b.bmp"),
        ("RoundSphere", "round_sphere.bmp"), ("IceShardA", "freeze_ice.bmp"),
        ("IceShardB", "freeze_iceb.bmp"), ("IcePart", "freeze_ice_part.bmp"),
        ("FreezeGround", "freeze_a.bmp"),
    };

    // RO client sounds (extracted wav files)
    private const string Snd = "data\\wav\\effect\\";
    /// <summary>
    /// 0.6 seconds is the comet's fall time in BuildMeteor, and the landing delays there derive
    /// from it. Many other effects reuse this constant as the plain factor 0.6, for example the 60
    /// % alpha key in Alpha and the 60–100 % ranges in Spray, so changing it retimes much more than
    /// the meteor.
    /// </summary>
    public const float MeteorFall = 0.6f;
    /// <summary>
    /// Beat times in seconds within the 4.8 s storm. VermilionStormFx turns each entry into one
    /// burst per beat layer, and the maxParticles caps there are sized for these four entries (45
    /// sparks × 4 = 180 under a cap of 200), so extra beats would be clipped.
    /// </summary>
    public static readonly float[] VermilionBeats = { 0.4f, 1.4f, 2.4f, 3.4f };
    /// <summary>
    /// Builds a new curve on every call, so the LordStick and LordPillar sheets each get their own
    /// instance. The value rises quickly to 0.69 by 40 % of the range, then swings between 0.75 and
    /// 0.95 instead of climbing steadily.
    /// </summary>
    private static AnimationCurve LordStickPlay()
        => new AnimationCurve(
            new Keyframe(0f, 0f), new Keyframe(0.4f, 0.69f), new Keyframe(0.5f, 0.75f),
            new Keyframe(0.6f, 0.85f), new Keyframe(0.7f, 0.95f), new Keyframe(0.8f, 0.75f),
            new Keyframe(0.9f, 0.85f), new Keyframe(1f, 0.95f));

    // =====================================================================
    // REGISTRATION
    // =====================================================================
    public static void Register() => VanillaPrefabs.WhenReady(Create);

    /// <summary>
    /// Each dictionary entry is filled through Get before the loop below runs. The loop writes each
    /// key into its prefab's WizardArea, so an area prefab reused by name takes the kind of the key
    /// it is stored under, whatever kind it carried before.
    /// </summary>
    private static void Create() {
        JupitelHit = Get("RO_Fx_JupitelHit", BuildJupitel);
        Meteor = Get("RO_Fx_Meteor", BuildMeteor);
        EarthSpike = Get("RO_Fx_EarthSpike", BuildEarthSpike);
        FrostNova = Get("RO_Fx_FrostNova", BuildFrostNova);
        SightRasher = Get("RO_Fx_SightRasher", BuildSightRasher);
        FirePillarBlast = Get("RO_Fx_FirePillarBlast", BuildFirePillarBlast);
        StoneCurse = Get("RO_Fx_StoneCurse", BuildStoneCurse);
        Sense = Get("RO_Fx_Sense", BuildSense);

        // Lifetimes set here are Vermilion 8 s, Meteor 8 s with no visuals of its own, Heaven's
        // Drive 4 s, Quagmire 27 s, Fire Wall 16 s and Fire Pillar 34 s. The inner effects are
        // timed to fit inside these: the Quagmire mud lives 26 s and the Fire Pillar rune circle
        // 34 s.
        Areas[WizardArea.Kind.Vermilion] = Get("RO_Area_Vermilion", n
            => AreaPrefab(n, WizardArea.Kind.Vermilion, 8f, VermilionStormFx));
        Areas[WizardArea.Kind.Meteor] = Get("RO_Area_Meteor", n
            => AreaPrefab(n, WizardArea.Kind.Meteor, 8f, null));
        Areas[WizardArea.Kind.HeavensDrive] = Get("RO_Area_HeavensDrive", n
            => AreaPrefab(n, WizardArea.Kind.HeavensDrive, 4f, HeavensDriveFx));
        Areas[WizardArea.Kind.Quagmire] = Get("RO_Area_Quagmire", n
            => AreaPrefab(n, WizardArea.Kind.Quagmire, 27f, QuagmireFx));
        Areas[WizardArea.Kind.FireWall] = Get("RO_Area_FireWall", n
            => AreaPrefab(n, WizardArea.Kind.FireWall, 16f, FireWallFx));
        Areas[WizardArea.Kind.FirePillar] = Get("RO_Area_FirePillar", n
            => AreaPrefab(n, WizardArea.Kind.FirePillar, 34f, FirePillarIdleFx));
        foreach (var kv in Areas) {
            // Unity's bool conversion on kv.Value skips a null or destroyed prefab, and a prefab
            // without a WizardArea is left untouched.
            var wa = kv.Value ? kv.Value.GetComponent<WizardArea>() : null;
            if (wa) wa.AreaKind = kv.Key;
        }

        // Uses the same VermilionStormFx as the area, but as a plain 8 s effect with no WizardArea
        // attached. It therefore carries only the storm layers and the VermilionBeats component.
        MobVermilion = Get("RO_Fx_MobVermilion", n => {
            var go = FxBuilder.Create(n, 8f);
            VermilionStormFx(go);
            FxBuilder.Register(go);
            return go;
        });

        // Looked up directly instead of through Get, so the block gets no material or RO texture
        // pass and has no visuals of its own here. Its look comes from BuildIce.
        IceWallBlock = VanillaPrefabs.Existing("RO_IceWallBlock")
            ?? BuildIceWallBlock("RO_IceWallBlock");

        // warm the SFX cache
        foreach (var f in new[] {
            "ef_lightbolt3.wav", "ef_thunderstorm.wav", "wizard_meteor.wav",
            "wizard_earthspike.wav", "wizard_quagmire.wav", "wizard_icewall.wav",
            "ef_frostdiver2.wav", "wizard_sightrasher.wav",
            "wizard_fire_pillar_a.wav", "wizard_fire_pillar_b.wav",
            "ef_firewall.wav", "magician_storncurse_a.wav",
            "magician_storncurse_b.wav", "ef_sight.wav",
        })
            RoClientAudio.Get(Snd + f);
    }

    /// <summary>
    /// Runs the same texture passes on every prefab, whether reused or newly built. Each of the
    /// three sheets (LordStick, LordPillar, MudChurn) is applied to every prefab, whichever builder
    /// made it.
    /// </summary>
    private static GameObject Get(string name, System.Func<string, GameObject> build) {
        var go = VanillaPrefabs.Existing(name) ?? build(name);
        FxBuilder.ApplyMaterials(go);
        FxBuilder.ApplyRoTextures(go, Textures);
        FxBuilder.ApplyRoTextureSheet(go, "LordStick", LordStickFrames, LordStickPlay(), 1);
        FxBuilder.ApplyRoTextureSheet(go, "LordPillar", LordStickFrames, LordStickPlay(), 1);
        // MudChurn plays three quagmire frames along a straight linear curve instead of
        // LordStickPlay. Its last argument is 26 where the lord_stick sheets pass 1.
        FxBuilder.ApplyRoTextureSheet(go, "MudChurn",
            new[] { "quagmire_a.bmp", "quagmire_b.bmp", "quagmire_c.bmp" },
            AnimationCurve.Linear(0, 0, 1, 1), 26);
        return go;
    }

    /// <summary>
    /// Creates the base effect object and gives it its WizardArea kind before the visuals callback
    /// runs, then registers it. A null callback, as Meteor passes, leaves a bare area that carries
    /// only the component.
    /// </summary>
    private static GameObject AreaPrefab(string name, WizardArea.Kind kind, float lifetime,
        System.Action<GameObject> visuals) {
        var go = FxBuilder.Create(name, lifetime);
        var wa = go.AddComponent<WizardArea>();
        wa.AreaKind = kind;
        visuals?.Invoke(go);
        FxBuilder.Register(go);
        return go;
    }

    /// <summary>
    /// Each call adds another RoSound component, so two calls on one object give it two sounds. The
    /// path always starts with the Snd folder.
    /// </summary>
    private static void Sound(GameObject go, string file, float volume = 1f) {
        var s = go.AddComponent<RoSound>();
        s.Path = Snd + file;
        s.Volume = volume;
    }

    // a short-lived point light on a child "Light"
    private static void Flash(GameObject go, Color color, float height, float range,
        float intensity, float duration) {
        // The light sits on its own child so FadingLight can fade it over duration seconds without
        // touching the effect root. Height lifts the child along local up.
        var child = new GameObject("Light");
        child.transform.SetParent(go.transform, false);
        child.transform.localPosition = Vector3.up * height;
        var light = child.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = color;
        light.range = range;
        light.intensity = intensity;
        var fade = child.AddComponent<FadingLight>();
        fade.Duration = duration;
    }

    // a constant color with four alpha keys: start, a peak at 15 %, the hold
    // level at 60 % and the end. With peak < 0 the peak is the larger of
    // start and hold.
    private static void Alpha(ParticleSystem ps, Color color,
        float start, float hold, float end, float peak = -1f) {
        // Builds a one-colour gradient whose alpha runs start, peak, hold, end. Example: Alpha(ps,
        // white, 1, 0.8, 0) with no peak gives p1 = max(1, 0.8) = 1, so the alpha keys read 1, 1,
        // 0.8 and 0.
        var col = ps.colorOverLifetime;
        col.enabled = true;
        var g = new Gradient();
        // An explicit peak wins over the max. CloudDark passes start 0, hold 0.7 and peak 0.75, so
        // the cloud fades in to 0.75 by 15 %, eases to 0.7 by 60 % and then fades out.
        float p1 = peak < 0f ? Mathf.Max(start, hold) : peak;
        g.SetKeys(
            new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
            new[] {
                new GradientAlphaKey(start, 0f),
                new GradientAlphaKey(p1, 0.15f),
                new GradientAlphaKey(hold, MeteorFall),
                new GradientAlphaKey(end, 1f),
            });
        col.color = g;
    }

    /// <summary>
    /// Fires one burst of count particles after delay seconds, from a system placed height above
    /// the root. Lifetimes are 70–100 % of life, speed and size 60–100 % of the given values, with
    /// a random spin. Upward uses a 30° cone turned -90° on X so it points up; otherwise the shape
    /// is a sphere of the given radius.
    /// </summary>
    private static void Spray(GameObject go, string name, float delay, float life,
        Color color, short count, float speed, float size, float radius = 0.3f,
        float gravity = 0f, float height = 0.5f, bool upward = false) {
        FxBuilder.Particles(go, name, ps => {
            var m = ps.main;
            m.duration = 0.1f;
            m.startDelay = delay;
            m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
            m.startSpeed = new ParticleSystem.MinMaxCurve(speed * MeteorFall, speed);
            m.startSize = new ParticleSystem.MinMaxCurve(size * MeteorFall, size);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startColor = color;
            m.gravityModifier = gravity;
            // The cap equals the burst count, so the single burst is the whole spray.
            m.maxParticles = count;
            FxBuilder.Burst(ps, count);
            if (upward) {
                var sh = ps.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Cone;
                sh.angle = 30f; // cone base at the root, spraying up
                sh.radius = radius;
                sh.rotation = new Vector3(-90f, 0f, 0f);
            } else {
                FxBuilder.Sphere(ps, radius);
            }
            // The same colour goes into all three colour slots, and its own alpha becomes Fade's
            // last argument.
            FxBuilder.Fade(ps, color, color, color, color.a);
        }, Vector3.up * height);
    }

    // =====================================================================
    // JUPITEL HIT — RO ef_lightbolt3: bright burst ball + flare halo
    // =====================================================================
    private static GameObject BuildJupitel(string name) {
        // A 0.8 s effect. The Sprite calls take their start delay and lifetime in 60 fps frames,
        // so the ball runs 24 frames (0.4 s) and the halo starts at frame 2 and runs 20 frames.
        var go = FxBuilder.Create(name, 0.8f);
        Sound(go, "ef_lightbolt3.wav", 0.7f);
        // burst ball: ThunderBall (=thunder_ball_a) scaling up
        var ball = new Color(MeteorFall, 0.8f, 1f);
        // Scale keys are (time, scale) pairs and alpha keys are (time, alpha) pairs. The ball
        // grows from 0.4 to 1.1 in the first 30 % while staying near full alpha, then fades from
        // 0.8 at 60 % to 0.
        FxBuilder.Sprite(go, "Thunder", 0, 24, Vector2.one * 1.4f,
            Color.white, new[] { (0f, 0.4f), (0.3f, 1.1f), (1f, 1.3f) },
            new[] { (0f, 0.95f), (MeteorFall, 0.8f), (1f, 0f) }, 0f);
        // flare halo: ShockWave (=shockwave_a) expanding, blue-white
        FxBuilder.Sprite(go, "Wave", 2, 20, Vector2.one * 1.8f, ball,
            new[] { (0f, 0.3f), (1f, 1.4f) }, new[] { (0f, 0.7f), (1f, 0f) }, 0f);
        // The arguments mean delay 0, life 0.35, 10 sparks, speed 5, size 0.18, radius 0.3,
        // gravity 0 and height 0. That gives sparks of 0.245–0.35 s at speed 3–5 and size
        // 0.108–0.18, spreading from the root in a sphere.
        Spray(go, "GlowSparks", 0f, 0.35f, new Color(0.75f, 0.9f, 1f, 0.9f),
            10, 5f, 0.18f, 0.3f, 0f, 0f);
        // The light takes the halo's blue-white, sits at the root, reaches 5 m and fades over 0.3
        // s, well inside the 0.8 s lifetime.
        Flash(go, ball, 0f, 5f, 1.5f, 0.3f);
        FxBuilder.Register(go);
        return go;
    }

    // the lord_stick frames played on the LordStick and LordPillar sheets
    private static readonly string[] LordStickFrames = {
        "lord_stick_a.bmp", "lord_stick_b.bmp", "lord_stick_c.bmp",
        "lord_stick_e.bmp", "lord_stick_f.bmp", "lord_stick_g.bmp", "lord_stick_h.bmp",
        // plus the brighter "plazma" versions, which the stick cycles through too
        "lord_stick_plazma_a.bmp", "lord_stick_plazma_b.bmp", "lord_stick_plazma_c.bmp",
    };

    // =====================================================================
    // VERMILION — a storm of vermilion flame over the 4.8 s storm. A dark
    // cloud and a swirling sky hang high above, a rotating ring and a ground
    // glow lie below; on every beat of VermilionBeats the burst wedges,
    // pillars, rising explosion rings, blooms, blast columns, shock waves and
    // sparks fire. The VermilionBeats component drives the gameplay strikes
    // and plays the two storm sounds.
    // =====================================================================
    private const float VermilionLength = 4.8f; // the storm's length in seconds
    /// <summary>
    /// Adds every storm layer to go, then a VermilionBeats component with the two storm sounds. It
    /// is used for both the Vermilion area prefab and MobVermilion. Each beat-driven layer gets its
    /// burst times from bursts, so all of them keep one rhythm.
    /// </summary>
    private static void VermilionStormFx(GameObject go) {
        var beats = VermilionBeats;
        // r = 5 m is the storm's base radius. Most sizes below are multiples of it; for example r
        // × 2.6 gives the 13 m shock wave.
        float r = 5f;
        var red = new Color(1f, 0.3f, 0.12f);
        // 4.8 × 60 = 288 frames, the lifetime given to the held sprites SwirlSky, RingCircle and
        // GroundGlow.
        int life = Mathf.RoundToInt(VermilionLength * 60f); // the storm's length in 60 fps frames
        // Turns every beat into a burst of n particles at beat + offset, clamped to 0 so a
        // negative offset never produces a negative time. Example: offset -0.3 on the beats 0.4,
        // 1.4, 2.4 and 3.4 gives 0.1, 1.1, 2.1 and 3.1.
        System.Func<short, float, ParticleSystem.Burst[]> bursts = (n, offset) => {
            var b = new ParticleSystem.Burst[beats.Length];
            for (int i = 0; i < beats.Length; i++)
                b[i] = new ParticleSystem.Burst(Mathf.Max(0f, beats[i] + offset), n);
            return b;
        };

        // ---- background layer (drawn first): the CloudDark high above,
        // SwirlSky above it, RingCircle + GroundGlow below
        FxBuilder.Particles(go, "CloudDark", ps => {
            // Unlike the beat layers, the cloud emits steadily at 12/s for the whole 4.8 s on top
            // of its opening burst. With 2.5–3.5 s lifetimes, at most 12 + 12 × 3.5 = 54 puffs are
            // alive at once, under the cap of 60.
            var m = ps.main;
            m.duration = VermilionLength;
            m.startLifetime = new ParticleSystem.MinMaxCurve(2.5f, 3.5f);
            m.startSpeed = 0f;
            // Puffs are 6–9 m across, on a 6.5 m circle 13.5 m up, each turning at 0.3 rad/s.
            m.startSize = new ParticleSystem.MinMaxCurve(r * 1.2f, r * 1.8f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.maxParticles = 60;
            var e = ps.emission;
            e.enabled = true;
            e.rateOverTime = 12f;
            // an opening burst fills the cloud at once
            e.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)12) });
            FxBuilder.Circle(ps, r * 1.3f);
            var rot = ps.rotationOverLifetime;
            rot.enabled = true;
            rot.z = 0.3f;
            Alpha(ps, new Color(0.16f, 0.06f, 0.05f), 0f, 0.7f, 0f, 0.75f);
        }, Vector3.up * 13.5f);

        // SwirlSky — reddish swirls lying flat high above the storm, spinning
        var swirl = FxBuilder.Sprite(go, "SwirlSky", 0, life, Vector2.one * r * 3f,
            new Color(1f, 0.45f, 0.18f), new[] { (0f, 0.4f), (0.1f, 1f), (1f, 1.15f) },
            new[] { (0f, 0f), (0.1f, 0.8f), (0.85f, 0.8f), (1f, 0f) }, 13f);
        // Flat lays the sprite in the ground plane. SwirlSky is 15 m across and 13 m up, and its
        // 140°/s is converted to radians because rotationOverLifetime takes radians per second.
        FxBuilder.Flat(swirl);
        var swirlRot = swirl.rotationOverLifetime;
        swirlRot.enabled = true;
        swirlRot.z = new ParticleSystem.MinMaxCurve(140f * Mathf.Deg2Rad);

        // RingCircle — a flat ring held over the whole storm
        var ring = FxBuilder.Sprite(go, "RingCircle", 0, life, Vector2.one * r * 2.3f, red,
            new[] { (0f, 0.2f), (0.08f, 1f), (1f, 1f) },
            new[] { (0f, 0f), (0.08f, 1f), (0.9f, 1f), (1f, 0f) }, 0.12f);
        // The ring is 11.5 m across at 0.12 m up and turns the opposite way to SwirlSky.
        FxBuilder.Flat(ring);
        var ringRot = ring.rotationOverLifetime;
        ringRot.enabled = true;
        ringRot.z = -60f * Mathf.Deg2Rad; // 60 deg/s

        // GroundGlow: held until the storm's end
        FxBuilder.Flat(FxBuilder.Sprite(go, "GroundGlow", 0, life,
            Vector2.one * r * 2.8f, new Color(1f, 0.4f, 0.15f),
            new[] { (0f, 0.5f), (0.1f, 1f), (1f, 1f) },
            new[] { (0f, 0f), (0.1f, 0.5f), (0.9f, 0.5f), (1f, 0f) }, 0.08f));

        // ---- foreground layer (drawn last): the burst wedges on top of it

        // LordStick — the lord_stick sheet as vertical billboards around the storm
        FxBuilder.Particles(go, "LordStick", ps => {
            var m = ps.main;
            // Emission runs for 3.8 s (the last beat plus 0.4 s) and starts 0.2 s in, so the
            // wedges run from before the first beat until 0.6 s after the last one.
            m.duration = beats[beats.Length - 1] + 0.4f;
            m.startDelay = 0.2f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.7f);
            m.startSpeed = 0f;
            m.startSize3D = true;
            // With startSize3D the sizes are set per axis: wedges are 2.4–3.2 m wide and 5.6–6.4 m
            // tall. They are drawn as vertical billboards on a 4.5 m circle, so they stay upright
            // as the camera moves.
            m.startSizeX = new ParticleSystem.MinMaxCurve(r * 0.48f, r * 0.64f);
            m.startSizeY = new ParticleSystem.MinMaxCurve(r * 1.12f, r * 1.28f);
            m.startSizeZ = 1f;
            m.startColor = Color.white;
            m.maxParticles = 30;
            var e = ps.emission;
            e.enabled = true;
            e.rateOverTime = 9f;
            FxBuilder.Circle(ps, r * 0.9f);
            ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            Alpha(ps, Color.white, 1f, 1f, 0f);
        }, Vector3.up * 3f);

        // LordBlastB — the bright core bursts across the storm
        FxBuilder.Particles(go, "LordBlastB", ps => {
            var m = ps.main;
            // Emits steadily at 9/s from 0.45 s for 3.9 s instead of bursting on the beats. Each
            // core is 2.5–4 m across, and the 0.5 s lifetime keeps about five alive at once.
            m.duration = beats[beats.Length - 1] + 0.5f;
            m.startDelay = 0.45f;
            m.startLifetime = 0.5f;
            m.startSpeed = 0f;
            m.startSize = new ParticleSystem.MinMaxCurve(r * 0.5f, r * 0.8f);
            m.startColor = Color.white;
            m.maxParticles = 30;
            var e = ps.emission;
            e.enabled = true;
            e.rateOverTime = 9f;
            FxBuilder.Circle(ps, r * 0.9f);
            FxBuilder.Grow(ps, 0.4f, 1.2f);
            Alpha(ps, Color.white, 1f, 0.8f, 0f);
        }, Vector3.up * 1.3f);

        // LordPillar — a tall pillar of the lord_stick sheet, just before each beat
        FxBuilder.Particles(go, "LordPillar", ps => {
            var m = ps.main;
            m.duration = VermilionLength;
            // One 0.9 s pillar per beat, fired 0.3 s early at 0.1, 1.1, 2.1 and 3.1 s. It is 6.5 m
            // wide and 13 m tall, centred 6.4 m up, so it spans from about ground level to 12.9 m.
            m.startLifetime = 0.9f;
            m.startSpeed = 0f;
            m.startSize3D = true;
            m.startSizeX = r * 1.3f;
            m.startSizeY = r * 2.6f;
            m.startSizeZ = 1f;
            m.startColor = Color.white;
            m.maxParticles = 4;
            var e = ps.emission;
            e.enabled = true;
            e.SetBursts(bursts((short)1, -0.3f));
            ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            // maxParticleSize limits the fraction of the screen a single particle may cover. It is
            // raised to 5 so the huge pillar is not clamped when the camera is close.
            ps.GetComponent<ParticleSystemRenderer>().maxParticleSize = 5f;
            Alpha(ps, Color.white, 1f, 1f, 0f);
        }, Vector3.up * 6.4f);

        // Explo — explosive_1_128.bmp, the rings of flame in the pillar,
        // once per beat at five heights
        for (int k = 0; k < 5; k++) {
            float height = 12f - k * 2.6f;         // 12 m down to 1.6 m
            // Each ring lies flat and lives 0.35 s, so it still shows when the next ring down
            // fires 0.05 s later.
            FxBuilder.Flat(FxBuilder.Particles(go, $"Explo{k}", ps => {
                var m = ps.main;
                m.duration = VermilionLength;
                m.startLifetime = 0.35f;
                m.startSpeed = 0f;
                m.startSize = 2.4f + k * 0.5f;    // 2.4, growing by 0.5 per ring
                m.startColor = new Color(1f, 0.15f, 0.1f);
                m.maxParticles = 4;
                var e = ps.emission;
                e.enabled = true;
                // The offset is -0.25 + 0.05k, so ring 0 at 12 m fires 0.25 s before each beat and
                // ring 4 at 1.6 m fires 0.05 s before it. The flash therefore runs down the pillar
                // in 0.05 s steps.
                e.SetBursts(bursts((short)1, -0.25f + k * 0.05f));
                FxBuilder.Grow(ps, 0.5f, 2f);
                Alpha(ps, Color.white, 1f, 0.7f, 0f);
            }, Vector3.up * height));
        }

        // LordBlastA — a bloom swelling from a flash on each beat
        FxBuilder.Particles(go, "LordBlastA", ps => {
            var m = ps.main;
            m.duration = VermilionLength;
            m.startLifetime = 1.1f;
            m.startSpeed = 0f;
            // A 14 m bloom at 3 m up. The size curve starts at 15 % (about 2.1 m), reaches 90 % by
            // 20 % of the 1.1 s life, then creeps up to 105 %.
            m.startSize = r * 2.8f;
            m.startColor = Color.white;
            m.maxParticles = 4;
            var e = ps.emission;
            e.enabled = true;
            e.SetBursts(bursts((short)1, 0f)); // fires with the lightning
            var size = ps.sizeOverLifetime; // the bloom swells from a flash
            size.enabled = true;
            size.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0, 0.15f), new Keyframe(0.2f, 0.9f), new Keyframe(1, 1.05f)));
            Alpha(ps, Color.white, 1f, 0.7f, 0f);
        }, Vector3.up * 3f).GetComponent<ParticleSystemRenderer>().maxParticleSize = 5f;

        // LordBlastC — a rising vertical blast just after each beat
        FxBuilder.Particles(go, "LordBlastC", ps => {
            var m = ps.main;
            m.duration = VermilionLength;
            // 1 s blasts of 7 × 7 m, fired 0.05 s after each beat, that drift up at 2 m/s in local
            // space. Each one rises about 2 m from its 3.5 m start.
            m.startLifetime = 1f;
            m.startSpeed = 0f;
            m.startSize3D = true;
            m.startSizeX = 7f;
            m.startSizeY = 7f;
            m.startSizeZ = 1f;
            m.startColor = Color.white;
            m.maxParticles = 4;
            var e = ps.emission;
            e.enabled = true;
            e.SetBursts(bursts((short)1, 0.05f));
            FxBuilder.Grow(ps, 0.4f, 1.3f);
            var v = ps.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.Local;
            v.x = new ParticleSystem.MinMaxCurve(0);
            v.y = new ParticleSystem.MinMaxCurve(2f);
            v.z = new ParticleSystem.MinMaxCurve(0);
            ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            Alpha(ps, Color.white, 1f, 0.8f, 0f);
        }, Vector3.up * 3.5f).GetComponent<ParticleSystemRenderer>().maxParticleSize = 5f;

        // BlastStick — burst columns shooting up around the storm on each beat
        FxBuilder.Particles(go, "BlastStick", ps => {
            var m = ps.main;
            m.duration = VermilionLength;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, MeteorFall);
            m.startSpeed = 0f;
            m.startSize3D = true;
            m.startSizeX = new ParticleSystem.MinMaxCurve(1.1f, 1.5f);
            m.startSizeY = new ParticleSystem.MinMaxCurve(3.5f, 5f);
            m.startSizeZ = 1f;
            m.startColor = Color.white;
            m.maxParticles = 40;
            var e = ps.emission;
            e.enabled = true;
            // Eight columns per beat, 32 in all against a cap of 40, on a 3 m circle. The X size
            // stays at 1, while Y starts at 20 %, overshoots to full height by 30 % of the life
            // and ends at 80 %.
            e.SetBursts(bursts((short)8, 0f));
            FxBuilder.Circle(ps, r * MeteorFall);
            var size = ps.sizeOverLifetime; // the columns shoot up, then settle
            size.enabled = true;
            size.separateAxes = true;
            size.x = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Constant(0f, 1f, 1f));
            size.y = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0, 0.2f), new Keyframe(0.3f, 1f), new Keyframe(1, 0.8f)));
            ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
            Alpha(ps, Color.white, 1f, 0.8f, 0f);
        }, Vector3.up * 2f);

        // WaveShock — shockwave_a.bmp flat on the ground, just after each beat
        FxBuilder.Particles(go, "WaveShock", ps => {
            var m = ps.main;
            m.duration = VermilionLength;
            m.startLifetime = MeteorFall;
            m.startSpeed = 0f;
            // A 13 m ring lying flat at 0.3 m for 0.6 s, fired together with LordBlastC 0.05 s
            // after each beat.
            m.startSize = r * 2.6f;
            m.startColor = new Color(1f, 0.55f, 0.3f);
            m.maxParticles = 4;
            var e = ps.emission;
            e.enabled = true;
            e.SetBursts(bursts((short)1, 0.05f));
            FxBuilder.Flat(ps);
            FxBuilder.Grow(ps, 0.15f, 1.1f);
            Alpha(ps, Color.white, 1f, 0.5f, 0f);
        }, Vector3.up * 0.3f);

        // GlowSparks — sparks flung out on each beat
        FxBuilder.Particles(go, "GlowSparks", ps => {
            var m = ps.main;
            m.duration = VermilionLength;
            m.startLifetime = new ParticleSystem.MinMaxCurve(MeteorFall, 1.2f);
            // Sparks leave a 1 m sphere about 1 m up at 4–11 m/s.
            m.startSpeed = new ParticleSystem.MinMaxCurve(r * 0.8f, r * 2.2f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.3f);
            m.startColor = new Color(1f, 0.65f, 0.3f);
            m.gravityModifier = 0.8f;  // the sparks fall back
            m.maxParticles = 200;      // 45 sparks on every beat
            var e = ps.emission;
            e.enabled = true;
            e.SetBursts(bursts(45, 0f));
            FxBuilder.Sphere(ps, 1f);
            Alpha(ps, Color.white, 1f, 0.8f, 0f);
        }, Vector3.up * 1f);

        // the storm's two sounds
        go.AddComponent<VermilionBeats>().Sounds = new[] {
            Snd + "ef_thunderstorm.wav", Snd + "magician_thunderstorm.wav" };
    }

    // =====================================================================
    // METEOR STORM — a comet streaks down, then a blast and a pop on landing
    // =====================================================================
    private static GameObject BuildMeteor(string name) {
        // Every landing time below derives from this fall time, so the blast, embers, rocks and
        // flash all start as the comet arrives.
        const float length = MeteorFall;
        // 2.1 s covers the 0.6 s fall and all landing layers; the longest of these, the embers,
        // ends at 0.6 + 0.9 = 1.5 s.
        var go = FxBuilder.Create(name, 2.1f);
        Sound(go, "wizard_meteor.wav", 1f);
        // the fall: the comet moved by MeteorFall, the glowing trail left
        // hanging in the world behind it
        var fall = new GameObject("Fall");
        fall.transform.SetParent(go.transform, false);
        // The comet and its trail live on the Fall child, which carries the MeteorFall component,
        // while the landing layers stay on the root.
        fall.AddComponent<MeteorFall>();
        FxBuilder.Particles(fall, "Comet", ps => {
            var m = ps.main;
            m.duration = 0.1f;
            m.startLifetime = length;
            m.startSpeed = 0f;
            m.startSize = 2.4f;
            m.startColor = Color.white;
            m.maxParticles = 1;
            // Local simulation keeps the single comet with the moving Fall object for its whole
            // 0.6 s life.
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            FxBuilder.Burst(ps, 1);
        });
        FxBuilder.Particles(fall, "GlowTrail", ps => {
            var m = ps.main;
            m.duration = length;
            m.startLifetime = 0.5f;
            m.startSpeed = 0f;
            m.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
            m.startColor = new Color(1f, 0.55f, 0.15f);
            m.maxParticles = 60;
            // World simulation leaves each trail particle where it was emitted, so the 80/s stream
            // draws a streak behind the comet. 80 × 0.6 s = 48 particles, which fits the cap of
            // 60.
            m.simulationSpace = ParticleSystemSimulationSpace.World;
            var e = ps.emission;
            e.enabled = true;
            e.rateOverTime = 80f;
            FxBuilder.Grow(ps, 1f, 0.2f);
            FxBuilder.Fade(ps, new Color(1, 0.85f, 0.4f), new Color(1, 0.45f, 0.1f),
                new Color(0.4f, 0.1f, 0.05f), 0.9f);
        });
        // the landing, once the fall is over (in 60 fps frames)
        int n = Mathf.RoundToInt(60f * length);
        // n = round(60 × 0.6) = 36 frames. BigBlast starts there, 4.5 m across at 1.2 m up, for 40
        // frames.
        FxBuilder.Sprite(go, "BigBlast", n, 40, Vector2.one * 0.9f * 5f, Color.white,
            new[] { (0f, 0.4f), (0.3f, 1f), (1f, 1.2f) },
            new[] { (0f, 1f), (0.5f, 0.8f), (1f, 0f) }, 1.2f);
        FxBuilder.Flat(FxBuilder.Sprite(go, "LordBlastC", n, 30, Vector2.one * 5f,
            new Color(1f, 0.6f, 0.25f), new[] { (0f, 0.3f), (1f, 1.3f) },
            new[] { (0f, 0.8f), (1f, 0f) }, 0.15f));
        // Explo starts 3 frames after the other landing sprites, and its starting alpha is tied to
        // length, so it begins at 0.6.
        FxBuilder.Flat(FxBuilder.Sprite(go, "Explo", n + 3, 20, Vector2.one * 5f,
            new Color(1f, 0.7f, 0.3f), new[] { (0f, 0.5f), (1f, 1.6f) },
            new[] { (0f, 1f * length), (1f, 0f) }, 0.2f));
        // A delay of MeteorFall seconds equals the 36-frame sprite delay, so embers and rocks
        // burst together with the blast. Both spray upward, with gravity 1 and 2, so they arc back
        // down.
        Spray(go, "GlowEmbers", MeteorFall, 0.9f, new Color(1, 0.6f, 0.2f, 1),
            18, 7f, 0.25f, 0.3f, 1f, 0.3f, true);
        Spray(go, "Rock", MeteorFall, 0.8f, new Color(0.8f, 0.7f, 0.6f, 1),
            6, 6f, 0.5f, 0.3f, 2f, 0.3f, true);
        var flash = new GameObject("FlashAt");
        flash.transform.SetParent(go.transform, false);
        // Gets the same MeteorFall value first as the other landing layers.
        flash.AddComponent<DelayedFlash>().Setup(MeteorFall, new Color(1f, 0.55f, 0.2f), 10f, 3f, 0.8f);
        FxBuilder.Register(go);
        return go;
    }

    // =====================================================================
    // EARTH SPIKE — tapered cone spikes erupting from the ground at target
    // =====================================================================
    // a tapered four-sided cone mesh rising from the ground (shared, cached)
    private static Mesh _cone;
    /// <summary>
    /// Shared by every spike renderer; Rock creates it once and every later call returns the cached
    /// material.
    /// </summary>
    private static Material _rock;

    /// <summary>
    /// Builds four triangles, each with its own three vertices (12 in all), so RecalculateNormals
    /// gives every face a flat normal. The base is left open.
    /// </summary>
    private static Mesh Cone() {
        if (_cone) return _cone;
        var verts = new System.Collections.Generic.List<Vector3>();
        var tris = new System.Collections.Generic.List<int>();
        // Four base points on y = 0 that do not form a regular square, plus a tip at height 1
        // shifted slightly off centre. Because the height is 1, startSizeY gives a spike's height
        // directly in metres.
        var ring = new[] {
            new Vector3(0.5f, 0, 0), new Vector3(0, 0, 0.45f),
            new Vector3(-0.5f, 0, 0.05f), new Vector3(0.05f, 0, -0.5f),
        };
        var tip = new Vector3(0.05f, 1, 0.02f);
        for (int i = 0; i < 4; i++) {
            var a = ring[i];
            var b = ring[(i + 1) % 4];
            int v = verts.Count;
            // Winding goes a, tip, b, where b is the next ring point; reversing the order flips
            // each face and its normal.
            verts.Add(a); verts.Add(tip); verts.Add(b);
            tris.Add(v); tris.Add(v + 1); tris.Add(v + 2);
        }
        _cone = new Mesh { name = "RO_RockSpike" };
        _cone.SetVertices(verts);
        _cone.SetTriangles(tris, 0);
        _cone.RecalculateNormals();
        _cone.RecalculateBounds();
        return _cone;
    }

    private static Material Rock() {
        if (_rock) return _rock;
        // Falls back to Sprites/Default when Standard is not found. The brown colour is stored on
        // this one material, so every spike shares it.
        _rock = new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default")) {
            name = "RO_RockSpike", color = new Color(0.52f, 0.43f, 0.32f),
        };
        // Set only when the shader has the property, since Sprites/Default has no _Glossiness.
        if (_rock.HasProperty("_Glossiness")) _rock.SetFloat("_Glossiness", 0.1f);
        return _rock;
    }

    /// <summary>
    /// Adds one burst of count cone spikes, spread on a circle of the given radius, after delay
    /// seconds; each spike lives 0.8 s. Returns the system, with its mesh renderer already set up.
    /// </summary>
    internal static ParticleSystem Spikes(GameObject go, string name,
        float delay, short count, float radius, float height) {
        float life = 0.8f;
        var ps = FxBuilder.Particles(go, name, p => {
            var m = p.main;
            m.duration = 0.1f;
            m.startDelay = delay;
            m.startLifetime = life;
            m.startSpeed = 0f;
            m.startSize3D = true;
            // Widths of 0.35–0.6 and heights of 60–100 % of height. For example, height 1.8 gives
            // spikes 1.08–1.8 tall.
            m.startSizeX = new ParticleSystem.MinMaxCurve(0.35f, MeteorFall);
            m.startSizeY = new ParticleSystem.MinMaxCurve(height * MeteorFall, height);
            m.startSizeZ = new ParticleSystem.MinMaxCurve(0.35f, MeteorFall);
            // Random tilt of ±0.25 rad (about ±14°) on X and Z, and any turn about Y.
            m.startRotation3D = true;
            m.startRotationX = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            m.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            m.startRotationZ = new ParticleSystem.MinMaxCurve(-0.25f, 0.25f);
            m.maxParticles = count;
            FxBuilder.Burst(p, count);
            FxBuilder.Circle(p, radius);
            // growth over the 12 % punch-in, shrink-down back into the ground
            var size = p.sizeOverLifetime;
            size.enabled = true;
            size.separateAxes = true;
            size.x = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1f, 1, 1f));
            size.z = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0, 1f, 1, 1f));
            // The height goes from 0 to 1.05 in the first 12 % (about 0.1 s of the 0.8 s), back to
            // 1 by 20 %, holds until 75 %, then sinks to 0. X and Z stay at 1, so a spike only
            // changes in height.
            var y = new AnimationCurve(
                new Keyframe(0, 0), new Keyframe(0.12f, 1.05f),
                new Keyframe(0.2f, 1f), new Keyframe(0.75f, 1f), new Keyframe(1, 0));
            size.y = new ParticleSystem.MinMaxCurve(1f, y);
        });
        // the cone mesh in earthy stone, aligned to the world
        var r = ps.GetComponent<ParticleSystemRenderer>();
        // Mesh mode draws the Cone mesh for each particle. World alignment keeps the mesh oriented
        // in world space instead of turning it toward the camera.
        r.renderMode = ParticleSystemRenderMode.Mesh;
        r.mesh = Cone();
        r.sharedMaterial = Rock();
        r.alignment = ParticleSystemRenderSpace.World;
        return ps;
    }

    /// <summary>
    /// 1.2 s covers the 0.8 s spikes plus the dust and chips that start 0.03 s in.
    /// </summary>
    private static GameObject BuildEarthSpike(string name) {
        var go = FxBuilder.Create(name, 1.2f);
        Sound(go, "wizard_earthspike.wav", 0.8f);
        // spikes skewering up from the target tile, sinking back after 0.8 s
        Spikes(go, "Spike", 0f, 5, MeteorFall, 1.8f);
        // soft dust kicked off the ground
        Spray(go, "MudSmoke", 0.03f, 0.7f, new Color(0.75f, 0.65f, 0.5f, 0.7f),
            6, 1.5f, 1.2f, MeteorFall, 0f, 0.3f, true);
        // only a few scree chips — the spikes are the skill, not a debris field
        Spray(go, "Rock", 0.03f, MeteorFall, new Color(0.85f, 0.75f, 0.6f, 1),
            6, 5f, 0.35f, 0.3f, 2f, 0.3f, true);
        FxBuilder.Register(go);
        return go;
    }

    // =====================================================================
    // HEAVEN'S DRIVE — five waves of spikes, mud smoke, center blast
    // =====================================================================
    private static void HeavensDriveFx(GameObject go) {
        // The Heaven's Drive area visuals: one sound, five spike waves, a rolling smoke ring and a
        // 6 m LordBlastF sunburst that starts at frame 3 and lasts 50 frames.
        Sound(go, "wizard_earthspike.wav", 1f);
        // Waves start at 0.1, 0.3, 0.5, 0.7 and 0.9 s with seven spikes each, all on the same 2.5
        // m circle. The last wave sinks back by 1.7 s, inside the 4 s area life.
        for (int i = 0; i < 5; i++) {
            var ring = 2.5f;
            Spikes(go, $"Spike{i}", 0.1f + i * 0.2f, 7, ring, 1.6f);
        }
        // a wall of mud smoke rolling out over the spikes
        FxBuilder.Particles(go, "MudSmoke", ps => {
            // 25 puffs per second for 1 s, each living 0.9 s, keeps up to about 23 alive, under
            // the cap of 30. The start alpha is MeteorFall, 0.6.
            var m = ps.main;
            m.duration = 1f;
            m.startLifetime = 0.9f;
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.5f);
            m.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2f);
            m.startColor = new Color(0.75f, 0.65f, 0.5f, MeteorFall);
            m.maxParticles = 30;
            var e = ps.emission;
            e.enabled = true;
            e.rateOverTime = 25f;
            FxBuilder.Circle(ps, 2.5f);
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, MeteorFall);
        }, Vector3.up * 0.3f);
        // LordBlast sunburst at the center
        FxBuilder.Flat(FxBuilder.Sprite(go, "LordBlastF", 3, 50, Vector2.one * 2.5f * 2.4f,
            new Color(0.9f, 0.75f, 0.5f), new[] { (0f, 0.3f), (1f, 1.1f) },
            new[] { (0f, 0.7f), (1f, 0f) }, 0.1f));
    }

    // =====================================================================
    // QUAGMIRE — mud tiles, churning earth, surface bubbles; slows on foot
    // =====================================================================
    private static void QuagmireFx(GameObject go) {
        // The 2.5 m radius r sizes every layer below.
        Sound(go, "wizard_quagmire.wav", 1f);
        float r = 2.5f;
        // Channel values on a 0–255 scale are divided by 255 for Unity's 0–1 colour.
        var green = new Color(111f / 255f, 183f / 255f, 72f / 255f);
        // flat mud layers living the whole 26 s, slowly turning
        void Cir(string name, short count, float size, Color color, float alpha,
            float height, float spread) {
            // Cir adds one burst of count flat sprites that last 26 s, vary ±15 % in size and
            // start at a random angle. They fade in over the first 2 % (about 0.5 s) and out over
            // the last 3 %. The spread argument is the circle radius they scatter over.
            FxBuilder.Particles(go, name, ps => {
                var m = ps.main;
                m.duration = 0.1f;
                m.startLifetime = 26f;
                m.startSpeed = 0f;
                m.startSize = new ParticleSystem.MinMaxCurve(size * 0.85f, size * 1.15f);
                m.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                m.startColor = color;
                m.maxParticles = count;
                FxBuilder.Burst(ps, count);
                // Clamped to 0.01, so a spread of 0, as MudShade passes, still gives the Circle
                // shape a positive radius and keeps the single shade sprite at the centre.
                FxBuilder.Circle(ps, Mathf.Max(0.01f, spread));
                FxBuilder.Flat(ps);
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                // Each sprite turns at its own rate between -0.15 and 0.15 rad/s.
                rot.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
                var col = ps.colorOverLifetime;
                col.enabled = true;
                var g = new Gradient();
                g.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] {
                        new GradientAlphaKey(0f, 0f), new GradientAlphaKey(alpha, 0.02f),
                        new GradientAlphaKey(alpha, 0.97f), new GradientAlphaKey(0f, 1f),
                    });
                col.color = g;
            }, Vector3.up * height);
        }
        // The layers are stacked at 0.22, 0.26 and 0.30 m so no two share a height. That gives one
        // 6.5 m dark shade, nine 2.75 m tiles and seven 3 m churn sprites, the last two scattered
        // over 1.75 m.
        Cir("MudShade", 1, r * 2.6f, new Color(0.12f, 0.08f, 0.04f), 0.7f, 0.22f, 0f);
        Cir("MudTile", 9, r * 1.1f, new Color(0.85f, 0.8f, 0.7f), 0.95f, 0.26f, r * 0.7f);
        Cir("MudChurn", 7, r * 1.2f, new Color(0.75f, 0.7f, 0.45f), 0.8f, 0.3f, r * 0.7f);
        var bubbles = new[] {
            ("BubbleB", 6f), ("BubbleC", 4f), ("BubbleD", 6f),
        };
        // Three bubble streams at 6, 4 and 6 per second over 26 s. Each bubble lives 0.6–1.1 s, so
        // a stream holds at most about 7 bubbles against its cap of 40.
        foreach (var (bub, rate) in bubbles)
            FxBuilder.Particles(go, bub, ps => {
                var m = ps.main;
                m.duration = 26f;
                m.startLifetime = new ParticleSystem.MinMaxCurve(MeteorFall, 1.1f);
                m.startSpeed = new ParticleSystem.MinMaxCurve(0.15f, 0.4f);
                m.startSize = new ParticleSystem.MinMaxCurve(0.35f, 0.8f);
                m.startColor = green;
                m.maxParticles = 40;
                var e = ps.emission;
                e.enabled = true;
                e.rateOverTime = rate;
                FxBuilder.Circle(ps, r * 0.85f);
                FxBuilder.Grow(ps, 0.3f, 1.2f);
                FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.9f);
            }, Vector3.up * 0.35f);
    }

    // =====================================================================
    // FROST NOVA — ice shards bursting outward + a frost ground fan
    // =====================================================================
    private static GameObject BuildFrostNova(string name) {
        // 1.3 s effect. Each of the two shard systems fires 10 vertical-billboard shards at once
        // from a 0.3 m circle 0.8 m up, and they fade within 0.55 s.
        var go = FxBuilder.Create(name, 1.3f);
        Sound(go, "ef_frostdiver2.wav", 1f);
        // two ice shard textures — freeze_ice (a) and freeze_iceb (b)
        foreach (var tex in new[] { "IceShardA", "IceShardB" })
            FxBuilder.Particles(go, tex, ps => {
                var m = ps.main;
                m.duration = 0.1f;
                m.startLifetime = 0.55f;
                m.startSpeed = 6.363636f;
                m.startSize3D = true;
                m.startSizeX = new ParticleSystem.MinMaxCurve(0.8f, 1.1f);
                m.startSizeY = new ParticleSystem.MinMaxCurve(1.3f, 1.8f);
                m.startSizeZ = 1f;
                m.startColor = new Color(0.8f, 0.95f, 1f);
                m.maxParticles = 10;
                FxBuilder.Burst(ps, 10);
                FxBuilder.Circle(ps, 0.3f);
                FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.95f);
            }, Vector3.up * 0.8f)
                .GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
        // frost ground: FreezeGround spreading out and fading
        FxBuilder.Flat(FxBuilder.Sprite(go, "FreezeGround", 0, 50, Vector2.one * 3.5f * 2.2f,
            new Color(0.75f, 0.9f, 1f), new[] { (0f, 0.2f), (0.4f, 1f), (1f, 1.05f) },
            new[] { (0f, 0.8f), (0.7f, MeteorFall), (1f, 0f) }, 0.1f));
        // ice confetti
        Spray(go, "IcePart", 0.05f, 0.8f, new Color(0.85f, 0.95f, 1f, 1),
            20, 6f, 0.3f, 0.3f, MeteorFall, MeteorFall);
        // The ice confetti just before this is a sphere spray with gravity 0.6, fired from 0.6 m
        // up. The flash is blue-white, 1 m up, with 8 m range and intensity 1.8, fading over 0.6
        // s.
        Flash(go, new Color(MeteorFall, 0.85f, 1f), 1f, 8f, 1.8f, MeteorFall);
        FxBuilder.Register(go);
        return go;
    }

    // =====================================================================
    // SIGHT RASHER — fireballs bursting outward from the caster
    // =====================================================================
    private static GameObject BuildSightRasher(string name) {
        // 1.2 s effect: a single burst of fireballs, a flat fire ring and a LordBlastC flare 1 m
        // up that starts two frames in.
        var go = FxBuilder.Create(name, 1.2f);
        Sound(go, "wizard_sightrasher.wav", 1f);
        // twelve fireballs burst outward from the caster, trailing flame
        FxBuilder.Particles(go, "GlowFireballs", ps => {
            var m = ps.main;
            m.duration = 0.1f;
            m.startLifetime = 0.5f;
            // At 7 m/s for 0.5 s, each fireball travels about 3.5 m out from the 0.4 m circle.
            m.startSpeed = 7f;
            m.startSize = 0.8f;
            m.startColor = new Color(1f, 0.6f, 0.2f);
            m.maxParticles = 12;
            FxBuilder.Burst(ps, 12);
            FxBuilder.Circle(ps, 0.4f);
            // the trails use the fireball's own material
            var tr = ps.trails;
            tr.enabled = true;
            tr.lifetime = 0.3f;
            // Trails last 0.3 s, and their width is the constant MeteorFall, 0.6.
            tr.widthOverTrail = new ParticleSystem.MinMaxCurve(MeteorFall);
            ps.GetComponent<ParticleSystemRenderer>().trailMaterial =
                ps.GetComponent<ParticleSystemRenderer>().sharedMaterial;
            FxBuilder.Fade(ps, new Color(1f, 0.9f, 0.5f), new Color(1f, 0.55f, 0.15f),
                new Color(0.7f, 0.15f, 0.05f), 1f);
        }, Vector3.up * 1f);
        // RingFire is 7.7 m across at 0.4 m up and lasts 32 frames, about 0.53 s.
        FxBuilder.Flat(FxBuilder.Sprite(go, "RingFire", 0, 32, Vector2.one * 3.5f * 2.2f,
            new Color(1f, 0.55f, 0.15f), new[] { (0f, 0.15f), (1f, 1f) },
            new[] { (0f, 0.9f), (1f, 0f) }, 0.4f));
        FxBuilder.Sprite(go, "LordBlastC", 2, 30, Vector2.one * 3f,
            new Color(1f, 0.6f, 0.25f), new[] { (0f, 0.3f), (1f, 1.2f) },
            new[] { (0f, 0.8f), (1f, 0f) }, 1f);
        // Same colour, range and intensity as the Fire Pillar blast light, but 1 m up and fading
        // over 0.6 s instead of 1.3 s.
        Flash(go, new Color(1f, 0.55f, 0.2f), 1f, 9f, 2.5f, MeteorFall);
        FxBuilder.Register(go);
        return go;
    }

    // =====================================================================
    // FIRE PILLAR — the rune circle, then a pillar of flame up the spot
    // =====================================================================
    private static void FirePillarIdleFx(GameObject go) {
        // the rune circle lies on the ground for the whole 34 s, spinning at
        // 60 deg/s and fading out at the end
        Sound(go, "wizard_fire_pillar_a.wav", 0.7f);
        // 2040 frames is 34 s at 60 fps, the Fire Pillar area lifetime. The ring is 1.8 m across
        // at 0.08 m up, reaches full size within the first 1 % and fades only in the last 1 %.
        var flat = FxBuilder.Sprite(go, "RingRune", 0, 2040, Vector2.one * 1.8f,
            new Color(1f, 0.5f, 0.15f), new[] { (0f, 0.5f), (0.01f, 1f), (1f, 1f) },
            new[] { (0f, 0.8f), (0.99f, 0.8f), (1f, 0f) }, 0.08f);
        FxBuilder.Flat(flat);
        var rot = flat.rotationOverLifetime;
        rot.enabled = true;
        rot.z = 60f * Mathf.Deg2Rad;
        // small flames lifting and fading upward over the circle
        FxBuilder.Particles(go, "FlameA", ps => {
            var m = ps.main;
            m.duration = 34f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.7f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.4f, 0.8f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.45f);
            m.startColor = new Color(1f, 0.75f, 0.4f);
            m.maxParticles = 20;
            var e = ps.emission;
            e.enabled = true;
            // Six flames a second on a 0.6 m circle. The World-space velocity lifts each flame
            // straight up at 0.8 m/s, however the prefab is rotated.
            e.rateOverTime = 6f;
            FxBuilder.Circle(ps, MeteorFall);
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.8f);
            var v = ps.velocityOverLifetime;
            v.enabled = true;
            v.space = ParticleSystemSimulationSpace.World;
            v.x = new ParticleSystem.MinMaxCurve(0);
            v.y = new ParticleSystem.MinMaxCurve(0.8f);
            v.z = new ParticleSystem.MinMaxCurve(0);
        }, Vector3.up * 0.1f);
    }

    private static GameObject BuildFirePillarBlast(string name) {
        // 1.8 s effect. FireFall runs 75 frames (1.25 s) and the comets emit for 0.9 s; the smoke
        // ends last, at 0.3 + 1.2 = 1.5 s.
        var go = FxBuilder.Create(name, 1.8f);
        Sound(go, "wizard_fire_pillar_b.wav", 1f);
        // a flame pillar rises from the target: size (1.8, 5.5), centered at
        // half its height
        FxBuilder.Sprite(go, "FireFall", 0, 75, new Vector2(1.8f, 5.5f),
            Color.white, new[] { (0f, 0.3f), (0.15f, 1f), (0.8f, 1f), (1f, 0.7f) },
            new[] { (0f, 1f), (0.7f, 0.9f), (1f, 0f) }, 2.75f)
            .GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard;
        // comets shooting up through the pillar in a narrow cone
        FxBuilder.Particles(go, "Comet", ps => {
            var m = ps.main;
            // 30 per second for 0.9 s gives 27 comets, inside the cap of 30. The 8° cone, turned
            // -90° on X, points up through the pillar.
            m.duration = 0.9f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.4f, 0.7f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(5f, 9f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.8f, 1.4f);
            m.startColor = Color.white;
            m.maxParticles = 30;
            var e = ps.emission;
            e.enabled = true;
            e.rateOverTime = 30f;
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Cone;
            sh.angle = 8f;
            sh.radius = 0.4f;
            sh.rotation = new Vector3(-90f, 0f, 0f);
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.9f);
        }, Vector3.up * 0.2f);
        // Smoke sprays upward from 3 m, halfway up the 5.5 m pillar, 0.3 s in. The LordBlastD
        // sparks leave at 0.05 s with gravity 1.5, so they fall back.
        Spray(go, "FireSmoke", 0.3f, 1.2f, new Color(0.5f, 0.45f, 0.4f, MeteorFall),
            8, 2f, 2f, 0.5f, 0f, 3f, true);
        Spray(go, "LordBlastD", 0.05f, MeteorFall, new Color(1f, 0.7f, 0.4f, 1),
            8, 6f, 0.5f, 0.3f, 1.5f, 0.3f, true);
        // Light 2 m up with a 1.3 s fade, the longest of the Flash calls here.
        Flash(go, new Color(1f, 0.55f, 0.2f), 2f, 9f, 2.5f, 1.3f);
        FxBuilder.Register(go);
        return go;
    }

    // =====================================================================
    // FIRE WALL — a line of flames rising along the wall, sparks (pika)
    // above it and a warm light, for the wall's 16 s
    // =====================================================================
    private static void FireWallFx(GameObject go) {
        // The Fire Wall area visuals: one sound, three particle systems and a steady light for the
        // 16 s wall.
        Sound(go, "ef_firewall.wav", 1f);
        // The wall runs along local X. The 3.6 m length is the box width that both flame systems
        // and the sparks spawn in, so rotating the prefab turns the whole wall.
        float length = 3.6f;
        // FlameA emits 26 per second and FlameB 20. With 0.5–0.8 s lives, at most about 21 and 16
        // are alive, under the cap of 60.
        foreach (var (texture, rate) in new[] { ("FlameA", 26f), ("FlameB", 20f) })
            FxBuilder.Particles(go, texture, ps => {
                var m = ps.main;
                m.duration = 16f;
                m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.8f);
                m.startSpeed = 0f;
                m.startSize = new ParticleSystem.MinMaxCurve(1.1f, 1.6f);
                m.startColor = Color.white;
                m.maxParticles = 60;
                // Local simulation and local velocity keep the flames with the wall object as they
                // rise 1.6 m/s along its own up.
                m.simulationSpace = ParticleSystemSimulationSpace.Local;
                var e = ps.emission;
                e.enabled = true;
                e.rateOverTime = rate;
                var sh = ps.shape;
                sh.enabled = true;
                sh.shapeType = ParticleSystemShapeType.Box;
                sh.scale = new Vector3(length, 0.1f, 0.3f);
                var v = ps.velocityOverLifetime;
                v.enabled = true;
                v.space = ParticleSystemSimulationSpace.Local;
                v.x = new ParticleSystem.MinMaxCurve(0);
                v.y = new ParticleSystem.MinMaxCurve(1.6f);
                v.z = new ParticleSystem.MinMaxCurve(0);
                FxBuilder.Grow(ps, 0.7f, 1.1f);
                FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.9f);
            }, Vector3.up * MeteorFall);
        // The sparks spawn in a taller 0.5 m box 1 m up and fly out at 0.5–2 m/s.
        FxBuilder.Particles(go, "Pika", ps => {
            var m = ps.main;
            m.duration = 16f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 2f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.3f);
            m.startColor = new Color(1f, 0.8f, 0.4f);
            m.maxParticles = 40;
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            var e = ps.emission;
            e.enabled = true;
            e.rateOverTime = 15f;
            var sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Box;
            sh.scale = new Vector3(length, 0.5f, 0.3f);
            FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 1f);
        }, Vector3.up * 1f);
        // warm light along the wall
        var lightGo = new GameObject("Light");
        // Unlike the Flash helper, this light has no FadingLight, so it stays at full strength for
        // as long as the wall object exists.
        lightGo.transform.SetParent(go.transform, false);
        lightGo.transform.localPosition = Vector3.up * 1f;
        var light = lightGo.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, 0.55f, 0.2f);
        light.range = 7f;
        light.intensity = 1.6f;
    }

    // =====================================================================
    // STONE CURSE — three safe lines, stone chips thrown down and a round
    // sphere over the target
    // =====================================================================
    private static GameObject BuildStoneCurse(string name) {
        // Three flat SafeLine sprites start at frames 0, 8 and 16 (0, about 0.13 and 0.27 s), at
        // 0.2, 0.8 and 1.4 m, and each shrinks from scale 1.2 to 0.3. The StonePiece spray uses
        // speed -3, so chips start on a 1.5 m sphere about 0.9 m up and move inward, against the
        // sphere's outward direction. RoundSphere appears at frame 24 (0.4 s).
        var go = FxBuilder.Create(name, 1.2f);
        // three safe lines one after another, shrinking and rising
        foreach (var (frame, height) in new[] { (0, 0.2f), (8, 0.8f), (16, 1.4f) })
            FxBuilder.Flat(FxBuilder.Sprite(go, "SafeLine" + frame, frame, 40,
                Vector2.one * 2.4f, new Color(0.75f, 0.7f, 0.62f),
                new[] { (0f, 1.2f), (1f, 0.3f) },
                new[] { (0f, 0f), (0.2f, 0.8f), (1f, 0f) }, height));
        // stone chips thrown down from above
        Spray(go, "StonePiece", 0f, 0.7f, new Color(0.85f, 0.8f, 0.7f, 1f),
            10, -3f, 0.4f, 1.5f, 0f, 0.9f);
        // the round sphere scaling in and fading
        FxBuilder.Sprite(go, "RoundSphere", 24, 40, Vector2.one * 1.8f,
            new Color(0.8f, 0.75f, 0.65f), new[] { (0f, 0.5f), (1f, 1.1f) },
            new[] { (0f, 0.7f), (1f, 0f) }, 1f);
        FxBuilder.Register(go);
        return go;
    }

    // =====================================================================
    // SENSE — a star + a ring that expand and fade (the visuals; the
    // monster info is shown elsewhere)
    // =====================================================================
    private static GameObject BuildSense(string name) {
        // 1 s effect: a violet star for 40 frames and a ring for 30 frames, both at the root, with
        // the sound at volume 0.6.
        var go = FxBuilder.Create(name, 1.0f);
        Sound(go, "ef_sight.wav", MeteorFall);
        FxBuilder.Sprite(go, "StarSense", 0, 40, Vector2.one * 1.2f,
            new Color(0.75f, 0.65f, 1f), new[] { (0f, 0.4f), (0.3f, 1f), (1f, 1.2f) },
            new[] { (0f, 1f), (1f, 0f) }, 0f);
        FxBuilder.Sprite(go, "RingSense", 0, 30, Vector2.one * 1.6f,
            new Color(0.7f, MeteorFall, 1f), new[] { (0f, 0.3f), (1f, 1.3f) },
            new[] { (0f, 0.8f), (1f, 0f) }, 0f);
        FxBuilder.Register(go);
        return go;
    }

    // =====================================================================
    // ICE WALL BLOCK — the placed ice-wall prop: a solid, breakable block
    // living 60 s, weak to fire
    // =====================================================================
    private static GameObject BuildIceWallBlock(string name) {
        var go = FxBuilder.Create(name, 60f);
        // The layer is looked up by name at build time and applies to the root, which carries the
        // collider.
        go.layer = LayerMask.NameToLayer("static_solid");
        var col = go.AddComponent<BoxCollider>();
        col.size = new Vector3(1.2f, 2.2f, 0.9f);
        // 2.2 / 2 = 1.1 m up, so the 2.2 m tall box stands on the block's origin instead of
        // straddling it.
        col.center = Vector3.up * 2.2f / 2f;
        var destructible = go.AddComponent<Destructible>();
        // fire melts it clearly faster
        destructible.m_health = 200f;
        // The effect lists are set to new, empty EffectLists instead of being left unset.
        destructible.m_destroyedEffect = new EffectList();
        destructible.m_hitEffect = new EffectList();
        destructible.m_damages = new HitData.DamageModifiers { m_fire = HitData.DamageModifier.Weak };
        go.AddComponent<IceWallBlock>();
        FxBuilder.Register(go);
        return go;
    }

    // the Ice Wall block's look, one per cast tile: several freeze_ice
    // pieces in a row — the wall reads solid, never loose ice cubes
    public static void BuildIce(GameObject block) {
        // Returns without adding anything if FreezeVisuals cannot supply the ice mesh and
        // material, which leaves the block with no look.
        if (!FreezeVisuals.TryIce(out var mesh, out var mat)) return;
        var b = mesh.bounds;
        // Normalises the mesh to unit height as 1 / bounds height, with the height clamped at 0.01
        // so a flat mesh cannot divide by zero. For example, a mesh 0.5 tall gives unit = 2.
        float unit = 1f / Mathf.Max(0.01f, b.size.y);
        // per-block variety: the cluster is built once from here
        var rng = new System.Random(block.transform.position.GetHashCode());
        // R returns a value in [a, c) from a generator seeded with the block position's hash, so a
        // block at the same position gets the same cluster. The draws follow a fixed order, so
        // adding or reordering R calls changes every block's layout.
        float R(float a, float c) => (float)(a + rng.NextDouble() * (c - a));
        // the wall reads as a row of ice blocks along X, with varied
        // heights, leans and turns
        for (int i = 0; i < 4; i++) {
            // Each call adds four more children, so calling BuildIce twice on one block doubles
            // the pieces.
            var go = new GameObject("RO_Ice");
            go.transform.SetParent(block.transform, false);
            // u = (i − 1.5) × 1.2 gives -1.8, -0.6, 0.6 and 1.8; times 0.24 that places the pieces
            // at -0.432, -0.144, 0.144 and 0.432 m along X, plus up to ±0.08 m of jitter and up to
            // ±0.15 m in Z.
            float u = (i - 1.5f) * 1.2f;
            go.transform.localPosition = new Vector3(u * 0.24f + R(-0.08f, 0.08f), 0f, R(-0.15f, 0.15f));
            // Tilts up to ±12° on X and Z, with any turn about Y.
            go.transform.localRotation = Quaternion.Euler(R(-12f, 12f), R(0f, 360f), R(-12f, 12f));
            float scale = 2.2f * R(0.75f, 1.05f);
            // Height is 2.2 × (0.75 to 1.05) = 1.65–2.31 m, since unit normalises the mesh to 1,
            // and X and Z are 55 % of that. The 2.2 matches the collider height.
            go.transform.localScale = new Vector3(scale * unit * 0.55f, scale * unit, scale * unit * 0.55f);
            // sharedMesh and sharedMaterial let all pieces reuse the FreezeVisuals mesh and
            // material instead of per-renderer instances.
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }
    }

    // the ice melts where the line of fire is: brief snow and a shard puff
    public static void Melt(Vector3 at) => FreezeVisuals.ShatterAt(at + Vector3.up * 1.1f, 1.6f);
}
