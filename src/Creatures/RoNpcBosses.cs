/*
 * Describes the Nidhoggr boss as data and supplies its two runtime components. Def builds the mob
 * on the Dragon template and points at NidhoggrBody through BodyExtra and at NidhoggrVisual
 * through Visual. Mvp wraps Def with the title, spawn chance and summon group. NidhoggrBody pins
 * the animator to its flying pose and bobs the Visual child, while NidhoggrVisual plays a bite on
 * the attack timer and a wing beat on a fixed period. The bob and the wing beat share one period
 * of about 1.667 seconds.
 */
using HarmonyLib;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures;

public static class Nidhoggr
{
    public const string PrefabName = "RO_Nidhoggr";

    /// <summary>
    /// Shared state arrays: each skill below gets its States by reference to one of these instead
    /// of building its own array.
    /// </summary>
    private static readonly MobState[] Attack = [MobState.Attack];
    private static readonly MobState[] ChaseAttack = [MobState.Chase, MobState.Attack];

    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName,
        Name = "Nidhoggr",
        Template = "Dragon",
        TemplateBody = true,
        Skin = PrefabName,
        SkinGlow = "RO_Nidhoggr_e",
        Grounded = true,
        BodyExtra = typeof(NidhoggrBody),
        Sound = "nidhoggr",
        Models = ["RO_MvpTomb"],
        Health = 13400f,
        WalkSpeed = 2f,
        Speed = 4.5f,
        RunSpeed = 6f,
        AttackInterval = 1.6f,
        AttackGap = 1.2f,
        MatkPercent = 0.29f,
        Radius = 2.2f,
        Height = 8f,
        Scale = 0.5f,
        Passive = false,
        Boss = true,
        RoAi = true,
        Attacks =
        [
            (PrefabName + "_bite", "dragon_bite",
                new HitData.DamageTypes { m_pierce = 310f, m_spirit = 62f }),
            (PrefabName + "_clawL", "dragon_claw_left",
                new HitData.DamageTypes { m_slash = 269f, m_spirit = 62f }),
            (PrefabName + "_clawR", "dragon_claw_right",
                new HitData.DamageTypes { m_slash = 269f, m_spirit = 62f }),
        ],
        AttackForce = 60f,
        KeepTemplateDrops = false,
        Drops =
        [
            ("RO_DarkRedScale", 0.15f, 1, 1),
            ("RO_TrophyNidhoggr", 0.6f, 1, 1),
            ("FlametalNew", 1f, 3, 3),
        ],
        Visual = typeof(NidhoggrVisual),
        Biome = Heightmap.Biome.AshLands,
        Skills =
        [
            new RoMobSkill
            {
                // For HpBelow skills Value is a fraction in 0..1, so against Health 13400, 0.1 is
                // 1340 HP. The conditional entries run in rising order from 0.1 to 0.95, and the
                // last four entries carry no Condition at all.
                Name = "Stone Skin", States = ChaseAttack, Cast = 1f, Delay = 120f,
                Condition = MobCondition.HpBelow, Value = 0.1f,
                Use = RoNpcSkills.PowerUp(15f),
            },
            new RoMobSkill
            {
                Name = "Power Up", States = Attack, Rate = 0.6f, Delay = 60f,
                Condition = MobCondition.HpBelow, Value = 0.15f,
                Use = RoNpcSkills.PowerUp(10f),
            },
            new RoMobSkill
            {
                Name = "Earthquake", States = ChaseAttack, Cast = 1f, Delay = 25f,
                Condition = MobCondition.HpBelow, Value = 0.3f,
                Use = RoNpcSkills.Earthquake(9f, 60f, 3),
            },
            new RoMobSkill
            {
                Name = "Quagmire", States = ChaseAttack, Delay = 30f,
                Condition = MobCondition.HpBelow, Value = 0.3f,
                Use = RoNpcSkills.Quagmire(10f),
            },
            new RoMobSkill
            {
                Name = "Wide Stone Curse", States = ChaseAttack, Cast = 1f, Delay = 60f,
                Condition = MobCondition.HpBelow, Value = 0.4f,
                Use = RoNpcSkills.WideStoneCurse(8f),
            },
            new RoMobSkill
            {
                Name = "Hell's Judgement", States = ChaseAttack, Cast = 1.5f, Delay = 25f,
                Condition = MobCondition.HpBelow, Value = 0.5f,
                Use = RoNpcSkills.HellJudgement(12f, 0.8f),
            },
            new RoMobSkill
            {
                Name = "Darkness Breath", States = Attack, Cast = 1.1f, Delay = 35f,
                Condition = MobCondition.HpBelow, Value = 0.5f,
                Emote = "attack_breath",
                Use = RoNpcSkills.DarkBreath(0.35f),
            },
            new RoMobSkill
            {
                Name = "Evil Land", States = Attack, Rate = 0.3f, Delay = 25f,
                Condition = MobCondition.HpBelow, Value = 0.5f,
                Use = RoNpcSkills.VenomDust(0.2f, 10f),
            },
            new RoMobSkill
            {
                Name = "Fire Breath", States = Attack, Cast = 1.1f, Delay = 15f,
                Condition = MobCondition.HpBelow, Value = 0.75f,
                Emote = "attack_breath",
                Use = RoNpcSkills.FireBreath(0.35f),
            },
            new RoMobSkill
            {
                Name = "Wide Curse", States = ChaseAttack, Cast = 1f, Delay = 25f,
                Condition = MobCondition.HpBelow, Value = 0.75f,
                Use = RoNpcSkills.WideSoulDrain(10f),
            },
            new RoMobSkill
            {
                Name = "Wide Sleep", States = ChaseAttack, Rate = 0.3f, Cast = 1f,
                Delay = 20f, Condition = MobCondition.HpBelow, Value = 0.95f,
                Use = RoNpcSkills.WideStun(8f),
            },
            new RoMobSkill
            {
                Name = "Dispell", States = ChaseAttack, Rate = 0.15f, Cast = 1f,
                Delay = 30f, Use = RoNpcSkills.Dispell,
            },
            new RoMobSkill
            {
                Name = "Meteor Storm", States = Attack, Rate = 0.2f, Cast = 1f, Delay = 15f,
                Use = RoNpcSkills.MeteorStorm(6, 0.45f),
            },
            new RoMobSkill
            {
                Name = "Dragon Fear", States = ChaseAttack, Delay = 30f, Emote = "attack_taunt",
                Use = RoNpcSkills.DragonFear(10f),
            },
            new RoMobSkill
            {
                Name = "Pulse Strike", States = Attack, Rate = 0.2f, Cast = 0.5f, Delay = 40f,
                Use = RoNpcSkills.PulseStrike(9f, 70f, 2),
            },
        ],
    };

    /// <summary>
    /// SummonGroup lists five Charred entries: two melee, two archers and one mage. It is flagged
    /// SummonOnSpawn with a 30-second SummonDelay. NidhoggrVisual answers a "ro_summon" signal with
    /// its attack2 sound.
    /// </summary>
    public static readonly RoMvpDef Mvp = new()
    {
        Mob = Def,
        Title = "Nidhoggr, Gnawer of the Roots",
        BiomeName = "Ashlands",
        Key = "ro_mvp_nidhoggr",
        ChancePerKm = 0.002f,
        SummonGroup = ["Charred_Melee", "Charred_Melee", "Charred_Archer", "Charred_Archer", "Charred_Mage"],
        SummonOnSpawn = true,
        SummonDelay = 30f,
    };
}

