/*
 * States of a mob's behaviour: idle, chasing, or attacking.
 */
namespace RagnarokJobs.Creatures;

public enum MobState
{
    Idle = 0,
    Chase = 1,
    Attack = 2,
}
