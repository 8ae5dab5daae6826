/*
 * Builds and holds the one-shot and persistent particle effects for priest skills, and runs the
 * ground areas that heal or strike over time. Register defers Create through
 * VanillaPrefabs.WhenReady, and Create fills the public static prefab fields, so those fields stay
 * unset until that callback runs. The Sanctuary and Magnus area prefabs carry a PriestArea
 * component. PriestArea.Spawn instantiates one of them and stores the caster, value and level in
 * the instance's ZDO. On the owning peer, PriestArea.Update then reads those keys each frame to
 * pace heals or strikes until the area ends itself.
 */
using System;
using UnityEngine;
using Jotunn.Managers;

namespace RagnarokJobs.SkillSystem
{
    public static class PriestVisuals
    {
        private const string Snd = "data\\wav\\effect\\";

        /// <summary>
        /// Prefab templates filled by Create, and read elsewhere by skill code; PriestArea.Spawn
        /// and Strike read SanctuaryArea, MagnusArea and MagnusStrike from here.
        /// </summary>
        public static GameObject Impositio, Suffragium, Aspersio, Kyrie, KyrieBreak,
            Sacramenti, Magnificat, StatusRecovery, LexDivina, LexAeterna, LexAeternaHit, TurnUndead,
            Resurrection, SanctuaryArea, MagnusArea, MagnusStrike, FallenMark;

        private static readonly Color HolyWhite = new Color(1f, 0.97f, 0.85f, 0.95f);
        private static readonly Color Gold = new Color(1f, 0.85f, 0.4f, 0.9f);
        private static readonly Color KyrieBlue = new Color(0.6f, 0.85f, 1f, 0.75f);
        private static readonly Color MagnusBlue = new Color(0.55f, 0.75f, 1f, 0.9f);
        private static readonly Color LexViolet = new Color(0.7f, 0.45f, 1f, 0.9f);
        private static readonly Color LexRed = new Color(1f, 0.25f, 0.25f, 0.9f);

        /// <summary>
        /// Pairs of particle part name and texture file, handed to FxBuilder.ApplyRoTextures for
        /// every prefab from Get and for FallenMark.
        /// </summary>
        private static readonly (string part, string texture)[] RoTextures =
        {
            ("Cross", "=cross_old.bmp"), ("Feather", "feather.bmp"),
            ("RingRo", "ring_b.bmp"), ("Sphere", "round_sphere.bmp"),
            ("Wing", "priest_wing.bmp"), ("Halo", "priest_halo.bmp")
        };

        public static void Register()
        {
            VanillaPrefabs.WhenReady(Create);
        }

        private static void Create()
        {
            // Each effect goes through Get, so a prefab already known under that name is reused
            // instead of rebuilt. Materials and textures are still applied either way.
            Impositio = Get("RO_Fx_Impositio", BuildImpositio);
            Suffragium = Get("RO_Fx_Suffragium", BuildSuffragium);
            Aspersio = Get("RO_Fx_Aspersio", BuildAspersio);
            Kyrie = Get("RO_Fx_Kyrie", BuildKyrie);
            KyrieBreak = Get("RO_Fx_KyrieBreak", BuildKyrieBreak);
            Sacramenti = Get("RO_Fx_Sacramenti", BuildSacramenti);
            Magnificat = Get("RO_Fx_Magnificat", BuildMagnificat);
            StatusRecovery = Get("RO_Fx_StatusRecovery", BuildStatusRecovery);
            LexDivina = Get("RO_Fx_LexDivina", BuildLexDivina);
            LexAeterna = Get("RO_Fx_LexAeterna", BuildLexAeterna);
            LexAeternaHit = Get("RO_Fx_LexAeternaHit", BuildLexAeternaHit);
            TurnUndead = Get("RO_Fx_TurnUndead", BuildTurnUndead);
            Resurrection = Get("RO_Fx_Resurrection", BuildResurrection);
            SanctuaryArea = Get("RO_Fx_Sanctuary", BuildSanctuary);
            MagnusArea = Get("RO_Fx_Magnus", BuildMagnus);
            MagnusStrike = Get("RO_Fx_MagnusStrike", BuildMagnusStrike);
            // The area kind is set again here because Get may return an existing prefab rather
            // than one made by AreaPrefab, which would otherwise be the only place the kind is
            // assigned.
            if (SanctuaryArea)
                SanctuaryArea.GetComponent<PriestArea>().AreaKind = PriestArea.Kind.Sanctuary;
            if (MagnusArea)
                MagnusArea.GetComponent<PriestArea>().AreaKind = PriestArea.Kind.Magnus;
            // FallenMark skips Get and is built only once, on the first run, so a later call to
            // Create keeps the same object.
            if (!FallenMark)
                FallenMark = BuildFallenMark();

            // Requests each skill clip by full path up front, for example "priest_magnus" becomes
            // Snd + "priest_magnus.wav". The list includes "kyrie_guard" and "priest_benedictio",
            // which the builders below also use.
            foreach (var n in new[] { "priest_impositio", "priest_suffragium", "priest_aspersio",
                "priest_kyrie_eleison_a", "kyrie_guard", "priest_benedictio", "priest_magnificat",
                "priest_recovery", "priest_lexdivina", "priest_lexaeterna", "priest_turn_undead",
                "priest_resurrection", "priest_sanctuary", "priest_magnus" })
                RoClientAudio.Get(Snd + n + ".wav");
        }