/// <summary>
/// Keeps Nidhoggr's animator in its flying state. Low-frequency hover bob gives the mesh life.
/// </summary>
public class NidhoggrBody : MonoBehaviour
{
    /// <summary>
    /// The parameter hash is computed once, so Update does not hash the "flying" string every
    /// frame.
    /// </summary>
    private static readonly int Flying = Animator.StringToHash("flying");
    /// <summary>
    /// Hover lifts the Visual child 4 units and Bob is the swing either side, so its height runs
    /// from 3.65 to 4.35. BobRate 3.77 rad/s gives a period of 2π/3.77 ≈ 1.667 s, matching Beat in
    /// NidhoggrVisual.
    /// </summary>
    private const float Hover = 4f;
    private const float Bob = 0.35f;
    private const float BobRate = 3.77f;

    private Animator? _animator;
    private Transform? _visual;

    private void Awake()
    {
        // With a Ragdoll component present, both fields stay null, so Update then does nothing and
        // the body neither flies nor bobs.
        if (GetComponent<Ragdoll>()) return;

        _animator = GetComponentInChildren<Animator>();
        // Normal mode steps the animator in the regular update with scaled time.
        if (_animator) _animator.updateMode = AnimatorUpdateMode.Normal;
        // Find looks only at direct children, so without a child named Visual the bob is skipped.
        _visual = transform.Find("Visual");
    }

    private void Update()
    {
        // The bool is set every frame, so any other code that clears it is overridden on the next
        // frame.
        if (_animator) _animator.SetBool(Flying, true);

        // x and z are forced to zero, so any horizontal offset on the Visual child is dropped.
        if (_visual)
            _visual.localPosition = new Vector3(0f, Hover + Mathf.Sin(Time.time * BobRate) * Bob, 0f);
    }
}

/// <summary>
/// Nidhoggr sounds: a bite during the attack and a wing beat on a fixed period.
/// </summary>
public class NidhoggrVisual : RoMobVisual
{
    /// <summary>
    /// Wing-beat period in seconds; see BobRate in NidhoggrBody.
    /// </summary>
    private const float Beat = 1.667f;
    private const float BiteSound = 0.50f;
    private float _beat;

    protected override float AttackTime => 2.2f;

    protected override float HurtTime => 0.5f;

    /// <summary>
    /// There is nothing to build, because this visual only plays sounds.
    /// </summary>
    protected override void Build()
    {
    }

    public override void Signal(string name)
    {
        // Only the summon signal has a sound; every other name is ignored.
        if (name == "ro_summon") Play("attack2", 1f);
    }

    protected override void Pose(float dt)
    {
        // Crossed is checked against the 0.5 BiteSound mark with this frame's dt, so the bite
        // follows attack progress rather than a clock.
        if (Crossed(AttackT, dt, BiteSound)) Play("attack", 1f);

        // The beat runs whether or not Nidhoggr moves or attacks. Resetting to zero drops any
        // overshoot, so beats are never closer than 1.667 s apart; at 60 fps that is about 100
        // frames.
        if ((_beat += dt) < Beat) return;

        _beat = 0f;
        Play("move", 0.5f);
    }
}
