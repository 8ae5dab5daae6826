/*
 * Builds and caches the orc ground-effect prefabs once the vanilla prefabs are ready; if a prefab
 * with the same name already exists, it is reused instead of built. Build assembles an effect from
 * optional spike rings and a crack decal, plus a flat dust ring, a rising dust burst, a rock burst
 * and a camera shake, with particle counts scaled by radius. BuildFront makes an effect that has
 * cracks only. The crack texture is generated once and shared through CrackMaterial, which each
 * RoQuakeCracks instance copies. RoQuakeShake shakes the camera and plays a sound when an effect
 * instance starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>
/// Orc effects.
///
/// Earthquake: spikes rise in rings across the area, a dust wave spreads, dust
/// and rocks are thrown up and the camera shakes. The opening slam also cracks
/// the ground; the front effect shows only cracks over a small area.
///
/// Groundsmash: a small dust wave with dust and rocks, without spikes.
/// </summary>
public static class RoOrcFx
{
    /// <summary>
    /// Internal so that RoQuakeCracks can tint and fade its own material copy with it.
    /// </summary>
    internal static readonly Color CrackColor = new Color(0.16f, 0.11f, 0.07f, 0.9f);
    private static readonly Color Dust = new Color(0.55f, 0.45f, 0.33f, 0.85f);
    private static readonly Color Rock = new Color(0.40f, 0.33f, 0.25f, 1f);
    private static Material _crack;

    /// <summary>
    /// These stay null until the WhenReady callback has run.
    /// </summary>
    public static GameObject Quake;
    public static GameObject QuakeFirst;
    public static GameObject QuakeFront;
    public static GameObject Smash;

    public static void Register()
    {
        VanillaPrefabs.WhenReady(() =>
        {
            // QuakeFirst and Quake differ only in shake strength and in whether cracks are added.
            QuakeFirst = Get("RO_Fx_EarthquakeSlam", n => Build(n, radius: 9f, shake: 2.6f, quake: true, cracks: true));
            Quake = Get("RO_Fx_Earthquake", n => Build(n, radius: 9f, shake: 2.2f, quake: true, cracks: false));
            QuakeFront = Get("RO_Fx_EarthquakeFront", BuildFront);
            // Builds the shared crack material now, so it already exists before the first
            // RoQuakeCracks needs it.
            CrackMaterial();
            // Leaves quake and cracks at false, so Smash has no spikes and no decal, and it passes
            // 2 to FxBuilder.Create instead of 2.5.
            Smash = Get("RO_Fx_GroundSmash", n => Build(n, radius: 2.2f, shake: 1f));
            RoNpcSkills.RegisterOrc();
        });
    }

    private static GameObject Get(string name, Func<string, GameObject> build)
    {
        // An existing prefab with this name takes precedence, and build runs only when none is
        // found. The steps below apply in both cases.
        GameObject go = VanillaPrefabs.Existing(name) ?? build(name);
        FxBuilder.ApplyMaterials(go);

        // Includes inactive children. maxParticleSize is a fraction of the viewport, so 5 lets
        // large particles, such as the 18-unit dust ring, fill the screen up close without being
        // shrunk.
        foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
            r.maxParticleSize = 5f;
        return go;
    }

    private static GameObject Build(string name, float radius, float shake, bool quake = false, bool cracks = false)
    {
        GameObject go = FxBuilder.Create(name, quake ? 2.5f : 2f);

        // The decal radius is 5% larger than the effect radius, for example 9 × 1.05 = 9.45.
        if (cracks) go.AddComponent<RoQuakeCracks>().Radius = radius * 1.05f;

        // Four concentric rings at ¼, ½, ¾ and the full radius. For radius 9, the counts are 9,
        // 15, 21 and 27. The last argument falls from 1.85 for the inner ring to 1.4 for the outer
        // ring.
        if (quake) for (int i = 0; i < 4; i++)
        {
            float ring = (i + 1) / 4f;
            ParticleSystem ps = WizardVisuals.Spikes(go, "Spike" + i, i * 0.06f,
                (short)((6 + i * 4) * radius / 6f), radius * ring, 1.4f + 0.6f * (1f - ring));
            var shape = ps.shape;
            // A radiusThickness of 0.15 emits from the outer 15% of the shape radius, so each ring
            // is a thin band.
            shape.radiusThickness = 0.15f;
            var main = ps.main;
            main.startSizeX = new ParticleSystem.MinMaxCurve(0.5f, 0.85f);
            main.startSizeZ = new ParticleSystem.MinMaxCurve(0.5f, 0.85f);
            main.startLifetime = 0.7f;
        }

        FxBuilder.Particles(go, "Ring", ps =>
        {
            var main = ps.main;
            main.startLifetime = 0.6f;
            main.startSpeed = 0f;
            // Sized to the whole area, for example 18 units across for radius 9.
            main.startSize = radius * 2f;
            main.startColor = Dust;
            FxBuilder.Burst(ps, 1);
            FxBuilder.Flat(ps);
            FxBuilder.Grow(ps, 0.2f, 1f);
            FxBuilder.Fade(ps, Dust, Dust, Dust);
        }, Vector3.up * 0.1f);

        // A cloud rising from the area, outlasting the wave itself.
        FxBuilder.Particles(go, "Dust", ps =>
        {
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.0f, 3.0f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
            main.startColor = Dust;
            FxBuilder.Circle(ps, radius * 0.8f);
            var shape = ps.shape;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            // The burst count scales with radius: 90 for radius 9, and 22 for radius 2.2.
            FxBuilder.Burst(ps, (short)(radius * 10));
            FxBuilder.Fade(ps, Dust, Dust, Dust);
        });

        FxBuilder.Particles(go, "Rock", ps =>
        {
            var main = ps.main;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.5f, 0.9f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 7f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.25f);
            main.startColor = Rock;
            // Doubled gravity pulls the thrown rocks back down quickly.
            main.gravityModifier = 2f;
            FxBuilder.Circle(ps, radius * 0.7f);
            var shape = ps.shape;
            shape.rotation = new Vector3(-90f, 0f, 0f);
            // 72 rocks for radius 9. For radius 2.2, the short cast truncates 17.6 to 17.
            FxBuilder.Burst(ps, (short)(radius * 8));
        });

        // RoQuakeShake reads Strength in its Start, when an instance of this prefab starts.
        go.AddComponent<RoQuakeShake>().Strength = shake;
        FxBuilder.Register(go);
        return go;
    }

    /// <summary>Ground cracks only, over a small area.</summary>
    private static GameObject BuildFront(string name)
    {
        GameObject go = FxBuilder.Create(name, 2.5f);
        go.AddComponent<RoQuakeCracks>().Radius = 2.6f;
        FxBuilder.Register(go);
        return go;
    }

    internal static Material CrackMaterial()
    {
        if (_crack) return _crack;
        _crack = new Material(Shader.Find("Sprites/Default")) { name = "RO_FxQuakeCrack", mainTexture = CrackTexture() };
        return _crack;
    }

    /// <summary>
    /// A crack sheet: branching fissures spray out from the centre over a
    /// darkened core, and the web fades out toward the edge.
    /// </summary>
    private static Texture2D CrackTexture()
    {
        // Nine main fissures leave the centre, evenly spaced around the circle, each with up to
        // ±0.2 radians of jitter.
        const int size = 256, fissures = 9;
        // Maps −1 to 1 to a pixel index clamped to the image: −1 gives 0, 0 gives 128, and 1 gives
        // 256, which is clamped to 255.
        static int Px(float coordinate) => Mathf.Clamp((int)((coordinate + 1f) * 0.5f * size), 0, size - 1);
        // The fixed seed gives the same crack web on every call.
        var rng = new System.Random(1190);
        var segs = new List<(Vector2 A, Vector2 B, float Width)>();

        // Walks up to nine steps and turns by up to ±0.175 radians per step, thinning to about 29%
        // of its width by the last step. After the third step, while depth remains, each step has
        // an 18% chance to branch; a branch is 40% as long and 60% as wide and bends 0.5 to 1
        // radian to one side.
        void Fissure(Vector2 from, float angle, float length, float width, int depth)
        {
            Vector2 a = from;
            int steps = 9;
            for (int s = 0; s < steps; s++)
            {
                angle += ((float)rng.NextDouble() - 0.5f) * 0.35f;
                Vector2 b = a + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (length / steps);
                float w = width * (1f - s / (float)steps * 0.8f);
                segs.Add((a, b, w));
                if (depth > 0 && s > 2 && rng.NextDouble() < 0.18)
                    Fissure(b, angle + (rng.NextDouble() < 0.5 ? -1 : 1) * (0.5f + (float)rng.NextDouble() * 0.5f), length * 0.4f, w * 0.6f, depth - 1);
                a = b;
                // Stops once the walk leaves the circle of radius 0.97, inside the faded edge.
                if (a.magnitude > 0.97f) break;
            }
        }

        // Depth 1 allows one level of branching, so branches cannot branch again.
        for (int i = 0; i < fissures; i++)
            Fissure(Vector2.zero, i / (float)fissures * Mathf.PI * 2f + ((float)rng.NextDouble() - 0.5f) * 0.4f,
                0.7f + (float)rng.NextDouble() * 0.3f, 0.07f, 1);

        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "RO_QuakeCrack" };
        texture.wrapMode = TextureWrapMode.Clamp;

        var core = new float[size * size];
        // Each segment scans only its bounding box widened by its width, not the whole image.
        foreach (var (A, B, Width) in segs)
        {
            for (int y = Px(Mathf.Min(A.y, B.y) - Width), maxY = Px(Mathf.Max(A.y, B.y) + Width); y <= maxY; y++)
            for (int x = Px(Mathf.Min(A.x, B.x) - Width), maxX = Px(Mathf.Max(A.x, B.x) + Width); x <= maxX; x++)
            {
                Vector2 p = new Vector2((x + 0.5f) / size * 2f - 1f, (y + 0.5f) / size * 2f - 1f);
                float d = DistanceToSegment(p, A, B);
                // Inside a fissure, alpha falls from 1 on the centre line to 0.3 at its edge. Max
                // keeps the strongest value where segments overlap.
                if (d < Width) core[y * size + x] = Mathf.Max(core[y * size + x], 1f - d * d / (Width * Width) * 0.7f);
            }
        }

        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        for (int x = 0; x < size; x++)
        {
            Vector2 p = new Vector2((x + 0.5f) / size * 2f - 1f, (y + 0.5f) / size * 2f - 1f);
            float r = p.magnitude;
            float alpha = core[y * size + x];
            // Dark centre spot: 0.95 at the middle, falling along a square-root curve to 0 at r =
            // 0.2.
            alpha = Mathf.Max(alpha, Mathf.Sqrt(Mathf.Clamp01(1f - r / 0.2f)) * 0.95f);
            // A fainter 0.4 wash that reaches out to r = 0.45.
            alpha = Mathf.Max(alpha, Mathf.Clamp01(1f - r / 0.45f) * 0.4f);
            // Edge fade over the last 0.12 before r = 1. For example, r = 0.94 keeps half, and the
            // corners beyond r = 1 go to 0.
            alpha *= Mathf.Clamp01((1f - r) / 0.12f);
            // Pixels are white, so the material colour, CrackColor, supplies the hue.
            pixels[y * size + x] = new Color(1f, 1f, 1f, alpha);
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    private static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // Projects p onto the segment and clamps t to the range 0 to 1, so points past an end are
        // measured to that endpoint. The 1e-6 floor avoids dividing by zero when a segment has
        // zero length.
        float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
        return (p - (a + ab * t)).magnitude;
    }
}

/// <summary>
/// Shakes the camera and plays the earth-spike sound when the effect starts,
/// both scaled by its strength.
/// </summary>
public class RoQuakeShake : MonoBehaviour
{
    public float Strength = 1f;

    private void Start()
    {
        // With no camera instance, the shake is skipped but the sound still plays. For the slam,
        // strength 2.6 passes 31.2 and 2.6 to AddShake and min(1, 1.04) = 1 to PlaySound; for
        // Smash, strength 1 passes 0.4.
        if (GameCamera.instance) GameCamera.instance.AddShake(transform.position, 12f * Strength, Strength, false);
        AcolyteVisuals.PlaySound(transform.position, "data\\wav\\effect\\wizard_earthspike.wav", Mathf.Min(1f, 0.4f * Strength));
    }
}