        private static GameObject Get(string name, Func<string, GameObject> build)
        {
            // The build delegate runs only when no prefab by this name exists; each Build method
            // registers its own result with FxBuilder.Register.
            var prefab = VanillaPrefabs.Existing(name) ?? build(name);
            FxBuilder.ApplyMaterials(prefab);
            FxBuilder.ApplyRoTextures(prefab, RoTextures);
            return prefab;
        }

        private static void Sound(GameObject go, string file, float volume = 1f)
        {
            // Prefixes the shared sound folder and the .wav extension, so callers pass only the
            // bare clip name.
            AcolyteVisuals.AddSound(go, Snd + file + ".wav", volume);
        }

        private static GameObject BuildImpositio(string name)
        {
            // The second argument of FxBuilder.Create is passed per effect; for example,
            // KyrieBreak uses 1.5, Resurrection uses 4 and the areas use their run time plus a
            // margin.
            var go = FxBuilder.Create(name, 2.5f);
            AcolyteVisuals.Burst(go, "Glow", 0f, 0.9f, new Color(1f, 0.85f, 0.45f, 0.6f), 1, 0f, 2.4f, 0f, 1.2f, 0f, 1.3f);
            AcolyteVisuals.Column(go, "Star", Gold, 0.7f, 50, 1.2f, 0.5f, 1.8f, 0.25f);
            AcolyteVisuals.Burst(go, "Cross", 0f, 1.2f, new Color(1f, 0.85f, 0.4f, 1f), 1, 0f, 0.8f, 0f, 2.3f, 0f, 1f);
            AcolyteVisuals.GroundRing(go, "RingRo", Gold, 1.2f, 0.9f, 0f, 0.2f);
            AcolyteVisuals.Light(go, new Color(1f, 0.8f, 0.4f), 1f, 5f, 1.6f, 1.2f);
            Sound(go, "priest_impositio");
            FxBuilder.Register(go);
            return go;
        }

        private static GameObject BuildSuffragium(string name)
        {
            var go = FxBuilder.Create(name, 2.5f);
            AcolyteVisuals.Column(go, "Streak", new Color(0.5f, 0.8f, 1f, 0.85f), 0.6f, 60, 0.7f, 0.55f, 4f, 0.6f);
            AcolyteVisuals.Column(go, "Star", new Color(0.8f, 0.92f, 1f, 0.9f), 0.6f, 35, 1f, 0.6f, 1.6f, 0.2f);
            AcolyteVisuals.GroundRing(go, "Ring", new Color(0.55f, 0.8f, 1f, 0.8f), 1.1f, 0.8f, 0f, 0.2f);
            AcolyteVisuals.Light(go, new Color(0.5f, 0.75f, 1f), 1f, 5f, 1.5f, 1f);
            Sound(go, "priest_suffragium");
            FxBuilder.Register(go);
            return go;
        }

