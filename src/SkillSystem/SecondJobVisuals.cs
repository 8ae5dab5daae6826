/*
 * Builds four skill impact effects at run time and exposes them as static GameObjects, plus an
 * EffectList wrapper for the bowling one. Register defers Create to VanillaPrefabs.WhenReady.
 * Create fetches each effect through Get, which reuses a prefab found under that name or calls the
 * matching Build method, and in both cases applies materials and the per-skill texture table. Each
 * Build method makes a root with FxBuilder.Create, hangs particle children on it through
 * FxBuilder.Particles with lambdas that set Unity's particle modules, and ends with
 * FxBuilder.Register. The helpers Snow, Ring and Alpha hold the repeated module setup, and the
 * four GameObject properties stay null until Create has run.
 */
using UnityEngine;

namespace RagnarokJobs.SkillSystem {
    /// <summary>
    /// The effects for the 2nd job skills, built at run time once the vanilla prefabs are ready
    /// and registered through FxBuilder.
    /// </summary>
    public static class SecondJobVisuals {
        /// <summary>
        /// Set only by Create, so this and the three properties below read null until
        /// VanillaPrefabs reports ready; nothing else assigns them.
        /// </summary>
        public static GameObject BowlingHit { get; private set; }
        public static GameObject SonicBlow { get; private set; }
        public static GameObject StormGust { get; private set; }
        public static GameObject BlitzHit { get; private set; }
        /// <summary>The impact one as an effect list; empty before the prefab exists.</summary>
        public static EffectList BowlingHitEffect => Effect(BowlingHit);

        /// <summary>The sounds for the effects, loaded once in Create.</summary>
        public const string BowlingSound = "data\\wav\\effect\\knight_bowling_bash.wav";
        public const string SonicBlowSound = "data\\wav\\effect\\assasin_sonicblow.wav";
        public const string StormGustSound = "data\\wav\\effect\\wizard_stormgust.wav";
        public const string BlitzSound = "data\\wav\\effect\\hunter_blitzbeat.wav";

        /// <summary>The effects are built once the vanilla prefabs are ready.</summary>
        public static void Register() {
            // Create is handed over as a callback rather than called here, so calling Register
            // early only queues the build, and the properties stay unset until the callback runs.
            VanillaPrefabs.WhenReady(Create);
        }

        private static void Create() {
            // Each name passed here is also the name the build method gives its root through
            // FxBuilder.Create, so the lookup in Get and the freshly built object share one name.
            BowlingHit = Get("RO_Fx_BowlingBash", BuildBowling, BowlingTextures);
            SonicBlow = Get("RO_Fx_SonicBlow", BuildSonicBlow, SonicTextures);
            StormGust = Get("RO_Fx_StormGust", BuildStormGust, StormTextures);
            BlitzHit = Get("RO_Fx_BlitzHit", BuildBlitzHit, BlitzTextures);
            // The returned clips are discarded: the loop is run only for the load itself, ahead of
            // any effect that uses these paths.
            foreach (string path in new[] { BowlingSound, SonicBlowSound, StormGustSound, BlitzSound }) {
                RoClientAudio.Get(path);
            }
        }

        /// <summary>The vanilla prefab under this name when one exists, otherwise a freshly
        /// built effect.</summary>
        private static GameObject Get(string name, System.Func<string, GameObject> build, (string emitter, string file)[] roTextures) {
            // When VanillaPrefabs already has a prefab under this name, the builder is skipped
            // entirely, and that build method's own FxBuilder.Register call never happens for it.
            GameObject prefab = VanillaPrefabs.Existing(name) ?? build(name);
            // Materials and textures are applied on both branches, so a prefab found by name is
            // dressed the same way as a freshly built one.
            FxBuilder.ApplyMaterials(prefab);
            // All four callers in Create pass a table, but a null table just skips the texture
            // step and keeps the materials from the line above.
            if (roTextures != null) {
                FxBuilder.ApplyRoTextures(prefab, roTextures);
            }
            return prefab;
        }

