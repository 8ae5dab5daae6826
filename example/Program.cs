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

    // The game starts at its main menu, and BepInEx loads the plug-ins there.
    public static void Start()
    {
        GameHost.StartMenu(StartGame);
        // BepInEx puts every plug-in on one manager object, the hard dependencies first.
        _manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(_manager);
        _manager.AddComponent<SeneaL.API.ApiPlugin>();
        _manager.AddComponent<SeneaLUI.UiPlugin>();
        _manager.AddComponent<RagnarokJobs.Plugin>();
        // Jotunn hands on the vanilla prefabs once the menu has them.
        JotunnHost.RaiseVanillaPrefabsAvailable();
        // The first frame runs the pending Start calls, FejdStartup.Start among them.
        Engine.Frame(FrameTime);
    }

    // "Start game": the world loads, Jotunn registers the mod's items and locations into it, and the next
    // frame's Start calls load and generate the world (ZNet, ZoneSystem) and spawn the player (Game).
    private static void StartGame()
    {
        GameHost.StartWorld();
        JotunnHost.RaiseItemsRegistered();
        JotunnHost.RaiseVanillaLocationsAvailable();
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
            Key(line.Substring(5).Split('+').Select(k => k.Trim()).ToArray());
        else if (line.StartsWith("/wait "))
            Wait(float.Parse(line.Substring(6), CultureInfo.InvariantCulture));
        else if (line.StartsWith("/walk "))
            Walk(line.Substring(6).Trim());
        else if (line.StartsWith("/look "))
            Look(line.Substring(6).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        else if (line.StartsWith("/use "))
            Use(line.Substring(5).Trim());
        else if (line.StartsWith("/click "))
            Click(line.Substring(7).Trim());
        else if (line.StartsWith("/type "))
            Type(line.Substring(6));
        else if (line.StartsWith("/drag "))
            Drag(line.Substring(6).Trim());
        else if (line == "/screen")
            GameHost.Output(Screen());
        else
            GameHost.Type(line);
        Engine.Frame(FrameTime);
    }

    // Holds the named keys (pad buttons too) for one frame, each line its own press: keys still held from the line
    // before are let go for a frame first. A name that is no key is answered instead.
    public static void Key(string[] names)
    {
        string unknown = names.FirstOrDefault(n => !Enum.TryParse(n, true, out KeyCode key) || !Enum.IsDefined(key));
        if (unknown != null) GameHost.Output("Unknown key " + unknown);
        else
        {
            KeyCode[] keys = names.Select(n => Enum.Parse<KeyCode>(n, true)).ToArray();
            if (keys.Any(Input.GetKey)) Engine.Frame(FrameTime);
            Engine.Hold(keys);
        }
    }

    // Moves the mouse X right and Y up in one frame, which turns the player's look by as many degrees.
    public static void Look(string[] moved)
    {
        Engine.MoveMouse(float.Parse(moved[0], CultureInfo.InvariantCulture), moved.Length > 1 ? float.Parse(moved[1], CultureInfo.InvariantCulture) : 0f);
    }

    public static void Wait(float seconds)
    {
        for (float t = 0; t < seconds; t += FrameTime) Engine.Frame(FrameTime);
    }

    // Use on the nearest object of that name, as the player's Use key does with his crosshair on it: it reaches only
    // within his interact distance of his eye (to its nearest collider, else to where it is).
    public static void Use(string name)
    {
        Player player = Player.m_localPlayer;
        Transform target = Nearest(name, t => t.GetComponentInParent<Interactable>() != null);
        Vector3 eye = player.GetEyePoint();
        if (target == null) GameHost.Output("Nothing named " + name + " to use");
        else if (target.GetComponentsInChildren<Collider>().Select(c => Vector3.Distance(c.ClosestPoint(eye), eye))
            .DefaultIfEmpty(Vector3.Distance(target.position, eye)).Min() >= player.m_maxInteractDistance)
            GameHost.Output("Nothing named " + name + " in reach");
        else player.Interact(target.gameObject, false, false);
    }

    // The nearest object of that name (a placed copy too) that the filter takes.
    private static Transform Nearest(string name, Func<Transform, bool> filter)
    {
        Vector3 at = Player.m_localPlayer.transform.position;
        return Object.FindObjectsOfType<Transform>()
            .Where(t => (t.name == name || t.name == name + "(Clone)") && filter(t))
            .OrderBy(t => Vector3.Distance(t.position, at)).FirstOrDefault();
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
        Transform target = ahead ? null : Nearest(what, t => t != player.transform);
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

    // Clicks the visible button (or other clickable) whose own label is that text, or else, for "LABEL in ROW", the
    // LABEL that shares the nearest enclosing row or group with a text beginning with ROW, or else the icon cell or
    // slot that shows that name while the pointer is on it.
    public static void Click(string label)
    {
        Match row = Regex.Match(label, @"^(.+?) in (.+)$", RegexOptions.IgnoreCase);
        Component target = Labelled(label).FirstOrDefault() ?? (row.Success ? InRow(row.Groups[1].Value, row.Groups[2].Value) : null) ?? Hovered(label);
        Engine.Select(target);
        if (target is Button button) Engine.Click(button);
        else if (target is IPointerClickHandler handler) handler.OnPointerClick(new PointerEventData());
        else GameHost.Output("No visible button " + label);
    }

    // Types the text into the selected field as the keyboard does, a key a frame.
    public static void Type(string text)
    {
        foreach (char c in text)
        {
            Engine.Type(c);
            Engine.Frame(FrameTime);
        }
    }

    // The shown clickables a player reads as that label: by their text, or by the object's name where it shows no text.
    private static IEnumerable<Component> Labelled(string label)
        => Object.FindObjectsOfType<TMP_Text>().Where(t => Reads(t, label)).Select(t => Clickable(t.transform))
            .Concat(Object.FindObjectsOfType<MonoBehaviour>().Where(c => ImageOnly(c) && string.Equals(c.name, label, StringComparison.OrdinalIgnoreCase)))
            .Where(c => c != null && Shown(c));

    // The LABEL whose enclosing row or group (the fewest steps up) also holds a text beginning with ROW; of those that
    // tie, the one on that text's line (the nearest to it up or down).
    private static Component InRow(string label, string row)
    {
        (int, float) Steps(Component c)
        {
            int steps = 0;
            for (Transform t = c.transform.parent; t != null; t = t.parent, steps++)
            {
                TMP_Text[] texts = t.GetComponentsInChildren<TMP_Text>().Where(x => !x.transform.IsChildOf(c.transform) && Plain(x.text).StartsWith(row, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (texts.Length > 0) return (steps, texts.Min(x => Mathf.Abs(Height(x) - Height(c))));
            }
            return (int.MaxValue, 0f);
        }
        return Labelled(label).Where(c => Steps(c).Item1 < int.MaxValue).OrderBy(Steps).FirstOrDefault();
    }

    // The height of a shown element's middle on the screen.
    private static float Height(Component c)
    {
        if (!(c.transform is RectTransform rect)) return c.transform.position.y;
        Vector3[] corners = new Vector3[4];
        rect.GetWorldCorners(corners);
        return (corners[0].y + corners[1].y) / 2f;
    }

    // A button with no text and no name shown on hover: only an image, read by its object's name.
    private static bool ImageOnly(Component c)
        => (c is Button || c is IPointerClickHandler) && c.GetComponent<Image>() != null && c.GetComponentsInChildren<TMP_Text>(true).Length == 0
            && !c.GetComponentsInChildren<MonoBehaviour>(true).Any(h => h is IPointerEnterHandler);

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

    // A label as the player reads it: its line breaks read as spaces.
    private static bool Reads(TMP_Text t, string label)
        => string.Equals(Regex.Replace(Plain(t.text), @"\s*\n\s*", " "), label, StringComparison.OrdinalIgnoreCase);

    // Only what is shown takes a click: nothing under a group that lets the pointer through.
    private static bool Shown(Component c) => c.GetComponentsInParent<CanvasGroup>().All(g => g.blocksRaycasts);

    // The first shown clickable whose window comes to read that name while the pointer is on it.
    private static Component Hovered(string label)
    {
        foreach (MonoBehaviour hover in Object.FindObjectsOfType<MonoBehaviour>().Where(h => h is IPointerEnterHandler))
        {
            Component target = Clickable(hover.transform);
            if (target == null || !Shown(target)) continue;
            Dictionary<TMP_Text, string> before = hover.transform.root.GetComponentsInChildren<TMP_Text>().ToDictionary(t => t, t => t.text);
            ((IPointerEnterHandler)hover).OnPointerEnter(new PointerEventData());
            bool named = hover.transform.root.GetComponentsInChildren<TMP_Text>()
                .Any(t => Reads(t, label) && (!before.TryGetValue(t, out string was) || was != t.text));
            (hover as IPointerExitHandler)?.OnPointerExit(new PointerEventData());
            if (named) return target;
        }
        return null;
    }

    // Drags an item with the inventory open: into the open chest or back into the inventory (onto the first stack
    // of it with room, else the first empty cell), onto a SeneaL slot by its label, or off the slot holding it.
    public static void Drag(string line)
    {
        Match m = Regex.Match(line, @"^(.+?)(?: (\d+))? to (.+)$", RegexOptions.IgnoreCase);
        InventoryGui gui = InventoryGui.instance;
        Inventory mine = Player.m_localPlayer.GetInventory(), chest = gui.m_currentContainer ? gui.m_currentContainer.GetInventory() : null;
        string name = m.Groups[1].Value, target = m.Groups[3].Value.ToLowerInvariant();
        int amount = m.Groups[2].Success ? int.Parse(m.Groups[2].Value) : 0;
        bool done = m.Success && InventoryGui.IsVisible() && (target == "inventory" ? Move(chest, name, amount, gui.m_playerGrid) || SeneaLHost.TakeNamed(name)
            : target == "chest" ? chest != null && Move(mine, name, amount, gui.m_containerGrid)
            : mine.GetAllItems().FirstOrDefault(i => Named(i, name)) is ItemDrop.ItemData item && SeneaLHost.Put(m.Groups[3].Value, item));
        if (!done) GameHost.Output("Could not drag " + line);
    }

    private static bool Named(ItemDrop.ItemData item, string name)
        => item != null && string.Equals(Localization.instance.Localize(item.m_shared.m_name), name, StringComparison.OrdinalIgnoreCase);

    // Picks the item up from one inventory and drops it on a cell of the other's grid.
    private static bool Move(Inventory from, string name, int amount, InventoryGrid grid)
    {
        ItemDrop.ItemData item = from?.GetAllItems().FirstOrDefault(i => Named(i, name));
        Inventory to = grid.GetInventory();
        if (item == null || to == null) return false;
        amount = amount > 0 ? Math.Min(amount, item.m_stack) : item.m_stack;
        Vector2i pos = Enumerable.Range(0, to.GetWidth() * to.GetHeight()).Select(i => new Vector2i(i % to.GetWidth(), i / to.GetWidth()))
            .OrderBy(p => to.GetItemAt(p.x, p.y) is ItemDrop.ItemData at ? at.m_shared.m_name == item.m_shared.m_name && at.m_stack + amount <= at.m_shared.m_maxStackSize ? 0 : 2 : 1).First();
        InventoryGui gui = InventoryGui.instance;
        gui.SetupDragItem(item, from, amount);
        gui.OnSelectedItem(grid, to.GetItemAt(pos.x, pos.y), pos, InventoryGrid.Modifier.Select);
        bool moved = gui.m_dragItem == null;
        if (!moved) gui.SetupDragItem(null, null, 0);
        return moved;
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
        // How far the camera stands behind the player, and his stamina bar.
        if (GameCamera.instance) sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[Camera] distance {0:0.0} m", GameCamera.instance.m_distance));
        if (Player.m_localPlayer)
            sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "[Stamina] {0:0}/{1:0}", Player.m_localPlayer.GetStamina(), Player.m_localPlayer.GetMaxStamina()));
        // The damage popups on screen, then the map's pins: each pin's name (or its icon) and where it is.
        List<string> damage = DamageNumbers().ToList();
        if (damage.Count > 0) sb.AppendLine("[Damage]");
        foreach (string number in damage) sb.AppendLine("  " + number);
        // The item on the pointer while it is dragged, and how many.
        if (InventoryGui.instance && InventoryGui.instance.m_dragItem is ItemDrop.ItemData held)
            sb.AppendLine("[Drag] " + Localization.instance.Localize(held.m_shared.m_name) + " x" + InventoryGui.instance.m_dragAmount);
        sb.AppendLine("[Map]");
        foreach (Minimap.PinData pin in Minimap.instance ? Minimap.instance.m_pins : new List<Minimap.PinData>())
            if (Minimap.instance.m_visibleIconTypes[(int)pin.m_type])
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "  {0}: {1:0}, {2:0}",
                    string.IsNullOrEmpty(pin.m_name) && pin.m_icon ? pin.m_icon.name : pin.m_name, pin.m_pos.x, pin.m_pos.z));
        // What the SeneaL UI shows of the mod: its settings, tabs, gauges, HUD elements and slots.
        sb.AppendLine("[SeneaL]");
        foreach (string line in SeneaLHost.Lines()) sb.AppendLine("  " + line);
        return sb.ToString().TrimEnd();
    }

    // Each visible RO damage popup: the number its fill sprites spell, read from the cell of the digit sheet
    // each one shows (16 px cells in the mod's glyph order, the fill row above the outlines), and whether
    // the crit burst is behind it.
    private static IEnumerable<string> DamageNumbers()
    {
        var order = (string)typeof(RagnarokJobs.Ui.RoDamageNumbers)
            .GetField("Order", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
        return Object.FindObjectsOfType<CanvasGroup>().Where(g => g.name == "RO_Damage" && g.GetComponentInParent<Canvas>().enabled)
            .Select(g => g.GetComponentsInChildren<Image>().Select(i => i.sprite).ToList())
            .Select(s => string.Concat(s.Where(x => x.texture.name == "RO_damage_digits" && x.rect.y > 0).Select(x => order[(int)(x.rect.x / 16)]))
                + (s.Any(x => x.texture.name == "RO_damage_crit") ? " crit" : ""));
    }

    private static string Plain(string text) => text == null ? "" : Regex.Replace(text, "<[^>]*>", "").Trim();

    // In the window's order: its texts, and each image-only button as [its name].
    private static IEnumerable<string> Texts(GameObject go)
        => go.GetComponentsInChildren<Component>().Select(c => c is TMP_Text t ? (t.enabled ? Plain(t.text) : "") : ImageOnly(c) ? "[" + c.name + "]" : "")
            .Where(t => t.Length > 0);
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