        private static GameObject BuildAspersio(string name)
        {
            var go = FxBuilder.Create(name, 2.5f);
            AcolyteVisuals.Burst(go, "Sphere", 0f, 0.8f, new Color(0.65f, 0.85f, 1f, 0.7f), 1, 0f, 1.6f, 0f, 2.6f, 0f, 1.3f);
            AcolyteVisuals.Burst(go, "Drop", 0.15f, 1f, new Color(0.7f, 0.9f, 1f, 0.9f), 40, 1.5f, 0.15f, 0.6f, 2.5f, 1.2f, 1f);
            AcolyteVisuals.Burst(go, "Star", 0.1f, 0.9f, HolyWhite, 20, 2f, 0.15f, 0.5f, 1.2f, 0f, 1f);
            AcolyteVisuals.Light(go, new Color(0.6f, 0.85f, 1f), 1.5f, 5f, 1.4f, 1.2f);
            Sound(go, "priest_aspersio");
            FxBuilder.Register(go);
            return go;
        }

        private static GameObject BuildKyrie(string name)
        {
            // Kyrie reuses the KyrieBlue field for both its sphere and ground ring so they match
            // the break effect below.
            var go = FxBuilder.Create(name, 2.5f);
            AcolyteVisuals.Burst(go, "Sphere", 0f, 1.4f, KyrieBlue, 1, 0f, 2.6f, 0f, 1f, 0f, 1.15f);
            AcolyteVisuals.Burst(go, "Glow", 0f, 1f, new Color(0.7f, 0.9f, 1f, 0.45f), 1, 0f, 3f, 0f, 1f, 0f, 1.2f);
            AcolyteVisuals.GroundRing(go, "RingRo", KyrieBlue, 1.4f, 1.2f, 0f, 0.2f);
            AcolyteVisuals.Burst(go, "Star", 0.1f, 1f, new Color(0.85f, 0.95f, 1f, 0.9f), 24, 1.2f, 0.18f, 1.2f, 1f, 0f, 1f);
            AcolyteVisuals.Light(go, new Color(0.6f, 0.85f, 1f), 1f, 5f, 1.6f, 1.4f);
            Sound(go, "priest_kyrie_eleison_a");
            FxBuilder.Register(go);
            return go;
        }

        private static GameObject BuildKyrieBreak(string name)
        {
            // Shorter-lived than the other one-shot effects and with its own sound clip.
            var go = FxBuilder.Create(name, 1.5f);
            AcolyteVisuals.Burst(go, "Shard", 0f, 0.6f, KyrieBlue, 30, 6f, 0.25f, 0.8f, 1f, 1f, 1f);
            AcolyteVisuals.Burst(go, "Flare", 0f, 0.3f, new Color(0.8f, 0.92f, 1f, 0.8f), 1, 0f, 2.6f, 0f, 1f, 0f, 1.4f);
            Sound(go, "kyrie_guard");
            FxBuilder.Register(go);
            return go;
        }

        private static GameObject BuildSacramenti(string name)
        {
            var go = FxBuilder.Create(name, 3.0f);
            AcolyteVisuals.Sign(go, "Cross", Color.white, 1.3f, 2.6f, 1.6f);
            AcolyteVisuals.GroundRing(go, "RingRo", new Color(0.85f, 0.9f, 1f, 0.85f), 5f, 1.5f, 0.1f, 0.05f);
            AcolyteVisuals.Column(go, "Feather", Color.white, 1f, 14, 1.8f, 2f, -0.6f, 0.3f, 2.8f);
            AcolyteVisuals.Light(go, new Color(0.85f, 0.9f, 1f), 2f, 10f, 1.6f, 1.8f);
            Sound(go, "priest_benedictio");
            FxBuilder.Register(go);
            return go;
        }

        private static GameObject BuildMagnificat(string name)
        {
            var go = FxBuilder.Create(name, 3.5f);
            AcolyteVisuals.GroundRing(go, "RingRo", Gold, 15f, 2f, 0f, 0.05f);
            AcolyteVisuals.GroundRing(go, "Ring", new Color(1f, 0.92f, 0.6f, 0.8f), 3f, 1.2f, 0f, 0.2f);
            AcolyteVisuals.Column(go, "Note", Gold, 1.5f, 30, 2f, 1.5f, 1.2f, 0.35f, 0.5f);
            AcolyteVisuals.Column(go, "Star", HolyWhite, 1.5f, 40, 1.6f, 2.5f, 1f, 0.2f, 0.2f);
            AcolyteVisuals.Light(go, new Color(1f, 0.85f, 0.5f), 2f, 14f, 1.8f, 2.4f);
            Sound(go, "priest_magnificat");
            FxBuilder.Register(go);
            return go;
        }

