/*
 * Weapon a skill requires; None (0) means no weapon requirement.
 */
namespace RagnarokJobs.SkillSystem;

public enum WeaponReq
{
    None = 0,
    Melee = 1,
    Bow = 2,
    Staff = 3,
    Dagger = 4,
    Sword = 5,
    Spear = 6,
    SwordOrSpear = 7,
    TwoHandSword = 8,
    MerchantWeapon = 9,
    AxeOrMace = 10,
}
