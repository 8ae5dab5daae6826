/*
 * Calls the current dungeon's MVP ten metres in front of the player, for testing. It finds the
 * dungeon state at the player's position, requires a height above 4000 to count as inside, and
 * asks the definition for its MVP. With 'reset' it first removes that MVP's global key. It then
 * calls RoMvps.CallInDungeon with the dungeon's position and the spot ahead.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using RagnarokJobs.Creatures;
using RagnarokJobs.Dungeons;
using UnityEngine;

namespace RagnarokJobs.Commands;

/// <summary>Dev tool: ask for a dungeon's MVP now: ro_dungeon_mvp [reset]</summary>
public class DungeonMvpCommand : ConsoleCommand
{
    public override string Name => "ro_dungeon_mvp";
    public override string Help => "[dev] Call the dungeon's MVP 10 m ahead (inside a dungeon): ro_dungeon_mvp [reset]";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        RoDungeonState state = RoDungeonState.Of(player.transform.position);
        // Both must hold: a state for this spot and a height of at least 4000, the level these
        // commands treat as inside.
        if (!state || player.transform.position.y < 4000f)
        {
            Console.instance.Print("Not inside a dungeon");
            return;
        }
        RoMvpDef def = state.Def.Mvp?.Invoke();
        if (def == null)
        {
            Console.instance.Print($"The {state.Def.Name} has no MVP yet");
            return;
        }
        // The key is removed only when it is set, so 'reset' on an MVP without one changes nothing
        // before the call.
        if (args.Length > 0 && args[0] == "reset" && ZoneSystem.instance.GetGlobalKey(def.Key))
        {
            ZoneSystem.instance.RemoveGlobalKey(def.Key);
        }
        RoMvps.CallInDungeon(def, state.transform.position, player.transform.position + player.transform.forward * 10f);
        Console.instance.Print($"Asked for {def.Mob.Name} ({RoMvps.Remaining(def):0} s of respawn time left)");
    }

    public override List<string> CommandOptionList() => new() { "reset" };
}
