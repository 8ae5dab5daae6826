using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace RagnarokJobs.Commands
{
    /// <summary>
    /// Spawns a creature with its normal AI, a few metres ahead — what you use to put AoEs on
    /// several targets at once.
    /// usage: ro_dummy_spawn [prefab=RO_Poring] [count=1] [stars 0..2]
    /// </summary>
    public class DummySpawnCommand : ConsoleCommand
    {
        public override string Name => "ro_dummy_spawn";
        public override string Help => "[dev] Spawn creatures with their normal behaviour, 5 m ahead: ro_dummy_spawn [prefab=RO_Poring] [count=1] [stars 0-2]";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) return;

            string prefabName = args.Length > 0 ? args[0] : "RO_Poring";
            GameObject prefab = DummyCommand.Resolve(prefabName, out List<string> suggestions);
            if (!prefab)
            {
                Console.instance.Print($"No creature '{prefabName}'" + (suggestions.Count > 0 ? ". Close: " + string.Join(", ", suggestions) : ""));
                return;
            }

            // The count is clamped to 1..50, so 0 spawns one creature and 200 spawns fifty.
            int count = args.Length > 1 && int.TryParse(args[1], out int c) ? Mathf.Clamp(c, 1, 50) : 1;
            int stars = args.Length > 2 && int.TryParse(args[2], out int s) ? Mathf.Clamp(s, 0, 2) : 0;

            Transform tr = player.transform;
            for (int i = 0; i < count; i++)
            {
                // Spread several on a 2 m circle so multi-target skills can tell
                // separate targets from one pile.
                Vector3 lateral = count == 1 ? Vector3.zero : Quaternion.Euler(0f, i * 360f / count, 0f) * Vector3.forward * 2f;
                Vector3 pos = tr.position + tr.forward * 5f + lateral;
                // The height is snapped to solid ground plus 0.3 m so creatures don't fall through
                // or land inside terrain.
                pos.y = ZoneSystem.instance.GetSolidHeight(pos) + 0.3f;

                GameObject go = Object.Instantiate(prefab, pos, Quaternion.LookRotation(-tr.forward));
                // Zero stars leaves the prefab's own level unchanged.
                if (stars > 0) go.GetComponent<Character>()?.SetLevel(stars + 1);
            }

            Console.instance.Print($"Spawned {count} × {prefab.name}" + (stars > 0 ? $" ({stars}★)" : ""));
        }

        public override List<string> CommandOptionList() => DummyCommand.CreatureNames();
    }
}
