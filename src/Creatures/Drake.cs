/*
 * Declares the static mob definition and boss entry for Captain Drake, plus the visual component
 * that times its animation cues. Def gathers prefab, template, stats, one cutlass attack, two
 * drops and seven skills, and Mvp wraps that Def with a title, key and summon settings.
 * DrakeVisual is named by type in Def.Visual. It overrides Pose, which takes a frame delta, and
 * Signal, which reacts to named events.
 */
using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>Captain Drake: a swamp boss built on the Draugr_Elite template, wearing a coat and a captain's hat, with buff, debuff and water-magic skills.</summary>
public static class Drake
{
    public const string PrefabName = "RO_Drake";
    /// <summary>
    /// These state arrays are shared by reference among several skills, so changing an element of
    /// one changes every skill that uses it.
    /// </summary>
    private static readonly MobState[] Chase = new[] { MobState.Chase };
    private static readonly MobState[] Attack = new[] { MobState.Attack };
    private static readonly MobState[] ChaseAttack =
        new[] { MobState.Chase, MobState.Attack };

    /// <summary>
    /// Agility Up sets no Rate and is gated instead by HpBelow with Value 0.3. The other six skills
    /// each set a Rate between 0.05 and 0.2.
    /// </summary>
    public static readonly RoMobDef Def = new RoMobDef
    {
        Prefab = PrefabName,
        Name = "Captain Drake",
        Template = "Draugr_Elite",
        Sound = "drake",
        Models = new[] { "RO_MvpTomb" },
        Skin = "RO_Drake",
        Wear = new[] { "RO_DrakeCoat" },
        Equip = new[] { "RO_CaptainShipHat" },
        Health = 4900f,
        WalkSpeed = 1.5f, Speed = 2.5f, RunSpeed = 4.5f,
        AttackInterval = 0.8f, AttackGap = 1.8f,
        Radius = 0.45f, Height = 1.9f, Scale = 1.5f,
        Passive = false,
        Boss = true,
        MatkPercent = 0.385f,
        Attacks = new[]
        {
            ("RO_DrakeCutlass", "SwordIron", new HitData.DamageTypes { m_slash = 94f, m_frost = 10f }),
        },
        AttackForce = 35f,
        KeepTemplateDrops = false,
        Drops = new[]
        {
            ("RO_CaptainShipHatPiece", 0.15f, 1, 1),
            ("RO_TrophyDrake", 0.6f, 1, 1),
        },
        Visual = typeof(DrakeVisual),
        Biome = Heightmap.Biome.Swamp,
        Skills = new[]
        {
            new RoMobSkill { Name = "Agility Up", States = Attack, Delay = 30f, Cancelable = true, Emote = "roar",
                Condition = MobCondition.HpBelow, Value = 0.3f, Use = RoNpcSkills.AgilityUp },
            new RoMobSkill { Name = "Break Armor", States = Attack, Rate = 0.2f, Delay = 60f,
                Use = RoNpcSkills.NextHit("breakarmor") },
            new RoMobSkill { Name = "Maximize Power", States = ChaseAttack, Rate = 0.05f, Delay = 5f,
                Use = RoNpcSkills.MaximizePower },
            new RoMobSkill { Name = "Guided Attack", States = ChaseAttack, Rate = 0.05f, Delay = 20f,
                Use = RoNpcSkills.NextHit("guided") },
            new RoMobSkill { Name = "Water Attribute Attack", States = ChaseAttack, Rate = 0.2f, Delay = 5f,
                Use = RoNpcSkills.NextHit("water") },
            new RoMobSkill { Name = "Water Ball", States = ChaseAttack, Rate = 0.2f, Cast = 0.5f, Delay = 5f,
                Emote = "point", Use = RoNpcSkills.WaterBallMatk(12, 0.25f) },
            new RoMobSkill { Name = "Decrease AGI", States = Chase, Rate = 0.2f, Delay = 60f,
                Emote = "point", Use = RoNpcSkills.DecreaseAgi },
        },
    };

    /// <summary>
    /// The summon group lists two Wraiths and a Draugr by name, repeating Wraith rather than giving
    /// a count.
    /// </summary>
    public static readonly RoMvpDef Mvp = new RoMvpDef
    {
        Mob = Def,
        Title = "Captain Drake, the Drowned Jarl",
        BiomeName = "Swamp",
        Key = "ro_mvp_drake",
        SummonGroup = new[] { "Wraith", "Wraith", "Draugr" },
        SummonBelow = 0.75f,
        SummonDelay = 20f,
    };
}

/// <summary>Animation cues for Captain Drake: a swing on attack, a second attack animation when summoning, and a move cue per stride.</summary>
public class DrakeVisual : RoMobVisual
{
    protected override float AttackTime => 1.0f;
    protected override float HurtTime => 0.5f;
    private const float SwingSound = 0.2f;
    private const float Stride = 1.2f;

    private float _walked;

    protected override void Build() { }

    public override void Signal(string name)
    { if (name == "ro_summon") Play("attack2", 0.9f); }

    protected override void Pose(float dt)
    {
        if (Crossed(AttackT, dt, SwingSound)) Play("attack", 0.9f);
        // Standing still primes the counter at 0.6, half of Stride, so the first move cue comes
        // sooner after starting. At Speed 2.5 it fires after 0.6 / 2.5 = 0.24 s, then every 1.2 /
        // 2.5 = 0.48 s.
        if (Speed < 0.4f) { _walked = 0.6f; return; }
        if ((_walked += Speed * dt) < Stride) return;
        _walked = 0f;
        Play("move", 0.5f);
    }
}
