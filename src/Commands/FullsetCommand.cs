/*
 * Console cheat that chains two others. It finds the named set in ArmorCommand.Sets, then runs a
 * new ArmorCommand for that set and a new WeaponCommand for its prefab and index. Both get the
 * remaining arguments, such as quality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;

namespace RagnarokJobs.Commands;

public class FullsetCommand : ConsoleCommand
{
    public override string Name => "ro_fullset";
    public override string Help => "[dev] <biome> [quality] Give and wear the biome's armour set and your job's weapon: " + string.Join("|", ArmorCommand.Sets.Select(s => s.prefab));
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        // Matches the set prefab name case-insensitively; no argument or no match gives -1, which
        // prints usage.
        int set = args.Length > 0 ? Array.FindIndex(ArmorCommand.Sets, s => string.Equals(s.prefab, args[0], StringComparison.OrdinalIgnoreCase)) : -1;
        if (set < 0) { Console.instance.Print("Usage: ro_fullset <" + string.Join("|", ArmorCommand.Sets.Select(s => s.prefab)) + "> [quality]"); return; }
        string[] rest = args.Skip(1).ToArray();
        new ArmorCommand(ArmorCommand.Sets[set]).Run(rest);
        new WeaponCommand(ArmorCommand.Sets[set].prefab, set).Run(rest);
    }

    public override List<string> CommandOptionList() => ArmorCommand.Sets.Select(s => s.prefab).ToList();
}
