/*
 * Console cheat that sets or removes the world's boss-defeated global keys by short boss name. Run
 * maps the first argument through the Keys table, or takes every value for "all". It then calls
 * ZoneSystem once per key, setting it or, with "undo", removing it. The printed reply names the
 * boss or "every boss" and, when setting, points to the altar or ro_altar.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using RagnarokJobs.Jobs;

namespace RagnarokJobs.Commands;

// Marks a boss as beaten for the world, without fighting it.
public class DefeatBossCommand : ConsoleCommand
{
    public override string Name => "ro_defeat";
    public override string Help => "[dev] Mark a boss beaten for the world: ro_defeat <eikthyr|elder|bonemass|moder|yagluth|queen|fader|all> [undo]";
    public override bool IsCheat => true;

    // The vanilla defeated_<which> global keys.
    private static readonly Dictionary<string, string> Keys = new Dictionary<string, string>
    {
        { "eikthyr", "defeated_eikthyr" },
        { "elder",   "defeated_gdking"   },
        { "bonemass","defeated_bonemass" },
        { "moder",   "defeated_dragon"   },
        { "yagluth", "defeated_goblinking" },
        { "queen",   "defeated_queen"    },
        { "fader",   "defeated_fader"    }
    };

    public override void Run(string[] args)
    {
        if (ZoneSystem.instance == null) { Console.instance.Print("Load into a world first."); return; }
        string which = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        // Only an exact second word of "undo", in any case, removes keys; any other second word
        // sets them.
        bool undo = args.Length > 1 && args[1].ToLowerInvariant() == "undo";
        // An unknown or missing name yields null, e.g. "ro_defeat moder" gives just
        // defeated_dragon, while "ro_defeat foo" gives null and prints usage.
        List<string> keys = which == "all" ? Keys.Values.ToList()
                          : Keys.TryGetValue(which, out string k) ? new List<string> { k } : null;
        // The usage text is Help cut from "ro_defeat" onward, which drops the "[dev] ..." prefix.
        if (keys == null) { Console.instance.Print("Usage: " + Help.Substring(Help.IndexOf("ro_defeat"))); return; }
        foreach (string key in keys)
        {
            if (undo) ZoneSystem.instance.RemoveGlobalKey(key);
            else ZoneSystem.instance.SetGlobalKey(key);
        }
        Console.instance.Print((undo ? "No longer beaten: " : "Beaten: ") + (which == "all" ? "every boss" : which)
              + (undo ? "" : ". Walk up to its altar for the shrine (Eikthyr: Freya, Moder: the Valkyrie), or use ro_altar."));
    }

    /// <summary>
    /// Tab-completion offers each boss name plus "all".
    /// </summary>
    public override List<string> CommandOptionList() => Keys.Keys.Concat(new[] { "all" }).ToList();
}
