/*
 * Defines a boss mob as data only: a RoMobDef built on the Draugr_Elite template, with its own
 * equipment, one lance attack, drops and five skills. A RoMvpDef wraps that same Def with a title,
 * key and summoned escorts. Nothing in the class runs; it only holds these static definitions.
 */
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    // Stormy Knight: boss on the Draugr Elite template with a lance, helm and shield, in the Deep North.
    public static class StormyKnight
    {
        /// <summary>
        /// PrefabName is used as Def.Prefab, so anything that looks the mob up by prefab uses this
        /// name.
        /// </summary>
        public const string PrefabName = "RO_StormyKnight";

        /// <summary>
        /// Kept as a public constant and used for Def.Health.
        /// </summary>
        public const float Health = 16100f;

        /// <summary>
        /// These state arrays are shared by reference among the skills below; Any lists all three
        /// states.
        /// </summary>
        private static readonly MobState[] Attack = { MobState.Attack };
        private static readonly MobState[] ChaseAttack = { MobState.Chase, MobState.Attack };
        private static readonly MobState[] Any = { MobState.Idle, MobState.Chase, MobState.Attack };

        /// <summary>
        /// Static field initializers run in textual order, so Def is already built when Mvp's
        /// initializer reads it as Mob.
        /// </summary>
        public static readonly RoMobDef Def = new RoMobDef
        {
            Prefab = PrefabName,
            Name = "Stormy Knight",
            Template = "Draugr_Elite",
            Sound = "stormyknight",

            Skin = "RO_StormyKnight",
            Wear = new[] { "RO_StormyKnightArmor", "RO_StormyKnightCape" },

            Equip = new[] { "RO_StormyKnightHelm", "RO_StormyKnightShield" },

            Models = new[] { "RO_MvpTomb" },
            Health = Health,
            MagicResist = 0.2f,
            RangedResist = 0.15f,
            WalkSpeed = 2f,
            Speed = 4f,
            RunSpeed = 6.5f,

            AttackInterval = 0.55f,

            AttackGap = 1.3f,
            MatkPercent = 0.3f,

            Radius = 0.45f,
            Height = 1.9f,
            Scale = 1.5f,

            Passive = false,
            Boss = true,
            RoAi = true,
            RoAiMode = RoAiMode.Boss,

            Attacks = new[]
            {
                ("RO_StormyKnightLance", "SpearCarapace",
                    new HitData.DamageTypes { m_pierce = 220f, m_lightning = 40f })
            },
            AttackForce = 50f,
            KeepTemplateDrops = false,
            Drops = new[]
            {
                ("RO_StormyKnightCard", 0.15f, 1, 1),
                ("RO_TrophyStormyKnight", 0.6f, 1, 1) // 3/5
            },

            Visual = typeof(DrakeVisual),
            Biome = Heightmap.Biome.DeepNorth,

            Skills = new[]
            {
                new RoMobSkill { Name = "Heal", States = Any,
                    Cast = 0.5f, Delay = 15f,
                    Condition = MobCondition.HpBelow, Value = 0.5f,
                    Use = RoNpcSkills.Heal(0.05f) },

                new RoMobSkill { Name = "Power Up", States = Attack,
                    Delay = 30f, Emote = "flex",
                    Condition = MobCondition.HpBelow, Value = 0.3f,
                    Use = RoNpcSkills.PowerUp(20f) },

                new RoMobSkill { Name = "Wide Freeze", States = ChaseAttack,
                    Cast = 1f, Delay = 12f,
                    Condition = MobCondition.HpBelow, Value = 0.8f,
                    Use = RoNpcSkills.WideFreezeMatk(7f, 1f) },

                new RoMobSkill { Name = "Storm Gust", States = ChaseAttack, Rate = 0.2f,
                    Cast = 1f, Delay = 12f, Emote = "point",
                    Use = RoNpcSkills.StormGustMatk(10, 0.3f) },

                new RoMobSkill { Name = "Shield Charge", States = Attack, Rate = 0.2f,
                    Delay = 20f,
                    Use = RoNpcSkills.ShieldCharge(60f) }
            }
        };

        /// <summary>
        /// Mvp holds the same Def instance, not a copy, so a change to Def shows through both.
        /// </summary>
        public static readonly RoMvpDef Mvp = new RoMvpDef
        {
            Mob = Def,
            Title = "Stormy Knight, the Knight of Windstorm",
            BiomeName = "Deep North",
            Key = "ro_mvp_stormyknight",
            SummonGroup = new[] { "Wolf", "Wolf" },
            SummonLevel = 4,
            SummonBelow = 0.75f,
            SummonDelay = 20f
        };
    }
}
