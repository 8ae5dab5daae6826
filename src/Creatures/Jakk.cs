/*
 * Defines the Jakk mob: a static definition of its stats, attacks, drops and skills, a body class
 * that slims the skeleton and puts the pumpkin on the head bone, and a visual class that times its
 * sounds. The definition ties the other two in through BodyExtra, Visual and Models, so the
 * prefab's worn parts come from JakkBody's part table. JakkVisual keeps one piece of state between
 * frames, the distance walked since the last step sound.
 */
using System.Collections.Generic;
using System.Linq;

namespace RagnarokJobs.Creatures;

// RO Jakk: the pumpkin-headed melee brute with a cane.
public static class Jakk
{
    public const string PrefabName = "RO_Jakk";

    /// <summary>
    /// Shared state lists for the skills below: Fire Attack takes only Attack, while Curse Attack
    /// takes both Chase and Attack.
    /// </summary>
    private static readonly MobState[] Attack = [MobState.Attack];
    private static readonly MobState[] ChaseAttack = [MobState.Chase, MobState.Attack];

    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName,
        Name = "Jakk",
        Template = "Draugr_Elite",
        Sound = "jakk",
        Skin = "RO_Jakk",
        Wear = ["RO_JakkCoat"],
        Models = JakkBody.Models,
        BodyExtra = typeof(JakkBody),  // pumpkin on the head
        Health = 175f,
        WalkSpeed = 2f,
        Speed = 3.5f,
        RunSpeed = 5.5f,
        AttackInterval = 1.18f,
        AttackGap = 1.6f,
        Radius = 0.45f,
        Height = 2.1f,
        Passive = false,
        // cane: blunt with some fire
        Attacks =
        [
            ("RO_JakkCane", "SwordIron",
                new HitData.DamageTypes { m_blunt = 50f, m_fire = 15f })
        ],
        AttackForce = 25f,
        KeepTemplateDrops = false,
        Drops =
        [
            ("Coal", 0.5f, 1, 2),
            ("SurtlingCore", 0.1f, 1, 1),
        ],
        Visual = typeof(JakkVisual),
        Biome = Heightmap.Biome.Mountain,
        Skills =
        [
            new RoMobSkill
            {
                // Both skills share ChaseAttack or Attack; editing one of those arrays changes
                // every skill that uses it.
                Name = "Curse Attack", States = ChaseAttack, Rate = 0.1f, Cast = 0.8f, Delay = 15f,
                Emote = "point", Use = RoNpcSkills.DecreaseAgi,
            },
            new RoMobSkill
            {
                Name = "Fire Attack", States = Attack, Rate = 0.15f, Cast = 0.5f, Delay = 15f,
                Use = RoNpcSkills.NextHit("fire"),
            },
        ],
    };
}

// The pumpkin is Jakk's head, on the head bone, over a slimmed body.
public class JakkBody : RoBulkBody
{
    private static readonly (string, string, float, float, float, float, float, (float, float, float, float, float))[] AllParts =
    {
        ("RO_JakkHead", "Head", 0f, 1.7f, 0f, 0f, 0f, (1, 0, 1, 0, 1)),       // the pumpkin, on the head
    };

    /// <summary>
    /// Built from AllParts, so each part model is listed once even if it is worn on several bones.
    /// </summary>
    public static readonly string[] Models = AllParts.Select(p => p.Item1).Distinct().ToArray();

    protected override string Key => "Jakk";
    protected override Dictionary<string, (float, bool)> Bulk => Build;
    protected override (string, string, float, float, float, float, float, (float, float, float, float, float))[] Parts => AllParts;

    /// <summary>
    /// Every factor is below 1, unlike Ifrit's build; the arms and legs are marked tapered.
    /// </summary>
    private static readonly Dictionary<string, (float factor, bool tapered)> Build = new()
    {
        ["Hips"] = (0.8f, false), ["Spine"] = (0.74f, false),
        ["Spine1"] = (0.72f, false), ["Spine2"] = (0.72f, false), ["Neck"] = (0.75f, false),
        ["LeftShoulder"] = (0.72f, false), ["RightShoulder"] = (0.72f, false),
        ["LeftArm"] = (0.62f, true), ["RightArm"] = (0.62f, true),
        ["LeftForeArm"] = (0.62f, true), ["RightForeArm"] = (0.62f, true),
        ["LeftUpLeg"] = (0.62f, true), ["RightUpLeg"] = (0.62f, true),
        ["LeftLeg"] = (0.6f, true), ["RightLeg"] = (0.6f, true),
    };
}

// Jakk's sounds: the cane hit on the attack, a step sound per stride.
public class JakkVisual : RoMobVisual
{
    private const float SwingSound = 0.2f;     // cane impact on his window
    /// <summary>
    /// With Speed at 2 and frames of 0.02 s, 0.04 is added per frame: the first sound comes on the
    /// 14th frame from 0.55, then one every 28 frames.
    /// </summary>
    private const float Stride = 1.1f;          // metres walked per move sound

    protected override float AttackTime => 1f;

    protected override float HurtTime => 0.5f;

    private float _walked;

    protected override void Build() { }

    protected override void Pose(float dt)
    {
        if (Crossed(AttackT, dt, SwingSound))
            Play("attack", 0.7f);

        // Below 0.4 counts as standing, and _walked is reset every such frame, so a stop never
        // keeps a part-stride.
        if (Speed < 0.4f)
        {
            // standing: the first stride sounds after half a stride
            _walked = Stride * 0.5f;
            return;
        }
        // The count is reset to 0 rather than having Stride taken off, so any overshoot past
        // Stride is dropped.
        if ((_walked += Speed * dt) < Stride) return;
        _walked = 0f;
        Play("move", 0.35f);
    }
}
