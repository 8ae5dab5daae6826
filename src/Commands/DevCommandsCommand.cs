using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace RagnarokJobs.Commands
{
    // ro_gm_devcommands: toggle "online help" mode - every ro_ command shows in the console's help and tab completion.
    // Run again to hide them - the commands themselves keep working either way. Not a cheat itself.
    public class DevCommandsCommand : ConsoleCommand
    {
        public const string CommandName = "ro_gm_devcommands";

        public override string Name => CommandName;
        public override string Help => "Show (or hide again) every ro_ command with its hint, in help and tab completion";

        public override void Run(string[] args)
        {
            // Flips the current state, so each run toggles.
            CommandRegistry.Show(!CommandRegistry.Shown);
            Terminal console = Console.instance;
            if (!console) return;

            if (!CommandRegistry.Shown)
            {
                console.Print("ro_ commands hidden again (they still run when typed)");
                return;
            }

            // The toggle itself is left out of the printed list and its count.
            List<Terminal.ConsoleCommand> all = CommandRegistry.All.Where(c => c.Command != CommandName).ToList();
            console.Print($"ro_ commands ({all.Count}), shown in help and tab completion; [cheat] needs devcommands:");
            foreach (Terminal.ConsoleCommand cmd in all)
                console.Print($"  {cmd.Command}" + (cmd.IsCheat ? " <color=#c08040>[cheat]</color>" : "")
                    + $" <color=#888888>- {cmd.Description}</color>");
        }
    }
}
