/*
 * Describes the Osiris boss and the body component that dresses him. Def builds a
 * Draugr_Elite-based mob whose Call Mummies skill tops RO_Mummy slaves up to MaxMummies, and Mvp
 * marks him as a dungeon boss whose summon group holds the same number of mummies. OsirisBody
 * extends RoMummyBody with an added head part and a looping violet mist built in Start. Its
 * LateUpdate speeds the animator up while he attacks and hides the mist once he dies. Def's Models
 * come from OsirisBody.Models, so the Def lists every body part model plus the tomb.
 */
using System.Linq;
using System.Reflection.Emit;
using HarmonyLib;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures;

public static class Osiris
{
    public const string PrefabName = "RO_Osiris";
    /// <summary>
    /// Used both as the TopUpSlaves cap and as the length of the MVP summon group, so the two stay
    /// equal.
    /// </summary>
    public const int MaxMummies = 3;

    private static readonly MobState[] Attack = [MobState.Attack];
    private static readonly MobState[] Chase = [MobState.Chase];
    private static readonly MobState[] ChaseAttack = [MobState.Chase, MobState.Attack];

    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName,
        Name = "Osiris",
        Template = "Draugr_Elite",
        Sound = "osiris",
        Skin = PrefabName,
        Wear = ["RO_OsirisWraps"],
        Models = [.. OsirisBody.Models, "RO_MvpTomb"],
        BodyExtra = typeof(OsirisBody),
        Health = 13500f,
        WalkSpeed = 2.2f,
        Speed = 4f,
        RunSpeed = 6.5f,
        AttackInterval = 0.6f,
        AttackGap = 0.3f,
        MatkPercent = 0.355f,
        Radius = 0.5f,
        Height = 1.9f,
        Scale = 1.3f,
        Passive = false,
        Boss = true,
        RoAi = true,
        Attacks = [(PrefabName + "_claw", "PlayerUnarmed", new HitData.DamageTypes { m_slash = 152f, m_spirit = 34f })],
        AttackForce = 15f,
        KeepTemplateDrops = false,
        Drops =
        [
            ("RO_BrokenAnkh", 0.15f, 1, 1),
            ("BlackMetal", 1f, 3, 3),
        ],
        Visual = typeof(OsirisVisual),
        Biome = Heightmap.Biome.Plains,
        Skills =
        [
            new RoMobSkill
            {
                // The SlavesAtMost Value of 2 sits one below MaxMummies 3, so with all three
                // mummies present the condition is not met.
                Name = "Call Mummies", States = ChaseAttack, Rate = 1f, Cast = 0.7f, Delay = 15f,
                Emote = "point", Condition = MobCondition.SlavesAtMost, Value = 2f,
                Use = RoNpcSkills.TopUpSlaves("RO_Mummy", MaxMummies),
            },
            new RoMobSkill
            {
                Name = "Power Up", States = Attack, Delay = 120f,
                Condition = MobCondition.HpBelow, Value = 0.3f,
                Use = RoNpcSkills.PowerUp(15f),
            },
            new RoMobSkill
            {
                Name = "Agility Up", States = Attack, Delay = 60f,
                Condition = MobCondition.HpBelow, Value = 0.3f,
                Use = RoNpcSkills.AgilityUp,
            },
            new RoMobSkill
            {
                Name = "Stone Curse", States = Attack, Rate = 0.2f, Cast = 1f, Delay = 30f,
                Emote = "point",
                Use = RoNpcSkills.StoneCurse,
            },
            new RoMobSkill
            {
                Name = "Meteor Assault", States = Attack, Rate = 0.25f, Cast = 0.5f, Delay = 15f,
                Use = RoNpcSkills.PulseStrike(5f, 35f, 1),
            },
            new RoMobSkill
            {
                Name = "Venom Dust", States = Attack, Rate = 0.2f, Delay = 15f,
                Use = RoNpcSkills.VenomDust(0.2f, 8f),
            },
            new RoMobSkill { Name = "Bash", States = Attack, Rate = 0.2f, Delay = 10f, Use = RoNpcSkills.Bash },
            new RoMobSkill { Name = "Poison Attack", States = Attack, Rate = 0.2f, Delay = 12f, Use = RoNpcSkills.PoisonAttack },
            new RoMobSkill { Name = "Curse Attack", States = ChaseAttack, Rate = 0.2f, Cast = 0.5f, Delay = 15f, Emote = "point", Use = RoNpcSkills.DecreaseAgi },
            new RoMobSkill
            {
                Name = "Dark Breath", States = ChaseAttack, Rate = 0.1f, Cast = 0.5f, Delay = 20f,
                Use = RoNpcSkills.DarkBreath(0.15f),
            },
            new RoMobSkill
            {
                Name = "Dark Thunder", States = Chase, Rate = 0.25f, Cast = 0.7f, Delay = 12f,
                Emote = "point", Use = RoNpcSkills.DarkThunder(3, 0.4f),
            },
            new RoMobSkill
            {
                Name = "Quagmire", States = Chase, Rate = 0.25f, Cast = 0.5f, Delay = 20f,
                Emote = "point",
                Use = RoNpcSkills.Quagmire(8f),
            },
        ],
    };

    /// <summary>
    /// Dungeon is set and no ChancePerKm is given. Enumerable.Repeat builds three "RO_Mummy"
    /// entries from MaxMummies.
    /// </summary>
    public static readonly RoMvpDef Mvp = new()
    {
        Mob = Def,
        Title = "Osiris, Lord of the Dead",
        BiomeName = "Pyramid",
        Key = "ro_mvp_osiris",
        Dungeon = true,
        SummonGroup = Enumerable.Repeat("RO_Mummy", MaxMummies).ToArray(),
        SummonOnSpawn = true,
        SummonDelay = 30f,
    };
}

