using System.Linq;
using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>Eddga: a Black Forest boss built on the Draugr_Elite template with extra body parts, a smash and a sweep attack, and Bjorn helpers.</summary>
public static class Eddga
{
    public const string PrefabName = "RO_Eddga";

    public static readonly RoMobDef Def = new RoMobDef
    {
        Prefab = PrefabName,
        Name = "Eddga",
        Template = "Draugr_Elite",
        Faction = Character.Faction.ForestMonsters,
        Sound = "eddga",
        Skin = "RO_Eddga",
        Models = EddgaBody.Models.Concat(new[] { "RO_EddgaClaw", "RO_MvpTomb" }).ToArray(),
        BodyExtra = typeof(EddgaBody),
        Health = 2300f,
        WalkSpeed = 1.6f, Speed = 3f, RunSpeed = 6.5f,
        AttackInterval = 1.2f, AttackGap = 2f,
        Radius = 0.5f, Height = 1.9f, Scale = 2.5f,
        Passive = false,
        Boss = true,
        Attacks = new[]
        {
            ("RO_Eddga_smash", "SledgeIron", new HitData.DamageTypes { m_blunt = 59f, m_fire = 16f }),
            ("RO_Eddga_sweep", "Battleaxe", new HitData.DamageTypes { m_blunt = 53f, m_fire = 11f }),
        },
        AttackForce = 60f,
        KeepTemplateDrops = true,
        DropsFrom = "Bjorn",
        Drops = new[]
        {
            ("Bronze", 1f, 2, 2),
            ("RO_SmokingPipe", 0.15f, 1, 1),
            ("RO_TrophyEddga", 0.6f, 1, 1),
        },
        Visual = typeof(EddgaVisual),
        Biome = Heightmap.Biome.BlackForest,
    };

    public static readonly RoMvpDef Mvp = new RoMvpDef
    {
        Mob = Def,
        Title = "Eddga, the Tiger Lord",
        BiomeName = "Black Forest",
        Key = "ro_mvp_eddga",
        Summon = "Bjorn",
        SummonCount = 2,
        SummonBelow = 0.75f,
        SummonDelay = 15f,
    };
}

/// <summary>Animation cues for Eddga: the smash shakes the camera at its hit moment, the sweep leaves a crescent effect that alternates its lean, and summoning shows an aura.</summary>
public class EddgaVisual : RoMobVisual
{
    private const float SmashHit = 0.75f;
    private const float SweepHit = 0.45f;
    private const float Stride = 1.2f;      // scaled with the model

    private float _walked;
    private bool _sweep;
    private int _sweeps;                    // alternates the crescent's lean between left and right

    protected override float AttackTime => 1.6f;
    protected override float HurtTime => 0.5f;

    protected override void Build() { }

    protected override void OnAttack(string trigger)
    {
        // Matching on the trigger text decides which animation and hit cue follow; a trigger
        // without "battleaxe" is treated as the smash.
        _sweep = trigger.Contains("battleaxe"); // the Battleaxe attack is the sweep
        Play(_sweep ? "attack" : "attack2", 0.9f);
    }

    public override void Signal(string name)
    {
        if (name != "ro_summon") return;
        Play("attack2", 1f);
        // The aura ring is sized to 0.6 of Eddga's world scale, so a 2.5-scale Eddga gets a
        // 1.5-scale ring.
        EddgaFx.Aura(transform, transform.lossyScale.x * 0.6f);
    }

    protected override void Pose(float dt)
    {
        var scale = transform.lossyScale.x;
        // The hit moment depends on which attack started: 0.45 into the sweep, 0.75 into the
        // slower smash.
        if (Crossed(AttackT, dt, _sweep ? SweepHit : SmashHit))
        {
            // The sweep counter alternates the crescent's roll: even sweeps lean 70 degrees, odd
            // sweeps -70, so consecutive sweeps mirror each other.
            if (_sweep) EddgaFx.Crescent(transform, (_sweeps++ & 1) == 0 ? 70f : -70f, scale * SweepHit);
            else if (GameCamera.instance) GameCamera.instance.AddShake(transform.position + transform.forward * Stride * scale, 18f, 1.4f, false);
        }
        // Stride is scaled by the model's world scale, so at scale 2.5 a stride is 3.0 and the
        // counter is primed to half of that, 1.5.
        if (Speed < 0.4f) { _walked = Stride * scale * 0.5f; return; }
        if ((_walked += Speed * dt) < Stride * scale) return;
        _walked = 0f;
        Play("move", 0.5f);
    }
}

