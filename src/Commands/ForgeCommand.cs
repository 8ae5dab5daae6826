/*
 * Console cheat for testing weapon forging. The first switch handles subcommands that need no
 * weapon: luck and break set the static nullable overrides Forging.ForceSuccess and
 * Forging.ForceBreak, where null means normal; open shows the forging window at a level; mats
 * fills the inventory with materials. Element, power and clear then require a held weapon and edit
 * its RO_ForgeElem, RO_ForgePower and RO_ForgePowerPct custom data directly. After that the
 * inventory is marked changed and Info prints the result.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Commands;

public class ForgeCommand : ConsoleCommand
{
    public override string Name => "ro_forge";
    public override string Help => "[dev] Forging tests on your held weapon: ro_forge [info | element <fire|frost|lightning|poison|none> | power <atk|matk|aspd|hp|eitr|stamina|none> [1-5] | clear | luck <win|lose|normal> | break <always|never|normal> | open [1-5] | mats]";
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        Player p = Player.m_localPlayer;
        if (p == null) { Console.instance.Print("Load into a world first."); return; }
        // With no arguments the subcommand defaults to "info"; arg is the lowercased second word,
        // or empty.
        string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "info";
        string arg = args.Length > 1 ? args[1].ToLowerInvariant() : "";

        switch (sub)
        {
            case "info": Info(p); return;
            case "luck":
                // Any word other than win or lose, including none or nothing, sets null, which
                // Describe reports as "normal".
                Forging.ForceSuccess = arg switch { "win" => true, "lose" => false, _ => null };
                Console.instance.Print("Forging attempts: " + Describe(Forging.ForceSuccess, "always succeed", "always fail"));
                return;
            case "break":
                Forging.ForceBreak = arg switch { "always" => true, "never" => false, _ => null };
                Console.instance.Print("Resets: " + Describe(Forging.ForceBreak, "always break the weapon", "never break the weapon"));
                return;
            case "open":
            {
                // The level is clamped to 1..5, e.g. "open 9" gives 5; a missing or non-numeric
                // level also gives 5.
                int lv = int.TryParse(arg, out int n) ? UnityEngine.Mathf.Clamp(n, 1, 5) : 5;
                RagnarokJobs.Ui.ForgingWindow.Open(lv);
                Console.instance.Print($"Forging window at Lv {lv}");
                return;
            }
            case "mats": Mats(p); return;
        }

        // Only element, power, clear and unrecognised subcommands get this far, so each of them
        // needs a held weapon that Forging.IsWeapon accepts.
        ItemDrop.ItemData weapon = p.GetCurrentWeapon();
        if (weapon == null || !Forging.IsWeapon(weapon))
        { Console.instance.Print("Hold a weapon first (not a pickaxe, not bare hands)."); return; }

        switch (sub)
        {
            case "element":
                if (arg == "none") weapon.m_customData.Remove("RO_ForgeElem");
                else
                {
                    // Matches the enum name case-insensitively. If the result equals Element.None,
                    // whether from no match or otherwise, usage is printed and the weapon is left
                    // untouched.
                    Forging.Element e = Forging.Elements.FirstOrDefault(x => x.ToString().ToLowerInvariant() == arg);
                    if (e != Forging.Element.None) weapon.m_customData["RO_ForgeElem"] = e.ToString();
                    else { Console.instance.Print("Usage: ro_forge element <fire|frost|lightning|poison|none>"); return; }
                }
                break;
            case "power":
                if (arg == "none")
                { weapon.m_customData.Remove("RO_ForgePower"); weapon.m_customData.Remove("RO_ForgePowerPct"); }
                else
                {
                    Forging.Power pw = Forging.Powers.FirstOrDefault(x => x.ToString().ToLowerInvariant() == arg);
                    // A result equal to the enum default is treated as no match and changes
                    // nothing.
                    if (pw == default) { Console.instance.Print("Usage: ro_forge power <atk|matk|aspd|hp|eitr|stamina|none> [1-5]"); return; }
                    // The optional third word is the percent, clamped to 1..5, e.g. "power atk 8"
                    // stores 5; leaving it out also stores 5.
                    int pct = args.Length > 2 && int.TryParse(args[2], out int v) ? UnityEngine.Mathf.Clamp(v, 1, 5) : 5;
                    // Power and percent are stored together as strings; "none" and "clear" remove
                    // both keys.
                    weapon.m_customData["RO_ForgePower"] = pw.ToString();
                    weapon.m_customData["RO_ForgePowerPct"] = pct.ToString();
                }
                break;
            case "clear":
                weapon.m_customData.Remove("RO_ForgeElem");
                weapon.m_customData.Remove("RO_ForgePower");
                weapon.m_customData.Remove("RO_ForgePowerPct");
                break;
            default: Console.instance.Print(Help); return;
        }

        // Marks the inventory as changed after its item's custom data was edited, before the new
        // state is printed.
        p.GetInventory().Changed(false, false);
        Info(p);
    }

    /// <summary>
    /// Prints the held weapon's element and power, noting that a staff's element does nothing. It
    /// then prints the luck and break overrides, even with no weapon in hand.
    /// </summary>
    private static void Info(Player p)
    {
        ItemDrop.ItemData weapon = p.GetCurrentWeapon();
        if (weapon != null && Forging.IsWeapon(weapon))
        {
            Forging.Power cur = Forging.GetPower(weapon, out int pct);
            Console.instance.Print($"{Localization.instance.Localize(weapon.m_shared.m_name)}: element {Forging.ElementName(Forging.GetElement(weapon))}, power "
                + (cur == Forging.Power.None ? "empty" : $"+{pct}% {Forging.PowerName(cur)}")
                + (Forging.IsStaff(weapon) ? " (a staff: its element does nothing)" : ""));
        }
        else Console.instance.Print("No weapon in hand.");
        Console.instance.Print("Attempts " + Describe(Forging.ForceSuccess, "always succeed", "always fail") + ", resets " + Describe(Forging.ForceBreak, "always break", "never break"));
    }

    /// <summary>
    /// Maps an override to text: null gives "normal", true the yes text, false the no text.
    /// </summary>
    private static string Describe(bool? forced, string yes, string no) => forced.HasValue ? (forced.Value ? yes : no) : "normal";

    /// <summary>
    /// Gives five times each listed per-amount: every element's material, the held weapon's power
    /// material when a weapon is held, and Coal, e.g. Coal 5 arrives as 25.
    /// </summary>
    private static void Mats(Player p)
    {
        List<string> got = new List<string>();
        List<(string Item, int Per)> needs = Forging.Elements.Select(Forging.ElementMaterial).ToList();
        ItemDrop.ItemData weapon = p.GetCurrentWeapon();
        if (weapon != null && Forging.IsWeapon(weapon)) needs.Add(Forging.PowerMaterial(weapon));
        needs.Add(("Coal", 5));
        foreach ((string item, int per) in needs)
        {
            // A missing ObjectDB or an unknown item is skipped, and a failed AddItem, e.g. in a
            // full inventory, is left out of the Given list.
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item) : null;
            if (prefab != null && p.GetInventory().AddItem(prefab, per * 5)) got.Add($"{item} x{per * 5}");
        }
        Console.instance.Print(got.Count > 0 ? "Given: " + string.Join(", ", got) : "Nothing given (inventory full?)");
    }

    public override List<string> CommandOptionList() =>
        new List<string> { "info", "element", "power", "clear", "luck", "break", "open", "mats" };
}
