/*
 * Spawns a chosen dungeon gate prefab in front of the player through RoDungeons.SpawnInFront and
 * prints the message that call returns. The first argument, lower-cased, picks one of seven prefab
 * names. No argument means payon; any other word prints the list and spawns nothing.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using RagnarokJobs.Dungeons;
using UnityEngine;

namespace RagnarokJobs.Commands;

/// <summary>
/// Dev tool: spawn a dungeon gate in front of the caller, to inspect an asset or test an entrance:
/// ro_dungeon_spawn [payon|glastheim|geffen|pyramid|abbey|thor|odin].
/// </summary>
public class DungeonSpawnCommand : ConsoleCommand
{
    public override string Name => "ro_dungeon_spawn";
    public override string Help => "[dev] Spawn a dungeon gate 12 m ahead: ro_dungeon_spawn [payon|glastheim|geffen|pyramid|abbey|thor|odin]";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }

        string which = args.Length > 0 ? args[0].ToLowerInvariant() : "payon";
        // Adding a dungeon needs a new case here plus the same word in Help, the usage message and
        // CommandOptionList, since these lists are kept in step by hand.
        string prefab = which switch
        {
            "payon" => "RO_Dungeon_PayonCave",
            "glastheim" => "RO_Dungeon_GlastHeim",
            "geffen" => "RO_Dungeon_Geffen",
            "pyramid" => "RO_Dungeon_Pyramid",
            "abbey" => "RO_Dungeon_Abbey",
            "thor" => "RO_Dungeon_Thor",
            "odin" => "RO_Dungeon_Odin",
            _ => null,
        };
        if (prefab == null)
        {
            Console.instance.Print("Dungeons: payon, glastheim, geffen, pyramid, abbey, thor, odin");
            return;
        }

        // Success or failure comes back only through message, which is printed either way.
        RoDungeons.SpawnInFront(player, prefab, out string message);
        Console.instance.Print(message);
    }

    public override List<string> CommandOptionList() => new() { "payon", "glastheim", "geffen", "pyramid", "abbey", "thor", "odin" };
}
