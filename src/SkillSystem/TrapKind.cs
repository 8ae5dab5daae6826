/*
 * The kinds of trap a skill can place, numbered from 0.
 */
namespace RagnarokJobs.SkillSystem;

public enum TrapKind
{
    Skid = 0,
    LandMine = 1,
    AnkleSnare = 2,
    Shockwave = 3,
    Flasher = 4,
    Sandman = 5,
    Freezing = 6,
    BlastMine = 7,
    Claymore = 8,
}
