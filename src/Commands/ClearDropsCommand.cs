using Jotunn.Entities;
using UnityEngine;

namespace RagnarokJobs.Commands
{
    // ro_clear_drops [radius] (metres, default 50, 0 = everything loaded): remove every item lying on the ground.
    // Fish still in the water and building pieces are skipped.
    public class ClearDropsCommand : ConsoleCommand
    {
        public override string Name => "ro_clear_drops";
        public override string Help => "[dev] [radius] Remove every item lying on the ground near you (default 50 m, 0 = all loaded)";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;

            // A negative radius, like 0, skips the distance check, so every loaded item is
            // removed.
            float radius = args.Length > 0 && float.TryParse(args[0], out float r) ? r : 50f;

            int removed = 0;
            // Only loaded objects are found, so items in unloaded areas stay.
            foreach (ItemDrop drop in Object.FindObjectsOfType<ItemDrop>())
            {
                Fish fish = drop.GetComponent<Fish>();
                // A fish counts as a ground item only once it is out of the water.
                if (fish && !fish.IsOutOfWater())
                    continue; // alive in the water, leave it be
                if (drop.IsPiece()) continue; // building pieces are not clutter

                if (radius > 0f && Vector3.Distance(drop.transform.position, player.transform.position) > radius)
                    continue;

                ZNetView nview = drop.GetComponent<ZNetView>();
                // Items without a valid network view are skipped and not counted.
                if (!nview || !nview.IsValid()) continue;
                if (!nview.IsOwner()) nview.ClaimOwnership(); // Destroy refuses anything you do not own, nothing would be removed
                nview.Destroy();
                removed++;
            }

            Console.instance.Print($"Removed {removed} dropped item(s){(radius > 0f ? $" within {radius:0} m" : "")}");
        }
    }
}
