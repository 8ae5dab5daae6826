/*
 * Draws an animated aura around the character this component sits on, sized from its capsule
 * collider. Start measures the body, builds the shared materials once, then creates a
 * counter-scaled root that holds three dynamic ribbon meshes, two ground quads and four bubble
 * particle systems. LateUpdate advances one clock each frame, rebuilds every ribbon mesh through
 * Band, pulses and counter-rotates the two quads, and holds the root unrotated in world space.
 * Once the character reports death, the root is switched off and the update returns early.
 */
using System;
using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>
/// Lv.99 aura, built from meshes and particle systems.
///
/// Three translucent ribbon arcs circle the body at different heights and
/// spin at different speeds; twin ground discs counter-spin; bubbles drift
/// upward from four points around the base. It hides once the character dies.
/// </summary>
public class RoMvpAura : MonoBehaviour
{
    /// <summary>
    /// Vertex columns per ribbon: 21 columns give 20 quads, so each ribbon has 42 vertices and 120
    /// triangle indices.
    /// </summary>
    private const int Segments = 21;
    /// <summary>
    /// Each ribbon spans 315 of 360 degrees, which leaves a 45-degree gap between its two faded
    /// ends.
    /// </summary>
    private const float Arc = 315f;

    private static readonly Color Blue = new Color(100 / 255f, 100 / 255f, 1f, 0.47058824f);
    private static readonly Color Bubble = new Color(80 / 255f, 80 / 255f, 1f, 0.9f);

    /// <summary>
    /// Per-band tables indexed 0 to 2: peak height as a fraction of _height, spin in degrees per
    /// second, lean angle, and radius as a fraction of _radius. Each table must keep three entries
    /// to match the band loops.
    /// </summary>
    private static readonly float[] Heights = { 1.0f, 0.86666667f, 0.73333335f };
    private static readonly float[] Spin = { 120f, 160f, 200f };
    private static readonly float[] Tilt = { 55f, 50f, 45f };
    /// <summary>
    /// Band 0 sits about 5% outside _radius (43/41 ≈ 1.049) and band 2 about 5% inside (39/41 ≈
    /// 0.951).
    /// </summary>
    private static readonly float[] Radius = { 43f / 41f, 1f, 39f / 41f };

    /// <summary>
    /// Shared by every aura instance: Materials builds them on the first Start, and later instances
    /// reuse them.
    /// </summary>
    private static Material _ribbon, _sparkle;

    private Transform _root;
    private Mesh[] _bands;
    private Transform[] _rings;
    private Character _character;
    /// <summary>
    /// _t counts seconds of animation and only advances while the character is alive. _height and
    /// _radius are world-space body measures, set once in Start.
    /// </summary>
    private float _t, _height, _radius;

    private void Start()
    {
        _character = GetComponent<Character>();
        CapsuleCollider col = GetComponent<CapsuleCollider>();
        float s = transform.lossyScale.y;
        // Example: a capsule 2 units high with a y scale of 1.5 gives 2 × 1.5 × 1.1 = 3.3 world
        // units. Without a CapsuleCollider the defaults 2 and 0.5 are used.
        _height = (col ? col.height : 2f) * s * 1.1f;
        // Radius uses only the y scale and has a floor of 0.55. For example, a radius of 0.3 at
        // scale 1 gives 0.45, which is raised to 0.55.
        _radius = Mathf.Max(0.55f, (col ? col.radius : 0.5f) * s * 1.5f);

        // Must run before the bands and discs are built, because they read _ribbon and _sparkle.
        Materials();

        // The parent's scale is divided out so the aura keeps its world size.
        _root = new GameObject("RO_Lv99Aura").transform;
        _root.SetParent(transform, false);
        // Each axis is clamped to at least 0.001, so a zero scale never divides by zero.
        Vector3 ls = transform.lossyScale;
        _root.localScale = new Vector3(1f / Mathf.Max(0.001f, ls.x),
            1f / Mathf.Max(0.001f, ls.y), 1f / Mathf.Max(0.001f, ls.z));

        _bands = new Mesh[3];
        for (int i = 0; i < 3; i++)
        {
            GameObject band = new GameObject("Band" + i);
            band.transform.SetParent(_root, false);
            _bands[i] = new Mesh { name = "RO_Lv99Band" };
            // Marked dynamic because Band rewrites this mesh every frame.
            _bands[i].MarkDynamic();
            band.AddComponent<MeshFilter>().sharedMesh = _bands[i];
            MeshRenderer mr = band.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _ribbon;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
        }

        _rings = new Transform[2];
        for (int i = 0; i < 2; i++)
        {
            // The built-in quad lies in its local XY plane. LateUpdate pitches it 90 degrees about
            // X so that it lies flat.
            GameObject disc = GameObject.CreatePrimitive(PrimitiveType.Quad);
            // The collider is removed so the disc takes no part in physics.
            UnityEngine.Object.Destroy(disc.GetComponent<Collider>());
            disc.name = "Ground" + i;
            disc.transform.SetParent(_root, false);
            // The discs sit at 0.04 and 0.05, so the two overlapping quads never share one plane.
            disc.transform.localPosition = Vector3.up * (0.04f + 0.01f * i);
            MeshRenderer mr = disc.GetComponent<MeshRenderer>();
            mr.sharedMaterial = _sparkle;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _rings[i] = disc.transform;
        }

        // Reads _radius, _height and _root, so it must come after they are set.
        Bubbles();
    }

