/*
 * A single Loot Filter window that edits the LootFilter settings and item groups through a Unity
 * canvas. Open builds the window once, keeps it alive across scenes, and afterwards only shows or
 * hides its canvas. Two views share one panel, title and hint line, and ShowMain and ShowPicker
 * swap which one is active and rebuild its item cells from LootFilter. Each switch or cell writes
 * straight to LootFilter, then relabels through Paint or recolours itself. Pad navigation runs
 * every frame while the window is open, except while the search box has focus.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using RagnarokJobs.Integration;
using RagnarokJobs.Items;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui
{
    // The loot filter window: which items are ignored, marked Rare or Very Rare, and
    // how the marks sound. Every change applies the moment it's tapped.
    public class LootFilterWindow : MonoBehaviour
    {
        /// <summary>
        /// The panel size also drives every list: each scrolled content area is 780 - 2*28 - 8 - 6
        /// = 710 wide.
        /// </summary>
        private const float Width = 780f;
        private const float Height = 720f;
        private const float Pad = 28f;
        /// <summary>
        /// Each cell step is 48 + 6 = 54, so a 710-wide list fits floor((710 + 6) / 54) = 13 cells
        /// per row.
        /// </summary>
        private const float Cell = 48f;
        private const float CellGap = 6f;
        private const float Head = 40f;
        /// <summary>
        /// The main list starts 160 below the panel top and stops above the footer, giving 720 -
        /// 160 - 56 = 504 of visible height.
        /// </summary>
        private const float ListTop = 160f;
        private const float Footer = 56f;

        /// <summary>
        /// The one window that the static methods act on. It is null until the first Open and again
        /// after Destroy.
        /// </summary>
        private static LootFilterWindow _instance;

        // What the hint line says when nothing is being pointed at.
        private string _idleHint = "";

        /// <summary>
        /// Open means the canvas is showing, not just that the window exists, because closing only
        /// hides the canvas.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvasRoot.activeSelf;

        /// <summary>
        /// Looks up the child that Build names "Panel"; null when no window has been built yet.
        /// </summary>
        public static RectTransform Panel => _instance != null
            ? (RectTransform)_instance._canvasRoot.transform.Find("Panel") : null;

        // True while the search box has the keyboard, so typing never drives the pad.
        public static bool Typing => IsOpen && _instance._search && _instance._search.isFocused;

        /// <summary>
        /// Parent of everything drawn, so activating or deactivating it shows or hides the whole
        /// window.
        /// </summary>
        private GameObject _canvasRoot;
        /// <summary>
        /// Built with Back as its back action, so the pad's back steps out of the picker before it
        /// closes the window.
        /// </summary>
        private PadNav _pad;
        /// <summary>
        /// Main and picker both stretch over the whole panel; ShowMain and ShowPicker always make
        /// one active and the other inactive.
        /// </summary>
        private RectTransform _main;
        private RectTransform _picker;
        private RectTransform _list;   // content of the scrolled list
        private RectTransform _grid;   // content of the item picker
        private TextMeshProUGUI _hint;
        private TextMeshProUGUI _pickTitle;
        private TextMeshProUGUI _onLabel;
        private TextMeshProUGUI _dropLabel;
        private TextMeshProUGUI _volumeLabel;
        private TextMeshProUGUI _bossLabel;
        private TMP_InputField _search;
        private TMP_InputField _rareBelow;
        /// <summary>
        /// The group the picker adds to. The cell click handlers read it when clicked, not when
        /// built.
        /// </summary>
        private LootFilter.Group _pickFor;

        // The sections of the window: what each one is and how it behaves.
        private static readonly (LootFilter.Group group, string title, string about)[] Sections =
        {
            (LootFilter.Group.Ignore, "Ignore", "Never picked up automatically."),
            (LootFilter.Group.Rare, "Rare", "A mark on the map and a sound when it drops."),
            (LootFilter.Group.VeryRare, "Very Rare", "Its own map mark and its own sound."),
        };

        public static void Toggle()
        {
            if (IsOpen) Close(); else Open();
        }

        public static void Open()
        {
            // Without a local player there is nothing to filter for, and Found would return an
            // empty list.
            if (Player.m_localPlayer == null) return;

            Windows.CloseAll();
            if (_instance == null)
            {
                var go = new GameObject("RagnarokJobs_LootFilterWindow");
                // The window survives scene loads, so _instance stays valid and Build runs only
                // once.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<LootFilterWindow>();
                _instance.Build();
            }

            // Build leaves the canvas inactive, so this also shows a window that was only just
            // built.
            _instance._canvasRoot.SetActive(true);
            GUIManager.BlockInput(true);
            // Every open starts on the main view with fresh labels and lists, even if the window
            // was closed from the picker.
            _instance.ShowMain();
        }

        public static void Close()
        {
            // Only an open window releases the input block, so Close on a hidden window does
            // nothing.
            if (!IsOpen) return;
            _instance._canvasRoot.SetActive(false);
            GUIManager.BlockInput(false);
        }

        // Goes back a step: from the picker to the main view, from the main view it
        // closes the window.
        public static void Back()
        {
            if (!IsOpen) return;
            // Picker active means the user is adding items, so Back returns to the lists instead
            // of closing.
            if (_instance._picker.gameObject.activeSelf) _instance.ShowMain();
            else Close();
        }

        public static void Destroy()
        {
            if (_instance == null) return;
            // Close runs first so input is unblocked before the object goes away.
            Close();
            // This call takes a GameObject argument, so it goes to Unity's Object.Destroy and not
            // back to this parameterless method.
            Destroy(_instance.gameObject);
            _instance = null;
        }

        private void Update()
        {
            // The component keeps updating while the canvas is hidden, so the IsOpen check stops
            // pad input then, and Typing leaves key presses to the search box.
            if (IsOpen && !Typing) _pad.Update();
        }

        private void Build()
        {
            _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
            _canvasRoot.transform.SetParent(transform, false);
            _pad = new PadNav((RectTransform)_canvasRoot.transform, Back);

            var canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with a lower order.
            canvas.sortingOrder = 120;

            var scaler = _canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Half width and half height matching scales the 780 by 720 panel between the two axes
            // against 1920 by 1080.
            scaler.matchWidthOrHeight = 0.5f;
            scaler.referencePixelsPerUnit = SeneaLBridge.PixelsPerUnit;
            _canvasRoot.AddComponent<GraphicRaycaster>();

            // The name "Panel" is what the Panel property finds.
            var panel = UiFactory.Place(UiFactory.Rect("Panel", _canvasRoot.transform),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, Height));
            UiFactory.Image(panel, UiFactory.PanelColor, part: ThemePart.WindowBackground);

            var title = UiFactory.Text(UiFactory.Place(UiFactory.Rect("Title", panel),
                new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(400f, 34f)),
                "Text", 24f, TextAlignmentOptions.Center, UiFactory.AccentColor, strong: true);
            title.characterSpacing = 6f;
            title.SetText("Loot Filter");

            // The hint line at the bottom: what you hover over.
            var hintBox = UiFactory.Place(UiFactory.Rect("Hint", panel),
                new Vector2(0f, 0f), new Vector2(Pad, 12f), new Vector2(604f, 36f));
            // SetHint writes here, from Hover enter and exit and from ShowMain and ShowPicker.
            _hint = UiFactory.Text(hintBox, "Text", 15f, TextAlignmentOptions.MidlineLeft, UiFactory.MutedColor);

            _main = UiFactory.Stretch(UiFactory.Rect("Main", panel), 0f);
            _picker = UiFactory.Stretch(UiFactory.Rect("Picker", panel), 0f);

            BuildMain();
            BuildPicker();
            // Built hidden; Open turns it on.
            _canvasRoot.SetActive(false);
        }

        // On and Disable drop, then the volume, then the percent next to Rare and the
        // boss switch, then the three lists with Add / Play and a scrollbar.
        private void BuildMain()
        {
            // First row of controls, 66 below the panel top; the second row sits 44 lower, at
            // -110.
            float y = -66f;

            // Switch leaves the label empty; Paint fills it in when ShowMain runs.
            _onLabel = Switch(_main, new Vector2(Pad, y), 170f,
                () => LootFilter.On = !LootFilter.On,
                "Turns the whole filter on or off. Off: everything is picked up and drops as usual, nothing is marked. The lists stay.");

            _dropLabel = Switch(_main, new Vector2(Pad + 180f, y), 200f,
                () => LootFilter.NoDrop = !LootFilter.NoDrop,
                "Ignored items don't drop at all from your kills, chopping, mining and gathering. Other players still get theirs.");

            // Offsets step left from the right edge: plus at -28, the 110-wide volume box at -28 -
            // 34 - 6 = -68, and minus at -68 - 110 = -178.
            UiFactory.Button(UiFactory.Place(UiFactory.Rect("Quieter", _main), new Vector2(1f, 1f),
                new Vector2(-28f - 34f - 6f - 110f, y), new Vector2(34f, 34f)),
                "-", 20f, () => Louder(-0.1f));

            var volumeBox = UiFactory.Place(UiFactory.Rect("Volume", _main), new Vector2(1f, 1f),
                new Vector2(-28f - 34f - 6f, y), new Vector2(110f, 34f));
            _volumeLabel = UiFactory.Text(volumeBox, "Text", 15f, TextAlignmentOptions.Center, UiFactory.TextColor);

            UiFactory.Button(UiFactory.Place(UiFactory.Rect("Louder", _main), new Vector2(1f, 1f),
                new Vector2(-28f, y), new Vector2(34f, 34f)), "+", 20f, () => Louder(0.1f));

            y -= 44f;
            UiFactory.Text(UiFactory.Place(UiFactory.Rect("RareBelowLabel", _main), new Vector2(0f, 1f),
                new Vector2(Pad, y), new Vector2(330f, 34f)), "Text",
                15f, TextAlignmentOptions.MidlineLeft, UiFactory.TextColor).SetText("Mark as Rare when the drop chance is at most");
            var percentBox = UiFactory.Place(UiFactory.Rect("RareBelow", _main), new Vector2(0f, 1f),
                new Vector2(Pad + 336f, y), new Vector2(70f, 34f));
            var percentImage = UiFactory.Image(percentBox, UiFactory.SlotColor);
            var percentArea = UiFactory.Stretch(UiFactory.Rect("Area", percentBox), 6f);
            percentArea.gameObject.AddComponent<RectMask2D>();
            var percentText = UiFactory.Text(percentArea, "Text", 15f, TextAlignmentOptions.Center, UiFactory.TextColor);
            percentText.textWrappingMode = TextWrappingModes.NoWrap;
            var percentPlaceholder = UiFactory.Text(percentArea, "Placeholder", 15f, TextAlignmentOptions.Center, UiFactory.MutedColor);
            percentPlaceholder.SetText("off");

            // The input field is wired to the slot image, the masked area, the text and the
            // placeholder built above it.
            _rareBelow = percentBox.gameObject.AddComponent<TMP_InputField>();
            _rareBelow.targetGraphic = percentImage;
            _rareBelow.textViewport = percentArea;
            _rareBelow.textComponent = percentText;
            _rareBelow.placeholder = percentPlaceholder;
            // Digits and a decimal point only, at most 5 characters, for example "12.5".
            _rareBelow.contentType = TMP_InputField.ContentType.DecimalNumber;
            _rareBelow.characterLimit = 5;
            _rareBelow.onEndEdit.AddListener(v =>
            {
                // Parsed with the invariant culture, so "0.5" reads the same in any locale; empty
                // or unparsable text stores 0, which the hint calls off. Paint then shows the
                // stored value in the box unless the box still has focus.
                LootFilter.RareBelow = float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ? x : 0f;
                Paint();
            });
            Hover(percentBox.gameObject, "Items that drop this often or less (from creatures, trees, rocks and plants) get the Rare mark and sound, without adding them by hand. Your own lists still win. Empty or 0: off.");
            UiFactory.Text(UiFactory.Place(UiFactory.Rect("Percent", _main), new Vector2(0f, 1f),
                new Vector2(Pad + 336f + 70f + 6f, y), new Vector2(30f, 34f)), "Text", 15f, TextAlignmentOptions.MidlineLeft, UiFactory.TextColor).SetText("%");
            // Right-aligned in the second row: 780 - 28 - 220 = 532 from the left edge.
            var after = new Vector2(Width - Pad - 220f, y);

            _bossLabel = Switch(_main, after, 220f,
                () => LootFilter.BossDrops = !LootFilter.BossDrops,
                "Items only bosses drop (trophies, boss materials) are always picked up and marked Rare, even if they're in Ignore.");

            // Down to the footer; past that, the wheel and the bar take over.
            _list = Scroller(_main, ListTop, Height - ListTop - Footer);
        }

        // The search box on top, the found items below in a grid.
        private void BuildPicker()
        {
            var head = UiFactory.Place(UiFactory.Rect("PickTitle", _picker),
                new Vector2(0f, 1f), new Vector2(Pad, -62f), new Vector2(300f, 34f));
            _pickTitle = UiFactory.Text(head, "Text", 18f, TextAlignmentOptions.MidlineLeft, UiFactory.AccentColor, strong: true);

            var searchBox = UiFactory.Place(UiFactory.Rect("Search", _picker),
                new Vector2(1f, 1f), new Vector2(-28f, -62f), new Vector2(320f, 34f));
            var searchImage = UiFactory.Image(searchBox, UiFactory.SlotColor);
            var searchArea = UiFactory.Stretch(UiFactory.Rect("Area", searchBox), 6f);
            searchArea.gameObject.AddComponent<RectMask2D>();
            var searchText = UiFactory.Text(searchArea, "Text", 15f, TextAlignmentOptions.Left, UiFactory.TextColor);
            searchText.textWrappingMode = TextWrappingModes.NoWrap;
            var placeholder = UiFactory.Text(searchArea, "Placeholder", 15f, TextAlignmentOptions.Left, UiFactory.MutedColor);
            placeholder.SetText("Search items...");

            _search = searchBox.gameObject.AddComponent<TMP_InputField>();
            _search.targetGraphic = searchImage;
            _search.textViewport = searchArea;
            _search.textComponent = searchText;
            _search.placeholder = placeholder;
            // Every keystroke rebuilds the whole grid with the new search.
            _search.onValueChanged.AddListener(_ => FillPicker());

            // The grid starts lower than the main list, at 146, and runs 720 - 146 - 56 = 518
            // high.
            _grid = Scroller(_picker, 146f, Height - 146f - Footer);

            UiFactory.Button(UiFactory.Place(UiFactory.Rect("Done", _picker), new Vector2(1f, 0f),
                new Vector2(-28f, 12f), new Vector2(110f, 36f)), "Done", 16f,
                () => ShowMain(), primary: true);
        }

        // A masked view with a scrollbar beside it; hands back the content to fill.
        private static RectTransform Scroller(RectTransform parent, float top, float height)
        {
            const float barWidth = 8f;
            // 780 - 56 - 8 - 6 = 710, leaving a 6 gap and the 8-wide bar at the right.
            float contentWidth = Width - Pad * 2f - barWidth - 6f;

            var viewport = UiFactory.Place(UiFactory.Rect("Viewport", parent),
                new Vector2(0f, 1f), new Vector2(Pad, -top), new Vector2(contentWidth, height));
            UiFactory.Image(viewport, Color.clear);
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = UiFactory.Rect("Content", viewport);
            // Content pinned top-left, so rows go down with negative y and a growing sizeDelta.y
            // extends the content downward.
            content.anchorMin = content.anchorMax = content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Starts as tall as the view; the fill methods replace the height with what their
            // cells need.
            content.sizeDelta = new Vector2(contentWidth, height);

            var barBack = UiFactory.Place(UiFactory.Rect("Bar", parent), new Vector2(0f, 1f),
                new Vector2(Pad + contentWidth + 6f, -top), new Vector2(barWidth, height));
            UiFactory.Image(barBack, new Color(1f, 1f, 1f, 0.06f));
            // The handle sits inside a stretched Area child of the bar; the Scrollbar sizes and
            // moves it.
            var handle = UiFactory.Stretch(UiFactory.Rect("Handle", UiFactory.Stretch(UiFactory.Rect("Area", barBack), 0f)), 0f);
            var handleImage = UiFactory.Image(handle, UiFactory.AccentColor);

            var bar = barBack.gameObject.AddComponent<Scrollbar>();
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = handle;
            bar.targetGraphic = handleImage;

            var rect = viewport.gameObject.AddComponent<ScrollRect>();
            rect.viewport = viewport;
            rect.content = content;
            rect.horizontal = false;
            rect.vertical = true;
            // Clamped stops the content from being pulled past its first or last row.
            rect.movementType = ScrollRect.MovementType.Clamped;
            rect.scrollSensitivity = 108f;
            rect.verticalScrollbar = bar;
            // The bar hides itself while the content fits in the view.
            rect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return content;
        }

        // A button whose label shows a setting. Handed back so Paint can show the
        // current state.
        private TextMeshProUGUI Switch(RectTransform parent, Vector2 at, float width, Action flip, string tip)
        {
            var box = UiFactory.Place(UiFactory.Rect("Switch", parent), new Vector2(0f, 1f), at, new Vector2(width, 34f));
            // The flip runs before Paint, so the label always shows the state just set.
            UiFactory.Button(box, "", 15f, () => { flip(); Paint(); });
            Hover(box.gameObject, tip);
            // Returns the first text under the box, which Paint uses as this switch's label.
            return box.GetComponentInChildren<TextMeshProUGUI>();
        }

        // Up or down by a tenth, rounded, and tried on the spot with the Rare sound.
        private void Louder(float step)
        {
            // Rounds to tenths so repeated steps land on even values, for example 0.7 + 0.1 rounds
            // to 0.8.
            LootFilter.Volume = Mathf.Round((LootFilter.Volume + step) * 10f) / 10f;
            Paint();
            // Plays the Rare sound at the new volume, at the player's position, or at the origin
            // if there is no player.
            LootMarks.Play(LootFilter.Group.Rare, Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero);
        }

        private void Paint()
        {
            _onLabel.SetText("Filter: " + (LootFilter.On ? "On" : "Off"));
            _dropLabel.SetText("Disable drop: " + (LootFilter.NoDrop ? "On" : "Off"));
            // P0 formats a fraction as a whole percent in the current culture, for example 0.8 as
            // 80 percent.
            _volumeLabel.SetText($"Sound {LootFilter.Volume:P0}");
            _bossLabel.SetText("Boss drops: " + (LootFilter.BossDrops ? "Always" : "As listed"));
            // Skipped while the box is being edited so typing is not overwritten. A value of 0
            // shows empty so the "off" placeholder appears, and "0.##" shows 2.5 as "2.5" and 3 as
            // "3".
            if (_rareBelow && !_rareBelow.isFocused)
                _rareBelow.SetTextWithoutNotify(LootFilter.RareBelow > 0f
                    ? LootFilter.RareBelow.ToString("0.##", CultureInfo.InvariantCulture) : "");
        }

        private void ShowMain()
        {
            _main.gameObject.SetActive(true);
            _picker.gameObject.SetActive(false);
            // Sets the idle text first, so SetHint(null) shows it.
            _idleHint = "Click an item to put it back to Normal.";
            SetHint(null);
            Paint();
            // Rebuilt on each return, so items added or removed in the picker show up.
            FillMain();
        }

        private void ShowPicker(LootFilter.Group group, string title)
        {
            _pickFor = group;
            _main.gameObject.SetActive(false);
            _picker.gameObject.SetActive(true);
            _pickTitle.SetText("Add to " + title);
            _idleHint = "Items you have found. Click again to take one out.";
            SetHint(null);
            // Cleared without notify so FillPicker runs once, on the next line, and not also from
            // onValueChanged.
            _search.SetTextWithoutNotify("");
            FillPicker();
        }

        // One row per section: name, what it does, Add, and Play for the marked ones.
        // Below them: what is saved, with an icon and the name under the pointer.
        private void FillMain()
        {
            // Old cells are destroyed and new ones are placed at explicit positions, so the old
            // children never affect the layout.
            foreach (Transform child in _list) Destroy(child.gameObject);
            float y = 0f;
            int perRow = PerRow(_list);
            foreach (var (group, title, about) in Sections)
            {
                var head = UiFactory.Place(UiFactory.Rect("Head", _list), new Vector2(0f, 1f),
                    new Vector2(0f, -y), new Vector2(_list.sizeDelta.x, Head));
                UiFactory.Text(head, "Text", 17f, TextAlignmentOptions.MidlineLeft, UiFactory.AccentColor, strong: true)
                    .SetText(title + "   <size=14><color=#" + ColorUtility.ToHtmlStringRGB(UiFactory.MutedColor) + ">" + about + "</color></size>");

                UiFactory.Button(UiFactory.Place(UiFactory.Rect("Add", head), new Vector2(1f, 1f),
                    new Vector2(0f, -3f), new Vector2(84f, 32f)), "Add", 15f, () => ShowPicker(group, title));

                // Ignored items have no sound, so only Rare and Very Rare get Play.
                if (group != LootFilter.Group.Ignore)
                    UiFactory.Button(UiFactory.Place(UiFactory.Rect("Play", head), new Vector2(1f, 1f),
                        new Vector2(-92f, -3f), new Vector2(84f, 32f)), "Play", 15f,
                        () => LootMarks.Play(group, Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero));
                // Header height 40 plus a 4 gap before the cells.
                y += Head + 4f;

                // Entries that Describe can't resolve to an icon are dropped, and the rest are
                // sorted by name.
                var filled = LootFilter.In(group).Select(Describe).Where(i => i.icon).OrderBy(i => i.name).ToList();
                for (int i = 0; i < filled.Count; i++)
                {
                    // A copy for this pass, so each click handler removes its own item.
                    string prefab = filled[i].prefab;
                    // Column is i % perRow and row is i / perRow; with 13 per row, item 14 sits at
                    // x 54, one row below the section's first row.
                    Item(_list, new Vector2((i % perRow) * (Cell + CellGap), -y - (i / perRow) * (Cell + CellGap)),
                        filled[i].icon, filled[i].name, false, () =>
                        {
                            LootFilter.Set(prefab, LootFilter.Group.Normal);
                            FillMain();
                        });
                }
                // Rounds the row count up: 14 items give (14 + 12) / 13 = 2 rows, 108 high plus
                // 14. An empty section adds only the 14.
                y += ((filled.Count + perRow - 1) / perRow) * (Cell + CellGap) + 14f;
            }
            // Gives the scroll view the total height of all three sections.
            _list.sizeDelta = new Vector2(_list.sizeDelta.x, Mathf.Max(y, 0f));
        }

        // Every item the player has learned or already filtered, filtered as they type,
        // lit up when it's already in the list this is adding to.
        private void FillPicker()
        {
            foreach (Transform child in _grid) Destroy(child.gameObject);
            string words = (_search.text ?? "").Trim();
            // Case-insensitive substring match on the localized name; an empty search keeps every
            // item.
            var found = Found().Where(i => words.Length == 0 || i.name.IndexOf(words, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();

            int perRow = PerRow(_grid);
            for (int i = 0; i < found.Count; i++)
            {
                string prefab = found[i].prefab;
                // Declared before Item is called so the click handler can recolour the slot image
                // that Item returns.
                Image mark = null;
                // Lit only when the item's current group is the one being added to.
                bool on = LootFilter.Listed(prefab) == _pickFor;
                mark = Item(_grid, new Vector2((i % perRow) * (Cell + CellGap), -(i / perRow) * (Cell + CellGap)),
                    found[i].icon, found[i].name, on, () =>
                    {
                        // A click toggles the item in and out of this list.
                        bool isOn = LootFilter.Listed(prefab) != _pickFor;
                        LootFilter.Set(prefab, isOn ? _pickFor : LootFilter.Group.Normal);
                        // Only this cell is recoloured; the grid is not rebuilt.
                        mark.color = isOn ? UiFactory.RowOnColor : UiFactory.SlotColor;
                    });
            }
            _grid.sizeDelta = new Vector2(_grid.sizeDelta.x,
                ((found.Count + perRow - 1) / perRow) * (Cell + CellGap));
            // Scrolls back to the top after each rebuild.
            _grid.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// At least 1, so a list narrower than one cell still places its cells one per row.
        /// </summary>
        private static int PerRow(RectTransform list) => Mathf.Max(1, Mathf.FloorToInt((list.sizeDelta.x + CellGap) / (Cell + CellGap)));

        // One item cell: the icon on a slot. Returns the slot's image so the picker
        // can change its colour when it toggles the item.
        private Image Item(RectTransform parent, Vector2 at, Sprite icon, string name, bool on, Action click)
        {
            var box = UiFactory.Place(UiFactory.Rect("Item", parent), new Vector2(0f, 1f), at, new Vector2(Cell, Cell));
            var image = UiFactory.Image(box, on ? UiFactory.RowOnColor : UiFactory.SlotColor);
            var button = box.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.onClick.AddListener(() => click());

            var iconBox = UiFactory.Stretch(UiFactory.Rect("Icon", box), 5f);
            var picture = UiFactory.Image(iconBox, UnityEngine.Color.white);
            picture.sprite = icon;
            // The icon ignores raycasts so clicks and hovers reach the slot button under it.
            picture.raycastTarget = false;
            Hover(box.gameObject, name);
            return image;
        }

        // What a list entry looks like: the prefab's item name and icon. No ObjectDB
        // hit gives no icon, which the lists skip quietly.
        private (string prefab, string name, Sprite icon) Describe(string prefab)
        {
            // Without an item database every entry falls back to an unresolved result.
            var go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var data = go ? go.GetComponent<ItemDrop>()?.m_itemData : null;
            // On a miss the prefab name stands in as the display name.
            return data != null ? (prefab, Localization.instance.Localize(data.m_shared.m_name), data.GetIcon())
                : (prefab, prefab, null);
        }

        // The items the player knows plus anything already filtered, by localized
        // name, without repeats.
        private IEnumerable<(string prefab, string name, Sprite icon)> Found()
        {
            var p = Player.m_localPlayer;
            var seen = new HashSet<string>();
            var list = new List<(string prefab, string name, Sprite icon)>();
            // Empty when there is no player or no item database.
            if (p == null || !ObjectDB.instance) return list;

            foreach (var go in ObjectDB.instance.m_items)
            {
                var data = go ? go.GetComponent<ItemDrop>()?.m_itemData : null;
                // Items without icons are skipped, so every entry can show a picture.
                if (data?.m_shared?.m_icons == null || data.m_shared.m_icons.Length == 0) continue;
                // Keeps items the player has learned, plus items already in any group, so filtered
                // items stay reachable.
                if (!p.m_knownMaterial.Contains(data.m_shared.m_name) && LootFilter.Listed(go.name) == LootFilter.Group.Normal) continue;

                string name = Localization.instance.Localize(data.m_shared.m_name);
                // Skips names that are empty or still start with "$" after localizing.
                if (string.IsNullOrEmpty(name) || name.StartsWith("$")) continue;
                // Deduplicates by display name: the first prefab met with a given name is the one
                // shown.
                if (seen.Add(name)) list.Add((go.name, name, data.GetIcon()));
            }
            // Case-insensitive sort in the current culture.
            return list.OrderBy(i => i.name, StringComparer.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// A null text restores the idle hint for the current view.
        /// </summary>
        private void SetHint(string text) => _hint.SetText(text ?? _idleHint);

        private void Hover(GameObject go, string text)
        {
            // Each call adds a new hover component whose enter and exit handlers set the hint text
            // and restore the idle hint.
            var hover = go.AddComponent<LootFilterHover>();
            hover.Show = () => SetHint(text);
            hover.Hide = () => SetHint(null);
        }
    }
}
