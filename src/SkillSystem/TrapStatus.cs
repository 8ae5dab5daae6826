/*
 * Statuses a trap can inflict: root, sleep, or blind.
 */
namespace RagnarokJobs.SkillSystem;

public enum TrapStatus
{
    Root = 0,
    Sleep = 1,
    Blind = 2,
}
