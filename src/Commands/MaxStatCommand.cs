using System.Globalization;
using Jotunn.Entities;

namespace RagnarokJobs.Commands;

/// <summary>Dev: overrides your max stamina or eitr for the session, so you can size skill costs against a big pool without carrying a job. 0 (or off) puts the usual calculation back.</summary>
public class MaxStatCommand : ConsoleCommand
{
    /// <summary>
    /// One class serves both commands; the constructor flag picks the name, help and stat.
    /// </summary>
    public override string Name  => _eitr ? "ro_max_eitr" : "ro_max_stamina";
    public override string Help  => "[dev] Set your max " + (_eitr ? "eitr" : "stamina") + " for this session: " + Name + " <number> (0 or off = normal)";
    public override bool   IsCheat => true;

    readonly bool _eitr;
    public MaxStatCommand(bool eitr) => _eitr = eitr;

    // Session overrides: zero (normal) unless you asked otherwise.
    public static float MaxStamina;
    public static float MaxEitr;

    public override void Run(string[] args)
    {
        Player player = Player.m_localPlayer;
        float value = 0f;
        // "off" leaves value at 0; negative or non-numeric input, parsed with invariant culture so
        // "1.5" works anywhere, prints usage.
        if (args.Length < 1 || (args[0] != "off" && (!float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out value) || value < 0f)))
        {
            Console.instance.Print("Usage: " + Name + " <number>   (0 or off = back to food and job bonuses)");
            return;
        }

        if (_eitr) MaxEitr = value;
        else MaxStamina = value;

        // Refresh the pool right away instead of waiting for the next UpdateFood.
        if (player != null)
        {
            // Recomputes the max pools now so the filled value below uses the new maximum.
            player.UpdateFood(0f, true);
            // Fills the pool to its new maximum so the change is testable at once.
            if (_eitr) player.AddEitr(player.GetMaxEitr());
            else player.AddStamina(player.GetMaxStamina());
        }

        var stat = _eitr ? "eitr" : "stamina";
        // Prints with at most one decimal, so 150.25 shows as 150.3.
        Console.instance.Print(value > 0f ? $"Max {stat} set to {value:0.#} (dev, this session)" : $"Max {stat} back to normal");
    }
}
