/*
 * Declares the Ifrit boss as static data: a mob definition built on the Draugr_Elite template and
 * an MVP wrapper around it. Most skills are gated by an HpBelow condition with a different Value,
 * so which of them can trigger depends on the boss's remaining health.
 */
using System.Linq;
using HarmonyLib;

namespace RagnarokJobs.Creatures;

public static class Ifrit
{
    public const string PrefabName = "RO_Ifrit";

    static readonly MobState[] Attack = { MobState.Attack };
    static readonly MobState[] ChaseAttack = { MobState.Chase, MobState.Attack };
    /// <summary>
    /// Any includes Idle, so the two heals that use it are not limited to combat states.
    /// </summary>
    static readonly MobState[] Any = { MobState.Idle, MobState.Chase, MobState.Attack };

    /// <summary>
    /// Models is the IfritBody.Models list with "RO_MvpTomb" appended, built once when the class
    /// initialises. Reading Value as a health fraction, the HpBelow thresholds run 0.99, 0.9, 0.8,
    /// 0.6, 0.5, 0.4, 0.3 and 0.2. At 35% health every gated skill down to Earthquake qualifies,
    /// but not Two-Hand Quicken or Power Up. Pneuma, Dragon Fear, Land Protector, Full Strip and
    /// Sonic Blow have no health gate.
    /// </summary>
    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName,
        Name = "Ifrit",
        Template = "Draugr_Elite",
        Sound = "ifrit",
        Skin = "RO_Ifrit",
        Models = IfritBody.Models.Concat(new[] { "RO_MvpTomb" }).ToArray(),
        BodyExtra = typeof(IfritBody),
        Health = 25100f,
        WalkSpeed = 2f, Speed = 3.2f, RunSpeed = 5.5f,
        AttackInterval = 1f, AttackGap = 1.2f,
        MatkPercent = 0.202f,
        Radius = 0.55f, Height = 1.9f, Scale = 2f,
        Passive = false,
        Boss = true,
        Attacks = new[]
        {
            ("RO_Ifrit_fist", "PlayerUnarmed", new HitData.DamageTypes { m_blunt = 302f, m_fire = 70f }),
        },
        AttackForce = 60f,
        KeepTemplateDrops = true,
        DropsFrom = "Charred_Melee",
        Drops = new[]
        {
            ("RO_FlamelordShard", 0.15f, 1, 1),
            ("RO_TrophyIfrit", 0.6f, 1, 1),
        },
        Visual = typeof(IfritVisual),
        Biome = Heightmap.Biome.AshLands,
        Skills = new[]
        {
            new RoMobSkill { Name = "Pneuma", Condition = MobCondition.LongRangeAttacked, Delay = 20f, Use = RoNpcSkills.MobPneuma },
            new RoMobSkill { Name = "Two-Hand Quicken", States = Attack, Delay = 100f, Condition = MobCondition.HpBelow, Value = 0.3f, Use = RoNpcSkills.TwoHandQuicken(0.4f, 30f) },
            new RoMobSkill { Name = "Power Up", States = Attack, Delay = 30f, Emote = "flex", Condition = MobCondition.HpBelow, Value = 0.2f, Use = RoNpcSkills.PowerUp(20f) },
            new RoMobSkill { Name = "Heal", States = Any, Delay = 30f, Condition = MobCondition.HpBelow, Value = 0.5f, Use = RoNpcSkills.Heal(0.05f) },
            new RoMobSkill { Name = "Heal Lv 1", States = Any, Delay = 20f, Condition = MobCondition.HpBelow, Value = 0.99f, Use = RoNpcSkills.Heal(0.01f) },
            new RoMobSkill { Name = "Earthquake", States = ChaseAttack, Cast = 0.2f, Delay = 20f, Condition = MobCondition.HpBelow, Value = 0.4f, Use = RoNpcSkills.Earthquake(9f, 50f, 3) },
            new RoMobSkill { Name = "Pulse Strike", States = Attack, Delay = 15f, Condition = MobCondition.HpBelow, Value = 0.6f, Use = RoNpcSkills.PulseStrike(6f, 35f, 3) },
            new RoMobSkill { Name = "Dragon Fear", States = ChaseAttack, Delay = 25f, Emote = "roar", Use = RoNpcSkills.DragonFear(8f) },
            new RoMobSkill { Name = "Meteor Storm", States = Attack, Rate = 0.2f, Cast = 0.5f, Delay = 12f, Emote = "point", Condition = MobCondition.HpBelow, Value = 0.9f, Use = RoNpcSkills.MeteorStorm(6, 0.6f) },
            new RoMobSkill { Name = "Fire Breath", States = ChaseAttack, Rate = 0.2f, Cast = 0.5f, Delay = 8f, Condition = MobCondition.HpBelow, Value = 0.8f, Use = RoNpcSkills.FireBreath(0.5f) },
            new RoMobSkill { Name = "Land Protector", States = Attack, Rate = 0.5f, Delay = 60f, Emote = "point", Use = RoNpcSkills.LandProtector },
            new RoMobSkill { Name = "Full Strip", States = Attack, Rate = 0.2f, Delay = 20f, Use = RoNpcSkills.FullStrip },
            new RoMobSkill { Name = "Sonic Blow", States = Attack, Rate = 0.2f, Delay = 8f, Use = RoNpcSkills.SonicBlow(15f) },
        },
    };

    /// <summary>
    /// Sets Dungeon and four summons instead of the ChancePerKm that the Golden Thief Bug's wrapper
    /// uses. It summons at the same 0.75 threshold and delay of 20.
    /// </summary>
    public static readonly RoMvpDef Mvp = new()
    {
        Mob = Def,
        Title = "Ifrit, the Lord of Flame",
        BiomeName = "Thor's Volcano",
        Key = "ro_mvp_ifrit",
        Dungeon = true,
        SummonGroup = new[] { "Asksvin", "Asksvin", "RO_RedAsksvin", "RO_RedAsksvin" },
        SummonBelow = 0.75f, SummonDelay = 20f,
    };
}