/// <summary>Short-lived effects built from the claw mesh: a single crescent in front of Eddga, or a ring of ten parts for the summoning aura. Materials are tinted per colour and cached.</summary>
public class EddgaFx : MonoBehaviour
{
    private static readonly System.Collections.Generic.Dictionary<Color, Material[]> Tinted = new();
    private static Material[] Tint(Material[] source, Color colour)
    {
        // A cached set is reused only if it is present and its first material still exists;
        // otherwise a fresh tinted set is built and replaces the entry.
        if (Tinted.TryGetValue(colour, out var tint) && tint != null && tint.Length > 0 && tint[0]) return tint;
        tint = new Material[source.Length];
        for (var i = 0; i < tint.Length; i++)
        {
            tint[i] = new Material(source[i]);
            if (tint[i].HasProperty("_Color")) tint[i].SetColor("_Color", colour);
            // Emission is set 1.8 times brighter than the base tint so the effect glows.
            if (tint[i].HasProperty("_EmissionColor")) tint[i].SetColor("_EmissionColor", colour * 1.8f);
        }
        return Tinted[colour] = tint;
    }

    private static readonly Color Pale = new Color(1f, 0.93f, 0.82f);
    private static readonly Color Purple = new Color(0.72f, 0.45f, 1f);

    private float _t, _life;
    private bool _aura;
    private readonly System.Collections.Generic.List<Transform> _parts = new();

    private static EddgaFx Make(string name, Vector3 at, Quaternion rotation, float scale, float life, int count,
        Color colour, System.Func<int, (Vector3, Quaternion)> place)
    {
        var (mesh, mats) = RoMobs.Model("RO_EddgaClaw");
        // Without the claw mesh no effect is created and null is returned, so callers must check
        // the result.
        if (!mesh) return null;
        var go = new GameObject(name);
        go.transform.SetPositionAndRotation(at, rotation);
        go.transform.localScale = Vector3.one * scale;
        var fx = go.AddComponent<EddgaFx>();
        fx._life = life;
        var tint = Tint(mats, colour);
        for (var i = 0; i < count; i++)
        {
            var part = new GameObject("Part");
            part.transform.SetParent(go.transform, false);
            var (local, rot) = place(i);
            part.transform.localPosition = local;
            part.transform.localRotation = rot;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = tint;
            fx._parts.Add(part.transform);
        }
        // The whole effect object is destroyed after its lifetime, whether or not Update has
        // finished the shrink.
        Destroy(go, life);
        return fx;
    }

    /// <summary>A single pale crescent in front of Eddga, rolled by the given angle.</summary>
    public static void Crescent(Transform eddga, float roll, float scale)
        => Make("RO_EddgaCrescent", eddga.position + eddga.forward * 1.6f * scale + Vector3.up * (1.2f * scale),
            eddga.rotation * Quaternion.Euler(0f, 0f, roll), scale * 2.2f, 0.4f, 1, Pale, _ => (Vector3.zero, Quaternion.identity));

    /// <summary>A ring of ten parts around Eddga, purple unless another colour is given.</summary>
    public static void Aura(Transform eddga, float scale, Color? colour = null)
    {
        var fx = Make("RO_EddgaAura", eddga.position, eddga.rotation, scale, 1.4f, 10, colour ?? Purple, i =>
        {
            // Ten parts are spaced 36 degrees apart around the vertical axis, each 1.1 out and 0.5
            // up.
            var heading = Quaternion.Euler(0f, 360f * i / 10f, 0f) * Vector3.forward;
            return (heading * 1.1f + Vector3.up * 0.5f, Quaternion.LookRotation(heading) * Quaternion.Euler(0f, 90f, 0f));
        });
        if (fx) fx._aura = true;
    }

    private void Update()
    {
        _t += Time.deltaTime;
        // Progress is clamped to the range 0 to 1, so a late frame never overshoots the scale
        // curves.
        var life = Mathf.Clamp01(_t / _life);
        foreach (var part in _parts)
        {
            if (_aura) // grows, holds, then shrinks away
            {
                // The aura reaches full height in the first third of its life and shrinks over the
                // second half; 0.01 is the smallest scale used, so no axis ever collapses to zero.
                var grow = Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, life * 3f));
                var keep = 1f - Mathf.SmoothStep(0.5f, 1f, life);
                part.localScale = new Vector3(Mathf.Max(0.01f, keep), Mathf.Max(0.01f, grow * (0.6f + 0.4f * keep)), Mathf.Max(0.01f, keep));
            }
            else // the crescent rises quickly and thins out
                part.localScale = new Vector3(Mathf.Max(0.01f, 1f - Mathf.SmoothStep(0.35f, 1f, life)), Mathf.Min(1f, life * 5f), 1f);
        }
    }
}