        /// <summary>
        /// Builds a new EffectList on every call, so each read of BowlingHitEffect gets its own
        /// instance. The test uses Unity's object truthiness, which is false for null and for
        /// destroyed objects, and either case yields an empty prefab array rather than an entry
        /// without a prefab.
        /// </summary>
        private static EffectList Effect(GameObject prefab) {
            return new EffectList {
                m_effectPrefabs = prefab ? new[] { new EffectList.EffectData { m_prefab = prefab, m_enabled = true } } : new EffectList.EffectData[0]
            };
        }

        // The bowling bash impact: six waves at fixed angles and an expanding ring.
        private static GameObject BuildBowling(string name) {
            GameObject prefab = FxBuilder.Create(name, 1f);
            prefab.AddComponent<RoSound>().Path = BowlingSound;
            // Six single-particle emitters at paired opposite angles (45/225, -45/135, 0/180) form
            // three lines through the centre.
            float[] angles = { 45f, 225f, -45f, 135f, 0f, 180f };
            for (int i = 0; i < angles.Length; i++) {
                // Copies the angle into a loop-scoped local so each lambda captures its own value;
                // capturing i would bind all six lambdas to one variable that ends at 6 and would
                // index past the array if they ran after the loop.
                float angle = angles[i];
                FxBuilder.Particles(prefab, "Wave" + i, ps => {
                    ParticleSystem.MainModule main = ps.main;
                    main.duration = 0.1f;
                    main.startLifetime = 0.25f;
                    main.startSpeed = 0f;
                    main.startSize3D = true;
                    main.startSizeX = 1.92f;
                    main.startSizeY = 0.96f;
                    // startRotation is in radians, hence the conversion; 45° becomes about 0.785.
                    main.startRotation = angle * Mathf.Deg2Rad;
                    main.maxParticles = 1;
                    FxBuilder.Burst(ps, 1, 0f);
                    ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
                    size.enabled = true;
                    size.separateAxes = true;
                    // With separate axes the width multiplier runs linearly from 1 to 2.2, so the
                    // 1.92 start width reaches about 4.22 by the end of the 0.25 s life.
                    size.x = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 2.2f));
                    // The height multiplier drops to 0.3 at half life and 0.06 at the end, taking
                    // the 0.96 start height to about 0.29 and then 0.06, so each wave widens while
                    // it flattens.
                    size.y = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.5f, 0.3f), new Keyframe(1f, 0.06f)));
                    // Alpha is 0.6 at birth, 0.28 at half life and 0 at death, on plain white.
                    Alpha(ps, new Color(1f, 1f, 1f), 0.6f, 0.28f, 0f);
                });
            }
            // The ring, growing from a third of its size while it fades.
            FxBuilder.Particles(prefab, "Ring", ps => {
                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.1f;
                main.startLifetime = 0.3f;
                main.startSpeed = 0f;
                main.startSize = 3f;
                main.maxParticles = 1;
                FxBuilder.Burst(ps, 1, 0f);
                FxBuilder.Grow(ps, 0.3f, 1);
                FxBuilder.Fade(ps, new Color(0.95f, 0.95f, 1f), new Color(0.8f, 0.85f, 1f), new Color(0.7f, 0.75f, 0.95f), 0.6f);
            });
            FxBuilder.Register(prefab);
            return prefab;
        }

        // The sonic blow: two seals, two red marks, five streaks and an icy burst.
        private static GameObject BuildSonicBlow(string name) {
            GameObject prefab = FxBuilder.Create(name, 1.2f);
            prefab.AddComponent<RoSound>().Path = SonicBlowSound;
            Color red = new(1f, 0f, 0f);
            // The seals, white turning red as they fade.
            for (int i = 0; i < 2; i++) {
                // i * 4 is integer arithmetic before the float division, giving delays of 0 and
                // 4/60 ≈ 0.067 s, so the second seal starts four frames at 60 fps after the first.
                float delay = i * 4 / 60f;
                FxBuilder.Particles(prefab, "Seal" + i, ps => {
                    ParticleSystem.MainModule main = ps.main;
                    main.duration = 0.1f;
                    main.startDelay = delay;
                    main.startLifetime = 0.3f;
                    main.startSpeed = 0f;
                    main.startSize = 3.072f;
                    main.maxParticles = 1;
                    FxBuilder.Burst(ps, 1, 0f);
                    ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
                    size.enabled = true;
                    // The size shrinks to 0.6 of 3.072 (about 1.84) by 45% of the 0.3 s life and
                    // then holds there.
                    size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.45f, 0.6f), new Keyframe(1, 0.6f)));
                    ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
                    fade.enabled = true;
                    Gradient gradient = new();
                    // Colour and alpha both hold until 45%: white at alpha 0.8, then blending
                    // toward red while alpha falls to 0, so the red only shows as the seal fades.
                    gradient.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 0.45f), new GradientColorKey(red, 1f) },
                        new[] { new GradientAlphaKey(0.8f, 0f), new GradientAlphaKey(0.8f, 0.45f), new GradientAlphaKey(0f, 1f) });
                    fade.color = gradient;
                });
            }
            // The marks, after the seals.
            for (int i = 0; i < 2; i++) {
                // Delays of 8/60 ≈ 0.133 s and 12/60 = 0.2 s start the marks after both seals have
                // begun.
                float delay = (8 + (i * 4)) / 60f;
                FxBuilder.Particles(prefab, "Mark" + i, ps => {
                    ParticleSystem.MainModule main = ps.main;
                    main.duration = 0.1f;
                    main.startDelay = delay;
                    // 25/60 ≈ 0.417 s; the alpha below rises from 0.2 to a peak of 0.8 at 85% of
                    // that time and drops to 0 in the last 15%.
                    main.startLifetime = 25f / 60f;
                    main.startSpeed = 0f;
                    main.startSize = 1.536f;
                    main.maxParticles = 1;
                    FxBuilder.Burst(ps, 1, 0f);
                    FxBuilder.Grow(ps, 1f, 0.5f);
                    ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
                    fade.enabled = true;
                    Gradient gradient = new();
                    gradient.SetKeys(
                        new[] { new GradientColorKey(red, 0f), new GradientColorKey(red, 1f) },
                        new[] { new GradientAlphaKey(0.2f, 0f), new GradientAlphaKey(0.8f, 0.85f), new GradientAlphaKey(0f, 1f) });
                    fade.color = gradient;
                });
            }
            // The streaks: five pieces of lens_b at fixed angles, thinning and stretching as they fade.
            Color slash = new(0.52f, 0.52f, 1f);
            // All five emitters are delayed 0.3 s so they fire together after the marks, at angles
            // spread unevenly around the circle.
            float[] angles = { -50f, 20f, 100f, 160f, 230f };
            for (int i = 0; i < angles.Length; i++) {
                // Loop-scoped copy for the lambda, as with the bowling waves.
                float angle = angles[i];
                FxBuilder.Particles(prefab, "Streak" + i, ps => {
                    ParticleSystem.MainModule main = ps.main;
                    main.duration = 0.1f;
                    main.startDelay = 0.3f;
                    main.startLifetime = 0.25f;
                    main.startSpeed = 0f;
                    main.startSize3D = true;
                    // The start width is 0.24; the X curve thins it to 0.2 of that (0.048) while
                    // the Y curve stretches 0.684 to about 1.92 over 0.25 s.
                    main.startSizeX = 0.8f * 0.3f;
                    main.startSizeY = 0.684f;
                    main.startRotation = angle * Mathf.Deg2Rad;
                    main.maxParticles = 1;
                    FxBuilder.Burst(ps, 1, 0f);
                    ParticleSystem.SizeOverLifetimeModule size = ps.sizeOverLifetime;
                    size.enabled = true;
                    size.separateAxes = true;
                    size.x = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.2f));
                    size.y = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 2.8f));
                    Alpha(ps, slash, 0.8f, 0.5f, 0f);
                });
            }
            // The burst: three pieces of freeze_ice_part, each randomly turned and quickly growing.
            Color ice = new(0.62f, 0.65f, 0.96f);
            // Frame numbers at 60 fps give delays of 0.3, 0.35 and about 0.417 s, so with a 0.25 s
            // life the last piece ends near 0.667 s. The number also goes into the emitter name,
            // such as Burst18.
            int[] frames = { 18, 21, 25 };
            for (int i = 0; i < frames.Length; i++) {
                int frame = frames[i];
                FxBuilder.Particles(prefab, "Burst" + frame, ps => {
                    ParticleSystem.MainModule main = ps.main;
                    main.duration = 0.1f;
                    main.startDelay = frame / 60f;
                    main.startLifetime = 0.25f;
                    main.startSpeed = 0f;
                    main.startSize = 0.672f;
                    // Random.value is read while this setup runs and stored as a constant start
                    // rotation, so the angle is fixed per emitter in the built prefab rather than
                    // drawn for each spawn.
                    main.startRotation = Random.value * Mathf.PI * 2;
                    main.maxParticles = 1;
                    FxBuilder.Burst(ps, 1, 0f);
                    FxBuilder.Grow(ps, 1f, 4.928571f);
                    Alpha(ps, ice, 0.8f, 0.4f, 0f);
                });
            }
            FxBuilder.Register(prefab);
            return prefab;
        }

        // The blitz beat impact: a warm flash and a burst of dark feathers.
        private static GameObject BuildBlitzHit(string name) {
            GameObject prefab = FxBuilder.Create(name, 1.2f);
            FxBuilder.Particles(prefab, "Flash", ps => {
                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.1f;
                main.startLifetime = 0.2f;
                main.startSpeed = 0f;
                main.startSize = 1.2f;
                main.maxParticles = 1;
                FxBuilder.Burst(ps, 1, 0f);
                FxBuilder.Grow(ps, 0.5f, 1.2f);
                FxBuilder.Fade(ps, new Color(1f, 1f, 1f), new Color(1f, 0.95f, 0.8f), new Color(1f, 0.9f, 0.6f), 0.9f);
            });
            // The feathers: six, thrown out of a small sphere and falling slowly.
            FxBuilder.Particles(prefab, "Feather", ps => {
                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.1f;
                // Lifetime, speed, size and rotation are each drawn between two constants per
                // particle, so the six feathers differ from one another.
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1f);
                main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.6f);
                main.startSize = new ParticleSystem.MinMaxCurve(0.18f, 0.3f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0, 2 * Mathf.PI);
                main.startColor = new Color(0.22f, 0.22f, 0.27f);
                // A quarter of normal gravity pulls the feathers down gently.
                main.gravityModifier = 0.25f;
                // Room for ten, while the burst below emits six.
                main.maxParticles = 10;
                FxBuilder.Burst(ps, 6, 0f);
                FxBuilder.Sphere(ps, 0.2f);
                ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
                rot.enabled = true;
                // The spin rate is drawn per particle between -4 and 4 rad/s, so feathers turn
                // both ways.
                rot.z = new ParticleSystem.MinMaxCurve(-4f, 4f);
                ParticleSystem.LimitVelocityOverLifetimeModule limit = ps.limitVelocityOverLifetime;
                limit.enabled = true;
                // Speeds above 1 are cut by 20% of the excess each step; the start speeds of
                // 1.2–2.6 are all above it, so every feather brakes toward 1 soon after leaving
                // the sphere.
                limit.dampen = 0.2f;
                limit.limit = 1f;
                Alpha(ps, Color.white, 1f, 0.9f, 0f);
            });
            FxBuilder.Register(prefab);
            return prefab;
        }

        // The storm gust: two snow rings, drifting flakes, a haze, a ground swirl, a ring of
        // wind, the face overhead and a cold light.
        private static GameObject BuildStormGust(string name) {
            // The snow, flake and haze emitters and the light's Duration share a 4.2 s window, and
            // the one-shot layers below are timed inside it.
            GameObject prefab = FxBuilder.Create(name, 5.4f);
            prefab.AddComponent<RoSound>().Path = StormGustSound;
            prefab.AddComponent<StormGustArea>();
            // Radius of the storm circle used by the flakes, haze, swirl and ring of wind; the
            // snow rings use their own 4.25 radius inside Snow.
            const float radius = 5f;
            // The two snow rings differ in rate (14 vs 12 per second), size range, orbit speed
            // (1.8 vs 2.4) and height (0.5 vs 1.8), which layers them into a lower and an upper
            // band.
            Snow(prefab, "SnowA", 4.2f, 14f, new ParticleSystem.MinMaxCurve(2.4f, 3.4f), 0.75f, 1.8f, 0.5f);
            Snow(prefab, "SnowB", 4.2f, 12f, new ParticleSystem.MinMaxCurve(1.8f, 2.8f), 0.75f, 2.4f, 1.8f);
            FxBuilder.Particles(prefab, "Flake", ps => {
                ParticleSystem.MainModule main = ps.main;
                main.duration = 4.2f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.9f, 1.4f);
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.16f);
                main.startColor = new Color(0.92f, 0.96f, 1f);
                // At 160 per second and at most 1.4 s each, about 224 flakes can be alive at once,
                // under the cap of 400.
                main.maxParticles = 400;
                // Local space keeps emitted particles moving with the prefab, to match the local
                // velocity space below.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = true;
                emission.rateOverTime = 160f;
                Ring(ps, radius, 3.5f);
                ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.Local;
                // orbitalY spins the flakes around the emitter's vertical axis at 3.2 rad/s, while
                // the negative radial value pulls them slowly inward.
                velocity.orbitalY = new ParticleSystem.MinMaxCurve(3.2f);
                velocity.radial = new ParticleSystem.MinMaxCurve(-0.4f);
                velocity.y = new ParticleSystem.MinMaxCurve(-0.6f, 0.6f);
                // x and z are set as two-constant curves of zero because Unity needs the three
                // linear velocity axes in one curve mode, and y here uses two constants.
                velocity.x = new ParticleSystem.MinMaxCurve(0f, 0f);
                velocity.z = new ParticleSystem.MinMaxCurve(0f, 0f);
                Alpha(ps, new Color(1f, 1f, 1f), 0.9f, 0.9f, 0f);
            }, Vector3.up * 0.3f);
            FxBuilder.Particles(prefab, "Haze", ps => {
                ParticleSystem.MainModule main = ps.main;
                main.duration = 4.2f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.6f, 2.4f);
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(4f, 6f);
                main.startRotation = new ParticleSystem.MinMaxCurve(0, 2 * Mathf.PI);
                main.startColor = new Color(0.8f, 0.88f, 1f);
                // Three per second with lives up to 2.4 s keeps at most about eight haze puffs,
                // within the cap of 20.
                main.maxParticles = 20;
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = true;
                emission.rateOverTime = 3f;
                // The haze is spread over 60% of the radius (3 units) with a thickness of 1.5.
                Ring(ps, radius * 0.6f, 1.5f);
                Alpha(ps, new Color(1f, 1f, 1f), 0.4f, 0.35f, 0f);
            }, Vector3.up * 1.2f);
            // The swirl on the ground, turning slowly while it grows across the circle.
            FxBuilder.Particles(prefab, "SwirlGround", ps => {
                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.1f;
                // Starts at 20/60 ≈ 0.333 s and lives 175/60 ≈ 2.917 s, so it ends near 3.25 s.
                main.startDelay = 20f / 60f;
                main.startLifetime = 175f / 60f;
                main.startSpeed = 0f;
                // 11 units across, which is 10% wider than the 10-unit circle.
                main.startSize = radius * 2.2f;
                main.maxParticles = 1;
                main.startColor = new Color(0.85f, 0.92f, 1f);
                FxBuilder.Burst(ps, 1, 0f);
                FxBuilder.Flat(ps);
                FxBuilder.Grow(ps, 0.35f, 1f);
                ParticleSystem.RotationOverLifetimeModule rotation = ps.rotationOverLifetime;
                rotation.enabled = true;
                // -200°/s converted to radians; over the 2.917 s life that adds up to about 583°,
                // roughly 1.6 turns.
                rotation.z = new ParticleSystem.MinMaxCurve(-200 * Mathf.Deg2Rad);
                Alpha(ps, new Color(1f, 1f, 1f), 0.55f, 0.5f, 0f);
            }, Vector3.up * 0.15f);
            // The ring of wind, flat over the circle.
            FxBuilder.Particles(prefab, "RingWind", ps => {
                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.1f;
                // Starts at 11/60 ≈ 0.183 s, before the swirl, and spans exactly the 10-unit
                // diameter.
                main.startDelay = 11f / 60f;
                main.startLifetime = 0.6f;
                main.startSpeed = 0f;
                main.startSize = radius * 2f;
                main.maxParticles = 1;
                main.startColor = new Color(0.8f, 0.9f, 1f);
                FxBuilder.Burst(ps, 1, 0f);
                FxBuilder.Flat(ps);
                FxBuilder.Grow(ps, 0.2f, 1f);
                Alpha(ps, Color.white, 0.7f, 0.4f, 0f);
            }, Vector3.up * 0.3f);
            // The face above the circle, fading in and out over the storm.
            FxBuilder.Particles(prefab, "Face", ps => {
                ParticleSystem.MainModule main = ps.main;
                main.duration = 0.1f;
                // Appears at 35/60 ≈ 0.583 s and lives 203/60 ≈ 3.383 s, ending near 3.97 s, just
                // inside the 4.2 s window.
                main.startDelay = 35f / 60f;
                main.startLifetime = 203f / 60f;
                main.startSpeed = 0f;
                main.startSize = 3.2f;
                main.startColor = new Color(0.85f, 0.92f, 1f);
                main.maxParticles = 1;
                FxBuilder.Burst(ps, 1, 0f);
                FxBuilder.Grow(ps, 0.9f, 1.15f);
                ParticleSystem.ColorOverLifetimeModule tint = ps.colorOverLifetime;
                tint.enabled = true;
                Gradient gradient = new();
                // Alpha rises from 0 to 0.45 over the first 20%, holds until 75% and then fades
                // out, so the face never shows above 0.45.
                gradient.SetKeys(
                    new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(0.45f, 0.2f), new GradientAlphaKey(0.45f, 0.75f), new GradientAlphaKey(0f, 1f) });
                tint.color = gradient;
            }, Vector3.up * 3.2f);
            // A plain child object carries the light; SetParent with false keeps its local
            // transform, so the 2-unit offset below is relative to the effect root.
            GameObject light = new("Light");
            light.transform.SetParent(prefab.transform, false);
            light.transform.localPosition = Vector3.up * 2f;
            Light source = light.AddComponent<Light>();
            source.type = LightType.Point;
            source.color = new Color(0.6f, 0.8f, 1f);
            source.range = 12f;
            source.intensity = 1.5f;
            // The Duration matches the 4.2 s emission window of the snow, flake and haze emitters.
            light.AddComponent<FadingLight>().Duration = 4.2f;
            FxBuilder.Register(prefab);
            return prefab;
        }

        // A ring of snow around the circle, orbiting and sinking slowly.
        private static void Snow(GameObject go, string name, float duration, float rate, ParticleSystem.MinMaxCurve size, float alpha, float orbit, float height) {
            // All snow rings share a start delay of 0.15 s, lives of 1.4–2 s, a random start
            // rotation and a cap of 80. Only duration, rate, size, alpha, orbit speed and height
            // come from the caller, and the height is passed as the offset argument to
            // FxBuilder.Particles.
            FxBuilder.Particles(go, name, ps => {
                ParticleSystem.MainModule main = ps.main;
                main.duration = duration;
                main.startDelay = 0.15f;
                main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2f);
                main.startSpeed = 0f;
                main.startSize = size;
                main.startRotation = new ParticleSystem.MinMaxCurve(0, 2 * Mathf.PI);
                main.maxParticles = 80;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = true;
                emission.rateOverTime = rate;
                // Snow always uses radius 4.25 and thickness 1.5, which gives a random position
                // offset of 0.75.
                Ring(ps, 4.25f, 1.5f);
                ParticleSystem.VelocityOverLifetimeModule velocity = ps.velocityOverLifetime;
                velocity.enabled = true;
                velocity.space = ParticleSystemSimulationSpace.Local;
                velocity.orbitalY = new ParticleSystem.MinMaxCurve(orbit);
                velocity.radial = new ParticleSystem.MinMaxCurve(-0.3f);
                velocity.x = new ParticleSystem.MinMaxCurve(0f);
                // All three axes use single constants here, keeping them in one curve mode, just
                // as the flakes use two-constant curves on all three.
                velocity.y = new ParticleSystem.MinMaxCurve(-0.3f);
                velocity.z = new ParticleSystem.MinMaxCurve(0f);
                ParticleSystem.RotationOverLifetimeModule rot = ps.rotationOverLifetime;
                rot.enabled = true;
                // A constant spin of π rad/s, half a turn per second.
                rot.z = new ParticleSystem.MinMaxCurve(Mathf.PI);
                ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
                fade.enabled = true;
                Gradient gradient = new();
                // Alpha fades in to the caller's value by 15%, holds to 70% and then fades out;
                // with alpha 0.75 and a 2 s life it is at full strength from 0.3 s to 1.4 s.
                gradient.SetKeys(
                    new[] { new GradientColorKey(new Color(1f, 1f, 1f), 0f), new GradientColorKey(new Color(1f, 1f, 1f), 1f) },
                    new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(alpha, 0.15f), new GradientAlphaKey(alpha, 0.7f), new GradientAlphaKey(0f, 1f) });
                fade.color = gradient;
            }, Vector3.up * height);
        }

        // Emits over a horizontal circle of the given radius; the thickness scales the shape
        // and spreads the positions.
        private static void Ring(ParticleSystem ps, float radius, float thickness) {
            // The module is a handle whose property writes go straight to the particle system, so
            // it need not be assigned back.
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = radius;
            // A radius thickness of 1 emits from the whole disc area, not only from its edge.
            shape.radiusThickness = 1;
            // Unity's circle shape lies in its local XY plane, and the 90° turn about X lays it
            // flat.
            shape.rotation = new Vector3(90, 0, 0);
            shape.scale = new Vector3(1f, 1f, thickness);
            // Half the thickness becomes the random position offset: 1.5 gives 0.75, and the
            // flakes' 3.5 gives 1.75.
            shape.randomPositionAmount = thickness * 0.5f;
        }

        #region Material & Color branches
        // A fixed color with its alpha keyed at the start, middle and end of the lifetime.
        static private void Alpha(ParticleSystem ps, Color color, float a, float b, float c) {
            // Replaces any colour-over-lifetime gradient already on the system, so whichever setup
            // is called last decides the gradient.
            ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new();
            // The colour stays fixed and only alpha changes, linearly between keys; with 0.8, 0.5
            // and 0 alpha is 0.8 at birth, 0.5 at half life, 0 at death and about 0.65 at a
            // quarter.
            gradient.SetKeys(
                new[] { new GradientColorKey(color, 0f), new GradientColorKey(color, 1f) },
                new[] { new GradientAlphaKey(a, 0f), new GradientAlphaKey(b, 0.5f), new GradientAlphaKey(c, 1f) });
            fade.color = gradient;
        }
        #endregion Material & Color branches

        #region Per-skill RO source (see FxBuilder.ApplyRoTextures)
        // shockwave_c for the waves.
        private static readonly (string, string)[] BowlingTextures = { ("Wave", "shockwave_c.bmp") };
        // myul_a for the seals, myul_b for the marks, lens_b for the streaks, freeze_ice_part for the burst.
        private static readonly (string, string)[] SonicTextures = { ("Seal", "myul_a.bmp"), ("Mark", "myul_b.bmp"), ("Streak", "lens_b.bmp"), ("Burst", "freeze_ice_part.bmp") };
        // snow_a and snow_b for the snow rings, puyan for the haze, twirl_soft for the ground
        // swirl, storm_god for the face, shockwave_d for the ring of wind.
        private static readonly (string, string)[] StormTextures = { ("SnowA", "snow_a.bmp"), ("SnowB", "snow_b.bmp"), ("Haze", "puyan.bmp"), ("SwirlGround", "twirl_soft.bmp"), ("Face", "storm_god.bmp"), ("RingWind", "shockwave_d.bmp") };
        // feather for the feathers.
        private static readonly (string, string)[] BlitzTextures = { ("Feather", "feather.bmp") };
        #endregion Per-skill RO source
    }
}
