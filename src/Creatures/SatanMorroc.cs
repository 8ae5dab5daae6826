/*
 * Defines data only: the boss's mob definition, its boss entry and the definition of the minion it
 * calls. The boss reuses a Troll template body repainted with its own skin, and the minion reuses
 * a Draugr_Elite body in another skin with worn and equipped gear. The boss entry is summoned by
 * an item and adds two minions once health falls below 90%, with a 25 s delay. The constants feed
 * the definitions' health and attack damage.
 */
using System.Linq;
using UnityEngine;

namespace RagnarokJobs.Creatures
{
    /// <summary>Satan Morroc: a summoned boss on a reskinned troll body, with his list
    /// of skills, his drops, and the Dark Valkyries he calls in when hurt.</summary>
    public static class SatanMorroc
    {
        /// <summary>
        /// Also used as the boss's Skin, so RoReskin repaints the troll body with the texture of
        /// this name.
        /// </summary>
        public const string PrefabName = "RO_SatanMorroc";
        /// <summary>
        /// Listed twice in the boss's summon group, so each call brings two of these minions.
        /// </summary>
        public const string DarkValkyriePrefab = "RO_DarkValkyrie";
        public const float Health = 66000f;
        /// <summary>
        /// Punch and Slam are the blunt damage of the two attacks, each with Poison added on top.
        /// </summary>
        public const float Punch = 286f;
        public const float Slam = 345f;
        public const float Poison = 39f;

        /// <summary>
        /// Shared lists of the mob states a skill may fire in; several skills reuse each array.
        /// </summary>
        static readonly MobState[] Attack = { MobState.Attack };
        static readonly MobState[] ChaseAttack = { MobState.Chase, MobState.Attack };
        static readonly MobState[] Any = { MobState.Idle, MobState.Chase, MobState.Attack };

        /// <summary>
        /// TemplateBody with a Skin makes RoReskin.Has true, so Apply repaints the troll body and
        /// adds MorrocBody, and the ragdoll clone gets Scale 1.3 on top of the vanilla ragdoll's
        /// scale. Template drops are dropped in favour of four fragments, each tuple read as item,
        /// chance, minimum and maximum count, so each drops alone at 0.6 chance. HpBelow skills
        /// take Value as a health fraction, e.g. Hell Power only below 0.3.
        /// </summary>
        public static readonly RoMobDef Def = new RoMobDef
        {
            Prefab = PrefabName, Name = "Satan Morroc", Sound = "morroc",
            Template = "Troll", TemplateBody = true, Skin = PrefabName,
            Models = MorrocBody.Models.Concat(new[] { "RO_MvpTomb" }).ToArray(),
            BodyExtra = typeof(MorrocBody),
            Health = Health, WalkSpeed = 3f, Speed = 6f, RunSpeed = 8f,
            AttackInterval = 1.2f, AttackGap = 1f, MatkPercent = 0.284f,
            Radius = 1.2f, Height = 6.6f, Scale = 1.3f,
            Passive = false, Boss = true, Faction = Character.Faction.Demon, RoAi = true,
            Attacks = new[]
            {
                ("RO_Morroc_punch", "troll_punch", new HitData.DamageTypes { m_blunt = Punch, m_poison = Poison }),
                ("RO_Morroc_slam", "troll_groundslam", new HitData.DamageTypes { m_blunt = Slam, m_poison = Poison }),
            },
            AttackForce = 80f,
            KeepTemplateDrops = false,
            Drops = new[]
            {
                ("RO_DiabolusHelmFragment", 0.6f, 1, 1),
                ("RO_DiabolusArmorFragment", 0.6f, 1, 1),
                ("RO_DiabolusManteauFragment", 0.6f, 1, 1),
                ("RO_DiabolusBootsFragment", 0.6f, 1, 1),
            },
            Visual = typeof(MorrocVisual), Biome = Heightmap.Biome.None,
            Skills = new[]
            {
                new RoMobSkill { Name = "Pneuma", Condition = MobCondition.LongRangeAttacked, Delay = 20f, Use = RoNpcSkills.MobPneuma },
                new RoMobSkill { Name = "Heal", States = Any, Delay = 40f, Condition = MobCondition.HpBelow, Value = 0.5f, Use = RoNpcSkills.Heal(0.02f) },
                new RoMobSkill { Name = "Hell Power", States = ChaseAttack, Delay = 40f, Emote = "roar", Condition = MobCondition.HpBelow, Value = 0.3f, Use = RoNpcSkills.PowerUp(20f) },
                new RoMobSkill { Name = "Hell's Judgement", States = ChaseAttack, Cast = 1.5f, Delay = 30f, Condition = MobCondition.HpBelow, Value = 0.7f, Use = RoNpcSkills.HellJudgement(12f, 1.4f) },
                new RoMobSkill { Name = "Earthquake", States = ChaseAttack, Cast = 1f, Delay = 25f, Condition = MobCondition.HpBelow, Value = 0.5f, Use = RoNpcSkills.Earthquake(9f, 70f, 3) },
                new RoMobSkill { Name = "Wide Soul Drain", States = ChaseAttack, Rate = 0.15f, Cast = 0.5f, Delay = 25f, Use = RoNpcSkills.WideSoulDrain(10f) },
                new RoMobSkill { Name = "Dragon Fear", States = ChaseAttack, Delay = 25f, Emote = "roar", Use = RoNpcSkills.DragonFear(10f) },
                new RoMobSkill { Name = "Wide Stun", States = Attack, Rate = 0.15f, Delay = 18f, Use = RoNpcSkills.WideStun(8f) },
                new RoMobSkill { Name = "Wide Petrify", States = ChaseAttack, Rate = 0.1f, Cast = 0.8f, Delay = 30f, Use = RoNpcSkills.WideFreezeMatk(7f, 0.8f) },
                new RoMobSkill { Name = "Meteor Storm", States = ChaseAttack, Rate = 0.2f, Cast = 0.8f, Delay = 14f, Emote = "point", Condition = MobCondition.HpBelow, Value = 0.9f, Use = RoNpcSkills.MeteorStorm(8, 0.45f) },
                new RoMobSkill { Name = "Dark Breath", States = ChaseAttack, Rate = 0.2f, Cast = 0.6f, Delay = 10f, Use = RoNpcSkills.DarkBreath(0.45f) },
                new RoMobSkill { Name = "Vampire Gift", States = Attack, Rate = 0.15f, Delay = 15f, Use = RoNpcSkills.VampireGift(0.8f, 10f) },
                new RoMobSkill { Name = "Pulse Strike", States = Attack, Rate = 0.2f, Delay = 15f, Use = RoNpcSkills.PulseStrike(8f, 50f, 3) },
                new RoMobSkill { Name = "Jupitel Thunder", States = ChaseAttack, Rate = 0.15f, Cast = 1f, Delay = 10f, Emote = "point", Use = RoNpcSkills.Jupitel(3, 0.35f) },
                new RoMobSkill { Name = "Fire Bolt", States = ChaseAttack, Rate = 0.15f, Cast = 1f, Delay = 12f, Emote = "point", Use = RoNpcSkills.BoltsMatk(RoNpcSkills.FireBoltFx, 6, true) },
                new RoMobSkill { Name = "Land Protector", States = Attack, Rate = 0.3f, Delay = 60f, Emote = "point", Use = RoNpcSkills.LandProtector },
            },
        };

