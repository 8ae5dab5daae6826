using System.Linq;
using RagnarokJobs.Creatures;

namespace RagnarokJobs.Creatures;

/// The Dark Lord of Glast Heim and the Dark Illusion he summons. The illusion is a lighter,
/// recoloured copy that only casts Fire Bolt and Decrease AGI.
public static class DarkLord
{
    public const string PrefabName = "RO_DarkLord";
    public const string IllusionName = "RO_DarkIllusion";

    /// <summary>
    /// These state lists are shared by every skill below, so a change here changes them all.
    /// </summary>
    private static readonly MobState[] Chase = { MobState.Chase };
    private static readonly MobState[] Attack = { MobState.Attack };
    private static readonly MobState[] ChaseAttack = { MobState.Chase, MobState.Attack };

    /// <summary>
    /// The boss definition. Models adds the tomb prefab to the body pieces so it is loaded with
    /// him. The illusion's list leaves it out.
    /// </summary>
    public static readonly RoMobDef Def = new()
    {
        Prefab = PrefabName,
        Name = "Dark Lord",
        Template = "Draugr_Elite",
        Sound = "dark_lord",
        Skin = PrefabName,
        Wear = new[] { "RO_DarkLordCloak" },
        Models = DarkLordBody.Models.Concat(new[] { "RO_MvpTomb" }).ToArray(),
        BodyExtra = typeof(DarkLordBody),
        Health = 6900f, // 12600 base HP * 55%
        WalkSpeed = 2f,
        Speed = 3.5f,
        RunSpeed = 6.5f,
        AttackInterval = 1f,
        AttackGap = 2f,
        MatkPercent = 0.612f,
        Radius = 0.5f,
        Height = 1.9f,
        Scale = 1.5f, // big-boss scale
        Passive = false,
        Boss = true,
        Attacks = new[] { ("RO_DarkLord_fist", "PlayerUnarmed", new HitData.DamageTypes { m_blunt = 78f, m_spirit = 20f }) },
        AttackForce = 40f,
        KeepTemplateDrops = false,
        Drops = new[]
        {
            ("RO_MagicianRingPiece", 0.15f, 1, 1),
            ("RO_GlastHeimDungeonCoin", 1f, 18, 22),
            ("Iron", 1f, 3, 3),
        },
        Visual = typeof(DarkLordVisual),
        Biome = Heightmap.Biome.Swamp,
        Skills = new[]
        {
            // Meteor Storm — five meteors, 1s cast.
            new RoMobSkill { Name = "Meteor Storm", States = ChaseAttack, Rate = 0.25f, Cast = 1f, Delay = 16f, Emote = "point", Use = RoNpcSkills.MeteorStorm(5, 0.35f) },
            // Fire Wall — 0.6s cast.
            new RoMobSkill { Name = "Fire Wall", States = ChaseAttack, Rate = 0.25f, Cast = 0.6f, Delay = 12f, Emote = "point", Use = RoNpcSkills.FireWall(0.15f, 5f) },
            // Hell Judgement — below 75% HP, 0.8s cast.
            new RoMobSkill { Name = "Hell Judgement", States = ChaseAttack, Rate = 0.3f, Cast = 0.8f, Delay = 25f, Condition = MobCondition.HpBelow, Value = 0.75f, Use = RoNpcSkills.HellJudgement(8f, 0.7f) },
            // Agility Up — while chasing.
            new RoMobSkill { Name = "Agility Up", States = Chase, Rate = 0.1f, Delay = 60f, Use = RoNpcSkills.AgilityUp },
            // Dark Blessing — casts Decrease AGI on the target, 0.5s cast.
            new RoMobSkill { Name = "Dark Blessing", States = ChaseAttack, Rate = 0.15f, Cast = 0.5f, Delay = 20f, Emote = "point", Use = RoNpcSkills.DecreaseAgi },
            // Helm Break — the next hit breaks armor.
            new RoMobSkill { Name = "Helm Break", States = Attack, Rate = 0.15f, Delay = 30f, Use = RoNpcSkills.NextHit("breakarmor") },
        },
    };

    /// His clone: a thousand HP against the boss's 6900, recoloured, casting Fire Bolt and
    /// Decrease AGI.
    public static readonly RoMobDef Illusion = new()
    {
        Prefab = IllusionName,
        Name = "Dark Illusion",
        Template = "Draugr_Elite",
        Sound = "dark_lord",
        Skin = IllusionName,
        Wear = new[] { "RO_DarkIllusionCloak" },
        Models = DarkLordBody.Models,
        BodyExtra = typeof(DarkIllusionBody),
        RoDefence = true,
        Health = 1000f,
        WalkSpeed = 2f,
        Speed = 3.5f,
        RunSpeed = 6f,
        AttackInterval = 1f,
        AttackGap = 2f,
        MatkPercent = 0.8f,
        Radius = 0.45f,
        Height = 1.9f,
        Scale = 1.15f, // shorter than its maker's 1.5
        Passive = false,
        Attacks = new[] { ("RO_DarkIllusion_fist", "PlayerUnarmed", new HitData.DamageTypes { m_blunt = 35f, m_spirit = 10f }) },
        AttackForce = 25f,
        KeepTemplateDrops = false,
        Drops = System.Array.Empty<(string, float, int, int)>(),
        Visual = typeof(DarkLordVisual),
        Biome = Heightmap.Biome.Swamp,
        Skills = new[]
        {
            new RoMobSkill { Name = "Fire Bolt", States = ChaseAttack, Rate = 0.15f, Cast = 1f, Delay = 12f, Emote = "point", Use = RoNpcSkills.BoltsMatk(RoNpcSkills.FireBoltFx, 4, true) },
            new RoMobSkill { Name = "Decrease AGI", States = ChaseAttack, Rate = 0.1f, Cast = 0.5f, Delay = 25f, Emote = "point", Use = RoNpcSkills.DecreaseAgi },
        },
    };

    /// <summary>
    /// The encounter wrapper around Def. Both illusions come from SummonGroup, so adding or
    /// removing an entry changes how many appear per summon.
    /// </summary>
    public static readonly RoMvpDef Mvp = new()
    {
        Mob = Def,
        Title = "Dark Lord, Master of Glast Heim",
        BiomeName = "Glast Heim",
        Key = "ro_mvp_darklord",
        Dungeon = true,
        SummonGroup = new[] { IllusionName, IllusionName },
        SummonOnSpawn = true, // the fight opens with both illusions already out
        SummonDelay = 30f,
    };
}
