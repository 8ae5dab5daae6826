/*
 * Console cheat that does nothing without a living local player; otherwise it tops up each pool
 * toward its maximum.
 */
using Jotunn.Entities;
using Jotunn.Managers;

namespace RagnarokJobs.Commands;

// Fill the local player's resources.
public class HealCommand : ConsoleCommand
{
    public override string Name => "ro_heal";
    public override string Help => "[dev] Fill your health, stamina and eitr";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (p == null || p.IsDead()) return;
        // Heals only the gap, e.g. 80 of 100 health heals 20, while stamina and eitr get their
        // full maximum added.
        p.Heal(p.GetMaxHealth() - p.GetHealth(), true);
        p.AddStamina(p.GetMaxStamina());
        p.AddEitr(p.GetMaxEitr());
        Console.instance.Print("Healed");
    }
}