    private void LateUpdate()
    {
        // Does nothing until Start has built the root, or once the root has been destroyed.
        if (!_root) return;
        // Nothing here switches the root back on, and _t stops advancing while the character is
        // dead.
        if (_character && _character.IsDead()) { _root.gameObject.SetActive(false); return; }

        _t += Time.deltaTime;
        // Keep the aura upright whatever the body's rotation.
        _root.rotation = Quaternion.identity;

        // Quarter sine ease for the ribbons' height: 0 at _t = 0 and 1 from _t = 2.25 s on. For
        // example, _t = 1.125 gives sin(π/4) ≈ 0.71.
        float grow = Mathf.Sin(Mathf.Clamp01(_t / 2.25f) * Mathf.PI * 0.5f);
        for (int b = 0; b < 3; b++) Band(_bands[b], b, grow);

        // Phase in degrees at 120 per second, so each disc completes one pulse every 3 seconds.
        float twinkle = _t * 120f;
        for (int i = 0; i < 2; i++)
        {
            // Disc 1 uses the negated phase, so while one disc is up to 8% larger the other is
            // smaller.
            float pulse = 1f + 0.08f * Mathf.Sin(twinkle * Mathf.Deg2Rad * (i == 0 ? 1f : -1f));
            // The quad is 1 unit wide, so this scale is its diameter: 3.6 × _radius, with the
            // second disc 12% smaller. For example, _radius 0.75 gives 2.7 and about 2.38 at rest.
            float r = _radius * 3.6f * pulse * (i == 0 ? 1f : 0.88f);
            _rings[i].localScale = new Vector3(r, r, 1f);
            // Pitch 90 lays the quad flat. The yaw then spins disc 0 at +40 and disc 1 at −40
            // degrees per second within the ground plane.
            _rings[i].localRotation = Quaternion.Euler(90f, (i == 0 ? 1f : -1f) * _t * 40f, 0f);
        }
    }

