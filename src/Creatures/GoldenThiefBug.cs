/*
 * Defines a boss mob and its MVP wrapper as static data, plus two components that the definition
 * names by type: a visual that drives auras and sounds each frame, and a shine that restyles the
 * body on spawn. Def names GoldenThiefBugVisual as Visual and GoldenThiefBugShine as BodyExtra,
 * and Mvp wraps Def. The visual builds two hidden particle auras once in Build. Pose then turns
 * each aura on or off from a timed flag on the character and plays attack and footstep sounds. The
 * shine raises gloss on materials named after Def.Skin and adds glints across the largest matching
 * mesh.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Utils;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures;

public static class GoldenThiefBug
{
    public const string PrefabName = "RO_GoldenThiefBug";

    /// <summary>
    /// These state arrays are shared by several skill entries, so each entry does not allocate its
    /// own.
    /// </summary>
    static readonly MobState[] Chase = { MobState.Chase };
    static readonly MobState[] Attack = { MobState.Attack };
    static readonly MobState[] ChaseAttack = { MobState.Chase, MobState.Attack };

    /// <summary>
    /// Magnum Break is listed twice: one copy is rolled during Attack, and the other fires from the
    /// DamagedNear condition with its own Delay of 6.
    /// </summary>
    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName,
        Name = "Golden Thief Bug",
        Template = "Seeker", TemplateBody = true,
        Grounded = true, HoldGround = true,
        Skin = "RO_GoldenThiefBug",
        Sound = "goldenbug",
        Models = new[] { "RO_MvpTomb" },
        BodyExtra = typeof(GoldenThiefBugShine),
        Health = 12600f,
        WalkSpeed = 2f, Speed = 4.5f, RunSpeed = 7f,
        AttackInterval = 2f, AttackGap = 0.6f, AttackBurst = 3, AttackRest = 4f,
        MatkPercent = 0.299f,
        Radius = 0.6f, Height = 1.1f, Scale = 2.2f,
        Passive = false,
        Boss = true,
        Attacks = new[]
        {
            ("RO_GoldenThiefBug_pincers", "seeker_pincers", new HitData.DamageTypes { m_pierce = 150f, m_fire = 19f }),
            ("RO_GoldenThiefBug_clawL", "seeker_claw_left", new HitData.DamageTypes { m_pierce = 182f, m_fire = 20f }),
            ("RO_GoldenThiefBug_clawR", "seeker_claw_right", new HitData.DamageTypes { m_pierce = 182f, m_fire = 20f }),
        },
        AttackForce = 50f,
        KeepTemplateDrops = true,
        Drops = new[]
        {
            ("RO_GoldenCarapace", 0.15f, 1, 1),
            ("RO_TrophyGoldenThiefBug", 0.6f, 1, 1),
        },
        Visual = typeof(GoldenThiefBugVisual),
        Biome = Heightmap.Biome.Mistlands,
        Skills = new[]
        {
            new RoMobSkill { Name = "Reflect Shield", States = ChaseAttack, Delay = 120f, Use = RoNpcSkills.ReflectShield(60f) },
            new RoMobSkill { Name = "Assumptio", States = Attack, Rate = 0.3f, Cast = 1f, Delay = 60f, Cancelable = true, Use = RoNpcSkills.Assumptio(20f) },
            new RoMobSkill { Name = "Heal", States = ChaseAttack, Delay = 20f, Cancelable = true, Condition = MobCondition.HpBelow, Value = 0.2f, Use = RoNpcSkills.Heal(0.08f) },
            new RoMobSkill { Name = "Mammonite", States = Attack, Rate = 0.2f, Delay = 5f, Use = RoNpcSkills.Mammonite },
            new RoMobSkill { Name = "Magnum Break", States = Attack, Rate = 0.2f, Cast = 0.5f, Delay = 8f, Use = RoNpcSkills.MagnumBreak(5f, 40f) },
            new RoMobSkill { Name = "Magnum Break Lv 3", Condition = MobCondition.DamagedNear, Value = 300f, Range = 5f, Window = 3f, Delay = 6f, Use = RoNpcSkills.MagnumBreak(5f, 40f) },
            new RoMobSkill { Name = "Fire Ball", States = Chase, Rate = 0.25f, Cast = 0.8f, Delay = 6f, Use = RoNpcSkills.FireBallMatk(2, 1f, 2.5f) },
        },
    };

    /// <summary>
    /// Def.Skin is also what GoldenThiefBugShine matches material names against, so renaming the
    /// skin changes which materials get the shine.
    /// </summary>
    public static readonly RoMvpDef Mvp = new()
    {
        Mob = Def,
        Title = "Golden Thief Bug, the Gilded Hoarder",
        BiomeName = "Mistlands",
        Key = "ro_mvp_goldenbug",
        SummonGroup = new[] { "Seeker", "Seeker", "SeekerBrood" },
        SummonBelow = 0.75f, SummonDelay = 20f,
        ChancePerKm = 0.002f,
    };
}

public class GoldenThiefBugVisual : RoMobVisual
{
    /// <summary>
    /// Serves two purposes: it is the point in AttackT where the attack sound plays, and it is the
    /// second argument of the footstep Play call, so changing it affects both.
    /// </summary>
    const float StrikeSound = 0.45f;

    /// <summary>
    /// Stride is the distance walked between footsteps, multiplied by the world scale. Build also
    /// reuses it as the reflect ring's radius factor and as the halo's height.
    /// </summary>
    const float Stride = 1.4f;
    float _walked;

    ParticleSystem _reflect;
    ParticleSystem _halo;

    protected override float AttackTime => 1.5f;
    protected override float HurtTime => 0.5f;

    protected override void Build()
    {
        // Only the x component of lossyScale is read. With a scale of 2.2, the reflect ring radius
        // is 1.4 × 2.2 = 3.08, and the halo has radius 1.1 and particle size 1.98.
        float scale = transform.lossyScale.x;

        _reflect = Aura("StarReflect", new Color(1f, 0.82f, 0.3f), Vector3.up * 0.5f, Stride * scale, 30f, 0.25f);
        _halo = Aura("RingAssumptio", new Color(1f, 1f, 0.92f), Vector3.up * Stride, 0.5f * scale, 6f, 0.9f * scale);
    }

    ParticleSystem Aura(string name, Color colour, Vector3 at, float radius, float rate, float size)
    {
        GameObject go = new(name);
        go.transform.SetParent(transform, false);
        go.transform.localPosition = at;

        var ps = go.AddComponent<ParticleSystem>();
        // The system is stopped and cleared as soon as it is added, and playOnAwake is false, so
        // nothing emits until Show turns it on.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f);
        main.startSize = new ParticleSystem.MinMaxCurve(size);
        main.startColor = new ParticleSystem.MinMaxGradient(colour);
        // World simulation leaves emitted particles in place as the mob moves instead of dragging
        // them along.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = ps.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(rate);
        FxBuilder.Circle(ps, radius);
        var shape = ps.shape;
        // A rotation of −90° about x tips the emitter shape set by FxBuilder.Circle.
        shape.rotation = new Vector3(-90f, 0f, 0f);
        FxBuilder.Fade(ps, colour, colour, colour);
        FxBuilder.ApplyMaterials(go);
        return ps;
    }

    /// <summary>
    /// Only "ro_summon" has an effect here; any other signal name is ignored.
    /// </summary>
    public override void Signal(string name)
    {
        if (name == "ro_summon") Play("attack2", 1f);
    }

    protected override void Pose(float dt)
    {
        // The flags are queried every frame, but Show only calls Play or Stop when the emitting
        // state has to change.
        Show(_reflect, RoNpcSkills.Active(Character, "ro_reflect_until"));
        Show(_halo, RoNpcSkills.Active(Character, "ro_assumptio_until"));

        if (RoMobVisual.Crossed(AttackT, dt, StrikeSound)) Play("attack", 0.9f);

        float scale = transform.lossyScale.x;
        // When the mob is nearly still, the distance counter is reset to half a stride, so the
        // first step after moving again sounds sooner. At scale 2.2 the stride is 3.08, so the
        // reset value is 1.54. At Speed 4.5 the first step comes after about 0.34, and later steps
        // come every 0.68.
        if (Speed < 0.4f) _walked = Stride * scale * 0.5f;
        else if ((_walked += Speed * dt) >= Stride * scale)
        {
            _walked = 0f;
            Play("move", StrikeSound);
        }
    }

    static void Show(ParticleSystem ps, bool on)
    {
        if (!ps) return;
        // StopEmitting lets live particles finish their lifetime instead of vanishing.
        if (on && !ps.isEmitting) ps.Play();
        else if (!on && ps.isEmitting) ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
    }
}

public class GoldenThiefBugShine : MonoBehaviour
{
    /// <summary>
    /// Static flag, so only the first material shined in the process is logged, whatever the number
    /// of bugs.
    /// </summary>
    static bool _logged;
    /// <summary>
    /// Static and keyed by shared material, so each material is edited once. Because
    /// sharedMaterials are edited, every renderer using that material shows the change.
    /// </summary>
    static readonly HashSet<Material> Shined = new();

    void Awake()
    {
        SkinnedMeshRenderer body = null;
        foreach (SkinnedMeshRenderer renderer in GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            foreach (Material m in renderer.sharedMaterials)
            {
                if (!m || m.name != GoldenThiefBug.Def.Skin) continue;
                Shine(m);

                // The body is the matching renderer with the most vertices. If either mesh is
                // missing, the comparison is skipped and the current body is kept.
                if (!body || renderer.sharedMesh && body.sharedMesh && renderer.sharedMesh.vertexCount > body.sharedMesh.vertexCount)
                    body = renderer;
            }
        }

        // If no renderer carries the skin material, no glints are created.
        if (body) Glints(body);
    }

    static void Shine(Material m)
    {
        // Add returns false for a material already handled, which stops repeat edits.
        if (!Shined.Add(m)) return;

        List<string> glossy = new();
        // Only properties the shader actually has are set, and each one is recorded for the log
        // line.
        foreach (var (prop, value) in new[] { ("_Glossiness", 0.85f), ("_Metallic", 0.8f), ("_MetalGloss", 0.85f) })
        {
            if (!m.HasProperty(prop)) continue;
            m.SetFloat(prop, value);
            glossy.Add(prop);
        }
        if (m.HasProperty("_MetalColor"))
        {
            m.SetColor("_MetalColor", new Color(1f, 0.8f, 0.35f));
            glossy.Add("_MetalColor");
        }

        if (_logged) return;
        _logged = true;
        Plugin.Log.LogInfo("Golden Thief Bug's shine (" + m.shader.name + "): " +
                           (glossy.Count > 0 ? string.Join(", ", glossy) : "no gloss properties, glints only"));
    }

    void Glints(SkinnedMeshRenderer body)
    {
        GameObject go = new("StarGlints");
        go.transform.SetParent(body.transform, false);

        var ps = go.AddComponent<ParticleSystem>();
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = ps.main;
        main.loop = true;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.25f, 0.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.12f, 0.3f);
        main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.9f, 0.55f));
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        // At 14 per second with lifetimes of up to 0.5, about 7 glints are alive at once, well
        // below this cap.
        main.maxParticles = 60;
        var emission = ps.emission;
        emission.rateOverTime = new ParticleSystem.MinMaxCurve(14f);

        var shape = ps.shape;
        shape.enabled = true;
        // Particles spawn on the surface of the chosen skinned mesh, so the glints follow the
        // body's shape.
        shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
        shape.skinnedMeshRenderer = body;

        Color glow = new(1f, 0.88f, 0.5f);
        FxBuilder.Fade(ps, glow, Color.white, glow);
        FxBuilder.Grow(ps, 0.2f, 1f);
        FxBuilder.ApplyMaterials(go);
        // Unlike the auras, the glints start at once and never stop.
        ps.Play();
    }
}