        /// <summary>The boss entry: summoned by its seal, calling two Dark Valkyries
        /// once below 90% health.</summary>
        public static readonly RoMvpDef Mvp = new RoMvpDef
        {
            Mob = Def, Title = "Satan Morroc, the Demon King", Key = "ro_mvp_morroc", BiomeName = "the world", Summoned = true,
            CallItemName = "Seal of Morroc",
            SummonGroup = new[] { DarkValkyriePrefab, DarkValkyriePrefab },
            SummonBelow = 0.9f, SummonDelay = 25f,
        };

        /// <summary>The boss's minions: a draugr elite body in Randgris' skin and gear,
        /// healing hurt friends and striking with spear skills.</summary>
        public static readonly RoMobDef DarkValkyrie = new RoMobDef
        {
            Prefab = DarkValkyriePrefab, Name = "Dark Valkyrie",
            RoDefence = true,
            Template = "Draugr_Elite", Sound = "randgris",
            Skin = "RO_Randgris",
            Female = true, Wear = new[] { "RO_RandgrisArmor" }, Equip = new[] { "RO_RandgrisShield" },
            Models = RandgrisBody.Models, BodyExtra = typeof(DarkValkyrieBody),
            Health = 5000f, WalkSpeed = 2.5f, Speed = 4.5f, RunSpeed = 7f,
            AttackInterval = 0.6f, AttackGap = 1.4f, MatkPercent = 0.45f,
            Radius = 0.45f, Height = 1.9f, Scale = 1.3f,
            Passive = false, Faction = Character.Faction.Demon,
            Attacks = new[] { ("RO_DarkValkyrieSpear", "SpearCarapace", new HitData.DamageTypes { m_pierce = 112f, m_poison = 20f }) },
            AttackForce = 40f,
            KeepTemplateDrops = false, Drops = new (string item, float chance, int min, int max)[0],
            Visual = typeof(RandgrisVisual), Biome = Heightmap.Biome.None,
            Skills = new[]
            {
                new RoMobSkill { Name = "Heal", States = Any, Cast = 0.5f, Delay = 10f, Use = RoNpcSkills.HealFriend(0.02f, 0.6f), When = RoNpcSkills.FriendHurt(0.6f) },
                new RoMobSkill { Name = "Jupitel Thunder", States = Attack, Rate = 0.1f, Cast = 1f, Delay = 8f, Emote = "point", Use = RoNpcSkills.Jupitel(3, 0.35f) },
                new RoMobSkill { Name = "Armor Break", States = Attack, Rate = 0.05f, Delay = 30f, Use = RoNpcSkills.NextHit("breakarmor") },
                new RoMobSkill { Name = "Brandish Spear", States = Attack, Rate = 0.1f, Delay = 8f, Use = RoNpcSkills.BrandishSpear(2.2f, 64f) },
                new RoMobSkill { Name = "Sonic Blow", States = Attack, Rate = 0.2f, Delay = 8f, Use = RoNpcSkills.SonicBlow(12f) },
            },
        };
    }
}
