using System.Diagnostics.CodeAnalysis;
using RagnarokJobs.Items;
using RagnarokJobs.Jobs;
using UnityEngine;

namespace RagnarokJobs.SkillSystem;

/// <summary>
/// Passive bonus formulas for jobs and skills, combined into one set of multipliers and flat
/// amounts.
/// </summary>
[SuppressMessage("ReSharper", "ClassNeverInstantiated.Global")]
public static class Passives
{
    /// <summary>
    /// Besides its direct use, KnightBonusHealth and AssassinBonusEvade feed ConcentrationDrawShare
    /// as plain numbers, so changing them changes draw speed.
    /// </summary>
    public const float JobBonusDamage = 0.15f;
    public const float KnightBonusHealth = 50f;
    public const float HunterBonusStamina = 40f;
    public const float AssassinBonusEvade = 0.05f;
    public const float AssassinBonusSpeed = 0.20f;
    public const float AssassinBonusDamage = 0.1f;

    //Concentration's draw-speed cut never exceeds this share
    public const float MaxDrawCut = 0.6f;

    /// <summary>
    /// Additive damage multiplier starting from 1; with no weapon, no bonuses apply.
    /// </summary>
    public static float
        WeaponDamageMultiplier(Player p, ItemDrop.ItemData? weapon)
    {
        if (weapon == null!)
        {
            return 1f;
        }

        var mult = 1f;
        ItemDrop.ItemData.SharedData shared = weapon.m_shared;
        //+2.5%/level sword mastery, two-handed mastery for two-handed swords
        if (shared.m_skillType == Skills.SkillType.Swords)
            // ReSharper disable once SuggestVarOrType_BuiltInTypes
        {
            var twoHanded = shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            mult += 0.025f * SkillData.EffectiveLevel(p, twoHanded ? "two_hand_mastery" : "sword_mastery");
        }

        if (SkillAttacks.IsSpear(weapon))
        {
            mult += Knight.SpearMasteryBonus(SkillData.EffectiveLevel(p, "spear_mastery"), Riding(p));
        }

        if (shared.m_skillType == Skills.SkillType.Bows)
        {
            mult += 0.01f * SkillData.EffectiveLevel(p, "owls_eye");
            int concentration = Buffs.Level("concentration");
            if (concentration > 0)
            {
                // Concentration at level 3 adds 0.005 × 4, which is +2%.
                mult += 0.005f * (1 + concentration);
            }

            mult += JobBonusDamage * JobData.JobBonus(p, Job.Archer) +
                    AssassinBonusDamage * JobData.FirstJobBonus(p, Job.Archer);
        }

        if (SkillAttacks.IsMeleeWeapon(weapon))
        {
            mult += JobBonusDamage * JobData.JobBonus(p, Job.Swordman);
        }

        if (Acolyte.IsMace(weapon))
        {
            mult += Priest.MaceMasteryDamage(SkillData.EffectiveLevel(p, "mace_mastery"));
        }

        if (shared.m_skillType == Skills.SkillType.Knives)
        {
            mult += AssassinBonusDamage * JobData.JobBonus(p, Job.Thief); //Assassin
            mult += Assassin.KnifeDamage(SkillData.EffectiveLevel(p, "knife_mastery"));
        }

        // Weaponry Research counts only for blacksmiths, while the JobBonusDamage below is added
        // for everyone.
        if (Blacksmith.IsBlacksmith(p))
        {
            mult += Blacksmith.WeaponryResearch(SkillData.EffectiveLevel(p, "weaponry_research"));
        }

        mult += Blacksmith.JobBonusDamage(p, weapon);
        mult += Forging.PowerOf(weapon, Forging.Power.Atk);
        return mult;
    }

    //Katar Mastery cuts stamina per hit, more so with a knife in the left hand
    public static float
        KnifeStaminaFactor(Player p) =>
        Mathf.Max(0f, 1f - Assassin.KnifeStaminaCut(
            SkillData.EffectiveLevel(p, "knife_mastery"), Assassin.LeftKnife(p) != null!));

    //the job attack speed bonus: plain swings always get it, skill attacks only with knives
    public static float
        AttackSpeed(Player p, ItemDrop.ItemData? weapon, bool skill) =>
        (weapon == null!) || (skill && (weapon.m_shared.m_skillType != Skills.SkillType.Knives))
            ? 0f
            : JobBonuses.AttackSpeed(p);

    /// <summary>
    /// Takes the health bonus from JobBonuses.
    /// </summary>
    public static float
        BonusHealth(Player p) =>
        JobBonuses.Health(p);

    /// <summary>
    /// A full archer bonus of 1 on both factors gives 40 + 20 = 60 stamina.
    /// </summary>
    public static float
        BonusStamina(Player p) =>
        (HunterBonusStamina * JobData.JobBonus(p, Job.Archer)) + (20f * JobData.FirstJobBonus(p, Job.Archer));