        private static GameObject BuildStatusRecovery(string name)
        {
            var go = FxBuilder.Create(name, 2f);
            AcolyteVisuals.Burst(go, "Sphere", 0f, 0.8f, new Color(0.75f, 1f, 0.85f, 0.75f), 1, 0f, 2.4f, 0f, 1f, 0f, 1.4f);
            AcolyteVisuals.Column(go, "Star", new Color(0.8f, 1f, 0.85f, 0.9f), 0.5f, 50, 1f, 0.5f, 2f, 0.2f);
            Sound(go, "priest_recovery");
            FxBuilder.Register(go);
            return go;
        }

        private static GameObject BuildLexDivina(string name)
        {
            var go = FxBuilder.Create(name, 2.5f);
            AcolyteVisuals.Sign(go, "Cross", LexViolet, 1f, 2.6f, 1.6f);
            AcolyteVisuals.Column(go, "Glow", new Color(0.5f, 0.3f, 0.9f, 0.55f), 0.6f, 30, 1f, 0.6f, -1.4f, 0.6f, 2.4f);
            AcolyteVisuals.GroundRing(go, "RingRo", LexViolet, 1.3f, 1.2f, 0f, 0.2f);
            Sound(go, "priest_lexdivina");
            FxBuilder.Register(go);
            return go;
        }

        private static GameObject BuildLexAeterna(string name)
        {
            var go = FxBuilder.Create(name, 2.5f);
            AcolyteVisuals.Sign(go, "Cross", LexRed, 1.1f, 2.6f, 1.8f);
            AcolyteVisuals.GroundRing(go, "RingRo", LexRed, 1.4f, 1.4f, 0f, 0.2f);
            AcolyteVisuals.Burst(go, "Star", 0f, 1f, new Color(1f, 0.5f, 0.45f, 0.9f), 20, 1.5f, 0.2f, 0.6f, 1.2f, 0f, 1f);
            Sound(go, "priest_lexaeterna");
            FxBuilder.Register(go);
            return go;
        }

        private static GameObject BuildLexAeternaHit(string name)
        {
            // No Sound call here, unlike most of the other builders in this class, so this effect
            // is silent.
            var go = FxBuilder.Create(name, 1.2f);
            AcolyteVisuals.Burst(go, "Flare", 0f, 0.35f, new Color(1f, 0.5f, 0.4f, 0.85f), 1, 0f, 2.4f, 0f, 0f, 0f, 1.5f);
            AcolyteVisuals.Burst(go, "Star", 0f, 0.6f, new Color(1f, 0.7f, 0.6f, 0.9f), 16, 3f, 0.18f, 0.2f, 0f, 0f, 1f);
            FxBuilder.Register(go);
            return go;
        }

        private static GameObject BuildTurnUndead(string name)
        {
            var go = FxBuilder.Create(name, 2.5f);
            AcolyteVisuals.Column(go, "Streak", HolyWhite, 0.4f, 80, 0.7f, 0.6f, 5f, 0.7f);
            AcolyteVisuals.Sign(go, "Cross", new Color(1f, 0.95f, 0.75f, 1f), 1.3f, 2.4f, 1.4f);
            AcolyteVisuals.Burst(go, "Flare", 0f, 0.4f, HolyWhite, 1, 0f, 3f, 0f, 1.2f, 0f, 1.4f);
            AcolyteVisuals.Light(go, new Color(1f, 0.95f, 0.8f), 1.5f, 7f, 2.2f, 1f);
            Sound(go, "priest_turn_undead");
            FxBuilder.Register(go);
            return go;
        }

