using System;
using System.IO;
using Xunit;

// The stand-in game is one world per process, as the game is: tests share it and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Starts the example's host once and captures what the game and the plug-in print.
public static class World
{
    private static string _startLog;

    public static string StartLog
    {
        get
        {
            if (_startLog == null)
            {
                // A fresh BepInEx folder, so no config or list left by an earlier run is read.
                Environment.SetEnvironmentVariable("BEPINEX_ROOT", Path.Combine(Path.GetTempPath(), "RagnarokJobs.Tests", Guid.NewGuid().ToString("N")));
                _startLog = Capture(() => { Host.Start(); Host.Line("/click Start game"); });
            }
            return _startLog;
        }
    }

    // Types lines as the player does and returns what came back.
    public static string Type(params string[] lines)
    {
        _ = StartLog;
        return Capture(() => { foreach (string line in lines) Host.Line(line); });
    }

    // Types lines with dev commands on, as a tester turns them on once.
    public static string Dev(params string[] lines)
    {
        _ = StartLog;
        if (!Terminal.m_cheat) Type("devcommands");
        return Type(lines);
    }

    // Closes what an earlier test left open: the mod's windows, the inventory and the game menu.
    public static void Calm()
    {
        _ = StartLog;
        RagnarokJobs.Windows.CloseAll();
        if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
        if (Menu.IsVisible()) Type("/wait 0.1", "/key Escape");
    }

    private static string Capture(Action run)
    {
        TextWriter old = System.Console.Out;
        var sw = new StringWriter();
        System.Console.SetOut(sw);
        try { run(); }
        finally { System.Console.SetOut(old); }
        return sw.ToString();
    }
}