    //the magic job's own level, the second job counted only when mastered or when it is the current job
    public static int
        MagicJobLevel(Player p)
    {
        Job job = JobData.GetJob(p);
        return RagnarokJobs.Jobs.JobInfo.IsFamily(job, Job.Acolyte)
            ? JobData.GetJobLevel(p, Job.Acolyte) + SecondJobLevels(p, job, Job.Priest)
            : RagnarokJobs.Jobs.JobInfo.IsFamily(job, Job.Mage)
                ? JobData.GetJobLevel(p, Job.Mage) + SecondJobLevels(p, job, Job.Wizard)
                : JobData.GetJobLevel(p, job);
    }

    // the second spec's level counts only when mastered or while that spec is the current job
    private static int
        SecondJobLevels(Player p, Job current, Job second) =>
        current != second && !JobInheritance.Mastered(p, second) ? 0 : JobData.GetJobLevel(p, second);

    //skill heal per tick: 0.5 per level + 0.2% per level of max HP; what IncreaseHpRecovery feeds to regen
    public static float
        HpRecoveryHeal(Player p, int lv) =>
        lv <= 0 ? 0f : (0.5f * lv) + (0.002f * lv * p.GetMaxHealth());

    public static float
        HpRecoveryHeal(Player p) =>
        HpRecoveryHeal(p, SkillData.EffectiveLevel(p, "inc_hp_recovery"));

    public static bool
        Riding(Player p) =>
        SkillData.EffectiveLevel(p, "peco_ride") > 0;

    //+100 while riding, plus Enlarge Weight Limit and the blacksmith job bonus
    public static float
        CarryWeightBonus(Player p) =>
        (Riding(p) ? 100f : 0f) + Merchant.EnlargeWeight(SkillData.EffectiveLevel(p, "enlarge_weight_limit")) +
        Blacksmith.JobBonusCarry(p);

    //a flat top-speed boost while riding
    public static float
        SpeedBonus(Player p) =>
        Riding(p) ? 0.1f : 0f;

    //run cost cut from Cavalier Mastery
    public static float
        RunStaminaCut(Player p) =>
        Knight.CavalierRunStaminaCut(SkillData.EffectiveLevel(p, "cavalier_mastery"));

    //Eitr regen from Increase SP Recovery, plus Meditatio's
    public static float
        EitrRegenBonus(Player p) =>
        (0.1f * SkillData.EffectiveLevel(p, "inc_sp_recovery")) +
        Priest.MeditatioRegen(SkillData.EffectiveLevel(p, "meditatio"));

    //base Eitr granted by the equipped weapon over a clean slate: the current job's staff stat
    public static float
        BaseEitr(Player p)
    {
        float bonus = JobInheritance.Eitr(p);
        if (Acolyte.IsAcolyte(p))
        {
            return Acolyte.BaseEitr(p) + bonus;
        }

        if (!RagnarokJobs.Jobs.JobInfo.IsFamily(JobData.GetJob(p), Job.Mage))
        {
            // Jobs outside the acolyte and mage families get weapon Eitr only when inherited Eitr
            // is positive.
            return bonus <= 0f ? 0f : Acolyte.WeaponEitr(p.GetCurrentWeapon()) + bonus;
        }

        if (!Staffs.TryGetStats(p.GetCurrentWeapon(), out Staffs.Stats stats))
        {
            return 0f;
        }

        // When job bonuses are off, the staff stat and inherited Eitr remain but the magic job
        // level is dropped.
        int magic = JobData.BonusesOff ? 0 : MagicJobLevel(p);
        return stats.Eitr + magic + bonus;
    }

    //the unmanaged remainder left to the vanilla draw-speed scaling under Improved Concentration, as a
    //multiplier on the bow's attack speed
    public static float
        ConcentrationDrawShare(Player p)
    {
        return !Buffs.IsActive("concentration")
            ? 1f
            : ConcentrationDrawShare(Buffs.Level("concentration"),
                JobData.GetJobLevel(p, Job.Archer));
    }

    //the share of the move duration the vanilla scaling keeps, as a multiplier on the bow attack speed: the
    //managed cut grows with the archer job level and the Improved Concentration level
    public static float
        ConcentrationDrawShare(int lv, int jobLv) =>
        1f - (MaxDrawCut * Mathf.Clamp01(jobLv / KnightBonusHealth) * (0.5f + (AssassinBonusEvade * lv)));

    //Endure armor: 2 armor per Endure level while the buff runs
    public static float
        EndureArmor() =>
        2f * Buffs.Level("endure");

    //the swordman first-job armor bonus
    public static float
        JobArmor(Player p) =>
        10f * JobData.FirstJobBonus(p, Job.Swordman);

    public static float
        ArmorBonus(Player p) =>
        EndureArmor() + JobArmor(p);

    /// <summary>
    /// Reads the local player's gear whatever character is asking.
    /// </summary>
    public static bool
        NoStagger() =>
        Buffs.IsActive("endure") || EddgaItems.Worn(Player.m_localPlayer);

    public static int
        VulturesEye(Player p) =>
        SkillData.EffectiveLevel(p, "vultures_eye");

    //Magnum Break: a move speed bonus while the speed buff is up
    public static float
        MagnumFireBonus() =>
        Buffs.IsActive("magnum_fire") ? AssassinBonusSpeed : 0f;
}