/// <summary>
/// Osiris body parts with a violet mist aura; his animator runs faster while he swings.
/// </summary>
public class OsirisBody : RoMummyBody
{
    /// <summary>
    /// The emitter name pairs with the "Mist" name given to FxBuilder.Particles in Start, so keep
    /// the two names in step.
    /// </summary>
    private static readonly (string Emitter, string File)[] AuraTextures =
    [
        ("Mist", "smoke2.bmp"),
    ];

    /// <summary>
    /// Copies every entry from OsirisPartsData.Parts and appends one RO_OsirisHead part on the Head
    /// bone. The tuple shape must match the Parts override.
    /// </summary>
    private static readonly (string, string, float, float, float, float, float, (float, float, float, float, float))[] AllParts =
        [.. OsirisPartsData.Parts, ("RO_OsirisHead", "Head", 0f, 1.7f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f))];

    /// <summary>
    /// Holds one name per model even when several parts share it. Static initializers run in
    /// textual order, so this must stay below AllParts or it would read a null array.
    /// </summary>
    public static readonly string[] Models =
        [.. AllParts.Select(p => p.Item1).Distinct()];

    /// <summary>
    /// Animator speed while attacking, 70% above the normal 1.
    /// </summary>
    private const float SwingSpeed = 1.7f;

    private GameObject? _aura;
    /// <summary>
    /// Holds InAttack from the previous frame, so speed is restored only on the frame an attack
    /// ends.
    /// </summary>
    private bool _swinging;

    protected override string Key => "Osiris";

    protected override (string, string, float, float, float, float, float, (float, float, float, float, float))[] Parts
        => AllParts;

    private void Start()
    {
        // No aura is built without a living character, which leaves _aura null.
        if (!Living) return;

        _aura = new GameObject("OsirisAura");
        _aura.transform.SetParent(transform, false);
        // The aura sits one unit up from the root in local space, since the parent is set without
        // keeping world position.
        _aura.transform.localPosition = Vector3.up;

        FxBuilder.Particles(_aura, "Mist", ps =>
        {
            var main = ps.main;
            main.duration = 5f;
            main.loop = true;
            // At 18 particles a second, each living up to 1.8 s, about 32 are alive at once, under
            // the cap of 60. World simulation leaves the mist behind as Osiris moves.
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 1.8f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.9f, 1.5f);
            main.maxParticles = 60;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = ps.emission;
            emission.enabled = true;
            emission.rateOverTime = 18f;

            FxBuilder.Sphere(ps, 0.8f);
            // Violet, to plum halfway, to dark purple.
            FxBuilder.Fade(ps, new Color(0.32f, 0.08f, 0.50f), new Color(0.16f, 0.03f, 0.28f),
                new Color(0.05f, 0.01f, 0.1f), 0.45f);
        });
        FxBuilder.ApplyMaterials(_aura);
        FxBuilder.ApplyRoTextures(_aura, AuraTextures);

        // Passing true includes inactive children, so every emitter under the aura is started.
        foreach (var ps in _aura.GetComponentsInChildren<ParticleSystem>(true)) ps.Play();
    }

    protected override void LateUpdate()
    {
        // The base body update runs first, even when the checks below return early.
        base.LateUpdate();

        if (!Living) return;

        if (Living.IsDead())
        {
            // This returns before the speed block, so the animator speed is left as last set.
            if (_aura) _aura.SetActive(false);
            return;
        }

        var swinging = Living.InAttack();

        // Speed is written every frame while attacking but reset to 1 only on the frame the attack
        // ends. Outside attacks, any speed set elsewhere is therefore not overwritten each frame.
        if (swinging) Living.m_animator.speed = SwingSpeed;
        else if (_swinging) Living.m_animator.speed = 1f;

        _swinging = swinging;
    }
}
