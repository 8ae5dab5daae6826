namespace RagnarokJobs.Jobs;

/// The rules for the level and the chain of the jobs.
public static class JobInfo
{
    /// The highest job level of the Novice.
    public const int NoviceMaxLevel = 10;

    /// <summary>
    /// First and advanced jobs share the same 50 cap; only the boss keys in CurrentCap differ.
    /// </summary>
    public const int FirstJobMaxLevel = 50;
    public const int SecondJobMaxLevel = 50;

    /// The middle step of the job level cap.
    public const int AdvanceLevel = 40;

    /// 0 for the Novice, 1 for the first jobs, 2 for the advanced jobs.
    public static int Tier(this Job job)
    {
        // Any job not listed, and not Novice, counts as a first job.
        return job switch
        {
            Job.Novice => 0,
            Job.Knight or Job.Hunter or Job.Wizard or Job.Assassin or Job.Priest or Job.Blacksmith => 2,
            _ => 1,
        };
    }

    public static bool IsFirstJob(this Job job)
    {
        // True for every job but the Novice, so advanced jobs count as first jobs as well.
        return job != Job.Novice;
    }

    public static bool IsSecondJob(this Job job)
    {
        return Tier(job) == 2;
    }

    /// The family of a job: the first job an advanced job comes from, or the job itself.
    public static Job FirstJobOf(this Job job)
    {
        return job switch
        {
            Job.Knight => Job.Swordman,
            Job.Hunter => Job.Archer,
            Job.Wizard => Job.Mage,
            Job.Assassin => Job.Thief,
            Job.Priest => Job.Acolyte,
            Job.Blacksmith => Job.Merchant,
            _ => job,
        };
    }

    /// The advanced job of a first job; Novice for any other.
    public static Job SecondJobOf(this Job job)
    {
        return job switch
        {
            Job.Swordman => Job.Knight,
            Job.Archer => Job.Hunter,
            Job.Mage => Job.Wizard,
            Job.Thief => Job.Assassin,
            Job.Acolyte => Job.Priest,
            Job.Merchant => Job.Blacksmith,
            _ => Job.Novice,
        };
    }

    /// The name of the advanced job, `2nd job` if there is none.
    public static string SecondJobName(Job job)
    {
        var next = SecondJobOf(job);
        return next == Job.Novice ? "2nd job" : next.ToString();
    }

    /// <summary>
    /// True for a first job and its own advanced job, e.g. Knight and Swordman both belong to
    /// Swordman.
    /// </summary>
    public static bool IsFamily(Job job, Job firstJob)
    {
        return FirstJobOf(job) == firstJob;
    }

    public static int MaxLevel(this Job job)
    {
        return job == Job.Novice ? NoviceMaxLevel : IsSecondJob(job) ? SecondJobMaxLevel : FirstJobMaxLevel;
    }

    /// The cap currently applied to the job level. First jobs start at 30, reach 40 after the
    /// Elder and 50 after Bonemass; advanced jobs start at 30, reach 40 after Yagluth and 50
    /// after the Queen.
    public static int CurrentCap(this Job job)
    {
        // The Novice cap never depends on bosses.
        if (!IsFirstJob(job)) return NoviceMaxLevel;
        var zs = ZoneSystem.instance;
        if (IsSecondJob(job))
        {
            // Without a ZoneSystem, e.g. before a world is loaded, the lowest cap of 30 is used.
            if (zs == null) return 30;
            // The key for the Queen is a plain string, while the other bosses use the GlobalKeys
            // enum.
            if (zs.GetGlobalKey("defeated_queen")) return 50;
            return zs.GetGlobalKey(GlobalKeys.defeated_goblinking) ? AdvanceLevel : 30;
        }

        if (zs == null) return 30;
        if (zs.GetGlobalKey(GlobalKeys.defeated_bonemass)) return 50;
        return zs.GetGlobalKey(GlobalKeys.defeated_gdking) ? AdvanceLevel : 30;
    }

    /// The hint on which boss raises the cap next, or null at the maximum.
    public static string NextCapHint(Job job, int cap)
    {
        // Null for the Novice and once the cap has reached the job's maximum.
        if (!IsFirstJob(job) || cap >= MaxLevel(job)) return null;
        if (IsSecondJob(job))
            return cap < AdvanceLevel
                ? "Job Lv cap rises to 40 after Yagluth"
                : "Job Lv cap rises to 50 after The Queen";
        return cap < AdvanceLevel
            ? "Job Lv cap rises to 40 after The Elder"
            : "Job Lv cap rises to 50 after Bonemass";
    }

    public static bool TryParse(string text, out Job job)
    {
        // Null input falls to default: job is Novice and the result is false.
        switch (text?.Trim().ToLowerInvariant())
        {
            case "novice": job = Job.Novice; return true;
            // "swordsman" is accepted as well.
            case "swordman" or "swordsman": job = Job.Swordman; return true;
            case "archer": job = Job.Archer; return true;
            case "mage": job = Job.Mage; return true;
            case "thief": job = Job.Thief; return true;
            case "knight": job = Job.Knight; return true;
            case "hunter": job = Job.Hunter; return true;
            case "wizard": job = Job.Wizard; return true;
            case "assassin": job = Job.Assassin; return true;
            case "acolyte": job = Job.Acolyte; return true;
            case "priest": job = Job.Priest; return true;
            case "merchant": job = Job.Merchant; return true;
            case "blacksmith": job = Job.Blacksmith; return true;
            default:
                job = Job.Novice;
                return false;
        }
    }
}
