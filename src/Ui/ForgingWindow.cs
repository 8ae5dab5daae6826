/*
 * Shows a forging overlay for the local player. It lists the weapons in their inventory and lets
 * them fill an element slot, fill a power slot, or reset the last slot, passing the actual work to
 * Forging and the success chances to Blacksmith. Open builds one shared instance the first time,
 * keeps it across scene loads, stores the forging level, shows it and blocks game input. Update
 * closes the window when the player is gone or dead, and otherwise rebuilds it when the inventory
 * hash changes or a reset confirmation runs out. Refresh is the only rebuild path. Reset needs two
 * presses within a three-second window.
 */
using System.Collections.Generic;
using System.Linq;
using RagnarokJobs.SkillSystem;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui;

// Forging: pick a weapon from your inventory list, then each button fills one slot.
public class ForgingWindow : MonoBehaviour
{
    private const float Width = 720f;
    private const float ListHeight = 260f;
    private const float DetailHeight = 230f;
    private const float RowHeight = 44f;
    private const float RowGap = 4f;
    /// <summary>
    /// How long, in seconds, a first press of the reset button stays armed and waits for a
    /// confirming second press.
    /// </summary>
    private const float ConfirmSeconds = 3f;

    /// <summary>
    /// The single shared window, created by the first successful Open and set back to null only by
    /// Destroy.
    /// </summary>
    private static ForgingWindow _instance;
    private GameObject _canvasRoot;
    private PadNav _pad;
    private RectTransform _list;
    private RectTransform _detail;
    private TextMeshProUGUI _footer;
    /// <summary>
    /// The forging level from the latest Open, used for the displayed chances and passed to every
    /// forge call.
    /// </summary>
    private int _level;
    /// <summary>
    /// The weapon shown in the detail panel; Refresh clears it when it leaves the weapon list, and
    /// so does a failed Reset.
    /// </summary>
    private ItemDrop.ItemData _selected;
    /// <summary>
    /// The reset is armed only while this flag is set and Time.time is at or before _confirmUntil;
    /// both are checked.
    /// </summary>
    private bool _confirmReset;
    private float _confirmUntil;
    /// <summary>
    /// The inventory hash taken at the last Refresh; Update compares it every frame to catch
    /// inventory changes made outside this window.
    /// </summary>
    private int _signature;

    public static bool IsOpen => _instance != null && _instance._canvasRoot.activeSelf;
    /// <summary>
    /// Finds the "Panel" child that Build creates; this is null until Open has run once.
    /// </summary>
    public static RectTransform Panel => _instance != null ? (RectTransform)_instance._canvasRoot.transform.Find("Panel") : null;

    public static void Open(int level)
    {
        // With no local player nothing opens, and no instance is built.
        if (Player.m_localPlayer == null)
        {
            return;
        }
        Windows.CloseAll();
        if (_instance == null)
        {
            GameObject go = new("RagnarokJobs_ForgingWindow");
            // Keeps the window object alive across scene loads, so the UI built once is reused by
            // later Opens.
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ForgingWindow>();
            _instance.Build();
        }
        _instance._level = level;
        // Every Open starts with the reset disarmed, even when the window was already built.
        _instance._confirmReset = false;
        _instance._canvasRoot.SetActive(true);
        // Paired with BlockInput(false) in Close, which returns early when the window is hidden,
        // so a hidden window does not unblock input a second time.
        Jotunn.Managers.GUIManager.BlockInput(true);
        _instance.Refresh();
    }

    public static void Close()
    {
        if (!IsOpen)
        {
            return;
        }
        _instance._canvasRoot.SetActive(false);
        Jotunn.Managers.GUIManager.BlockInput(false);
    }

    public static void Destroy()
    {
        if (_instance == null)
        {
            return;
        }
        // Close runs first so game input is unblocked before the object is destroyed.
        Close();
        UnityEngine.Object.Destroy(_instance.gameObject);
        _instance = null;
    }

