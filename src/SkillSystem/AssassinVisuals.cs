/*
 * Builds the particle prefabs for a set of assassin skill effects and exposes them through public
 * static fields. Register hands Create to VanillaPrefabs.WhenReady, and Create fills each field
 * through Get. Get reuses a prefab that VanillaPrefabs.Existing finds under the name, or else
 * calls the matching Build method, then applies materials and textures to whichever it got. Each
 * Build method makes a root with FxBuilder.Create, attaches a RoSound through Sound, layers
 * particle systems through Burst, Skulls or FxBuilder directly, and ends with FxBuilder.Register.
 * The fields stay null until Create has run.
 */
using System;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    // ------------------------------------------------------------------
    //  Assassin arsenal visuals
    // ------------------------------------------------------------------
    public static class AssassinVisuals
    {
        /// <summary>
        /// Prefix that Sound puts before any path without a backslash.
        /// </summary>
        private const string Snd = "data\\wav\\effect\\";
        /// <summary>
        /// Channels given as 0–255 values divided by 255, so red 228/255 is about 0.894.
        /// </summary>
        private static readonly Color Violet = new Color(228f / 255f, 162f / 255f, 251f / 255f);
        /// <summary>
        /// Only used scaled inside Skulls, where blue times 1.3 goes past 1.0 (about 1.23).
        /// </summary>
        private static readonly Color SkullBlue = new Color(88f / 255f, 131f / 255f, 241f / 255f);
        /// <summary>
        /// Null until Create has run; each holds the prefab Get returned for its name.
        /// </summary>
        public static GameObject Grimtooth, EnchantPoison, PoisonReact, ReactHit, Cloak, DualWield, VenomDust;

        public static void Register() => VanillaPrefabs.WhenReady(Create);

        /// <summary>
        /// Pairs of particle-system name and texture file. The names match systems created below
        /// (SkullA–C, ZigRing, InvenomRing, Mist); Streak, Star, Dust and Swirl have no entry here.
        /// </summary>
        private static readonly (string, string)[] Textures =
        {
            ("SkullA", "=ghost01_pix.bmp"), ("SkullB", "=ghost02_pix.bmp"), ("SkullC", "=ghost03_pix.bmp"),
            ("ZigRing", "ring_zigzag.bmp"), ("InvenomRing", "invenom_ring.bmp"), ("Mist", "smoke2.bmp"),
        };

        private static void Create()
        {
            // Each call either reuses an existing prefab or builds one, and the result is stored
            // even when it was found rather than built.
            Grimtooth = Get("RO_Fx_Grimtooth", BuildGrimtooth);
            EnchantPoison = Get("RO_Fx_EnchantPoison", BuildEnchantPoison);
            PoisonReact = Get("RO_Fx_PoisonReact", BuildPoisonReact);
            ReactHit = Get("RO_Fx_PoisonReactHit", BuildReactHit);
            Cloak = Get("RO_Fx_Cloak", BuildCloak);
            DualWield = Get("RO_Fx_DualWield", BuildDualWield);
            VenomDust = Get("RO_Area_VenomDust", BuildVenomDust);
            // Requests each of the four skill sounds by full path and discards the result. The
            // katar attack sound is not in this list.
            foreach (var w in new[] { "assasin_venomdust.wav", "assasin_poisonreact.wav", "assasin_enchantpoison.wav", "assasin_cloaking.wav" })
                RoClientAudio.Get(Snd + w);
        }

        private static GameObject Get(string name, Func<string, GameObject> build)
        {
            // The builder runs only when Existing returns null, so a found prefab gets no new
            // particles or sound, only the material and texture passes below.
            var go = VanillaPrefabs.Existing(name) ?? build(name);
            FxBuilder.ApplyMaterials(go);
            FxBuilder.ApplyRoTextures(go, Textures);
            // Applied to every prefab Get returns, not only Venom Dust, together with the same
            // Textures list: a linear 0→1 curve over three frames at 24.
            FxBuilder.ApplyRoTextureSheet(go, "VenomChurn", new[] { "quagmire_a.bmp", "quagmire_b.bmp", "quagmire_c.bmp" }, AnimationCurve.Linear(0f, 0f, 1f, 1f), 24);
            return go;
        }

        // --- sound attached to the effect ----
        private static void Sound(GameObject go, string path, float volume = 1.0f)
        {
            var snd = go.AddComponent<RoSound>();
            // Any backslash marks a full path: "data\\wav\\_attack_katar.wav" is kept as is, while
            // "assasin_cloaking.wav" becomes Snd + "assasin_cloaking.wav".
            snd.Path = path.Contains("\\") ? path : Snd + path;
            snd.Volume = volume;
        }

        // --- a soft flash-and-linger light ------------
        private static void Light(GameObject go, Color color, float height, float range, float intensity, float duration)
        {
            // The light sits on a child object raised by height, so the FadingLight works on that
            // child and not on the effect root.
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

        // --- a single burst of particles, each growing and fading out --
        private static ParticleSystem Burst(GameObject go, string name, float delay, float life, Color color,
            short count, float speed, float size, float radius, float height, float gravity = 0f, float grow = 1f)
        {
            return FxBuilder.Particles(go, name, ps =>
            {
                // A 0.1 s duration with a burst makes one emission; delay shifts it in time.
                var main = ps.main; main.duration = 0.1f; main.startDelay = delay;
                // Each start value ranges from a fraction of the given one up to it: life 0.5
                // gives 0.35–0.5 s, speed 2.5 gives 1.25–2.5, size 0.2 gives 0.14–0.2. Rotation
                // spans a full turn in radians.
                main.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
                main.startSpeed = new ParticleSystem.MinMaxCurve(speed * 0.5f, speed);
                main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = color; main.gravityModifier = gravity;
                // The cap equals the burst count, so the whole burst always fits.
                main.maxParticles = count;
                FxBuilder.Burst(ps, count); FxBuilder.Sphere(ps, radius);
                FxBuilder.Grow(ps, 1.0f, grow);
                FxBuilder.Fade(ps, Color.white, Color.white, Color.white, color.a);
            }, Vector3.up * height);
        }

        // --- a cone of skull-like wraiths drifting up and fading --------------------------------------
        private static void Skulls(GameObject go, float duration, float rate, float radius, float size, float delay = 0f)
        {
            // Three separate systems, one per skull texture, so the total rate is three times
            // rate.
            foreach (var name in new[] { "SkullA", "SkullB", "SkullC" })
            {
                FxBuilder.Particles(go, name, ps =>
                {
                    var main = ps.main; main.duration = duration; main.startDelay = delay;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.3f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
                    main.startSize = new ParticleSystem.MinMaxCurve(size * 0.7f, size);
                    main.startRotation = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
                    // With an alpha of 0.85, the scaled blue is about 1.23, above 1.0.
                    main.startColor = new Color(SkullBlue.r * 1.6f, SkullBlue.g * 1.6f, SkullBlue.b * 1.3f, 0.85f);
                    // At most 1.3 s of life, a rate of 2.5 keeps about three alive, well under
                    // this cap of 30.
                    main.maxParticles = 30;
                    var em = ps.emission; em.enabled = true; em.rateOverTime = rate;
                    FxBuilder.Circle(ps, radius);
                    // Tips the circle emitter -90° about X after FxBuilder.Circle has set it up.
                    var sh = ps.shape; sh.rotation = new Vector3(-90f, 0f, 0f);
                    var noise = ps.noise; noise.enabled = true; noise.strength = 0.4f; noise.frequency = 0.8f;
                    FxBuilder.Grow(ps, 0.6f, 1.2f);
                    var col = ps.colorOverLifetime; col.enabled = true;
                    var skullGrad = new Gradient();
                    // Alpha rises from 0 to full by 25% of life, drops to 0.6 by 70% and reaches 0
                    // at the end.
                    skullGrad.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0.6f, 0.7f), new GradientAlphaKey(0f, 1f) });
                    col.color = skullGrad;
                }, Vector3.up * 0.4f);
            }
        }

        // --- Venom Dust: a violet ground cloud where the target stands, skulls fading up ---------------
        private static GameObject BuildVenomDust(string name)
        {
            // The churn particles live 25 s, and the mist and skulls emit for 25 s; 26 here is one
            // second more.
            var go = FxBuilder.Create(name, 26f);
            go.AddComponent<VenomDustArea>();
            Sound(go, "assasin_venomdust.wav");
            float radius = 2.0f;
            FxBuilder.Particles(go, "VenomChurn", ps =>
            {
                var main = ps.main; main.duration = 0.1f; main.startLifetime = 25f; main.startSpeed = 0f;
                // With radius 2 each sprite is 2.6–3.2 wide, on a circle of radius 1.1, so the six
                // overlap into one patch.
                main.startSize = new ParticleSystem.MinMaxCurve(radius * 1.3f, radius * 1.6f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = Violet; main.maxParticles = 6;
                FxBuilder.Burst(ps, 6); FxBuilder.Circle(ps, radius * 0.55f); FxBuilder.Flat(ps);
                var rot = ps.rotationOverLifetime; rot.enabled = true;
                // A slow random spin of up to 0.3 rad/s either way keeps the still cloud moving.
                rot.z = new ParticleSystem.MinMaxCurve(-0.3f, 0.3f);
                var col = ps.colorOverLifetime; col.enabled = true;
                var flashGrad = new Gradient();
                flashGrad.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.85f, 0.02f), new GradientAlphaKey(0.85f, 0.97f), new GradientAlphaKey(0f, 1f) });
                col.color = flashGrad;
            }, Vector3.up * 0.25f);
            // a violet mist rising through the cloud's lifetime
            FxBuilder.Particles(go, "Mist", ps =>
            {
                var main = ps.main; main.duration = 25f; main.startLifetime = new ParticleSystem.MinMaxCurve(2.0f, 3.0f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(0.05f, 0.2f);
                main.startSize = new ParticleSystem.MinMaxCurve(1.2f, 2.0f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startColor = new Color(0.75f, 0.45f, 0.95f, 0.5f); main.maxParticles = 40;
                // Eight per second at 2–3 s of life keeps about 16–24 puffs alive, under the cap
                // of 40.
                var em = ps.emission; em.enabled = true; em.rateOverTime = 8f;
                FxBuilder.Circle(ps, radius * 0.8f);
                FxBuilder.Grow(ps, 0.7f, 1.3f);
                FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.5f);
            }, Vector3.up * 0.6f);
            Skulls(go, 25f, 2.5f, radius * 0.8f, 0.7f);
            FxBuilder.Register(go); return go;
        }

        // --- dual wield stance — katar attack sound with a streak and sparkles ---
        private static GameObject BuildDualWield(string name)
        {
            var go = FxBuilder.Create(name, 1.0f);
            Sound(go, "data\\wav\\_attack_katar.wav", 0.7f);
            // Two still streaks, speed 0 and size 1.4, with 0.4 as grow, next to ten stars thrown
            // at up to 2.5 after a 0.02 s delay.
            Burst(go, "Streak", 0f, 0.30f, new Color(0.9f, 0.95f, 1f, 1f), 2, 0f, 1.4f, 0.4f, 1.1f, 0f, 0.4f);
            Burst(go, "Star", 0.02f, 0.50f, new Color(0.9f, 0.95f, 1f, 1f), 10, 2.5f, 0.2f, 0.4f, 1.1f, 0f, 1f);
            FxBuilder.Register(go); return go;
        }

        // --- Poison Reaction — violet rings + mist --
        private static GameObject BuildPoisonReact(string name)
        {
            var go = FxBuilder.Create(name, 2.0f);
            Sound(go, "assasin_poisonreact.wav");
            // Pairs of delay in seconds and scale: a wide ring first, then a smaller one 0.12 s
            // later.
            foreach (var (d, scale) in new[] { (0f, 2.6f), (0.12f, 1.8f) })
            {
                // The delay goes to Sprite as sixtieths: 0.12 × 60 = 7.2 rounds to 7, and 0 stays
                // 0.
                var ps = FxBuilder.Sprite(go, "ZigRing", Mathf.RoundToInt(d * 60), 90, Vector2.one * scale, new Color(0.85f, 0.55f, 1f),
                    new[] { (0f, 0.4f), (0.15f, 1f), (1f, 1.1f) }, new[] { (0f, 0f), (0.1f, 1f), (0.7f, 0.8f), (1f, 0f) }, 0.12f);
                FxBuilder.Flat(ps);
                // Constant spin of 2.5 rad/s on both rings.
                var rot = ps.rotationOverLifetime; rot.enabled = true; rot.z = 2.5f;
            }
            Burst(go, "Mist", 0f, 1.0f, new Color(0.7f, 0.4f, 0.9f, 0.5f), 6, 0.6f, 1.0f, 0.5f, 0.6f, 0f, 1.5f);
            FxBuilder.Register(go); return go;
        }

        // --- Poison React's hit flash (the invenom ring sprite on the target) ----
        private static GameObject BuildReactHit(string name)
        {
            var go = FxBuilder.Create(name, 1.0f);
            // The scale curve grows from 0.3 to 1.2 while alpha falls from 1 to 0. Unlike the
            // other ring sprites, this one is not passed to Flat.
            FxBuilder.Sprite(go, "InvenomRing", 0, 30, Vector2.one * 1.8f, new Color(0.85f, 0.5f, 1f),
                new[] { (0f, 0.3f), (1f, 1.20f) }, new[] { (0f, 1f), (1f, 0f) }, 0f);
            // a violet spark kicked off the struck target
            Burst(go, "Star", 0f, 0.5f, new Color(0.9f, 0.6f, 1f, 1f), 10, 4, 0.25f, 0.1f, 0f, 0f, 1f);
            FxBuilder.Register(go); return go;
        }

        // --- Enchant Poison — violet ring + mist + sparkles -------
        private static GameObject BuildEnchantPoison(string name)
        {
            var go = FxBuilder.Create(name, 1.8f);
            Sound(go, "assasin_enchantpoison.wav");
            // Sprite's result goes straight to Flat. Its scale curve runs from 1.2 down to 0.4, so
            // this ring closes inward.
            FxBuilder.Flat(FxBuilder.Sprite(go, "InvenomRing", 0, 50, Vector2.one * 2.6f, new Color(0.8f, 0.45f, 1f),
                new[] { (0f, 1.2f), (1f, 0.4f) }, new[] { (0f, 0f), (0.2f, 1f), (1f, 0f) }, 0.10f));
            FxBuilder.Particles(go, "Mist", ps =>
            {
                var main = ps.main; main.duration = 0.8f; main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.0f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.0f, 2.0f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.4f, 0.7f); main.startColor = new Color(0.7f, 0.4f, 1f, 0.7f);
                main.maxParticles = 30;
                // Thirty per second over 0.8 s emits about 24, within the cap of 30.
                var em = ps.emission; em.enabled = true; em.rateOverTime = 30f;
                FxBuilder.Circle(ps, 0.5f); var sh = ps.shape; sh.rotation = new Vector3(-90f, 0f, 0f);
                FxBuilder.Grow(ps, 1.0f, 0.4f);
                FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 0.7f);
            }, Vector3.up * 0.2f);
            // Delayed 0.3 s so the sparkles follow the ring and mist.
            Burst(go, "Star", 0.3f, 0.7f, new Color(0.95f, 0.75f, 1f, 1f), 8, 1.5f, 0.2f, 0.4f, 1.2f, 0f, 1f);
            FxBuilder.Register(go); return go;
        }

        // --- Cloaking — a translucent smoke gather --------
        private static GameObject BuildCloak(string name)
        {
            var go = FxBuilder.Create(name, 1.2f);
            Sound(go, "assasin_cloaking.wav");
            // Radius 0 and speed 0 stack both Swirl particles on one point 1 unit up, large (2.2)
            // with 0.3 as grow.
            Burst(go, "Swirl", 0f, 0.6f, new Color(0.35f, 0.3f, 0.45f, 0.8f), 2, 0f, 2.2f, 0f, 1f, 0f, 0.3f);
            Burst(go, "Mist", 0f, 0.8f, new Color(0.3f, 0.28f, 0.38f, 0.6f), 8, 1.2f, 0.8f, 0.4f, 0.8f, 0f, 1.4f);
            FxBuilder.Register(go); return go;
        }

        // --- Grimtooth — the katar strike ----------------------------------
        private static GameObject BuildGrimtooth(string name)
        {
            var go = FxBuilder.Create(name, 1.2f);
            Sound(go, "data\\wav\\_attack_katar.wav");
            // crimson streaks that shoot up and fall off over their lifetime
            var streak = FxBuilder.Particles(go, "Streak", ps =>
            {
                // Speed 0 keeps each streak where it spawns on the 0.9-radius circle; only its
                // size changes.
                var main = ps.main; main.duration = 0.1f; main.startLifetime = 0.45f; main.startSpeed = 0f;
                main.startSize3D = true;
                main.startSizeX = new ParticleSystem.MinMaxCurve(0.50f, 0.8f);
                // Width and height are set apart so the streaks are tall and narrow.
                main.startSizeY = new ParticleSystem.MinMaxCurve(1.4f, 2.2f);
                main.startSizeZ = 1f;
                main.startRotation = new ParticleSystem.MinMaxCurve(-0.35f, 0.35f);
                main.startColor = new Color(0.75f, 0.2f, 0.25f, 1f);
                main.maxParticles = 7;
                FxBuilder.Burst(ps, 7); FxBuilder.Circle(ps, 0.9f);
                var size = ps.sizeOverLifetime; size.enabled = true; size.separateAxes = true;
                size.x = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 1f));
                // Height starts at 0, overshoots to 1.1 at 15%, settles at 1 by 30% and shrinks to
                // 0 by the end, while width stays at 1.
                size.y = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.15f, 1.1f), new Keyframe(0.3f, 1f), new Keyframe(1f, 0f)));
                FxBuilder.Fade(ps, Color.white, Color.white, Color.white, 1f);
            }, Vector3.up * 0.6f);
            // Vertical billboards face the camera but stay upright, which keeps the tall streaks
            // standing.
            streak.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.VerticalBillboard; // upright
            // Brownish dust a moment after the streaks, low at 0.2, with 1.6 as grow.
            Burst(go, "Dust", 0.02f, 0.7f, new Color(0.45f, 0.4f, 0.35f, 0.7f), 8, 1.5f, 0.9f, 0.5f, 0.2f, 0f, 1.6f);
            FxBuilder.Register(go); return go;
        }
    }
}
