/*
 * Describes a boss as data. Def sets its stats, mace attack, drops and skills, attaches extra
 * models through MoonlightBody and sound cues through MoonlightVisual. Mvp wraps Def with a title,
 * a dungeon flag and a group of Nine Tail summons. MoonlightBody joins the part table in
 * MoonlightPartsData with a hair model, and the names of those parts plus a tomb model form
 * Def.Models.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RagnarokJobs.Creatures;

// Moonlight Flower: a boss that heals itself and its Nine Tails, powers up
// when badly hurt and casts fire, cold and lightning bolts.
public static class MoonlightFlower
{
    public const string PrefabName = "RO_MoonlightFlower";
    public const float Health = 3600f;
    /// <summary>
    /// Damage values for the single melee attack in Def.Attacks.
    /// </summary>
    public const float Blunt = 45F, Fire = 13F;
    private static readonly MobState[] Attack = { MobState.Attack };
    private static readonly MobState[] ChaseAttack = { MobState.Chase, MobState.Attack };
    /// <summary>
    /// These arrays limit the AI states in which each skill may be used, and several skills share
    /// them.
    /// </summary>
    private static readonly MobState[] Any = { MobState.Idle, MobState.Chase, MobState.Attack };

    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName, Name = "Moonlight Flower", Template = "Draugr_Elite", Sound = "moonlight",
        Skin = "RO_MoonlightFlower", Female = true, Wear = new[] { "RO_MoonlightRobe" },
        Models = MoonlightBody.Models.Concat(new[] { "RO_MvpTomb" }).ToArray(), BodyExtra = typeof(MoonlightBody),
        Health = Health,
        WalkSpeed = 3.75F, Speed = 7.5F, RunSpeed = 10.5F, AttackInterval = 1.2F, AttackGap = 2.0F,
        MatkPercent = 0.62F,
        Radius = 0.45F, Height = 1.9F, Scale = 1.25F, Passive = false, Boss = true,
        Attacks = new[] { ("RO_MoonlightBell", "MaceBronze", new HitData.DamageTypes { m_blunt = Blunt, m_fire = Fire }) },
        AttackForce = 30,
        KeepTemplateDrops = false,
        Drops = new[]
        {
            ("RO_MoonlightFlowerSock", 0.15F, 1, 1),
            ("RO_PayonDungeonCoin", 1F, 18, 22), ("Bronze", 1F, 3, 3), ("RO_NineTails", 1F, 2, 3)
        },
        Visual = typeof(MoonlightVisual),
        Biome = Heightmap.Biome.BlackForest,
        Skills = new[]
        {
            new RoMobSkill
            {
                // Two entries share the name "Heal": this one is gated by HpBelow with 0.3 and a
                // 20 s delay, and the next by a FriendHurt check on RO_NineTail with an 8 s delay.
                Name = "Heal", States = Any, Cast = 0.5F, Delay = 20F,
                Condition = MobCondition.HpBelow, Value = 0.3F, Use = RoNpcSkills.Heal(0.08F)
            },
            new RoMobSkill
            {
                Name = "Heal", States = Any, Cast = 0.5F, Delay = 8F,
                Use = RoNpcSkills.HealFriend(0.25F, 0.6F, new[] { "RO_NineTail" }),
                When = RoNpcSkills.FriendHurt(0.6F, new[] { "RO_NineTail" })
            },
            new RoMobSkill
            {
                Name = "Power Up", States = ChaseAttack, Delay = 30F, Emote = "flex",
                Condition = MobCondition.HpBelow, Value = 0.3F, Use = RoNpcSkills.PowerUp(20F)
            },
            new RoMobSkill
            {
                Name = "Hammer Fall", States = Attack, Rate = 0.15F, Cast = 0.4F, Delay = 15F,
                Use = RoNpcSkills.HammerFall(4F, 25F)
            },
            new RoMobSkill
            {
                Name = "Fire Bolt", States = ChaseAttack, Rate = 0.1F, Cast = 1F, Delay = 12F, Emote = "point",
                Use = RoNpcSkills.BoltsMatk(RoNpcSkills.FireBoltFx, 6, true)
            },
            new RoMobSkill
            {
                Name = "Cold Bolt", States = ChaseAttack, Rate = 0.1F, Cast = 1F, Delay = 12F, Emote = "point",
                Use = RoNpcSkills.BoltsMatk(RoNpcSkills.ColdBoltFx, 4, false)
            },
            new RoMobSkill
            {
                Name = "Lightning Bolt", States = ChaseAttack, Rate = 0.1F, Cast = 1F, Delay = 12F, Emote = "point",
                Use = RoNpcSkills.LightningBoltsMatk(4)
            },
            new RoMobSkill
            {
                Name = "Mammonite", States = Attack, Rate = 0.1F, Delay = 15F,
                Use = RoNpcSkills.Mammonite
            }
        }
    };

    /// <summary>
    /// The summon group lists RO_NineTail three times.
    /// </summary>
    public static readonly RoMvpDef Mvp = new()
    {
        Mob = Def, Title = "Moonlight Flower, the Nine-Tailed", BiomeName = "Payon Cave",
        Key = "ro_mvp_moonlight",
        Dungeon = true, SummonGroup = new[] { "RO_NineTail", "RO_NineTail", "RO_NineTail" },
        SummonOnSpawn = true, SummonDelay = 30F
    };
}

/// <summary>
/// Supplies the key, bone table, side table and attached parts that RoBulkBody works from.
/// </summary>
public class MoonlightBody : RoBulkBody
{
    protected override string Key => "MoonlightFlower";

    protected override Dictionary<string, (float, bool)> Bulk => Build;

    protected override Dictionary<string, (string child, float spread)> Side => Sides;

    /// <summary>
    /// Static fields initialise in declaration order, so AllParts must stay above Models, which
    /// reads it.
    /// </summary>
    private static readonly (string, string, float, float, float, float, float, (float, float, float, float, float))[] AllParts =
        MoonlightPartsData.Parts.Concat(new (string, string, float, float, float, float, float, (float, float, float, float, float))[]
        {
            ("RO_MoonlightHair", "Head", 0F, 1.7F, 0F, 0F, 0F, (1, 0, 1, 0, 1))
        }).ToArray();

    /// <summary>
    /// Distinct removes repeats: the four parts name three models, since the slipper is used on
    /// both feet.
    /// </summary>
    public static readonly string[] Models = AllParts.Select(p => p.Item1).Distinct().ToArray();

    /// <summary>
    /// Handed to RoBulkBody through Bulk, one (float, bool) pair per bone name.
    /// </summary>
    private static readonly Dictionary<string, (float, bool)> Build = new()
    {
        ["Hips"] = (1.06F, false), ["Spine"] = (0.78F, false), ["Spine1"] = (0.84F, false),
        ["Spine2"] = (0.98F, false), ["Neck"] = (0.90F, false),
        ["LeftShoulder"] = (0.8F, false), ["RightShoulder"] = (0.8F, false),
        ["LeftArm"] = (0.8F, true), ["RightArm"] = (0.8F, true),
        ["LeftForeArm"] = (0.82F, true), ["RightForeArm"] = (0.82F, true),
        ["LeftUpLeg"] = (0.97F, true), ["RightUpLeg"] = (0.97F, true),
        ["LeftLeg"] = (0.9F, true), ["RightLeg"] = (0.9F, true)
    };

    /// <summary>
    /// Spine bones have no target bone, while both shoulders name Spine2. The tuple element names
    /// differ from those of Side, but the types match, so Side can return this.
    /// </summary>
    private static readonly Dictionary<string, (string To, float By)> Sides = new()
    {
        ["Hips"] = (null, 0.94F), ["Spine"] = (null, 0.90F), ["Spine1"] = (null, 0.88F), ["Spine2"] = (null, 0.85F),
        ["LeftShoulder"] = ("Spine2", 0.80F), ["RightShoulder"] = ("Spine2", 0.80F)
    };

    protected override (string model, string bone, float x, float y, float z, float fx, float fy, (float fz, float ux, float uy, float uz, float s) tail)[] Parts => AllParts;
}

/// <summary>
/// Plays the attack sound at the 0.3 mark of the attack and a step sound once per unit of distance
/// walked.
/// </summary>
public class MoonlightVisual : RoMobVisual
{
    private const float StrikeSound = 0.3F, Stride = 1F;
    private float _walked;

    protected override float AttackTime => 1F;
    protected override float HurtTime => 0.5F;

    protected override void Build() { }

    public override void Signal(string name)
    {
        // Any signal name other than "ro_summon" is ignored.
        if (name == "ro_summon")
            Play("attack2", 0.9F);
    }

    protected override void Pose(float dt)
    {
        if (Crossed(AttackT, dt, StrikeSound))
            Play("attack", 0.8F);
        // Below 0.4 speed the counter resets to half a stride, so the first step sound after
        // starting comes sooner. At speed 2 and a 0.05 s frame it gains 0.1 a frame and reaches 1
        // in 5 frames.
        if (Speed < 0.4F) { _walked = 0.5F; return; }
        if ((_walked += Speed * dt) < Stride) return;
        // Resetting to 0 discards any overshoot past the stride.
        _walked = 0F;
        Play("move", 0.35F);
    }
}

/// <summary>
/// The slippers mirror each other at x = ±0.103 on the two foot bones.
/// </summary>
internal static class MoonlightPartsData
{
    internal static readonly (string model, string bone, float x, float y, float z, float fx, float fy,
        (float fz, float ux, float uy, float uz, float s) tail)[] Parts =
    {
        ("RO_MoonlightTails", "Hips", 0F, 0.96F, -0.22F, 0F, 0F, (1, 0, 1, 0, 1)),
        ("RO_MoonlightSlipper", "LeftFoot", -0.103F, 0, -0.15F, 0, 0, (1, 0, 1, 0, 1)),
        ("RO_MoonlightSlipper", "RightFoot", 0.103F, 0, -0.15F, 0, 0, (1, 0, 1, 0, 1))
    };
}
