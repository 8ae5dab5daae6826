/*
 * Casts a provoke on nearby hostile non-players and keeps the result on each target's networked
 * ZDO so any instance can read it. Cast runs on the caster and sends one RPC per hostile in range.
 * RPC_Provoke runs on the target's owner, checks immunity, rolls the chance and writes the expiry
 * time, level and provoker id. Level, IsProvoked and Provoker read those keys back and treat an
 * expired time as no provoke. ProvokeVisuals builds or reuses the jester and shout effects once
 * prefabs are ready, and RoSound plays a client sound when an effect object starts.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    /// <summary>
    /// Provoke: one RPC to every hostile within 8 m. On success the target's ZDO holds the
    /// provoker and the level for 15 s and the target is alerted; bosses and undead are immune.
    /// </summary>
    public static class Provoke
    {
        public const string Rpc = "RO_Provoke";
        private const string UntilKey = "RO_ProvokedUntil";
        private const string LevelKey = "RO_ProvokeLv";
        private const string ByKey = "RO_ProvokedBy";
        public const float Radius = 8f;
        public const float Seconds = 15f;

        /// <summary>50%, +3% per level (71% at 7).</summary>
        public static float Chance(int lv) { return 0.50f + 0.03f * lv; }
        /// <summary>Extra damage taken: 4% at level 1, +2% per level.</summary>
        public static float DamageTaken(int lv) { return 0.02f + 0.02f * lv; }
        /// <summary>Extra damage dealt: 5% at level 1, +3% per level.</summary>
        public static float DamageDealt(int lv) { return 0.02f + 0.03f * lv; }

        /// <summary>
        /// Returns how many RPCs were sent, not how many targets were provoked, because the chance
        /// roll happens on each target's owner. The range check adds the target's own radius, so a
        /// creature of radius 1.5 is reached at up to 9.5 m between centres.
        /// </summary>
        public static int Cast(Player p, int lv)
        {
            var hit = 0;
            foreach (var c in Character.GetAllCharacters())
            {
                if (c == p || c.IsDead() || c.IsPlayer() || !BaseAI.IsEnemy(p, c)) continue;
                if (Vector3.Distance(c.transform.position, p.transform.position) > Radius + c.GetRadius()) continue;
                if (c.m_nview == null || !c.m_nview.IsValid()) continue;
                c.m_nview.InvokeRPC(Rpc, p.GetZDOID(), lv);
                hit++;
            }
            // The shout effect spawns even when no target was in range.
            FxBuilder.Spawn(ProvokeVisuals.Shout, p.transform.position);
            return hit;
        }

        /// <summary>RPC on the target's owner: records the provoke on its ZDO and alerts it.</summary>
        public static void RPC_Provoke(Character c, long sender, ZDOID provokerId, int lv)
        {
            // Only the owning instance writes the ZDO, so the RPC does nothing on other instances
            // or on a dead target.
            if (!c.m_nview.IsOwner() || c.IsDead()) return;
            var source = ZNetScene.instance.FindInstance(provokerId);
            // The provoker must resolve to a loaded Player on this instance; otherwise the provoke
            // is dropped without showing any text.
            if (!source || source.GetComponent<Player>() == null) return;

            if (c.IsBoss() || SkillDamage.BaseElementOf(c) == Element.Undead)
            {
                DamageText.instance.ShowText(DamageText.TextType.Immune, c.GetTopPoint(), "Immune");
                return;
            }
            // A roll at or above the chance is a miss: at level 7 the chance is 0.71, so rolls
            // from 0.71 upward miss.
            if (UnityEngine.Random.value >= Chance(lv))
            {
                DamageText.instance.ShowText(DamageText.TextType.Normal, c.GetTopPoint(), "Miss");
                return;
            }

            // Expiry is an absolute network time in ticks; 15 s adds 150,000,000 ticks. A later
            // successful provoke overwrites the time, level and provoker, so the newest one wins
            // and the timer restarts.
            var until = ZNet.instance.GetTime().Ticks + TimeSpan.FromSeconds(Seconds).Ticks;
            var zdo = c.m_nview.GetZDO();
            zdo.Set(UntilKey, until);
            zdo.Set(LevelKey, lv);
            zdo.Set(ByKey, provokerId);
            c.GetBaseAI()?.Alert();
            FxBuilder.Spawn(ProvokeVisuals.Jester, c.GetTopPoint());
        }

        /// <summary>
        /// Depends only on Level, so an expired provoke reads as false even though its keys stay on
        /// the ZDO.
        /// </summary>
        public static bool IsProvoked(Character c) { return Level(c) > 0; }

        /// <summary>The provoker's level on this instance, 0 if none/expired.</summary>
        public static int Level(Character c)
        {
            // A missing character, view, ZDO or network instance reads as level 0.
            ZDO zdo = c && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
            if (zdo == null || ZNet.instance == null) return 0;
            // A level is reported only while the stored expiry lies in the future; an unset expiry
            // defaults to 0 and so counts as expired.
            return zdo.GetLong(UntilKey, 0L) > ZNet.instance.GetTime().Ticks ? zdo.GetInt(LevelKey, 0) : 0;
        }

        /// <summary>The live provoker within 50 m, or null.</summary>
        public static Character Provoker(Character c)
        {
            // A provoked target can still give null here: the provoker id may not resolve locally,
            // or the provoker may be dead or 50 m or more away.
            if (!IsProvoked(c)) return null;
            var id = c.m_nview.GetZDO().GetZDOID(ByKey);
            var go = id.IsNone() ? null : ZNetScene.instance.FindInstance(id);
            return go && go.GetComponent<Character>() is var p && p && !p.IsDead() &&
                   Vector3.Distance(p.transform.position, c.transform.position) < 50f ? p : null;
        }
    }

    /// <summary>
    /// Holds the two shared effect prefabs, which stay null until the callback passed to
    /// VanillaPrefabs.WhenReady runs.
    /// </summary>
    public static class ProvokeVisuals
    {
        public const string Sound = "data\\wav\\effect\\swordman_provoke.wav";
        public const string JesterTexture = "data\\texture\\effect\\piero.bmp";

        public static UnityEngine.GameObject Jester { get; private set; }
        public static UnityEngine.GameObject Shout { get; private set; }

        public static void Register() { VanillaPrefabs.WhenReady(Create); }

        private static void Create()
        {
            // An existing prefab of the same name is reused, but materials and the jester texture
            // are applied to it either way. ApplyJesterTexture runs after ApplyMaterials, so its
            // material is the last one set on the jester emitters.
            Jester = VanillaPrefabs.Existing("RO_Fx_ProvokeJester") ?? BuildJester("RO_Fx_ProvokeJester");
            FxBuilder.ApplyMaterials(Jester);
            ApplyJesterTexture(Jester);

            Shout = VanillaPrefabs.Existing("RO_Fx_ProvokeShout") ?? BuildShout("RO_Fx_ProvokeShout");
            FxBuilder.ApplyMaterials(Shout);
            // Loads the shout sound into the audio cache ahead of its first play; the returned
            // clip is not kept here.
            RoClientAudio.Get(Sound);
        }

        /// <summary>
        /// Six colours, one star emitter each in BuildJester.
        /// </summary>
        private static readonly Color[] Confetti =
        {
            new Color(0.6f, 0.98f, 0.65f), new Color(1f, 0f, 0f), new Color(0.11f, 0.8f, 0.89f),
            new Color(0.93f, 0.59f, 0.82f), new Color(0.89f, 0.75f, 0.63f), new Color(1f, 1f, 0f)
        };

        /// <summary>The jester twice (50 ms apart, 1.2 s each), six confetti star bursts
        /// (0.6-0.9 s each) and two blue puffs.</summary>
        private static UnityEngine.GameObject BuildJester(string name)
        {
            var fx = FxBuilder.Create(name, 1.8f);
            for (var i = 0; i < 2; i++)
            {
                // The second pass is the echo: it starts 50 ms later and is drawn at 60% peak
                // alpha.
                var echo = i == 1;
                FxBuilder.Particles(fx, echo ? "JesterEcho" : "Jester", ps =>
                {
                    var main = ps.main;
                    main.duration = 0.1f;
                    main.startDelay = echo ? 0.05f : 0f;
                    main.startLifetime = 1.2f;
                    main.startSpeed = 0f;
                    main.startSize = 0.9f;
                    main.maxParticles = 1;
                    FxBuilder.Burst(ps, 1, 0f);
                    // Drifts slowly upward.
                    var vel = ps.velocityOverLifetime;
                    vel.enabled = true;
                    vel.x = new ParticleSystem.MinMaxCurve(0f);
                    vel.y = new ParticleSystem.MinMaxCurve(0.25f);
                    vel.z = new ParticleSystem.MinMaxCurve(0f);
                    var col = ps.colorOverLifetime;
                    col.enabled = true;
                    var g = new Gradient();
                    var peak = echo ? 0.6f : 1f;
                    // Alpha holds at its peak for the first 75% of the lifetime and then fades to
                    // zero. The colour stays white, so the texture or tint set later shows
                    // unchanged.
                    g.SetKeys(
                        new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                        new[] { new GradientAlphaKey(peak, 0f), new GradientAlphaKey(peak, 0.75f), new GradientAlphaKey(0f, 1f) });
                    col.color = g;
                }, Vector3.up * 0.5f);
            }
            for (var i = 0; i < Confetti.Length; i++)
            {
                var c = Confetti[i];
                // Over the six stars this gives delays of 0, 17, 34, 51, 0 and 17 ms.
                var delay = i % 4 * 0.017f;   // 0-51 ms apart
                FxBuilder.Particles(fx, "Star" + i, ps =>
                {
                    var main = ps.main;
                    main.duration = 0.1f;
                    main.startDelay = delay;
                    main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 0.9f);
                    main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
                    main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.14f);
                    main.startColor = c;
                    main.gravityModifier = -0.15f;
                    main.maxParticles = 4;
                    FxBuilder.Burst(ps, 2, 0f);
                    var shape = ps.shape;
                    shape.enabled = true;
                    shape.shapeType = ParticleSystemShapeType.Cone;
                    shape.angle = 35f;
                    shape.radius = 0.1f;
                    // The cone is turned to open upward, and the negative gravity modifier keeps
                    // the stars rising.
                    shape.rotation = new Vector3(-90f, 0f, 0f);
                }, Vector3.up * 0.9f);
            }
            // Two blue puffs, growing and fading.
            for (var i = 0; i < 2; i++)
            {
                // The puffs start at 67 and 117 ms, after the jester and the last star burst.
                var delay = i == 0 ? 0.067f : 0.117f;
                FxBuilder.Particles(fx, "Puff" + i, ps =>
                {
                    var main = ps.main;
                    main.duration = 0.1f;
                    main.startDelay = delay;
                    main.startLifetime = 0.5f;
                    main.startSpeed = 0f;
                    main.startSize = 1.4f;
                    main.maxParticles = 1;
                    FxBuilder.Burst(ps, 1, 0f);
                    FxBuilder.Grow(ps, 0.25f, 1f);
                    FxBuilder.Fade(ps, new Color(0.7f, 0.8f, 0.97f), new Color(0.7f, 0.78f, 0.97f), new Color(0.7f, 0.75f, 0.97f), 0.8f);
                }, Vector3.up * 0.1f);
            }

            FxBuilder.Register(fx);
            return fx;
        }

        private static UnityEngine.GameObject BuildShout(string name)
        {
            // The RoSound added here plays the shout once when an instance of this effect starts.
            var fx = FxBuilder.Create(name, 2f);
            // The shout line.
            fx.AddComponent<RoSound>().Path = Sound;
            FxBuilder.Particles(fx, "Ring", ps =>
            {
                var main = ps.main;
                main.duration = 0.1f;
                main.startLifetime = 0.6f;
                main.startSpeed = 0f;
                main.startSize = 16f;
                main.maxParticles = 1;
                FxBuilder.Burst(ps, 1, 0f);
                FxBuilder.Flat(ps);
                FxBuilder.Grow(ps, 0.1f, 1f);
                FxBuilder.Fade(ps, new Color(0.75f, 0.85f, 1f), new Color(0.7f, 0.8f, 0.97f), new Color(0.6f, 0.7f, 0.95f), 0.7f);
            }, Vector3.up * 0.1f);
            FxBuilder.Register(fx);
            return fx;
        }

        /// <summary>The jester texture on both jester emitters; a red tint when the texture
        /// or the shader is missing.</summary>
        private static void ApplyJesterTexture(UnityEngine.GameObject fx)
        {
            var tex = RoClientTexture.Get(JesterTexture);
            UnityEngine.Material mat = null;
            // Without the texture or the Sprites/Default shader, mat stays null and both emitters
            // fall back to the red tint.
            if (tex)
            {
                var shader = UnityEngine.Shader.Find("Sprites/Default");
                // One material instance is shared by both jester emitters.
                if (shader)
                    mat = new UnityEngine.Material(shader) { name = "RO_FxJester", mainTexture = tex };
            }
            foreach (var name in new[] { "Jester", "JesterEcho" })
            {
                // Children are found by the names BuildJester gives them; a missing child is
                // skipped.
                var child = fx.transform.Find(name);
                if (!child) continue;
                var main = child.GetComponent<ParticleSystem>().main;
                if (mat)
                {
                    child.GetComponent<UnityEngine.ParticleSystemRenderer>().sharedMaterial = mat;
                    // A white start colour leaves the texture colours unchanged.
                    main.startColor = UnityEngine.Color.white;
                }
                else
                {
                    main.startColor = new UnityEngine.Color(1f, 0.25f, 0.2f);
                }
            }
        }
    }

    /// <summary>
    /// Plays a client sound (or our own fallback) at the object's position when it starts.
    /// </summary>
    public class RoSound : UnityEngine.MonoBehaviour
    {
        public string Path;
        public float Volume = 1f;

        private void Start()
        {
            // The clip is loaded and cached on first use; a null clip plays nothing.
            RoClientAudio.Play(RoClientAudio.Get(Path), transform.position, Volume);
        }
    }
}
