/*
 * Describes the Orc Lord boss with his sound visual and the attachment table for his armour parts.
 * Def builds a Draugr_Elite-based mob in the PlainsMonsters faction that keeps template drops,
 * taken from GoblinBrute, alongside its own. Mvp sets a SummonBelow threshold of 0.75 with a
 * three-goblin group. OrcLordVisual times a punch to the attack, spaces footsteps by distance
 * walked scaled to his size, and turns the summon signal into a roar with an aura.
 */
using HarmonyLib;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures;

public static class OrcLord
{
    public const string PrefabName = "RO_OrcLord";

    private static readonly MobState[] Chase = [MobState.Chase];
    private static readonly MobState[] Attack = [MobState.Attack];
    private static readonly MobState[] ChaseAttack = [MobState.Chase, MobState.Attack];

    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName,
        Name = "Orc Lord",
        Template = "Draugr_Elite",
        Faction = Character.Faction.PlainsMonsters,
        Sound = "orclord",
        Skin = PrefabName,
        Models = [.. OrcLordBody.Models, "RO_MvpTomb"],
        BodyExtra = typeof(OrcLordBody),
        Health = 9100f,
        WalkSpeed = 2f,
        Speed = 3.5f,
        RunSpeed = 6.5f,
        AttackInterval = 1f,
        AttackGap = 1.8f,
        MatkPercent = 0.232f,
        Radius = 0.55f,
        Height = 1.9f,
        Scale = 1.8f,
        Passive = false,
        Boss = true,
        Attacks = [(PrefabName + "_fist", "PlayerUnarmed", new HitData.DamageTypes { m_blunt = 224f })],
        AttackForce = 60f,
        KeepTemplateDrops = true,
        DropsFrom = "GoblinBrute",
        Drops =
        [
            ("RO_OrcLordBuckle", 0.15f, 1, 1),
            ("RO_TrophyOrcLord", 0.6f, 1, 1),
        ],
        Visual = typeof(OrcLordVisual),
        Biome = Heightmap.Biome.Plains,
        Skills =
        [
            new RoMobSkill { Name = "Earthquake", States = ChaseAttack, Cast = 0.2f, Delay = 30f, Condition = MobCondition.HpBelow, Value = 0.8f, Use = RoNpcSkills.Earthquake(9f, 40f, 3) },
            new RoMobSkill { Name = "Power Up", States = Attack, Delay = 120f, Cancelable = true, Emote = "flex", Condition = MobCondition.HpBelow, Value = 0.3f, Use = RoNpcSkills.PowerUp(30f) },
            new RoMobSkill { Name = "Heal", States = ChaseAttack, Delay = 30f, Cancelable = true, Condition = MobCondition.HpBelow, Value = 0.5f, Use = RoNpcSkills.Heal(0.08f) },
            new RoMobSkill { Name = "Agility Up", States = Chase, Rate = 0.1f, Delay = 300f, Use = RoNpcSkills.AgilityUp },
            new RoMobSkill { Name = "Ground Attack", States = Attack, Rate = 0.2f, Delay = 5f, Use = RoNpcSkills.GroundAttack(2.5f, 50f) },
            new RoMobSkill { Name = "Shield Charge", States = Attack, Rate = 0.25f, Delay = 5f, Use = RoNpcSkills.ShieldCharge(45f) },
            new RoMobSkill { Name = "Fire Bolt", States = Chase, Rate = 0.1f, Cast = 0.6f, Delay = 5f, Emote = "point", Use = RoNpcSkills.BoltsMatk(RoNpcSkills.FireBoltFx, 5, true) },
            new RoMobSkill { Name = "Cold Bolt", States = Chase, Rate = 0.1f, Cast = 0.6f, Delay = 5f, Emote = "point", Use = RoNpcSkills.BoltsMatk(RoNpcSkills.ColdBoltFx, 5, false) },
            new RoMobSkill { Name = "Provoke", States = Chase, Rate = 0.1f, Delay = 30f, Emote = "challenge", Use = RoNpcSkills.Provoke },
        ],
    };

    /// <summary>
    /// No SummonOnSpawn is set here, unlike the other bosses; SummonBelow 0.75 with a 20-second
    /// delay is the summon setting.
    /// </summary>
    public static readonly RoMvpDef Mvp = new()
    {
        Mob = Def,
        Title = "Orc Lord, the Fuling Warlord",
        BiomeName = "Plains",
        Key = "ro_mvp_orclord",
        SummonGroup = ["GoblinArcher", "GoblinArcher", "Goblin"],
        SummonBelow = 0.75f,
        SummonDelay = 20f,
    };
}

/// <summary>Orc Lord sounds: a punch during the attack and footsteps scaled to his size; the summon
/// signal plays a roar with a war aura.</summary>
public class OrcLordVisual : RoMobVisual
{
    /// <summary>
    /// Orange-red tint passed to EddgaFx.Aura on the summon signal.
    /// </summary>
    private static readonly Color War = new(1f, 0.35f, 0.2f);

    /// <summary>
    /// Punch mark in the timer of the 0.9-second attack. Stride is the footstep distance at scale
    /// 1, multiplied by the root's lossyScale.x.
    /// </summary>
    private const float PunchSound = 0.25f;
    private const float Stride = 1.2f;

    private float _walked;

    protected override float AttackTime => 0.9f;

    protected override float HurtTime => 0.5f;

    protected override void Build()
    {
    }

    public override void Signal(string name)
    {
        if (name != "ro_summon") return;

        Play("attack2", 1f);
        // The aura size follows the root's world scale: at a lossyScale.x of 1.8, the Def's Scale,
        // it is 1.8 × 0.6 = 1.08.
        EddgaFx.Aura(transform, transform.lossyScale.x * 0.6f, War);
    }

    protected override void Pose(float dt)
    {
        if (Crossed(AttackT, dt, PunchSound)) Play("attack", 0.9f);

        var scale = transform.lossyScale.x;

        // Standing still parks the counter at half a stride, so the first footstep after starting
        // comes halfway. At scale 1.8 the stride is 2.16, and the step comes after 1.08 more
        // units.
        if (Speed < 0.4f)
        {
            _walked = Stride * scale * 0.5f;
            return;
        }

        // Distance walked accumulates as Speed times dt. Only the x scale sets the stride; y and z
        // are ignored.
        if ((_walked += Speed * dt) < Stride * scale) return;

        _walked = 0f;
        Play("move", 0.5f);
    }
}

/// <summary>
/// Nine attachment entries in the same tuple shape OsirisBody uses for Parts. Every numeric field
/// is zero and every last tuple is (1, 0, 1, 0, 1), so entries differ only by model and bone. Two
/// sit on the head, and there is a left and right for arm bands, wrists and knees.
/// </summary>
internal static class OrcLordPartsData
{
    internal static readonly (string, string, float, float, float, float, float, (float, float, float, float, float))[] Parts =
    [
        ("RO_OrcLordHelm", "Head", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OrcLordTusks", "Head", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OrcLordWaist", "Hips", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OrcLordArmBandL", "LeftArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OrcLordArmBandR", "RightArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OrcLordWristL", "LeftForeArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OrcLordWristR", "RightForeArm", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OrcLordKneeL", "LeftLeg", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
        ("RO_OrcLordKneeR", "RightLeg", 0f, 0f, 0f, 0f, 0f, (1f, 0f, 1f, 0f, 1f)),
    ];
}
