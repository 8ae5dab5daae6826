/*
 * Prints one aligned row per skill that SkillData.Visible returns for the local player, with id,
 * name, level over max and type, then the unspent points.
 */
using Jotunn.Entities;
using RagnarokJobs.SkillSystem;

namespace RagnarokJobs.Commands;

public class SkillsListCommand : ConsoleCommand
{
    public override string Name => "ro_skills";
    public override string Help => "List the skills of your job with ids and levels";

    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        foreach (SkillDef def in SkillData.Visible(p))
        {
            // Tags each skill active or passive, adding "coming soon" when the definition is not
            // Implemented.
            string tag = (def.Active ? "active" : "passive") + (def.Implemented ? "" : ", coming soon");
            // Ids are padded to 22 columns and names to 26 so the rows line up.
            Console.instance.Print($"{def.Id,-22} {def.Name,-26} Lv {SkillData.GetLevel(p, def.Job, def.Id)}/{def.MaxLevel}  ({tag})");
        }
        Console.instance.Print($"Skill points left: {SkillData.AvailablePoints(p)}");
    }
}
