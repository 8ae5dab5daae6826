using Jotunn.Entities;
using RagnarokJobs.SkillSystem;

namespace RagnarokJobs.Commands;

/// <summary>Toggles SkillCaster.DevNoCooldown at runtime so a whole kit can be tested without delays or costs.</summary>
public class NoCooldownCommand : ConsoleCommand
{
    public override string Name  => "ro_nocd";
    public override string Help  => "[dev] Toggle: no after-cast delay, cooldowns or stamina/eitr cost for skills";
    public override bool   IsCheat => true;

    public override void Run(string[] args)
    {
        // A static flag, so the toggle holds for every skill cast until flipped again in this
        // session.
        SkillCaster.DevNoCooldown = !SkillCaster.DevNoCooldown;
        Console.instance.Print("Skill delays and costs " + (SkillCaster.DevNoCooldown ? "OFF (dev)" : "ON"));
    }
}
