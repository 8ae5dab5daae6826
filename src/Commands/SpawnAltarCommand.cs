/*
 * Console cheat that places one of the mod's altar prefabs in front of the player. The argument
 * picks the Freya shrine, the Valkyrie shrine or, by default, the plain Job Altar, looked up by
 * name in ZNetScene. The copy is dropped onto the ground and turned to face the player.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using RagnarokJobs.Jobs;
using UnityEngine;

namespace RagnarokJobs.Commands;

public class SpawnAltarCommand : ConsoleCommand
{
    public override string Name => "ro_altar";
    public override string Help => "[dev] Spawn a Job Altar in front of you: ro_altar [freya|valkyrie] (the boss shrines; for worlds that beat Eikthyr or Moder before they existed)";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        string kind = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        // Any argument other than freya or valkyrie, or none at all, gives RO_JobAltar.
        string prefabName = kind == "freya" ? "RO_JobShrine" : kind == "valkyrie" ? "RO_ValkyrieShrine" : "RO_JobAltar";
        GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefabName) : null;
        if (p == null || prefab == null)
        {
            // A missing prefab is reported ahead of a missing player.
            Console.instance.Print(prefab == null ? prefabName + " not registered (restart the game after updating the mod)" : "Load into a world first.");
            return;
        }
        // The Valkyrie shrine goes 9 units ahead of the player, the others 3.
        Vector3 pos = p.transform.position + p.transform.forward * (kind == "valkyrie" ? 9f : 3f);
        // Snaps to the ground height when one is found; otherwise it keeps the player's height.
        if (ZoneSystem.instance.GetGroundHeight(pos, out float h)) pos.y = h;
        Quaternion rot = Quaternion.LookRotation(-p.transform.forward); // the altar faces you
        Object.Instantiate(prefab, pos, rot);
        // The reply takes its title from the prefab's JobAltarInteract, falling back to "Job
        // Altar".
        Console.instance.Print((prefab.GetComponent<JobAltarInteract>()?.Title ?? "Job Altar") + " spawned. Use it with E.");
    }

    public override List<string> CommandOptionList() => new List<string> { "freya", "valkyrie" };
}
