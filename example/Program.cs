// The start: plays the host's part and no more (shared/DESIGN.md, "The example"). It starts the
// stand-in game, loads the plug-in as BepInEx does, raises the loading events as the game and
// Jotunn do, and then takes the player's lines from standard input. The mod's own classes are
// created only through the plug-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using StandIn;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Host
{
    public const float FrameTime = 1f / 30f;

    private static GameObject _manager;

    public static void Start()
    {
        GameHost.StartWorld();
        // BepInEx puts every plug-in on one manager object, the hard dependencies first.
        _manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(_manager);
        _manager.AddComponent<SeneaL.API.ApiPlugin>();
        _manager.AddComponent<SeneaLUI.UiPlugin>();
        _manager.AddComponent<RagnarokJobs.Plugin>();
        JotunnHost.RaiseVanillaPrefabsAvailable();
        JotunnHost.RaiseItemsRegistered();
        JotunnHost.RaiseVanillaLocationsAvailable();
        // The first frame runs the pending Start calls, Game.Start among them.
        Engine.Frame(FrameTime);
    }

    // Quitting: the manager goes, and the plug-ins' OnDestroy runs.
    public static void Stop()
    {
        Object.DestroyImmediate(_manager);
    }

    public static void Line(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return;
        if (line.StartsWith("/key "))
            Engine.Hold(line.Substring(5).Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)).ToArray());
        else if (line.StartsWith("/wait "))
            Wait(float.Parse(line.Substring(6), CultureInfo.InvariantCulture));
        else if (line.StartsWith("/walk "))
            Walk(line.Substring(6).Trim());
        else if (line.StartsWith("/use "))
            Use(line.Substring(5).Trim());
        else if (line.StartsWith("/click "))
            Click(line.Substring(7).Trim());
        else if (line == "/screen")
            GameHost.Output(Screen());
        else
            GameHost.Type(line);
        Engine.Frame(FrameTime);
    }

    public static void Wait(float seconds)
    {
        for (float t = 0; t < seconds; t += FrameTime) Engine.Frame(FrameTime);
    }

    // Use on the nearest object of that name, as the player's Use key does.
    public static void Use(string name)
    {
        Player player = Player.m_localPlayer;
        GameObject target = Object.FindObjectsOfType<Transform>()
            .Where(t => t.name == name || t.name == name + "(Clone)")
            .Where(t => t.GetComponentInParent<Interactable>() != null)
            .OrderBy(t => Vector3.Distance(t.position, player.transform.position))
            .Select(t => t.gameObject).FirstOrDefault();
        if (target == null) GameHost.Output("Nothing named " + name + " to use");
        else player.Interact(target, false, false);
    }

    // How close /walk NAME comes: an arm's length, near enough to use it, hit it or step onto it.
    public const float Reach = 1f;

    // Walks as the player does, the forward key held through the frames: N metres ahead, or turned to the nearest
    // object of that name until within reach of it. He stops where a warp or death takes him, or after a second
    // of coming no nearer (held fast or pushed back).
    public static void Walk(string what)
    {
        Player player = Player.m_localPlayer;
        Vector3 start = player.transform.position;
        bool ahead = float.TryParse(what, NumberStyles.Float, CultureInfo.InvariantCulture, out float metres);
        Transform target = ahead ? null : Object.FindObjectsOfType<Transform>()
            .Where(t => (t.name == what || t.name == what + "(Clone)") && t != player.transform)
            .OrderBy(t => Vector3.Distance(t.position, start)).FirstOrDefault();
        if (!ahead && target == null)
        {
            GameHost.Output("Nothing named " + what + " to walk to");
            return;
        }
        float Left() => ahead ? metres - Vector3.Distance(start, player.transform.position) : Vector3.Distance(target.position, player.transform.position);
        float best = Left();
        for (int stuck = 0; best > (ahead ? 0f : Reach) && stuck < 30 && !player.IsTeleporting() && !player.IsDead();)
        {
            if (target) player.SetLookDir(Vector3.Scale(target.position - player.transform.position, new Vector3(1f, 0f, 1f)));
            Engine.Hold(KeyCode.W);
            Engine.Frame(FrameTime);
            stuck = Left() < best ? 0 : stuck + 1;
            best = Mathf.Min(best, Left());
        }
    }

    // Clicks the visible button (or other clickable) whose own label is that text.
    public static void Click(string label)
    {
        Component target = Object.FindObjectsOfType<TMP_Text>()
            .Where(t => string.Equals(Plain(t.text), label, StringComparison.OrdinalIgnoreCase))
            .Select(t => Clickable(t.transform)).FirstOrDefault(c => c != null);
        if (target is Button button) Engine.Click(button);
        else if (target is IPointerClickHandler handler) handler.OnPointerClick(new PointerEventData());
        else GameHost.Output("No visible button " + label);
    }

    // The nearest button or click handler at or above a label.
    private static Component Clickable(Transform t)
    {
        for (; t != null; t = t.parent)
        {
            Component c = t.GetComponents<Component>().FirstOrDefault(x => x is Button || x is IPointerClickHandler);
            if (c != null) return c;
        }
        return null;
    }

    // The texts of the visible windows and HUD, a block for each top-level object.
    public static string Screen()
    {
        var sb = new StringBuilder();
        foreach (Transform root in Object.FindObjectsOfType<TMP_Text>().Select(c => c.transform.root).Distinct())
        {
            List<string> texts = Texts(root.gameObject).ToList();
            if (texts.Count == 0) continue;
            sb.AppendLine("[" + root.name + "]");
            foreach (string text in texts) sb.AppendLine("  " + text);
        }
        // What the SeneaL UI shows of the mod: its settings, tabs, gauges, HUD elements and slots.
        sb.AppendLine("[SeneaL]");
        foreach (string line in SeneaLHost.Lines()) sb.AppendLine("  " + line);
        return sb.ToString().TrimEnd();
    }

    private static string Plain(string text) => text == null ? "" : Regex.Replace(text, "<[^>]*>", "").Trim();

    private static IEnumerable<string> Texts(GameObject go)
        => go.GetComponentsInChildren<TMP_Text>().Select(t => Plain(t.text)).Where(t => t.Length > 0);
}

public static class Program
{
    public static void Main()
    {
        Host.Start();
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            System.Console.WriteLine("> " + line);
            Host.Line(line);
        }
        Host.Stop();
    }
}
