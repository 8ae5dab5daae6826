/*
 * Player jobs as integers; the weapon commands give Novice (0) no weapons.
 */
namespace RagnarokJobs.Jobs;

public enum Job
{
    Novice = 0,
    Swordman = 1,
    Archer = 2,
    Mage = 3,
    Thief = 4,
    Knight = 5,
    Hunter = 6,
    Wizard = 7,
    Assassin = 8,
    Acolyte = 9,
    Priest = 10,
    Merchant = 11,
    Blacksmith = 12,
}
