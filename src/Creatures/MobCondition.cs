/*
 * Conditions under which a mob action can trigger.
 */
namespace RagnarokJobs.Creatures;

public enum MobCondition
{
    Always = 0,
    OnSpawn = 1,
    HpBelow = 2,
    SlavesAtMost = 3,
    RudeAttacked = 4,
    DamagedNear = 5,
    LongRangeAttacked = 6,
}