        private static GameObject BuildResurrection(string name)
        {
            var go = FxBuilder.Create(name, 4f);
            AcolyteVisuals.Column(go, "Streak", new Color(1f, 0.95f, 0.8f, 0.85f), 1.5f, 50, 1.2f, 0.7f, 4f, 0.8f);
            // The two Sign calls pass two extra trailing arguments that the other Sign calls in
            // this class leave out.
            AcolyteVisuals.Sign(go, "Halo", Gold, 1.3f, 2.4f, 2.6f, 0.2f, 0.1f);
            AcolyteVisuals.Sign(go, "Wing", new Color(1f, 1f, 1f, 0.95f), 3.2f, 1.8f, 2.4f, 0.3f, 0.4f);
            AcolyteVisuals.Column(go, "Feather", Color.white, 1.8f, 20, 2f, 1.2f, -0.5f, 0.35f, 3f);
            AcolyteVisuals.GroundRing(go, "RingRo", Gold, 2f, 2f, 0f, 0.1f);
            AcolyteVisuals.Light(go, new Color(1f, 0.9f, 0.65f), 1.5f, 9f, 2.4f, 3f);
            Sound(go, "priest_resurrection");
            FxBuilder.Register(go);
            return go;
        }

        // ---------- persistent areas ----------

        private static GameObject AreaPrefab(string name, PriestArea.Kind kind, float lifetime)
        {
            // Creates the effect object with the given lifetime and attaches PriestArea with its
            // kind set. The caller still adds the visuals and registers the prefab.
            var go = FxBuilder.Create(name, lifetime);
            var area = go.AddComponent<PriestArea>();
            area.AreaKind = kind;
            return go;
        }

        // a flat, looping ground sprite for the area
        private static void GroundSprite(GameObject go, string name, Color color, float size, float duration, float spin = 0f)
        {
            // Emits one particle per second with a 2 second life and a cap of 4, so about two
            // copies overlap at a time and the sprite looks steady. Setting loop on the returned
            // main module keeps it emitting past duration. Unity module structs write through to
            // the particle system, so assigning through the local copy takes effect.
            var main = FxBuilder.Particles(go, name, p =>
            {
                var m = p.main;
                m.duration = duration;
                m.startLifetime = 2f; m.startSpeed = 0f;
                m.startSize = size;
                m.startColor = color;
                m.maxParticles = 4;
                var e = p.emission; e.rateOverTime = 1f;
                // The rotation module is enabled only for a non-zero spin. Sanctuary's ring turns
                // with +0.15 and Magnus's ring turns the other way with -0.2.
                if (spin != 0f)
                {
                    var rot = p.rotationOverLifetime; rot.enabled = true;
                    rot.z = spin;
                }
                FxBuilder.Flat(p);
                FxBuilder.Grow(p, 0.97f, 1.03f);
                FxBuilder.Fade(p, Color.white, Color.white, Color.white, color.a);
            }, Vector3.up * 0.1f).main;
            main.loop = true;
        }

        private static GameObject BuildSanctuary(string name)
        {
            // The prefab is sized from the level-10 Sanctuary duration plus one second. At run
            // time PriestArea.Update ends the area on its own timer from the stored level, by
            // calling SanctuarySeconds(level).
            var life = Priest.SanctuarySeconds(10);
            var go = AreaPrefab(name, PriestArea.Kind.Sanctuary, life + 1f);
            // A visual radius only; the heal range in Sanctify comes from Priest.SanctuaryRadius
            // instead.
            float radius = 3f;
            // RO's Sanctuary: the holy ground decal and an endlessly rising
            // ladder of feathers and golden/white light
            AcolyteVisuals.GroundRing(go, "RingRo", Gold, radius * 1.6f, 1.2f, 0f, 0.1f);
            GroundSprite(go, "RingRoGround", new Color(1f, 0.9f, 0.55f, 0.75f), radius * 2.1f, life, 0.15f);
            GroundSprite(go, "CrossGround", new Color(1f, 0.98f, 0.9f, 0.9f), radius * 1.8f, life, 0f);
            GroundSprite(go, "GlowGround", new Color(1f, 0.95f, 0.75f, 0.35f), radius * 2.4f, life, 0f);
            AcolyteVisuals.Column(go, "Feather", Color.white, life, 10, 2.6f, radius * 0.9f, 0.9f, 0.35f, 0.2f, true);
            AcolyteVisuals.Column(go, "Star", HolyWhite, life, 40, 1.8f, radius, 1.4f, 0.22f, 0.1f, true);
            AcolyteVisuals.Column(go, "Streak", new Color(1f, 0.92f, 0.7f, 0.55f), life, 8, 1.4f, radius * 0.85f, 2.4f, 0.6f, 0.1f, true);
            AcolyteVisuals.Column(go, "Wing", new Color(1f, 1f, 1f, 0.8f), life, 1.4f, 2.4f, radius * 0.7f, 0.8f, 1.6f, 0.4f, true);
            // The last Light argument is 0 here and in Magnus, while one-shot effects pass a
            // positive number.
            AcolyteVisuals.Light(go, new Color(1f, 0.92f, 0.65f), 1.5f, radius * 4f, 2.2f, 0f);
            Sound(go, "priest_sanctuary");
            FxBuilder.Register(go);
            return go;
        }