    /// <summary>One band: an arc circling the body that rises highest in its
    /// middle, grows in over the first seconds and fades at both ends.</summary>
    private void Band(Mesh mesh, int i, float grow)
    {
        // Two vertices per column: the even index lies on the ground circle, and the odd index
        // lies on the raised, outward-leaning top edge.
        int verts = Segments * 2;
        var v = new Vector3[verts];
        var uv = new Vector2[verts];
        var col = new Color[verts];
        var tri = new int[(Segments - 1) * 6];

        // Bands start 90 degrees apart and turn at different Spin rates, so their relative phase
        // keeps drifting.
        float angle0 = i * 90f + _t * Spin[i];
        float r = _radius * Radius[i];
        // Tilt is used only through this cosine, which scales the outward lean. At 55 degrees, cos
        // ≈ 0.57, so the top edge moves out by about h × 0.57 × 0.35 ≈ 0.2h.
        float cos = Mathf.Cos(Tilt[i] * Mathf.Deg2Rad);

        for (int k = 0; k < Segments; k++)
        {
            float f = k / (float)(Segments - 1);
            float a = (angle0 + f * Arc) * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            // Height follows sin(f·π). It is zero at both ends and reaches the full _height ×
            // Heights[i] × grow at f = 0.5 (k = 10), so each ribbon forms a hump.
            float h = _height * Heights[i] * Mathf.Sin(f * Mathf.PI) * grow;

            v[k * 2] = dir * r + Vector3.up * 0.05f;
            v[k * 2 + 1] = dir * (r + h * cos * 0.35f) + Vector3.up * (0.05f + h);
            uv[k * 2] = new Vector2(f, 0f);
            uv[k * 2 + 1] = new Vector2(f, 1f);

            // Alpha ramps over the first and last sixth of the ribbon. For example, f = 0.05 gives
            // 0.3, and any f between 1/6 and 5/6 gives the full Blue alpha.
            float fade = Mathf.Clamp01(Mathf.Min(f, 1f - f) * 6f);
            col[k * 2] = col[k * 2 + 1] = new Color(Blue.r, Blue.g, Blue.b, Blue.a * fade);

            // The last column has no quad after it. Skipping it keeps every index below 42.
            if (k == Segments - 1) continue;
            int t = k * 6;
            // Each quad joins columns k and k+1 with two triangles: (bottom k, top k, bottom k+1)
            // and (top k, top k+1, bottom k+1).
            tri[t] = k * 2; tri[t + 1] = k * 2 + 1; tri[t + 2] = k * 2 + 2;
            tri[t + 3] = k * 2 + 1; tri[t + 4] = k * 2 + 3; tri[t + 5] = k * 2 + 2;
        }

        mesh.Clear();
        mesh.vertices = v; mesh.uv = uv; mesh.colors = col; mesh.triangles = tri;
        // Bounds must follow the ribbon, because its height and position change every frame.
        mesh.RecalculateBounds();
    }

