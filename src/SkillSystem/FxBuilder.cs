/*
 * Makes short-lived network prefabs for skill effects and fills them with one-shot particle
 * systems. Create makes the timed prefab, Particles and Sprite add emitters that the small helpers
 * configure, and Register hands the finished prefab to Jotunn. Materials are chosen afterwards by
 * the name prefix of each emitter. ApplyMaterials uses five procedurally drawn 64x64 textures,
 * while ApplyRoTextures and ApplyRoTextureSheet load client effect textures through
 * RoClientTexture. Generated materials live in static fields and client ones in a dictionary, so
 * each is made once and shared by every effect.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>
    /// Builds skill FX as particle systems, textured either with small generated
    /// shapes (glow, ring, star, swirl, streak) or with the Ragnarok client's own
    /// effect textures (data\texture\effect).
    /// </summary>
    public static class FxBuilder
    {
        /// <summary>
        /// Built together on the first ApplyMaterials call; a null _glow means they are not built
        /// yet.
        /// </summary>
        private static Material _glow, _ring, _star, _swirl, _streak;
        private static Texture2D _ringTexture;
        /// <summary>
        /// Keyed by the map entry's file string, including its '=' marker, or by 'sheet:' plus the
        /// joined frame list, so the same file in both modes gets two materials.
        /// </summary>
        private static readonly Dictionary<string, Material> RoMaterials = new Dictionary<string, Material>();

        public static GameObject Create(string name, float lifetime)
        {
            GameObject go = Jotunn.Managers.PrefabManager.Instance.CreateEmptyPrefab(name, true);
            // Removes the collider and mesh parts, leaving an empty carrier for particle children.
            Object.DestroyImmediate(go.GetComponent<Collider>(), true);
            Object.DestroyImmediate(go.GetComponent<MeshRenderer>(), true);
            Object.DestroyImmediate(go.GetComponent<MeshFilter>(), true);
            go.GetComponent<ZNetView>().m_persistent = false;
            // The timer starts when each spawned copy wakes, so every instance removes itself
            // lifetime seconds after spawning.
            var timed = go.AddComponent<TimedDestruction>();
            timed.m_timeout = lifetime;
            timed.m_triggerOnAwake = true;
            return go;
        }

        public static void Register(GameObject go)
        {
            Jotunn.Managers.PrefabManager.Instance.AddPrefab(new Jotunn.Entities.CustomPrefab(go, false));
        }

        public static void Spawn(GameObject prefab, Vector3 pos, Quaternion rot = default(Quaternion))
        {
            // default(Quaternion) is all zeros, which is not a valid rotation, so an omitted rot
            // becomes identity; a null prefab spawns nothing.
            if (prefab)
                UnityEngine.Object.Instantiate(prefab, pos, rot.Equals(default(Quaternion)) ? Quaternion.identity : rot);
        }

        /// <summary>
        /// A bare particle system child of the effect, without emission or shape until
        /// `setup` configures it; plays once on awake.
        /// </summary>
        public static ParticleSystem Particles(GameObject parent, string name, Action<ParticleSystem> setup, Vector3 offset = default(Vector3))
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = offset;
            var ps = go.AddComponent<ParticleSystem>();
            // Stopped and cleared so nothing plays while setup runs.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // No rate-based emission and no shape by default; setup must add a burst or a rate for
            // anything to appear.
            var em = ps.emission; em.rateOverTime = 0f;
            var sh = ps.shape; sh.enabled = false;
            setup(ps);
            var main = ps.main;
            // Set after setup, so every emitter plays once on awake whatever setup chose.
            main.playOnAwake = true;
            main.loop = false;
            return ps;
        }

        /// <summary>
        /// A single billboard particle that starts after `startFrame` and lives `frames`
        /// steps (60 per second), scaled and faded key by key.
        /// </summary>
        public static ParticleSystem Sprite(GameObject go, string name, int startFrame, int frames,
            Vector2 size, Color colour, (float, float)[] sizeKeys,
            (float, float)[] alphaKeys, float height, float x = 0f)
        {
            return Particles(go, name, ps =>
            {
                ParticleSystem.MainModule m = ps.main;
                m.duration = 0.1f;
                // Frames are 1/60 s: startFrame 30 with frames 45 waits 0.5 s, then shows the
                // sprite for 0.75 s.
                m.startDelay = startFrame / 60f;
                m.startLifetime = frames / 60f;
                m.startSpeed = 0f;
                m.startSize3D = true;
                m.startSizeX = size.x;
                m.startSizeY = size.y;
                m.startSizeZ = 1f;
                m.startColor = colour;
                m.maxParticles = 1;
                Burst(ps, 1);
                var c = new AnimationCurve();
                // sizeKeys are (time, size) pairs over the 0..1 lifetime, used as the whole curve
                // with multiplier 1.
                foreach ((float t, float v) in sizeKeys)
                    c.AddKey(t, v);
                ParticleSystem.SizeOverLifetimeModule sol = ps.sizeOverLifetime;
                sol.enabled = true;
                sol.size = new ParticleSystem.MinMaxCurve(1f, c);
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                var gak = new GradientAlphaKey[alphaKeys.Length];
                for (int i = 0; i < alphaKeys.Length; i++)
                    gak[i] = new GradientAlphaKey(alphaKeys[i].Item2, alphaKeys[i].Item1);
                var grad = new Gradient();
                // White colour keys leave the tint to startColor; only alpha changes over life.
                grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) }, gak);
                col.color = grad;
            }, new Vector3(x, height, 0f));
        }

        /// <summary>One burst: `count` particles spawned at `time` s.</summary>
        public static void Burst(ParticleSystem ps, short count, float time = 0f)
        {
            ParticleSystem.EmissionModule em = ps.emission;
            em.enabled = true;
            // Replaces any earlier bursts, so only the last call counts.
            em.SetBursts(new[] { new ParticleSystem.Burst(time, count) });
        }

        public static void Sphere(ParticleSystem ps, float radius)
        {
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = radius;
        }

        public static void Circle(ParticleSystem ps, float radius)
        {
            ParticleSystem.ShapeModule sh = ps.shape;
            sh.enabled = true;
            sh.shapeType = ParticleSystemShapeType.Circle; // in the XZ plane: a ring on the ground
            sh.radius = radius;
            sh.rotation = new Vector3(90f, 0f, 0f);        // shaped in XY, turned to XZ
        }

        /// <summary>Spawn colour -> mid -> end over lifetime, with optional overall alpha.</summary>
        public static void Fade(ParticleSystem ps, Color a, Color b, Color c, float alpha = 1f)
        {
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            // Colour shifts from a to b by 45% of life and to c at the end; alpha drops to 80% at
            // 40% of life, then to zero, e.g. alpha 0.6 gives 0.6, 0.48, 0.
            grad.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, 0.45f), new GradientColorKey(c, 1f) },
                new[] { new GradientAlphaKey(alpha, 0f), new GradientAlphaKey(alpha * 0.8f, 0.4f), new GradientAlphaKey(0f, 1f) });
            col.color = grad;
        }

        public static void Grow(ParticleSystem ps, float from, float to)
        {
            ParticleSystem.SizeOverLifetimeModule so = ps.sizeOverLifetime;
            so.enabled = true;
            // Linear size multiplier over life, e.g. from 0.5 to 2 makes a particle four times its
            // spawn size at death.
            so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, from, 1f, to));
        }

        /// <summary>Lay the quad flat and make it face up like a rune on the ground.</summary>
        public static void Flat(ParticleSystem ps)
        {
            ps.GetComponent<ParticleSystemRenderer>().renderMode = ParticleSystemRenderMode.HorizontalBillboard;
        }

        /// <summary>
        /// Made on first read and then reused; it is a separate texture from the one in the ring
        /// material.
        /// </summary>
        public static Texture2D RingTexture => _ringTexture != null
            ? _ringTexture : _ringTexture = Texture("RO_Ring", Ring);

        public static void ApplyMaterials(GameObject fx)
        {
            // All five materials are built together on first use.
            if (!_glow)
            {
                Shader shader = Shader.Find("Sprites/Default");
                if (!shader) // better empty than broken
                {
                    Plugin.Log.LogWarning("Sprites/Default shader not found: skill effects have no particles");
                    // Returns before any field is set, so the next call tries again.
                    return;
                }
                _glow = new Material(shader) { name = "RO_FxGlow", mainTexture = Texture("RO_Glow", Glow) };
                _ring = new Material(shader) { name = "RO_FxRing", mainTexture = Texture("RO_Ring", Ring) };
                _star = new Material(shader) { name = "RO_FxStar", mainTexture = Texture("RO_Star", Star) };
                _swirl = new Material(shader) { name = "RO_FxSwirl", mainTexture = Texture("RO_Swirl", Swirl) };
                _streak = new Material(shader) { name = "RO_FxStreak", mainTexture = Texture("RO_Streak", Streak) };
            }
            foreach (ParticleSystemRenderer r in fx.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                // Mesh-mode emitters keep their own materials.
                if (r.renderMode == ParticleSystemRenderMode.Mesh) continue;
                string n = r.gameObject.name;
                // The first matching prefix wins, checked as Ring, Star, Swirl, Streak; any other
                // name, e.g. 'Sparkle', gets the glow.
                r.sharedMaterial = n.StartsWith("Ring") ? _ring : n.StartsWith("Star") ? _star
                    : n.StartsWith("Swirl") ? _swirl : n.StartsWith("Streak") ? _streak : _glow;
            }
        }

        /// <summary>Real client textures (RoClientTexture.Get) by prefix of the emitter name; "=" = luminosity transparency, otherwise additive. Unknown or unreadable paths keep the current material.</summary>
        public static void ApplyRoTextures(GameObject fx, (string, string)[] map)
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (!shader) return;
            foreach (ParticleSystemRenderer r in fx.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                // Entries are tried in order and the first matching prefix decides; later entries
                // are not tried even if that texture fails to load.
                foreach ((string emitter, string file) in map)
                {
                    if (!r.gameObject.name.StartsWith(emitter)) continue;
                    bool luminosity = file.StartsWith("=");
                    string path = @"data\texture\effect\" + file.TrimStart('=');
                    Texture2D tex = luminosity ? RoClientTexture.Get(path) : RoClientTexture.GetAdditive(path);
                    if (!tex) break;
                    // A cached material that Unity has since destroyed tests false and is rebuilt.
                    if (!RoMaterials.TryGetValue(file, out Material m) || !m)
                        RoMaterials[file] = m = new Material(shader) { name = "RO_" + file, mainTexture = tex };
                    r.sharedMaterial = m;
                    break;
                }
            }
        }

        /// <summary>
        /// An animation as an atlas: all frames of `files`, in order, on one strip
        /// (one row of cells, one frame each), played back over `frames` through the
        /// texture sheet module.
        /// </summary>
        public static void ApplyRoTextureSheet(GameObject fx, string prefix, string[] files,
            AnimationCurve frames, int cycles = 1)
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (!shader) return;
            // 'sheet:' keeps these keys apart from single-file keys in the shared dictionary; the
            // same files in the same order reuse one atlas.
            string key = "sheet:" + string.Join(",", files);
            if (!RoMaterials.TryGetValue(key, out Material m) || !m)
            {
                var cells = new Texture2D[files.Length];
                for (int i = 0; i < files.Length; i++)
                {
                    cells[i] = RoClientTexture.GetAdditive(@"data\texture\effect\" + files[i]);
                    // Any unreadable frame aborts with no atlas cached and no emitter changed, so
                    // a later call retries.
                    if (!cells[i]) return;
                }
                // The first frame sets the cell size, e.g. four 64x48 frames make a 256x48 strip
                // with frame i starting at x = i*64.
                int w = cells[0].width, h = cells[0].height;
                var atlas = new Texture2D(w * cells.Length, h, TextureFormat.RGBA32, false) { name = "RO_" + prefix + "_sheet" };
                atlas.wrapMode = TextureWrapMode.Clamp;
                for (int i = 0; i < cells.Length; i++)
                {
                    Texture2D c = cells[i];
                    // Frames of another size are resampled to the cell size.
                    Color[] px = c.width == w && c.height == h ? c.GetPixels() : Resize(c, w, h);
                    atlas.SetPixels(i * w, 0, w, h, px);
                }
                atlas.Apply();
                RoMaterials[key] = m = new Material(shader) { name = "RO_" + prefix + "_sheet", mainTexture = atlas };
            }
            foreach (ParticleSystemRenderer r in fx.GetComponentsInChildren<ParticleSystemRenderer>(true))
            {
                // Every emitter whose name starts with prefix gets the atlas and the animation,
                // not just the first one.
                if (!r.gameObject.name.StartsWith(prefix)) continue;
                r.sharedMaterial = m;
                ParticleSystem.TextureSheetAnimationModule ts = r.GetComponent<ParticleSystem>().textureSheetAnimation;
                ts.enabled = true;
                ts.mode = ParticleSystemAnimationMode.Grid;
                // One column per frame in a single row, matching the strip layout.
                ts.numTilesX = files.Length;
                ts.numTilesY = 1;
                ts.animation = ParticleSystemAnimationType.WholeSheet;
                ts.frameOverTime = new ParticleSystem.MinMaxCurve(1f, frames);
                // Values below 1 are raised to 1.
                ts.cycleCount = Mathf.Max(1, cycles);
            }
        }

        // Frames from different sprites may differ in size; resized with bilinear interpolation.
        private static Color[] Resize(Texture2D src, int w, int h)
        {
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = src.GetPixelBilinear((x + 0.5f) / w, (y + 0.5f) / h);
            return px;
        }

        private static Texture2D Texture(string name, Func<float, float, float> alpha)
        {
            // A white texture whose alpha comes from the shape function, leaving colour to the
            // particle.
            var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = name };
            tex.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    // Maps pixel centres to -1..1 around the middle: x=0 gives about -0.98, x=32
                    // about 0.02.
                    float dx = (x + 0.5f) / 64f * 2f - 1f;
                    float dy = (y + 0.5f) / 64f * 2f - 1f;
                    // Clamping lets shape functions return negatives or values above 1.
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(alpha(dx, dy))));
                }
            }
            tex.Apply();
            return tex;
        }

        private static float Glow(float dx, float dy)
        {
            // Squared falloff to zero at the edge circle: 1 at the centre, 0.25 at radius 0.5.
            float d = Mathf.Max(0f, 1f - Mathf.Sqrt(dx * dx + dy * dy));
            return d * d;
        }

        private static float Ring(float dx, float dy)
        {
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            // A band peaking at radius 0.82 and zero outside 0.68..0.96; negatives are clamped in
            // Texture.
            return 1f - Mathf.Abs(d - 0.82f) / 0.14f;
        }

        private static float Swirl(float dx, float dy)
        {
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            if (d > 1f) return 0f;
            // Three petals from cos 3θ, twisted as the radius grows by the -9d term.
            float petals = 0.5f + 0.5f * Mathf.Cos(3f * Mathf.Atan2(dy, dx) - d * 9f);
            // Cubing sharpens the petals, 1-d fades them outward, and 1-4d adds a bright core
            // inside radius 0.25.
            return Mathf.Pow(petals, 3f) * (1f - d) * 1.6f + (1f - d * 4f);
        }

        private static float Streak(float dx, float dy)
        {
            // A thin vertical bar, nonzero only where |dx| is under 1/7, dimming toward the top
            // and bottom.
            return (1f - Mathf.Abs(dx) * 7f) * (1f - dy * dy);
        }

        // 4-point star ("sparkle")
        private static float Star(float dx, float dy)
        {
            float ax = Mathf.Abs(dx);
            float ay = Mathf.Abs(dy);
            // Two thin crossed bars, one along each axis, each reaching about 0.9 from the centre.
            float plus = Mathf.Max(1f - ax * 9f - ay * 1.1f, 1f - ay * 9f - ax * 1.1f);
            // Plus a round core of radius 1/3.
            float round = 1f - Mathf.Sqrt(dx * dx + dy * dy) * 3f;
            return Mathf.Max(plus, round);
        }
    }
}