        private static GameObject BuildMagnus(string name)
        {
            // Fixed visual run time. Update ends a Magnus area at level + 1.2 seconds, so level 10
            // ends at 11.2 s, inside this 11.5 s and the prefab's 12 s lifetime.
            float seconds = 11.5f;
            var go = AreaPrefab(name, PriestArea.Kind.Magnus, seconds + 0.5f);
            // Visual radius only; Strike uses Priest.MagnusRadius to choose targets.
            float radius = 3.5f;
            // the blue Magnus circle on the ground, lit from above
            AcolyteVisuals.GroundRing(go, "RingRo", MagnusBlue, radius * 1.8f, 1.2f, 0f, 0.1f);
            GroundSprite(go, "CrossGround", new Color(0.75f, 0.88f, 1f, 0.95f), radius * 2.4f, seconds, 0f);
            GroundSprite(go, "RingRoGround", new Color(0.55f, 0.75f, 1f, 0.7f), radius * 2.3f, seconds, -0.2f);
            GroundSprite(go, "GlowGround", new Color(0.6f, 0.8f, 1f, 0.35f), radius * 2.8f, seconds, 0f);
            AcolyteVisuals.Column(go, "Star", new Color(0.8f, 0.9f, 1f, 0.9f), seconds, 50, 1.5f, radius, 2f, 0.22f, 0.1f, true);
            AcolyteVisuals.Light(go, new Color(0.55f, 0.75f, 1f), 2f, radius * 4f, 2.4f, 0f);
            Sound(go, "priest_magnus");
            FxBuilder.Register(go);
            return go;
        }

        // the blue streak + burst that the Magnus circle fires every second
        private static GameObject BuildMagnusStrike(string name)
        {
            // Spawned at the area's centre by PriestArea.Strike once per tick.
            var go = FxBuilder.Create(name, 2f);
            float radius = 3.5f;
            // the blue column of light that drops from the sky into the circle
            AcolyteVisuals.Column(go, "Streak", new Color(0.75f, 0.88f, 1f, 0.95f), 0.25f, 120, 0.5f, radius * 0.8f, -12f, 1.4f, height: 9f);
            AcolyteVisuals.Burst(go, "Flare", 0.15f, 0.4f, new Color(0.85f, 0.95f, 1f, 0.85f), 1, 0f, radius * 2.6f, 0f, 0.5f, 0f, 1.3f);
            AcolyteVisuals.Burst(go, "Star", 0.15f, 0.8f, HolyWhite, 40, 5f, 0.25f, radius * 0.7f, 0.3f, 0.4f, 1f);
            AcolyteVisuals.GroundRing(go, "Ring", new Color(0.7f, 0.85f, 1f, 0.8f), radius * 1.2f, 0.5f, 0.15f, 0.2f);
            AcolyteVisuals.Light(go, new Color(0.6f, 0.8f, 1f), 3f, radius * 5f, 3f, 0.6f);
            FxBuilder.Register(go);
            return go;
        }

        // RO's "Fallen": a soft golden halo over drifting feathers
        private static GameObject BuildFallenMark()
        {
            // Built inactive, so its particles and light don't play on this template itself.
            // DontDestroyOnLoad keeps it across scene loads. Unlike the Get path, it is never
            // passed to FxBuilder.Register, so it applies its materials and textures itself at the
            // end.
            var go = new GameObject("RO_FallenMark");
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            // The halo sits 1.2 units above the origin and loops with the same overlapping
            // one-per-second pattern as GroundSprite.
            var main = FxBuilder.Particles(go, "Halo", p =>
            {
                var m = p.main;
                m.duration = 1f; m.startLifetime = 2f; m.startSpeed = 0f;
                m.startSize = 0.9f; m.startColor = new Color(1f, 0.85f, 0.45f, 0.7f);
                m.maxParticles = 4;
                var e = p.emission; e.rateOverTime = 1f;
                FxBuilder.Fade(p, Color.white, Color.white, Color.white, 0.7f);
            }, Vector3.up * 1.2f).main;
            main.loop = true;
            AcolyteVisuals.Column(go, "Feather", new Color(1f, 1f, 1f, 0.7f), 1f, 2f, 2.5f, 0.6f, 0.4f, 0.25f, 0.2f, true);
            AcolyteVisuals.Light(go, new Color(1f, 0.85f, 0.55f), 1f, 3f, 0.8f, 0f);
            FxBuilder.ApplyMaterials(go);
            FxBuilder.ApplyRoTextures(go, RoTextures);
            return go;
        }
    }