    /// <summary>Bubbles drifting up from four points around the base, faint at both ends of their life.</summary>
    private void Bubbles()
    {
        for (int i = 0; i < 4; i++)
        {
            GameObject go = new GameObject("Bubbles" + i);
            go.transform.SetParent(_root, false);
            // Emitters sit at 45, 135, 225 and 315 degrees, 0.7 × _radius from the centre. The 0.1
            // height is scaled as well, which gives 0.07 × _radius.
            float a = i * Mathf.PI * 0.5f + Mathf.PI * 0.25f;
            go.transform.localPosition = new Vector3(Mathf.Cos(a), 0.1f, Mathf.Sin(a)) * _radius * 0.7f;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // AddComponent yields a playing system. Stopping and clearing it first lets the main
            // module, including duration, be changed before Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            main.duration = 2f;
            // Lifetime is chosen so a bubble rising at 0.9 units per second travels about the
            // aura's height: lifetime × 0.9 = _height.
            main.startLifetime = _height / 0.9f;
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
            main.startColor = Bubble;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // At 3.5 per second with a lifetime of, say, 3.3 / 0.9 ≈ 3.7 s, about 13 bubbles are
            // alive per emitter, under the cap of 30.
            main.maxParticles = 30;

            var emission = ps.emission;
            emission.rateOverTime = 3.5f;

            var vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);
            vel.y = new ParticleSystem.MinMaxCurve(0.9f, 0.9f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.15f, 0.15f);

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.15f;
            noise.frequency = 1.5f;

            var color = ps.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            // Alpha goes from 0 to full by 15% of life, falls to 0.8 by 70% and reaches 0 at the
            // end. The keys are white, so startColor sets the hue.
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f),
                        new GradientAlphaKey(0.8f, 0.7f), new GradientAlphaKey(0f, 1f) });
            color.color = gradient;

            ParticleSystemRenderer psr = go.GetComponent<ParticleSystemRenderer>();
            psr.sharedMaterial = _sparkle;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            ps.Play();
        }
    }

    private static void Materials()
    {
        // Returns early while both static materials exist. If either one has been destroyed, both
        // are rebuilt.
        if (_ribbon && _sparkle) return;
        // Tries each shader name in turn and takes the first one found.
        Shader shader = Shader.Find("Legacy Shaders/Particles/Additive")
                        ?? Shader.Find("Particles/Additive")
                        ?? Shader.Find("Sprites/Default");
        _ribbon = new Material(shader)
        {
            name = "RO_Lv99Ribbon",
            mainTexture = RibbonTexture(),
            renderQueue = 3100
        };
        _sparkle = new Material(shader)
        {
            name = "RO_Lv99Sparkle",
            mainTexture = SparkleTexture(),
            renderQueue = 3100
        };
        // The tint is set only when the chosen shader has _TintColor. Its low alpha of 0.17 keeps
        // the ribbons faint.
        if (_ribbon.HasProperty("_TintColor")) _ribbon.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.17f));
        if (_sparkle.HasProperty("_TintColor")) _sparkle.SetColor("_TintColor", new Color(0.4f, 0.45f, 0.7f, 0.5f));
    }

    /// <summary>A soft vertical fade, strongest near the bottom edge, with
    /// column noise blurred across neighbouring columns.</summary>
    private static Texture2D RibbonTexture()
    {
        const int size = 64;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "RO_Lv99Ribbon" };
        tex.wrapMode = TextureWrapMode.Clamp;
        // The fixed seed gives the same column noise on every call.
        var random = new System.Random(99);
        var noise = new float[size];
        for (int v = 0; v < size; v++) noise[v] = 0.35f + 0.65f * (float)random.NextDouble();

        for (int y = 0; y < size; y++)
        {
            float s = y / (float)(size - 1);
            // Rises linearly to full at s = 1/12, then falls as (1 − s)^2.2. The peak is about
            // 0.83, s = 0.5 gives about 0.22, and the top row is 0.
            float band = Mathf.Clamp01(s * 12f) * Mathf.Pow(1f - s, 2.2f);
            for (int x = 0; x < size; x++)
            {
                // Averages each column with both neighbours and wraps at the edges, so column 0
                // also blends column 63.
                float n = (noise[x] + noise[(x + 1) % size]
                           + noise[(x + size - 1) % size]) / 3f;
                tex.SetPixel(x, y, new Color(0.75f, 0.85f, 1f, band * n));
            }
        }
        tex.Apply();
        return tex;
    }

    /// <summary>A thin ring with a soft core and scattered star-shaped sparkles.</summary>
    private static Texture2D SparkleTexture()
    {
        const int size = 128;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, true) { name = "RO_Lv99Sparkle" };
        tex.wrapMode = TextureWrapMode.Clamp;
        var random = new System.Random(99);
        // Eighteen sparkles: x and y place each one 0.62 to 0.92 from the centre in −1 to 1 space,
        // and z is its size, from 0.05 to 0.10.
        var spokes = new Vector3[18];
        for (int i = 0; i < spokes.Length; i++)
        {
            double a = random.NextDouble() * Mathf.PI * 2.0;
            double len = 0.62 + random.NextDouble() * 0.30;
            spokes[i] = new Vector3((float)(Mathf.Cos((float)a) * len),
                (float)(Mathf.Sin((float)a) * len), 0.05f + (float)random.NextDouble() * 0.05f);
        }

        // Maps pixel indices to u and v in −1 to 1: pixel 0 maps to −1 and pixel 127 maps to 1.
        float half = (size - 1) * 0.5f;
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            float u = (x - half) / half, v = (y - half) / half;
            float r = Mathf.Sqrt(u * u + v * v);
            // A Gaussian ring peaking at r = 0.78 with width 0.05 and strength 0.7, plus a soft
            // centre glow of 0.25.
            float alpha = Mathf.Exp(-Mathf.Pow((r - 0.78f) / 0.05f, 2f)) * 0.7f
                + Mathf.Exp(-r * r / 0.08f) * 0.25f;
            foreach (Vector3 s in spokes)
            {
                float a = Mathf.Abs(u - s.x), b = Mathf.Abs(v - s.y);
                // Each spoke adds a four-pointed star. The a·b term stays near 1 along the
                // horizontal and vertical lines through the sparkle, and exp(−(a + b)/z) limits
                // how far the star reaches.
                alpha += Mathf.Exp(-(a * b) / (s.z * s.z * 0.02f)) * Mathf.Exp(-(a + b) / s.z);
            }
            tex.SetPixel(x, y, new Color(0.8f, 0.88f, 1f, Mathf.Clamp01(alpha)));
        }
        tex.Apply();
        return tex;
    }
}
