/*
 * Toggles map pins for every dungeon gate in the world's location list, nearest first, and prints
 * their coordinates. A static Pins list holds the pins this command added and persists across
 * calls, so each run removes them first. If any were showing, the run stops there, which makes a
 * second call an off switch. Otherwise, and only on the server side, location instances are
 * matched to dungeon definitions by prefab name and pinned.
 */
using System.Collections.Generic;
using System.Linq;
using RagnarokJobs.Dungeons;
using Jotunn.Entities;
using UnityEngine;

namespace RagnarokJobs.Commands;

/// <summary>
/// Dev tool: pin every dungeon gate in the world on the map. Plain map pins, not saved, local to the
/// caller. Run again (or ro_dungeon_map clear) to remove them.
/// </summary>
public class DungeonMapCommand : ConsoleCommand
{
    /// <summary>
    /// Static, so the next Run can find and remove exactly these pins; they are added with save:
    /// false, so they last only for the session.
    /// </summary>
    private static readonly List<Minimap.PinData> Pins = new();

    public override string Name => "ro_dungeon_map";
    public override string Help => "[dev] Pin every dungeon gate in the world on the map (run again or 'clear' to remove)";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        if (player == null || Minimap.instance == null || ZoneSystem.instance == null)
        {
            return;
        }

        bool wasShowing = Pins.Count > 0;
        foreach (Minimap.PinData pin in Pins)
        {
            Minimap.instance.RemovePin(pin);
        }
        Pins.Clear();
        // 'clear' with nothing showing just empties an already empty list and reports the removal.
        if (wasShowing || (args.Length > 0 && args[0] == "clear"))
        {
            Console.instance.Print("Dungeon pins removed");
            return;
        }

        // Only the host (and single player) has the whole world's locations
        if (!ZNet.instance || !ZNet.instance.IsServer())
        {
            Console.instance.Print("Only the host or single player knows where the gates are");
            return;
        }

        Vector3 me = player.transform.position;
        // Each tuple keeps the matched definition, the gate position and whether the location has
        // been placed yet; entries Find does not match are dropped before sorting by flat distance
        // from the player.
        List<(DungeonDef def, Vector3 pos, bool built)> found = ZoneSystem.instance.m_locationInstances.Values
            .Where(li => li.m_location != null)
            .Select(li => (DungeonDefs.Find(li.m_location.m_prefabName), li.m_position, li.m_placed))
            .Where(g => g.Item1 != null)
            .OrderBy(g => Utils.DistanceXZ(g.Item2, me))
            .ToList();
        // Nothing matched: the message counts all location instances, those whose prefab name
        // starts with RO_, and definitions Jotunn has a zone location for, telling unregistered
        // dungeons apart from a world that has no gates.
        if (found.Count == 0)
        {
            var locations = ZoneSystem.instance.m_locationInstances.Values;
            int tagged = locations.Count(li => li.m_location?.m_prefabName?.StartsWith("RO_") ?? false);
            int registered = DungeonDefs.All.Count(d => Jotunn.Managers.ZoneManager.Instance!.GetZoneLocation(d.Location) != null);
            Console.instance.Print($"No dungeon gates in this world yet ({locations.Count} locations, {tagged} of them ours; " +
                                   $"{registered}/{DungeonDefs.All.Length} dungeons registered). Gates are placed when a world is created, " +
                                   $"or 3% per new zone of a dungeon biome while exploring.");
            return;
        }

        List<string> lines = new();
        foreach ((DungeonDef def, Vector3 pos, bool built) in found)
        {
            // An unchecked Icon3 pin labelled with the dungeon name; the returned PinData is kept
            // so a later run can remove it.
            Pins.Add(Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, def.Name, save: false, isChecked: false));
            lines.Add($"{def.Name}: {pos.x:0}, {pos.z:0} ({Utils.DistanceXZ(pos, me):0} m){(built ? "" : " not built yet")}");
        }
        Console.instance.Print($"{found.Count} dungeon gates pinned (run again to remove):\n  " + string.Join("\n  ", lines));
    }

    public override List<string> CommandOptionList() => new() { "clear" };
}
