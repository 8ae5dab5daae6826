using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using RagnarokJobs.Dungeons;
using UnityEngine;

namespace RagnarokJobs.Commands;

/// <summary>
/// Dev tool: remove the dungeon near you, and everything with it. Objects inside the dungeon or marked
/// as its monsters are removed along with the gate, within a fixed flat reach of it.
/// </summary>
public class DungeonClearCommand : ConsoleCommand
{
    /// <summary>
    /// Reach is measured flat from each gate; the default search range of 60 m only picks gates,
    /// and contents up to 170 m from any found gate go with it.
    /// </summary>
    private const float InsideReach = 170f;

    public override string Name => "ro_dungeon_clear";
    public override string Help => "[dev] Remove dungeons near you (and their monsters): ro_dungeon_clear [metres|all] (default 60)";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        if (!ZNet.instance || !ZNet.instance.IsServer())
        {
            Console.instance.Print("Only the host (or a single-player game) can clear dungeons");
            return;
        }
        // Dungeon interiors sit above 4000 m; clearing from inside would destroy the floor under
        // the caller.
        if (player.transform.position.y > 4000f)
        {
            Console.instance.Print("Leave the dungeon first (you'd be left in the void)");
            return;
        }

        bool all = args.Length > 0 && args[0].ToLowerInvariant() == "all";
        float range = 60f;
        // A number that fails to parse prints usage rather than falling back to 60.
        if (!all && args.Length > 0 && !float.TryParse(args[0], out range))
        {
            Console.instance.Print("ro_dungeon_clear [metres|all]");
            return;
        }

        // The object table is private, so it is read by reflection and comes back null if the
        // field is renamed.
        var objects = Traverse.Create(ZDOMan.instance).Field("m_objectsByID").GetValue<Dictionary<ZDOID, ZDO>>();
        if (objects == null)
        {
            Console.instance.Print("Can't read the world's objects (game update?)");
            return;
        }

        // Gates are recognised by their location hash, so only locations listed in DungeonDefs
        // count.
        var hashes = new HashSet<int>(DungeonDefs.All.Select(d => d.Location.GetStableHashCode()));
        Vector2 me = Flat(player.transform.position);
        List<ZDO> gates = objects.Values
            .Where(z => hashes.Contains(z.GetInt(ZDOVars.s_location)) && (all || Vector2.Distance(Flat(z.GetPosition()), me) <= range))
            .ToList();
        if (gates.Count == 0)
        {
            Console.instance.Print(all ? "No dungeons in the world" : $"No dungeon within {range:0} m");
            return;
        }

        // Players and their tombstones are never destroyed, even inside a dungeon.
        int playerHash = "Player".GetStableHashCode();
        int tombstoneHash = "Player_tombstone".GetStableHashCode();
        var doomed = new HashSet<ZDO>(gates);
        // Flat distance, so height differences between gate and contents don't matter
        var centres = gates.Select(p => Flat(p.GetPosition())).ToList();
        foreach (ZDO z in objects.Values)
        {
            if (doomed.Contains(z) || z.GetPrefab() == playerHash || z.GetPrefab() == tombstoneHash)
            {
                continue; // already doomed, a player or a tombstone
            }
            Vector3 pos = z.GetPosition();
            if (!centres.Any(c => Vector2.Distance(Flat(pos), c) <= InsideReach))
            {
                continue; // far from every dungeon: not ours
            }

            // Inside the dungeon is ours. Outside it, own it only if it wears the mob's mark:
            // anything else near the gate is nobody's business but the player's.
            if (pos.y > 4000f || z.GetBool("RO_DungeonMob"))
            {
                doomed.Add(z);
            }
        }

        foreach (ZDO z in doomed)
        {
            // Ownership is taken first so the destroy is carried out by this peer.
            z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }
        // Example: 2 gates and 50 doomed objects report 2 dungeons and 48 objects.
        Console.instance.Print($"Cleared {gates.Count} dungeon(s) and {doomed.Count - gates.Count} objects in or from them");
    }

    private static Vector2 Flat(Vector3 v) => new Vector2(v.x, v.z);

    public override List<string> CommandOptionList() => new() { "all", "60", "200" };
}
