namespace RagnarokJobs.Creatures;

// Data for a boss: its mob, where and how it appears, and what it summons.
public sealed class RoMvpDef
{
    public RoMobDef Mob;
    public string Title;
    public string BiomeName;
    public string Key;
    public string Summon;
    public string[] SummonGroup;
    public bool SummonOnSpawn;
    public bool Dungeon;
    public bool Summoned;
    public RoMobDef Form;
    /// <summary>
    /// The base spawn chance rises by ChancePerKm for every kilometre. At 2 km that is 0.004 +
    /// 0.014 = 0.018.
    /// </summary>
    public float BaseChance = 0.004f;
    public float ChancePerKm = 0.007f;
    public int SummonCount = 2;
    /// <summary>
    /// Summoning starts only below this fraction, 75%.
    /// </summary>
    public float SummonBelow = 0.75f;
    /// <summary>
    /// This is the summon delay, in seconds.
    /// </summary>
    public float SummonDelay = 15f;
    public int SummonLevel = 1;
    public string CallItemName = "Dead Branch";
}