    // ---------- persistent area component ----------

    public class PriestArea : MonoBehaviour
    {
        /// <summary>
        /// Chooses between healing ticks and strike ticks in Update; set on the prefab by
        /// AreaPrefab and again by Create.
        /// </summary>
        public enum Kind { Sanctuary, Magnus }
        public Kind AreaKind;

        /// <summary>
        /// ZDO keys shared by Spawn (writer) and by Caster and Update (readers), so every peer's
        /// instance sees the same caster, value and level.
        /// </summary>
        private const string ByKey = "RO_PA_By";
        private const string ValueKey = "RO_PA_Val";
        private const string LevelKey = "RO_PA_Lv";

        private ZNetView _nview;
        /// <summary>
        /// Local Time.time at Awake. Every tick and end time is measured from this, not from a
        /// synced clock.
        /// </summary>
        private float _start;
        /// <summary>
        /// Number of heals or strikes already done. It lets the while loops in Update catch up
        /// several ticks after a long frame without repeating one.
        /// </summary>
        private int _ticks;
        private Player _caster;
        private bool _ended;
        /// <summary>
        /// The most recent Sanctuary spawned from this peer, used to end it when a new one is cast.
        /// </summary>
        private static PriestArea _sanctuary;

        public static void Spawn(Kind kind, Player caster, Vector3 spot, float value, int level)
        {
            // Returns quietly if Create has not run yet or the area prefab is missing.
            var prefab = kind == Kind.Sanctuary ? PriestVisuals.SanctuaryArea : PriestVisuals.MagnusArea;
            // Ending the previous Sanctuary only marks it ended and destroys it if this peer owns
            // it.
            if (!prefab) return;
            // only one Sanctuary at a time
            if (kind == Kind.Sanctuary && _sanctuary) _sanctuary.End();
            var go = UnityEngine.Object.Instantiate(prefab, spot, Quaternion.identity);
            var zdo = go.GetComponent<ZNetView>()?.GetZDO();
            // Without a ZDO the caster, value and level cannot be stored, so Spawn stops before
            // recording the instance as the current Sanctuary.
            if (zdo == null) return;
            // The caster is stored as a ZDOID rather than a reference, and Caster() resolves it
            // again on whichever peer runs Update.
            zdo.Set(ByKey, caster.GetZDOID());
            zdo.Set(ValueKey, value);
            zdo.Set(LevelKey, level);
            if (kind == Kind.Sanctuary)
                _sanctuary = go.GetComponent<PriestArea>();
        }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _start = Time.time;
        }

        private Player Caster()
        {
            // Cached after the first successful lookup. While the lookup fails, it is retried
            // every frame, and it yields null if ZNetScene is absent or the instance is not found.
            if (_caster) return _caster;
            var go = ZNetScene.instance ? ZNetScene.instance.FindInstance(_nview.GetZDO().GetZDOID(ByKey)) : null;
            _caster = go ? go.GetComponent<Player>() : null;
            return _caster;
        }

        private void End()
        {
            // Guarded so repeated calls, such as the End from Spawn and then from Update, do
            // nothing after the first. Non-owners only set the flag, which stops their Update, and
            // leave destruction to the owner.
            if (_ended) return;
            _ended = true;
            if (_nview && _nview.IsValid() && _nview.IsOwner())
                _nview.Destroy();
        }

