/*
 * Toggles the player's crow through Hunter.ToggleCrow or, with a "traps" argument, adds Hunter's
 * Trap items; GiveTraps is public and static so TrapsCommand reuses it with its own default.
 */
using Jotunn.Entities;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Commands;

/// <summary>Calls your crow or sends it home (ro_crow, needs Crow Mastery), or gives Hunter's Traps (ro_crow traps [N]).</summary>
public class CrowCommand : ConsoleCommand
{
    public override string Name  => "ro_crow";
    public override string Help  => "[dev] Call your crow or send it home (needs Crow Mastery): ro_crow | ro_crow traps [N] (N Hunter's Traps, 50 by default)";
    public override bool   IsCheat => true;

    public override System.Collections.Generic.List<string> CommandOptionList() => new() { "traps" };

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;

        // Any first argument other than "traps" (case ignored) falls through to the toggle, so
        // ro_crow foo acts like plain ro_crow.
        if (args.Length == 0 || args[0].ToLowerInvariant() != "traps")
        {
            Hunter.ToggleCrow(player);
            return;
        }
        var count = args.Length > 1 && int.TryParse(args[1], out var c) ? c : 50;
        GiveTraps(player, count);
    }

    public static void GiveTraps(Player player, int amount)
    {
        // The clamp sits here so every caller gets 1..500: 900 gives 500, and 0 or a negative
        // count gives 1.
        amount = Mathf.Clamp(amount, 1, 500);
        var prefab = ObjectDB.instance.GetItemPrefab("RO_HuntersTrap");
        if (prefab == null) { Console.instance.Print("RO_HuntersTrap isn't registered (restart the game after updating the mod)"); return; }
        Console.instance.Print(player.GetInventory().AddItem(prefab, amount) ? $"Gave Hunter's Trap x{amount}" : "Inventory full");
    }
}
