using System.Linq;
using RagnarokJobs.Creatures;

namespace RagnarokJobs.Creatures;

/// Count Dracula, the Geffen Dungeon boss. He keeps a swarm of up to five bats around him
/// and mixes physical strikes with drains and curses.
public static class Dracula
{
    /// <summary>
    /// BatName is the prefab both Call Bats and the opening swarm summon, so renaming it changes
    /// both.
    /// </summary>
    public const string PrefabName = "RO_Dracula";
    public const string BatName = "Bat";
    /// <summary>
    /// This caps the swarm. Call Bats tops up to this number and the MVP spawns this many on start.
    /// </summary>
    public const int MaxBats = 5;

    private const int BatLevel = 3;

    private static readonly MobState[] Attack = { MobState.Attack };
    private static readonly MobState[] ChaseAttack = { MobState.Chase, MobState.Attack };

    /// <summary>
    /// The boss definition. The tomb model is loaded alongside his body pieces.
    /// </summary>
    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName,
        Name = "Dracula",
        // A high-value dungeon boss on the Draugr Elite armor frame.
        Template = "Draugr_Elite",
        Sound = "dracula",
        Skin = PrefabName,
        Wear = new[] { "RO_DraculaCoat", "RO_DraculaCape" },
        Models = DraculaBody.Models.Concat(new[] { "RO_MvpTomb" }).ToArray(),
        BodyExtra = typeof(DraculaBody),
        Health = 10900f, // 13800 base HP * 79%
        WalkSpeed = 2f,
        Speed = 3.5f,
        RunSpeed = 6f,
        AttackInterval = 1.29f,
        AttackGap = 2f,
        MatkPercent = 0.618f,
        Radius = 0.5f,
        Height = 1.9f,
        Scale = 1.3f, // big-boss body
        Passive = false,
        Boss = true,
        Attacks = new[] { ("RO_Dracula_claw", "PlayerUnarmed", new HitData.DamageTypes { m_slash = 110f, m_spirit = 26f }) },
        AttackForce = 40f,
        KeepTemplateDrops = false,
        Drops = new[]
        {
            ("RO_AncientLordCapePiece", 0.15f, 1, 1),
            ("RO_GeffenDungeonCoin", 1f, 18, 22),
            ("Silver", 1f, 3, 3),
        },
        Visual = typeof(DraculaVisual),
        Biome = Heightmap.Biome.Mountain,
        Skills = new[]
        {
            // Call Bats — while four or fewer bats are up, topping the swarm back up to five.
            new RoMobSkill { Name = "Call Bats", States = ChaseAttack, Rate = 1f, Cast = 0.5f, Delay = 15f, Emote = "point", Condition = MobCondition.SlavesAtMost, Value = 4f, Use = RoNpcSkills.TopUpSlaves(BatName, MaxBats) },
            // Hell Judgement — any state, below 80% HP.
            new RoMobSkill { Name = "Hell Judgement", States = ChaseAttack, Rate = 0.3f, Cast = 0.8f, Delay = 25f, Condition = MobCondition.HpBelow, Value = 0.8f, Use = RoNpcSkills.HellJudgement(8f, 1f) },
            // Agility Up — any state, disabled above 30% HP.
            new RoMobSkill { Name = "Agility Up", States = ChaseAttack, Rate = 0.3f, Delay = 60f, Condition = MobCondition.HpBelow, Value = 0.3f, Use = RoNpcSkills.AgilityUp },
            // Blood Drain — attack states.
            new RoMobSkill { Name = "Blood Drain", States = Attack, Rate = 0.2f, Delay = 15f, Use = RoNpcSkills.VampireGift(0.7f, 5f) },
            // Sonic Blow — attack states.
            new RoMobSkill { Name = "Sonic Blow", States = Attack, Rate = 0.2f, Delay = 10f, Use = RoNpcSkills.SonicBlow(8f) },
            // Soul Strike — any state, Cast 0.5s.
            new RoMobSkill { Name = "Soul Strike", States = ChaseAttack, Rate = 0.25f, Cast = 0.5f, Delay = 12f, Emote = "point", Use = RoNpcSkills.SoulStrike(3) },
            // Pneuma — when attacked from long range.
            new RoMobSkill { Name = "Pneuma", Condition = MobCondition.LongRangeAttacked, Delay = 20f, Use = RoNpcSkills.MobPneuma },
            // Energy Drain — any state, cast 0.5s.
            new RoMobSkill { Name = "Energy Drain", States = ChaseAttack, Rate = 0.25f, Cast = 0.5f, Delay = 20f, Emote = "point", Use = RoNpcSkills.EnergyDrain },
            // Decrease AGI — any state, cast 1s.
            new RoMobSkill { Name = "Decrease AGI", States = ChaseAttack, Rate = 0.3f, Cast = 1f, Delay = 25f, Emote = "point", Use = RoNpcSkills.DecreaseAgi },
        },
    };

    /// The MVP encounter: Dracula opens the fight with a full swarm of level-3 bats.
    public static readonly RoMvpDef Mvp = new()
    {
        Mob = Def,
        Title = "Dracula, the Ancient Lord",
        BiomeName = "Geffen Dungeon",
        Key = "ro_mvp_dracula",
        Dungeon = true,
        SummonGroup = Enumerable.Repeat(BatName, MaxBats).ToArray(),
        SummonLevel = BatLevel,
        SummonOnSpawn = true,
        SummonDelay = 30f,
    };
}
