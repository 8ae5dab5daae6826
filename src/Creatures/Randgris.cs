/*
 * Holds the static definitions for the Randgris boss and her summoned Valkyrie as plain data
 * records. Def describes Randgris herself. Mvp wraps Def with a title, a dungeon flag and a summon
 * group that lists the Valkyrie prefab twice, with a SummonBelow of 0.75 and a SummonDelay of 20.
 * Valkyrie shares Randgris' armour, shield, skin and RandgrisBody rig, but is smaller and drops
 * nothing. Each skill entry pairs the AI states it may fire in with a Delay and either an HpBelow
 * threshold or a Rate, and takes its effect from an RoNpcSkills factory.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>
///     Randgris, the Valkyrie, in Odin's temple hall. She calls her two valkyries down
///     as her health falls.
/// </summary>
public static class Randgris
{
    /// <summary>
    /// Also serves as the Skin of both mobs, so the Valkyrie reuses Randgris' texture set.
    /// </summary>
    public const string PrefabName = "RO_Randgris";
    /// <summary>
    /// Listed twice in Mvp.SummonGroup, so the summon group holds two of them.
    /// </summary>
    public const string ValkyriePrefab = "RO_Valkyrie";

    public const float Health = 14100f;
    public const float Pierce = 140f;
    /// <summary>
    /// Doubles as a timing value: it is the Delay of Power Up, Agility Up, Dispell and Armor Break,
    /// and the second argument to TwoHandQuicken, so changing it changes all of them.
    /// </summary>
    public const float Spirit = 30f;
    public const float SlaveHealth = 0.25f;
    /// <summary>
    /// Reused well beyond attack: both mobs' AttackInterval, the trophy's drop chance, Assumptio's
    /// HpBelow threshold and both Heal arguments on the Valkyrie all read 0.6 from here, so an edit
    /// here moves every one of them together.
    /// </summary>
    public const float SlaveAttack = 0.6f;

    /// <summary>
    /// Shared state lists for the skill entries: Attack skills fire only in the Attack state, while
    /// ChaseAttack ones may also fire while chasing.
    /// </summary>
    private static readonly MobState[] Attack = { MobState.Attack };
    private static readonly MobState[] ChaseAttack = { MobState.Chase, MobState.Attack };
    /// <summary>
    /// Any also includes Idle, and only the Valkyrie Heal uses it, so that skill is not held back
    /// while she is idle.
    /// </summary>
    private static readonly MobState[] Any = { MobState.Idle, MobState.Chase, MobState.Attack };

    /// <summary>
    /// Models appends the tomb model to the body parts, giving Randgris one more model than the
    /// Valkyrie, whose list is RandgrisBody.Models alone.
    /// </summary>
    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName,
        Name = "Valkyrie Randgris",
        Template = "Draugr_Elite",
        Sound = "randgris",
        Skin = PrefabName,
        Female = true,
        Wear = ["RO_RandgrisArmor"],
        Equip = ["RO_RandgrisShield"],
        Models = RandgrisBody.Models.Concat(new[] { "RO_MvpTomb" }).ToArray(),
        BodyExtra = typeof(RandgrisBody),
        Health = Health,
        MagicResist = 0.15f,
        RangedResist = 0.2f,
        WalkSpeed = 2.5f,
        Speed = 4.5f,
        RunSpeed = 7f,
        AttackInterval = SlaveAttack,
        AttackGap = 1.2f,
        MatkPercent = 0.27f, // MATK 700-899
        Radius = 0.45f,
        Height = 1.9f,
        Scale = 1.7f,
        Passive = false,
        Boss = true, // show her health bar
        Attacks = [
            ("RO_RandgrisSpear", "SpearCarapace", new HitData.DamageTypes { m_pierce = 259f, m_spirit = 56f })
        ],
        AttackForce = 50f,
        KeepTemplateDrops = false,
        Drops = [
            ("RO_ValkyrieFeather", 0.15f, 1, 1),
            ("RO_TrophyRandgris", SlaveAttack, 1, 1)
        ],
        Visual = typeof(RandgrisVisual),
        Biome = Heightmap.Biome.DeepNorth,
        Skills = [
            new RoMobSkill
            {
                // With Value = SlaveAttack this fires below 0.6 of her health. The other HpBelow
                // skills wait until 0.3, and the Rate-based skills carry no Condition at all.
                Name = "Assumptio", States = ChaseAttack, Delay = 100f,
                Condition = MobCondition.HpBelow, Value = SlaveAttack,
                Use = RoNpcSkills.Assumptio(20f)
            },
            new RoMobSkill
            {
                Name = "Two-Hand Quicken", States = Attack, Delay = 90f,
                Condition = MobCondition.HpBelow, Value = 0.3f,
                Use = RoNpcSkills.TwoHandQuicken(0.5f, Spirit)
            },
            new RoMobSkill
            {
                Name = "Power Up", States = ChaseAttack, Delay = Spirit, Emote = "flex",
                Condition = MobCondition.HpBelow, Value = 0.3f,
                Use = RoNpcSkills.PowerUp(20f)
            },
            new RoMobSkill
            {
                Name = "Agility Up", States = ChaseAttack, Delay = Spirit,
                Condition = MobCondition.HpBelow, Value = 0.3f,
                Use = RoNpcSkills.AgilityUp
            },
            new RoMobSkill
            {
                Name = "Earthquake", States = ChaseAttack, Cast = 1f, Delay = 25f,
                Condition = MobCondition.HpBelow, Value = 0.3f,
                Use = RoNpcSkills.Earthquake(9f, 50f, 3)
            },
            new RoMobSkill
            {
                Name = "Dispell", States = ChaseAttack, Rate = 0.15f, Cast = 1f, Delay = Spirit, Emote = "point",
                Use = RoNpcSkills.Dispell
            },
            new RoMobSkill
            {
                Name = "Lord of Vermilion", States = ChaseAttack, Rate = 0.15f, Cast = 1f, Delay = 20f,
                Emote = "point", Use = RoNpcSkills.Vermilion(0.5f)
            },
            new RoMobSkill
            {
                Name = "Thunderstorm", States = Attack, Rate = 0.3f, Cast = 1.5f, Delay = 10f, Emote = "point",
                Use = RoNpcSkills.Thunderstorm(5, 0.3f)
            },
            new RoMobSkill
            {
                Name = "Pulse Strike", States = Attack, Rate = 0.2f, Delay = 15f,
                Use = RoNpcSkills.PulseStrike(6f, 35f, 3)
            },
            new RoMobSkill
            {
                Name = "Ganbantein", States = Attack, Rate = 0.2f, Delay = 60f, Emote = "point",
                Use = RoNpcSkills.LandProtector
            },
            new RoMobSkill
            {
                Name = "Holy Cross", States = Attack, Rate = 0.2f, Delay = 6f,
                Use = RoNpcSkills.HolyCross(45f)
            },
            new RoMobSkill
            {
                Name = "Brandish Spear", States = Attack, Rate = 0.2f, Delay = 8f,
                Use = RoNpcSkills.BrandishSpear(2.2f, 80f)
            },
            new RoMobSkill
            {
                Name = "Sonic Blow", States = Attack, Rate = 0.2f, Delay = 8f,
                Use = RoNpcSkills.SonicBlow(15f)
            },
            new RoMobSkill
            {
                Name = "Holy Attack", States = Attack, Rate = 0.2f, Delay = 5f,
                Use = RoNpcSkills.HolyAttack
            }
        ]
    };

    /// <summary>
    /// SummonBelow is a health fraction: against 14100 health, 0.75 comes to 10575.
    /// </summary>
    public static readonly RoMvpDef Mvp = new()
    {
        Mob = Def,
        Title = "Valkyrie Randgris, the Chooser of the Slain",
        BiomeName = "Odin's Temple",
        Key = "ro_mvp_randgris",
        Dungeon = true,
        SummonGroup = [ValkyriePrefab, ValkyriePrefab], // "summons the Slaves"
        SummonBelow = 0.75f,
        SummonDelay = 20f
    };

    /// <summary>
    /// Built from the same template, armour, shield, skin and body rig as Def, but at Scale 1.25
    /// instead of 1.7, with 3625 health, RoDefence set and an empty Drops list.
    /// </summary>
    public static readonly RoMobDef Valkyrie = new()
    {
        Prefab = ValkyriePrefab,
        Name = "Valkyrie",
        RoDefence = true,
        Template = "Draugr_Elite",
        Sound = "randgris",
        Skin = PrefabName,
        Female = true,
        Wear = ["RO_RandgrisArmor"],
        Equip = ["RO_RandgrisShield"],
        Models = RandgrisBody.Models,
        BodyExtra = typeof(RandgrisBody),
        Health = 3625f,
        WalkSpeed = 2.5f,
        Speed = 4.5f,
        RunSpeed = 7f,
        AttackInterval = SlaveAttack,
        AttackGap = 1.4f,
        MatkPercent = 0.41f, // MATK 1118-1186
        Radius = 0.45f,
        Height = 1.9f,
        Scale = 1.25f,
        Passive = false,
        // Boss left off — no health bar for the slaves
        Attacks = [
            ("RO_ValkyrieSpear", "SpearCarapace", new HitData.DamageTypes { m_pierce = 84f, m_spirit = 18f })
        ],
        AttackForce = 40f,
        KeepTemplateDrops = false,
        Drops = [],
        Visual = typeof(RandgrisVisual),
        Biome = Heightmap.Biome.DeepNorth,
        Skills = [
            new RoMobSkill
            {
                // When adds a FriendHurt check on top of the state and Delay. Both FriendHurt and
                // HealFriend's second argument take SlaveAttack, so the heal's threshold follows
                // that constant.
                Name = "Heal", States = Any, Cast = 0.5f, Delay = 10f,
                Use = RoNpcSkills.HealFriend(0.05f, SlaveAttack),
                When = RoNpcSkills.FriendHurt(SlaveAttack)
            },
            new RoMobSkill
            {
                Name = "Jupitel Thunder", States = Attack, Rate = 0.1f, Cast = 1f, Delay = 8f,
                Emote = "point", Use = RoNpcSkills.Jupitel(3, 0.35f)
            },
            new RoMobSkill
            {
                Name = "Armor Break", States = Attack, Rate = 0.05f, Delay = Spirit,
                Use = RoNpcSkills.NextHit("breakarmor")
            },
            new RoMobSkill
            {
                Name = "Brandish Spear", States = Attack, Rate = 0.1f, Delay = 8f,
                Use = RoNpcSkills.BrandishSpear(2.2f, 48f)
            },
            new RoMobSkill
            {
                Name = "Sonic Blow", States = Attack, Rate = 0.2f, Delay = 8f,
                Use = RoNpcSkills.SonicBlow(9f)
            },
            new RoMobSkill
            {
                Name = "Holy Attack", States = Attack, Rate = 0.2f, Delay = 5f,
                Use = RoNpcSkills.HolyAttack
            }
        ]
    };
}