    private void Update()
    {
        if (!IsOpen)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        if (player == null || player.IsDead())
        {
            Close();
            return;
        }
        _pad.Update();
        // When a confirmation expires, one Refresh brings back the normal reset label; that
        // Refresh also stores a new signature, so skipping the signature check on this frame loses
        // nothing.
        if (_confirmReset && Time.time > _confirmUntil)
        {
            _confirmReset = false;
            Refresh();
        }
        else if (Signature(player) != _signature)
        {
            Refresh();
        }
    }

    /// <summary>
    /// Builds an order-dependent hash from each item's GetHashCode, its stack size and the values
    /// of its custom data, but not the keys. An empty inventory yields 17. One item with hash h,
    /// stack 5 and no custom data yields 17*31 + 7h + 5. Arithmetic wraps on overflow in the
    /// default unchecked context.
    /// </summary>
    private static int Signature(Player p)
    {
        int hash = 17;
        foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
        {
            hash = (hash * 31) + item.GetHashCode() * 7 + item.m_stack;
            foreach (KeyValuePair<string, string> kv in item.m_customData)
            {
                hash = (hash * 31) + kv.Value.GetHashCode();
            }
        }
        return hash;
    }

    private void Build()
    {
        _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
        _canvasRoot.transform.SetParent(transform, false);
        // Pad navigation is rooted at the canvas and given Close as its callback.
        _pad = new PadNav((RectTransform)_canvasRoot.transform, Close);
        Canvas canvas = _canvasRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sorting order 120 draws this canvas above overlay canvases that have a lower order.
        canvas.sortingOrder = 120;
        CanvasScaler scaler = _canvasRoot.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        // A value of 0.5 weighs width and height equally when scaling from the 1920x1080
        // reference.
        scaler.matchWidthOrHeight = 0.5f;
        scaler.referencePixelsPerUnit = Integration.SeneaLBridge.PixelsPerUnit;
        _canvasRoot.AddComponent<GraphicRaycaster>();

        RectTransform panel = UiFactory.Place(UiFactory.Rect("Panel", _canvasRoot.transform), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, 660f));
        UiFactory.Image(panel, UiFactory.PanelColor, ThemePart.Panel);
        UiFactory.Place(UiFactory.Rect("Title", panel), new Vector2(0f, 1f), new Vector2(28f, -20f), new Vector2(400f, 40f));
        UiFactory.Text(panel.Find("Title").GetComponent<RectTransform>(), "Text", 24f, TextAlignmentOptions.Left, UiFactory.TextColor, true).SetText("Forging");
        UiFactory.Place(UiFactory.Rect("Close", panel), new Vector2(1f, 1f), new Vector2(-18f, -18f), new Vector2(40f, 40f));
        UiFactory.Button(panel.Find("Close").GetComponent<RectTransform>(), "X", 20f, Close);

        // Scrollable weapon list.
        const float listWidth = 650f;
        RectTransform viewport = UiFactory.Place(UiFactory.Rect("ListView", panel), new Vector2(0f, 1f), new Vector2(28f, -72f), new Vector2(listWidth, ListHeight));
        UiFactory.Image(viewport, new Color(0f, 0f, 0f, 0f));
        // Clips the rows to the viewport, so rows scrolled out of view are hidden.
        viewport.gameObject.AddComponent<RectMask2D>();
        _list = UiFactory.Rect("List", viewport);
        // Top-left anchors and pivot let rows sit at negative y below the top, and growing the
        // height extends the content downward.
        _list.pivot = _list.anchorMin = _list.anchorMax = new Vector2(0f, 1f);
        _list.anchoredPosition = Vector2.zero;
        _list.sizeDelta = new Vector2(listWidth, ListHeight);
        // The scrollbar sits 6 units to the right of the list and matches its height.
        RectTransform bar = UiFactory.Place(UiFactory.Rect("ListBar", panel), new Vector2(0f, 1f), new Vector2(28f + listWidth + 6f, -72f), new Vector2(8f, ListHeight));
        UiFactory.Image(bar, new Color(1f, 1f, 1f, 0.06f));
        RectTransform handle = UiFactory.Stretch(UiFactory.Rect("Handle", UiFactory.Stretch(UiFactory.Rect("Area", bar), 0f)), 0f);
        Image handleImage = UiFactory.Image(handle, UiFactory.AccentColor);
        Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = handleImage;
        ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = _list;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 144f;
        scroll.verticalScrollbar = scrollbar;
        // The content is never shorter than the viewport (see Refresh), so with few rows it fits
        // and the scrollbar hides itself.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

