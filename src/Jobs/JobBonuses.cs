namespace RagnarokJobs.Jobs;

/// The combat bonuses of the jobs: each first job gives its own bonus, each advanced job
/// another one on top, both scaled by the job level.
public static class JobBonuses
{
    public const float SwordmanArmor = 10f;
    public const float SwordmanHealth = 35f;
    public const float ArcherBowDamage = 0.10f;
    public const float ArcherStamina = 20f;
    public const float ArcherHealth = 10f;
    public const float ThiefSpeed = 0.10f;
    public const float ThiefEvade = 0.05f;
    public const float ThiefHealth = 10f;
    public const float MerchantDamage = 0.10f;
    public const float MerchantCarry = 100f;
    public const float MerchantHealth = 20f;
    public const float AcolyteHeal = 0.10f;
    public const float AcolyteHealth = 10f;
    /// MATK per job level of the Mage.
    public const float MageMatkPerLevel = 0.006f;
    public const float HunterHealth = 10f;
    public const float AssassinHealth = 20f;
    public const float BlacksmithHealth = 25f;
    public const float WizardHealth = 10f;
    public const float PriestHealth = 20f;
    public const float WizardMatk = 0.2f;

    /// Total max HP gain from the jobs.
    public static float Health(Player p)
    {
        // Each term multiplies a fixed amount by a job's bonus factor; the Swordman's advanced
        // bonus is 50 HP.
        return SwordmanHealth * JobData.FirstJobBonus(p, Job.Swordman)
               + ArcherHealth * JobData.FirstJobBonus(p, Job.Archer)
               + ThiefHealth * JobData.FirstJobBonus(p, Job.Thief)
               + MerchantHealth * JobData.FirstJobBonus(p, Job.Merchant)
               + AcolyteHealth * JobData.FirstJobBonus(p, Job.Acolyte)
               + 50f * JobData.JobBonus(p, Job.Swordman)
               + HunterHealth * JobData.JobBonus(p, Job.Archer)
               + AssassinHealth * JobData.JobBonus(p, Job.Thief)
               + BlacksmithHealth * JobData.JobBonus(p, Job.Merchant)
               + WizardHealth * JobData.JobBonus(p, Job.Mage)
               + PriestHealth * JobData.JobBonus(p, Job.Acolyte);
    }

    /// Total attack speed from the jobs.
    public static float AttackSpeed(Player p)
    {
        // The Thief's advanced term uses WizardMatk, i.e. 0.2 per unit of bonus.
        return ThiefSpeed * JobData.FirstJobBonus(p, Job.Thief) + WizardMatk * JobData.JobBonus(p, Job.Thief);
    }
}
