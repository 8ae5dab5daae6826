using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Extensions;

namespace RagnarokJobs.Commands
{
    // ro_ commands are registered here as console commands, secret while hidden; ro_gm_devcommands toggles whether
    // they show in help and tab completion
    public static class CommandRegistry
    {
        private static readonly List<Terminal.ConsoleCommand> Ours = new List<Terminal.ConsoleCommand>();
        public static bool Shown { get; private set; }

        public static void Add(ConsoleCommand cmd)
        {
            // Secret while hidden; ro_gm_devcommands is always secret (it still runs when typed)
            bool secret = cmd.Name == DevCommandsCommand.CommandName || !Shown;

            // Run gets the typed arguments without the command word itself, which is Args[0].
            Terminal.ConsoleCommand made = new Terminal.ConsoleCommand(
                cmd.Name, cmd.Help,
                args => cmd.Run(args.Args.Skip(1).ToArray()),
                cmd.IsCheat, false, false, secret, false, false,
                cmd.CommandOptionList, false, false, false);

            // Registering the same name again replaces the earlier entry rather than listing it
            // twice.
            Ours.RemoveAll(c => c.Command == made.Command);
            Ours.Add(made);
        }

        /// <summary>
        /// Sorted by command name for the listing.
        /// </summary>
        public static IEnumerable<Terminal.ConsoleCommand> All => Ours.OrderBy(c => c.Command);

        public static void Show(bool shown)
        {
            Shown = shown;
            foreach (Terminal.ConsoleCommand cmd in Ours)
                if (cmd.Command != DevCommandsCommand.CommandName) // the toggle stays reachable either way
                    cmd.IsSecret = !shown;

            // Without the rebuild, help and tab completion would keep the old secret flags.
            RefreshConsole();
        }

        /// Rebuild the console's command lists so help and tab completion follow the secret flags.
        public static void RefreshConsole()
        {
            ((Terminal)Console.instance)?.updateCommandList();
        }
    }
}