        private void Update()
        {
            // Only the owner of a valid, not yet ended object runs ticks, so heals and strikes
            // happen once across all peers.
            if (_ended || _nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;
            var zdo = _nview.GetZDO();
            // A missing or zero level is raised to 1, so a Magnus area still gets one strike and
            // ends at 2.2 s.
            int level = Mathf.Max(1, zdo.GetInt(LevelKey, 0));
            float value = zdo.GetFloat(ValueKey, 0f);
            var caster = Caster();
            float elapsed = Time.time - _start;

            // Gives the caster lookup a 2 second grace period. If the caster never resolves, the
            // area ends without ticking.
            if (caster == null)
            {
                if (elapsed > 2f) End();
                return;
            }

            if (AreaKind == Kind.Sanctuary)
            {
                // The end check comes before the tick loop, so a frame that jumps past the end
                // time ends the area without firing the ticks it skipped. Otherwise, ticks fall at
                // 0.5, 1.5, 2.5 s and so on. If SanctuarySeconds(level) were 5, there would be 5
                // heals, and the area would end at 5 s.
                if (elapsed >= Priest.SanctuarySeconds(level)) { End(); return; }
                // a heal every second
                while (_ticks < Priest.SanctuarySeconds(level) && elapsed >= 0.5f + _ticks)
                {
                    // Counting up before the call keeps the loop condition moving even if Sanctify
                    // does nothing.
                    _ticks++;
                    Sanctify(caster, value);
                }
            }
            else
            {
                // Magnus lasts level + 1.2 seconds, with strikes at 0.4, 1.4, 2.4 s and so on,
                // capped at level strikes. For example, level 3 strikes three times and ends at
                // 4.2 s.
                if (elapsed >= level + 1.2f) { End(); return; }
                // one strike per second, one per level
                while (_ticks < level && elapsed >= 0.4f + _ticks * 1f)
                {
                    _ticks++;
                    Strike(caster, value);
                }
            }
        }

        private void Sanctify(Player caster, float heal)
        {
            // A character counts as inside when it is within 4 units vertically and, on the ground
            // plane, within this radius plus its own radius. With a radius of 3 and a character
            // radius of 0.5, that means 3.5 units.
            float radius = Priest.SanctuaryRadius;
            foreach (var c in Character.GetAllCharacters())
            {
                // Skips missing, dead or unnetworked characters before any distance math.
                if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid())
                    continue;
                var d = c.transform.position - transform.position;
                if (Mathf.Abs(d.y) > 4f) continue;
                d.y = 0f;
                if (d.magnitude > radius + c.GetRadius()) continue;
                if (c is Player p)
                {
                    // Players marked Fallen, or already at full health, are not healed. A player
                    // can also be a caster's enemy, but that case never reaches the unholy branch
                    // below.
                    if (!Fallen.IsFallen(p) && p.GetHealth() < p.GetMaxHealth())
                        p.Heal(heal, true);
                }
                else if (c.IsTamed())
                {
                    // Tamed creatures are healed like players, with no Fallen check.
                    if (c.GetHealth() < c.GetMaxHealth())
                        c.Heal(heal, true);
                }
                else if (Acolyte.IsUnholy(c) && BaseAI.IsEnemy(caster, c) && heal > 0f)
                {
                    // Untamed non-players are hit only when unholy, hostile to the caster and the
                    // heal value is positive. The heal amount times Priest.SanctuaryUndead becomes
                    // spirit damage, and other creatures are left alone.
                    Wizard.HitWithPush(caster, c, new HitData.DamageTypes { m_spirit = heal * Priest.SanctuaryUndead },
                        SkillDamage.HolyMarker, transform.position, 30f, Skills.SkillType.BloodMagic);
                }
            }
        }

        private void Strike(Player caster, float damage)
        {
            // The strike visual plays on every tick, even when damage is zero or negative and no
            // hit follows.
            FxBuilder.Spawn(PriestVisuals.MagnusStrike, transform.position, default(Quaternion));
            if (damage <= 0f) return;
            float radius = Priest.MagnusRadius;
            foreach (var c in Wizard.EnemiesNear(caster, transform.position, radius))
            {
                // Unholy targets take the full value and others take half, so a value of 40 deals
                // 40 spirit damage to an unholy target and 20 to any other.
                float amount = Acolyte.IsUnholy(c) ? damage : damage * 0.5f;
                SkillAttacks.SendHit(caster, c, new HitData.DamageTypes { m_spirit = amount },
                    Skills.SkillType.BloodMagic, SkillDamage.HolyMarker);
            }
        }
    }
}
