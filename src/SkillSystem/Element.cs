/*
 * Elements that skills and damage can carry, starting from Neutral (0).
 */
namespace RagnarokJobs.SkillSystem;

public enum Element
{
    Neutral = 0,
    Water = 1,
    Earth = 2,
    Fire = 3,
    Wind = 4,
    Poison = 5,
    Holy = 6,
    Shadow = 7,
    Ghost = 8,
    Undead = 9,
}
