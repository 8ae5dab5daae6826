/*
 * Handles ro_dummy_live, which spawns mortal test targets through DummyCommand.Spawn, either one
 * by alias or prefab name, or all four entries of DummyCommand.Tanks side by side.
 */
using System.Linq;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace RagnarokJobs.Commands
{
    /// <summary>
    /// The combat test dummy: a passive creature that holds still and can genuinely die.
    /// usage: ro_dummy_live troll|abomination|golem|lox|&lt;prefab&gt;|tanks [stars 0-2]
    /// </summary>
    public class DummyLiveCommand : ConsoleCommand
    {
        public override string Name => "ro_dummy_live";
        public override string Help => "[dev] Spawn a passive dummy that can die (real health ×1.3, reports kill time): ro_dummy_live troll|abomination|golem|lox|<prefab> [stars 0-2] | ro_dummy_live tanks (all four) | ro_dummy clear";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) return;

            if (args.Length == 0)
            {
                Console.instance.Print(Help);
                return;
            }

            // Stars are parsed and clamped to 0..2 the same way ro_dummy does it.
            int stars = args.Length > 1 && int.TryParse(args[1], out int lvl) ? Mathf.Clamp(lvl, 0, 2) : 0;
            string key = args[0].ToLowerInvariant();
            var tanks = DummyCommand.Tanks;

            if (key == "tanks")
            {
                for (int i = 0; i < tanks.Length; i++)
                {
                    // Entries land 6 m apart across the player's view: i = 0..3 gives side offsets
                    // of -9, -3, 3 and 9 m.
                    DummyCommand.Spawn(player, tanks[i].prefab, stars, mortal: true, side: (i - 1.5f) * 6f);
                }

                return;
            }

            // An unknown key makes FirstOrDefault return the default tuple, whose prefab is null,
            // so the typed argument is passed on unchanged, keeping its original case.
            string prefab = tanks.FirstOrDefault(t => t.key == key).prefab ?? args[0];   // an alias or a literal prefab name both work
            DummyCommand.Spawn(player, prefab, stars, mortal: true, side: 0f);
        }

        public override List<string> CommandOptionList() =>
            DummyCommand.CreatureNames(new[] { "tanks" }.Concat(DummyCommand.Tanks.Select(t => t.key)).ToArray());
    }
}
