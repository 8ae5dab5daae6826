/*
 * Console cheat that sets skill levels directly through SkillData.SetLevel, skipping points and
 * prerequisites. The targets are either every skill SkillData.Visible returns for the player or
 * the single id that SkillDb.TryGet finds.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using RagnarokJobs.SkillSystem;

namespace RagnarokJobs.Commands;

public class LearnCommand : ConsoleCommand
{
    public override string Name => "ro_learn";
    public override string Help => "[dev] Set a skill level, ignoring points and prerequisites: ro_learn <skillId|all> [level]";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (p == null) return;
        if (args.Length < 1) { Console.instance.Print("Usage: ro_learn <skillId|all> [level]"); return; }

        // A missing or non-numeric level becomes null, which means each skill's own maximum.
        int? level = args.Length > 1 && int.TryParse(args[1], out int l) ? l : null;
        var targets = args[0].ToLowerInvariant() == "all"
            ? SkillData.Visible(p).ToList()
            : (SkillDb.TryGet(args[0], out var d) ? new List<SkillDef> { d } : new List<SkillDef>());
        if (targets.Count == 0) { Console.instance.Print($"Unknown skill '{args[0]}'. See ro_skills."); return; }

        foreach (SkillDef def in targets)
        {
            // Each skill clamps the level to 0..MaxLevel, e.g. 10 on a MaxLevel 5 skill sets 5 and
            // -3 sets 0, though the reply still echoes the typed level.
            int lv = UnityEngine.Mathf.Clamp(level ?? def.MaxLevel, 0, def.MaxLevel);
            SkillData.SetLevel(p, def.Job, def.Id, lv);
        }
        Console.instance.Print($"Set {targets.Count} skill(s)" + (level.HasValue ? $" to Lv {level}" : " to max"));
    }

    public override List<string> CommandOptionList() =>
        new List<string> { "all" }.Concat(SkillDb.Skills.Select(d => d.Id)).ToList();
}
