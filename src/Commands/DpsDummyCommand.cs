/*
 * Spawns a training dummy through DummyCommand.Spawn with its last flag set, reusing
 * DummyCommand's default prefab and creature list for tab completion.
 */
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace RagnarokJobs.Commands
{
    // ro_dps_dummy: like ro_dummy, but shows Total Damage, DPS and Last Hit beside the training dummy.
    public class DpsDummyCommand : ConsoleCommand
    {
        public override string Name => "ro_dps_dummy";

        public override string Help => "[dev] Spawn a DPS dummy that shows Total Dmg, DPS and Last Hit beside it: ro_dps_dummy [prefab] [stars 0-2] | ro_dummy clear removes it";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) return;

            // Stars come from the second argument, clamped to 0-2, e.g. "5" gives 2; an absent or
            // unparsable value gives 0.
            int stars = args.Length > 1 && int.TryParse(args[1], out int s) ? Mathf.Clamp(s, 0, 2) : 0;
            DummyCommand.Spawn(player, args.Length > 0 ? args[0] : DummyCommand.DefaultPrefabName(), stars, false, 0f, true);
        }

        public override List<string> CommandOptionList() => DummyCommand.CreatureNames();
    }
}
