using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Creatures;

/// <summary>Turns an affected player to stone when the effect is set up.</summary>
public class SE_RoStoneCurse : StatusEffect
{
    public override void Setup(Character character)
    {
        base.Setup(character);
        // Only players are turned to stone; other characters get just the base setup.
        if (character is Player player) Stone.ApplyPlayer(player, RoNpcSkills.StoneCurseSeconds);
    }
}