        _detail = UiFactory.Place(UiFactory.Rect("Detail", panel), new Vector2(0f, 1f), new Vector2(28f, -344f), new Vector2(listWidth, DetailHeight));
        UiFactory.Image(_detail, UiFactory.RowColor, ThemePart.Tooltip);
        RectTransform footerRect = UiFactory.Place(UiFactory.Rect("Footer", panel), new Vector2(0f, 0f), new Vector2(28f, 16f), new Vector2(listWidth, 50f));
        _footer = UiFactory.Text(footerRect, "Text", 15f, TextAlignmentOptions.Left, UiFactory.MutedColor, false);
        // The canvas starts hidden; Open activates it.
        _canvasRoot.SetActive(false);
    }

    private void Refresh()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        _signature = Signature(player);
        // Sorting by grid row and then by column gives the inventory's reading order, left to
        // right and top to bottom.
        List<ItemDrop.ItemData> weapons = player.GetInventory().GetAllItems()
            .Where(Forging.IsWeapon)
            .OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x)
            .ToList();
        // A selected weapon that has left the inventory is dropped. The default is then the
        // equipped weapon if it is in the list, otherwise the first weapon, or nothing if the list
        // is empty.
        if (_selected != null && !weapons.Contains(_selected))
        {
            _selected = null;
        }
        if (_selected == null && weapons.Count > 0)
        {
            _selected = player.GetCurrentWeapon() is { } equipped && weapons.Contains(equipped) ? equipped : weapons[0];
        }

        // Unity destroys these old rows at the end of the frame, so they exist alongside the new
        // rows until then.
        foreach (Transform child in _list)
        {
            Destroy(child.gameObject);
        }
        float y = 0f;
        foreach (ItemDrop.ItemData item in weapons)
        {
            BuildRow(item, y);
            y += RowHeight + RowGap;
        }
        // Each row adds 48 units, including its gap. With six weapons y is 288, which is more than
        // 260, so the content becomes 288 tall and scrolls. With three weapons y is 144, and the
        // height stays at 260.
        _list.sizeDelta = new Vector2(_list.sizeDelta.x, Mathf.Max(ListHeight, y));

        BuildDetail(player);
        // The chances are fractions multiplied by 100 and shown with no decimals; for example,
        // 0.35 displays as 35%.
        _footer.SetText($"Forging Lv {_level}: element slot {Blacksmith.ElementChance(_level) * 100f:0}%, power slot " +
                        $"{Blacksmith.PowerChance(_level) * 100f:0}%. A failed attempt uses up the materials; the weapon is never lost forging.");
    }

    /// <summary>
    /// Builds the small, muted second line that shows both slots. A staff's element is marked as
    /// having no effect.
    /// </summary>
    private static string Summary(ItemDrop.ItemData item)
    {
        Forging.Element element = Forging.GetElement(item);
        Forging.Power power = Forging.GetPower(item, out int tier);
        string dim = ColorUtility.ToHtmlStringRGB(UiFactory.MutedColor);
        string elementText = element == Forging.Element.None
            ? "element: empty"
            : $"element: {element}" + (Forging.IsStaff(item) ? " (no effect)" : "");
        string powerText = power == Forging.Power.None
            ? "power: empty"
            : $"power: +{tier}% {Forging.PowerName(power)}";
        return $"<size=13><color=#{dim}>{elementText}   ·   {powerText}</color></size>";
    }

    private void BuildRow(ItemDrop.ItemData item, float y)
    {
        float width = _list.sizeDelta.x;
        RectTransform row = UiFactory.Place(UiFactory.Rect("Row", _list), new Vector2(0f, 1f), new Vector2(0f, -y), new Vector2(width, RowHeight));
        bool isSelected = item == _selected;
        // The selected row uses the accent colour with its alpha multiplied by 0.35; other rows
        // use the plain row colour.
        UiFactory.Image(row, isSelected ? UiFactory.AccentColor * new Color(1f, 1f, 1f, 0.35f) : UiFactory.RowColor, ThemePart.Tooltip);
        // Clicking a row selects its weapon, disarms any pending reset and rebuilds. Each row
        // captures its own item, because a C# foreach variable is new on every iteration.
        row.gameObject.AddComponent<Button>().onClick.AddListener(() =>
        {
            _selected = item;
            _confirmReset = false;
            Refresh();
        });

        RectTransform icon = UiFactory.Place(UiFactory.Rect("Icon", row), new Vector2(0f, 0.5f), new Vector2(6f, 0f), new Vector2(36f, 36f));
        Image iconImage = icon.gameObject.AddComponent<Image>();
        iconImage.sprite = item.GetIcon();
        iconImage.preserveAspect = true;
        // The icon and the label ignore raycasts, so a click anywhere on the row reaches the row's
        // Button.
        iconImage.raycastTarget = false;

        string name = Localization.instance.Localize(item.m_shared.m_name);
        // The quality star appears only above quality 1.
        string star = item.m_quality > 1 ? $" ★{item.m_quality}" : "";
        string worn = item.m_equipped ? "  (equipped)" : "";
        RectTransform nameRect = UiFactory.Place(UiFactory.Rect("Name", row), new Vector2(0f, 0.5f), new Vector2(50f, 0f), new Vector2(width - 60f, RowHeight));
        TextMeshProUGUI label = UiFactory.Text(nameRect, "Text", 16f, TextAlignmentOptions.Left, UiFactory.TextColor, false);
        label.raycastTarget = false;
        label.SetText($"{name}{star}{worn}\n{Summary(item)}");
    }

    private void BuildDetail(Player p)
    {
        foreach (Transform child in _detail)
        {
            Destroy(child.gameObject);
        }
        float width = _detail.sizeDelta.x;
        TextMeshProUGUI heading = UiFactory.Text(
            UiFactory.Place(UiFactory.Rect("Heading", _detail), new Vector2(0f, 1f), new Vector2(14f, -8f), new Vector2(width - 28f, 50f)),
            "Text", 17f, TextAlignmentOptions.TopLeft, UiFactory.TextColor, false);
        if (_selected == null)
        {
            heading.SetText("No weapon in your inventory.");
            return;
        }
        ItemDrop.ItemData item = _selected;
        heading.SetText(Localization.instance.Localize(item.m_shared.m_name) + "\n" + Summary(item));

        Forging.Element element = Forging.GetElement(item);
        float x = 14f;
        // Four equal buttons share the width after the two 14-unit margins and three 8-unit gaps:
        // (650 - 28 - 24) / 4 = 149.5 each, so a fourth button ends at 636, which is 14 from the
        // right edge.
        float buttonWidth = (width - 28f - 24f) / 4f;
        foreach (Forging.Element e in Forging.Elements)
        {
            (string material, int count) = Forging.ElementMaterial(e);
            string blocker = Forging.ElementBlocker(p, item, e);
            RectTransform buttonRect = UiFactory.Place(UiFactory.Rect($"{e}Button", _detail), new Vector2(0f, 1f), new Vector2(x, -66f), new Vector2(buttonWidth, 52f));
            string caption = $"{e}\n<size=12>{count} {Forging.ItemName(material)}</size>";
            Button button = UiFactory.Button(buttonRect, caption, 15f, () => ForgeElement(e), element == Forging.Element.None && blocker == null);
            // A button is clickable only when Forging reports no blocker for that element on this
            // weapon.
            button.interactable = blocker == null;
            x += buttonWidth + 8f;
        }
        string elementNote = element == Forging.Element.None
            ? (Forging.IsStaff(item)
                ? "Staves ignore the element, but it must be filled before the power slot."
                : $"Element slot: {Blacksmith.ElementChance(_level) * 100f:0}%. All physical damage becomes the element.")
            : "Element slot filled.";
        UiFactory.Text(UiFactory.Place(UiFactory.Rect("ElementNote", _detail), new Vector2(0f, 1f), new Vector2(14f, -122f), new Vector2(width - 28f, 22f)),
            "Text", 13f, TextAlignmentOptions.Left, UiFactory.MutedColor, false).SetText(elementNote);

        (string pMaterial, int pCount) = Forging.PowerMaterial(item);
        string pBlocker = Forging.PowerBlocker(p, item);
        Button powerButton = UiFactory.Button(
            UiFactory.Place(UiFactory.Rect("PowerButton", _detail), new Vector2(0f, 1f), new Vector2(14f, -152f), new Vector2(300f, 52f)),
            $"Forge power slot ({Blacksmith.PowerChance(_level) * 100f:0}%)\n<size=12>{pCount} {Forging.ItemName(pMaterial)}</size>",
            15f, ForgePower, pBlocker == null);
        powerButton.interactable = pBlocker == null;

        // The timeout is checked here again, so a flag that has expired but is still set shows the
        // normal label.
        bool armed = _confirmReset && Time.time <= _confirmUntil;
        RectTransform resetRect = UiFactory.Place(UiFactory.Rect("ResetButton", _detail), new Vector2(1f, 1f), new Vector2(-314f, -152f), new Vector2(300f, 52f));
        // Overriding the pivot to top-left places the 300-wide button's left edge 314 from the
        // right, which leaves a 14-unit right margin to mirror the power button.
        resetRect.pivot = new Vector2(0f, 1f);
        Button resetButton = UiFactory.Button(
            resetRect,
            armed ? "Confirm? 50% it breaks" : "Reset last slot\n<size=12>50% chance to break the weapon</size>",
            15f, Reset, armed);
        // Whether reset is clickable depends only on Forging.CanReset, not on the armed state.
        resetButton.interactable = Forging.CanReset(item);

        // The reason the power slot is blocked appears only once the element slot is filled.
        if (pBlocker != null && element != Forging.Element.None)
        {
            UiFactory.Text(UiFactory.Place(UiFactory.Rect("PowerNote", _detail), new Vector2(0f, 1f), new Vector2(14f, -206f), new Vector2(width - 28f, 20f)),
                "Text", 13f, TextAlignmentOptions.Left, UiFactory.MutedColor, false).SetText(pBlocker);
        }
    }

    private void ForgeElement(Forging.Element e)
    {
        Player player = Player.m_localPlayer;
        if (player == null || _selected == null)
        {
            return;
        }
        // After the attempt, the reset is disarmed and the window rebuilt, so the summaries,
        // materials and button states show the result.
        Forging.ForgeElement(player, _selected, e, _level);
        _confirmReset = false;
        Refresh();
    }

    private void ForgePower()
    {
        Player player = Player.m_localPlayer;
        if (player == null || _selected == null)
        {
            return;
        }
        Forging.ForgePower(player, _selected, _level);
        _confirmReset = false;
        Refresh();
    }

    private void Reset()
    {
        Player player = Player.m_localPlayer;
        if (player == null || _selected == null)
        {
            return;
        }
        // The first press, or any press after the window has expired, only arms the reset. For
        // example, a press at t=10 arms it until 13; a second press at 12 performs the reset,
        // while a press at 14 arms it again.
        if (!_confirmReset || Time.time > _confirmUntil)
        {
            _confirmReset = true;
            _confirmUntil = Time.time + ConfirmSeconds;
            Refresh();
            return;
        }
        _confirmReset = false;
        // When Forging.Reset returns false the selection is cleared, so the following Refresh
        // picks the equipped weapon or the first one in the list.
        if (!Forging.Reset(player, _selected))
        {
            _selected = null;
        }
        Refresh();
    }
}
