/*
 * Applies one Acolyte/Priest buff, or every buff id in BuffRings.Specs, to the local player
 * through AcolyteBuffs.Give, at a level taken from the second argument.
 */
using System.Linq;
using Jotunn.Entities;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Commands;

/// <summary>Acolyte/Priest support buffs: applies one (or all) to you, for testing them without learning them. Level 10 by default.</summary>
public class BuffCommand : ConsoleCommand
{
    public override string Name  => "ro_buff";
    public override string Help  => "[dev] ro_buff <id|all> [level]: gives an Acolyte/Priest buff, e.g. blessing, kyrie_eleison";
    public override bool   IsCheat => true;

    public override System.Collections.Generic.List<string> CommandOptionList() =>
        BuffRings.Specs.Select(s => s.Id).Append("all").ToList();

    public override void Run(string[] args)
    {
        var player = Player.m_localPlayer;
        if (player == null || args.Length == 0) return;
        // A missing or non-numeric second argument gives level 10; a parsed number is passed on
        // unclamped, so 0 or negative levels reach AcolyteBuffs.Give as typed.
        var level = args.Length > 1 && int.TryParse(args[1], out var l) ? l : 10;
        // Only the exact lowercase "all" expands to every id; any other word is passed on as one
        // id and is still named in the message below.
        var ids = args[0] == "all" ? BuffRings.Specs.Select(s => s.Id).ToArray() : new[] { args[0] };
        foreach (var id in ids) AcolyteBuffs.Give(player, id, level, 0f);
        Console.instance.Print($"Gave {string.Join(", ", ids)} Lv {level}");
    }
}
