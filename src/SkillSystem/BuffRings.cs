// Ground rings that show a buff circle under the player's feet.
// One ring per buff, stacked a few centimetres apart so two rings
// standing still cannot fight the way two quads at the same height do.
// Each buff gets its own texture and its own spin, pulse or ripple.
//
// The owner of each player writes that player's ring mask to its ZDO,
// so every client draws the rings of every player.
using System.Collections.Generic;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    public static class BuffRings
    {
        public const string KeyMask = "RO_BuffRings";

        public enum Motion { Spin, Breathe, Ripple }

        public sealed class Spec
        {
            public string Id;
            public string Texture;     // RO data\texture\effect, additive
            public Color Colour;
            public float Size;         // metres across the ground
            public float Spin;         // degrees per second, 0 to hold still
            public Motion Motion;
            public Material Material;
        }

        // Stacking order, first is the lowest and widest.
        public static readonly Spec[] Specs =
        {
            new Spec { Id = "suffragium",      Texture = "magic_target.tga", Size = 3.8f, Spin = -30f,
                       Colour = new Color(0.45f, 0.65f, 1f,    0.75f) },
            new Spec { Id = "angelus",         Texture = "ring_star.tga",    Size = 3.4f, Spin = 8f,
                       Colour = new Color(1f,    0.93f, 0.65f, 0.70f), Motion = Motion.Breathe },
            new Spec { Id = "kyrie_eleison",   Texture = "magic_ring_a.bmp", Size = 3.2f, Spin = -18f,
                       Colour = new Color(0.72f, 0.95f, 1f,    0.75f), Motion = Motion.Breathe },
            new Spec { Id = "bs_sacramenti",   Texture = "ba_magic01.tga",   Size = 3.0f, Spin = 6f,
                       Colour = new Color(0.9f,  0.92f, 1f,    0.75f) },
            new Spec { Id = "aspersio",        Texture = null,               Size = 3.0f, Spin = 0f,
                       Colour = new Color(0.35f, 0.85f, 1f,    0.8f),  Motion = Motion.Ripple },
            new Spec { Id = "magnificat",      Texture = "magnificat_ring.bmp", Size = 2.9f, Spin = 35f,
                       Colour = new Color(1f,    0.6f,  0.9f,  0.8f) },
            new Spec { Id = "blessing",        Texture = "magic_target.tga", Size = 2.6f, Spin = 20f,
                       Colour = new Color(1f,    0.82f, 0.35f, 0.85f) },
            new Spec { Id = "impositio_manus", Texture = "magic_ring_a.bmp", Size = 2.3f, Spin = 45f,
                       Colour = new Color(1f,    0.65f, 0.25f, 0.85f) },
            new Spec { Id = "increase_agi",    Texture = "ring_b.bmp",       Size = 2.0f, Spin = -150f,
                       Colour = new Color(0.55f, 0.85f, 1f,    0.8f) },
        };

        private static Mesh _quad;
        public static Mesh Quad
        {
            get
            {
                if (_quad) return _quad;
                _quad = new Mesh { name = "RO_BuffRingQuad" };
                // Flat on the ground. Four corners, two triangles.
                _quad.vertices = new[]
                {
                    new Vector3(-0.5f, 0, -0.5f), new Vector3(-0.5f, 0, 0.5f),
                    new Vector3(+0.5f, 0, 0.5f),  new Vector3(+0.5f, 0, -0.5f),
                };
                _quad.uv = new[]
                {
                    new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0),
                };
                // The winding 0,1,2 and 0,2,3 faces upward, so the quad can be seen from above.
                _quad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                _quad.RecalculateNormals();
                _quad.RecalculateBounds();
                return _quad;
            }
        }

        public static Material MaterialOf(int index)
        {
            Spec spec = Specs[index];
            if (spec.Material) return spec.Material;

            Shader shader = Shader.Find("Sprites/Default");
            // Nothing is cached when the shader is missing, so a later call tries again. Make can
            // then assign a null material.
            if (!shader) return null; // shader not loaded yet

            // Black disappears in additive blending, the RO ring sprites are all on black.
            Texture2D tex = spec.Texture != null
                ? RoClientTexture.GetAdditive("data\\texture\\effect\\" + spec.Texture)
                : FxBuilder.RingTexture;
            // A texture that fails to load falls back to the generated ring, so a spec never ends
            // up with no image.
            if (!tex) tex = FxBuilder.RingTexture;

            spec.Material = new Material(shader)
            {
                name = "RO_BuffRing_" + spec.Id,
                mainTexture = tex,
                color = spec.Colour,
                renderQueue = 3000 + index,
            };
            return spec.Material;
        }

        // The live buffs of one player as a bit field, one bit per spec.
        public static int MaskOf(Player p)
        {
            int mask = 0;
            for (int i = 0; i < Specs.Length; i++)
            {
                // Bit i stands for Specs[i]. With nine specs the mask fits in an int with room to
                // spare, but more than 31 specs would overflow it.
                if (AcolyteBuffs.Get(p, Specs[i].Id) != null) mask |= 1 << i;
            }
            return mask;
        }

        public static void Attach(Player p)
        {
            if (!p) return;
            if (!p.GetComponent<BuffRingView>()) p.gameObject.AddComponent<BuffRingView>();
        }

        public static void AttachAll()
        {
            foreach (Player p in Player.GetAllPlayers()) Attach(p);
        }

        // Plugin is torn down without calling OnDestroy on everything, so the static
        // mesh and materials have to be released here or their textures survive.
        public static void Destroy()
        {
            // The list is copied because destroying a view removes it from All.
            foreach (BuffRingView v in new List<BuffRingView>(BuffRingView.All))
            {
                if (v) Object.Destroy(v);
            }
            foreach (Spec spec in Specs)
            {
                if (spec.Material) Object.Destroy(spec.Material);
                spec.Material = null;
            }
            // The quad is destroyed while _quad keeps its reference. Unity's null check treats it
            // as gone, so the getter builds a new mesh.
            if (_quad) Object.Destroy(_quad);
        }
    }

    public class BuffRingView : MonoBehaviour
    {
        public static readonly List<BuffRingView> All = new List<BuffRingView>();

        private const float Lift = 0.05f;    // above the ground
        private const float Step = 0.012f;   // between stacked rings
        private const float FadeIn = 0.4f;
        private const float FadeOut = 0.5f;
        private const int Ripples = 3;       // Aspersio has to read as a region
        private const float RipplePeriod = 1.8f;

        private sealed class Circle
        {
            public Transform Root;
            public MeshRenderer[] Renderers;
            public float Born;
            public float Angle;
            public float Dying = -1f;        // set to Time.time when the buff ends
        }

        /// <summary>
        /// There is one slot per spec, indexed like Specs and like the bits of the mask.
        /// </summary>
        private readonly Circle[] _circles = new Circle[BuffRings.Specs.Length];
        private Player _player;
        private MaterialPropertyBlock _block;
        private int _mask;
        private float _check;

        private void Awake()
        {
            _player = GetComponent<Player>();
            // One block reused for every ring.
            _block = new MaterialPropertyBlock();
            All.Add(this);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            foreach (Circle c in _circles)
            {
                if (c != null && c.Root) Object.Destroy(c.Root.gameObject);
            }
        }

        private void Update()
        {
            if (!_player || _player.m_nview == null || !_player.m_nview.IsValid()) return;

            // Buffs are polled four times a second rather than every frame, while the animation
            // below still runs every frame.
            if ((_check -= Time.deltaTime) <= 0f)
            {
                _check = 0.25f;
                ZDO zdo = _player.m_nview.GetZDO();
                if (_player.m_nview.IsOwner())
                {
                    // The mask is written only when it changes, so a steady buff set adds no ZDO
                    // traffic.
                    int mask = _player.IsDead() ? 0 : BuffRings.MaskOf(_player);
                    if (zdo.GetInt(BuffRings.KeyMask, 0) != mask) zdo.Set(BuffRings.KeyMask, mask);
                }

                // Every client reads the mask back from the ZDO, the owner included, so all
                // clients draw from the same value. A dead player shows no rings even if the
                // stored mask is stale.
                _mask = _player.IsDead() ? 0 : zdo.GetInt(BuffRings.KeyMask, 0);
                for (int i = 0; i < _circles.Length; i++)
                {
                    bool on = (_mask & (1 << i)) != 0;
                    Circle c = _circles[i];

                    if (on)
                    {
                        // A ring is built on the first check that sees its bit, and animation
                        // starts on the next frame.
                        if (c == null || !c.Root) { _circles[i] = Make(i); continue; }
                        // Clearing Dying lets a fading ring carry on from its current alpha
                        // instead of being rebuilt from nothing.
                        if (c.Dying >= 0f) c.Dying = -1f; // buff came back while fading
                    }
                    else if (c != null && c.Root && c.Dying < 0f)
                    {
                        c.Dying = Time.time;
                    }
                }
            }

            for (int i = 0; i < _circles.Length; i++)
            {
                Circle c = _circles[i];
                if (c != null && c.Root) Animate(i, c);
            }
        }

        private Circle Make(int index)
        {
            BuffRings.Spec spec = BuffRings.Specs[index];

            var root = new GameObject("RO_BuffRing_" + spec.Id).transform;
            root.SetParent(transform, false);
            // Each spec sits Step higher than the one before it. For example, the last of nine
            // specs is at 0.05 + 0.012 * 8 = 0.146 m.
            root.localPosition = Vector3.up * (Lift + Step * index);

            // Ripples are three quads on separate timers, one looks empty half the time.
            int parts = spec.Motion == BuffRings.Motion.Ripple ? Ripples : 1;
            var renderers = new MeshRenderer[parts];
            for (int i = 0; i < parts; i++)
            {
                var quad = new GameObject("Quad");
                quad.transform.SetParent(root, false);
                quad.AddComponent<MeshFilter>().sharedMesh = BuffRings.Quad;
                var r = quad.AddComponent<MeshRenderer>();
                r.sharedMaterial = BuffRings.MaterialOf(index);
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                renderers[i] = r;
            }

            return new Circle
            {
                Root = root,
                Renderers = renderers,
                Born = Time.time,
                Angle = Random.Range(0f, 360f),
            };
        }

        private void Animate(int index, Circle c)
        {
            BuffRings.Spec spec = BuffRings.Specs[index];
            float t = Time.time - c.Born;

            // A ring grows from 40% to full size over FadeIn while its alpha rises from zero.
            float appear = Mathf.SmoothStep(0.4f, 1f, Mathf.Clamp01(t / FadeIn));
            float alpha = Mathf.Clamp01(t / FadeIn);

            if (c.Dying >= 0f)
            {
                // The ring is removed after FadeOut seconds. Until then alpha falls linearly to 0.
                float dying = (Time.time - c.Dying) / FadeOut;
                if (dying >= 1f)
                {
                    Object.Destroy(c.Root.gameObject);
                    _circles[index] = null;
                    return;
                }
                alpha *= 1f - dying;
            }

            c.Angle += spec.Spin * Time.deltaTime;
            c.Root.rotation = Quaternion.Euler(0f, c.Angle, 0f);

            if (spec.Motion == BuffRings.Motion.Ripple)
            {
                for (int i = 0; i < c.Renderers.Length; i++)
                {
                    // Offset so the quads follow one another instead of pulsing together.
                    float p = Mathf.Repeat(t / RipplePeriod + i / (float)c.Renderers.Length, 1f);
                    c.Renderers[i].transform.localScale =
                        Vector3.one * (spec.Size * Mathf.Lerp(0.25f, 1f, p) * appear);
                    Tint(c.Renderers[i], spec.Colour, alpha * Mathf.Sin(p * Mathf.PI));
                }
                return;
            }

            float scale = spec.Size * appear;
            float shade = 1f;
            if (spec.Motion == BuffRings.Motion.Breathe)
            {
                float s = Mathf.Sin(t * 2.2f);
                scale *= 1f + 0.04f * s; // four percent either way
                // The shade runs from 0.6 to 1.0 in step with the scale.
                shade = 0.8f + 0.2f * s;
            }
            c.Renderers[0].transform.localScale = Vector3.one * scale;
            Tint(c.Renderers[0], spec.Colour, alpha * shade);
        }

        // The block's colour replaces the material's, so it never applies twice.
        private void Tint(Renderer r, Color colour, float alpha)
        {
            colour.a *= alpha;
            r.GetPropertyBlock(_block);
            _block.SetColor("_Color", colour);
            r.SetPropertyBlock(_block);
        }
    }
}
