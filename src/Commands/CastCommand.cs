using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using RagnarokJobs.SkillSystem;

namespace RagnarokJobs.Commands;

/// <summary>Casts one learned skill by id without binding it to the bar: ro_cast &lt;skillId&gt;. It goes through SkillCaster.TryCast, like the bar.</summary>
public class CastCommand : ConsoleCommand
{
    public override string Name  => "ro_cast";
    public override string Help  => "Cast a learned skill without putting it on the bar: ro_cast <skillId>";

    public override void Run(string[] args)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;

        // A missing argument and an unknown id get the same usage line; the id is not checked to
        // be learned here.
        if (args.Length < 1 || !SkillDb.TryGet(args[0], out var def))
        {
            Console.instance.Print("Usage: ro_cast <skillId>  (see ro_skills)");
            return;
        }

        // TryCast decides whether the skill may fire, so cooldowns, costs and learned checks match
        // the bar.
        var ok = SkillCaster.TryCast(player, def);
        if (!ok) Console.instance.Print($"{def.Name} did not fire");
    }

    /// <summary>
    /// Tab completion offers only active skills, though any id SkillDb knows is accepted.
    /// </summary>
    public override List<string> CommandOptionList() =>
        SkillDb.Skills.Where(d => d.Active).Select(d => d.Id).ToList();
}
