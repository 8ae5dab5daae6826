/*
 * Builds an in-code Unity overlay that lists the build pieces the local player knows, filtered by
 * category tab and name search, and lets them pick a piece and a multiplier, then pull its
 * materials from nearby chests through BuildMaterials. One static instance is created on the first
 * Open, kept across scene loads, and only shown or hidden by Open and Close, which also switch the
 * game's input blocking. Refresh reloads the known pieces and surveys the chests, then rebuilds
 * the tabs, the grid and the info pane. FillGrid records each cell in _cells, so Repaint can
 * recolor icons and frames without rebuilding anything. Take asks BuildMaterials for a growing
 * amount (count times sets) and judges success by comparing what the player carries before and
 * after. A Harmony prefix skips InventoryGui.Update while the search field has focus.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using RagnarokJobs.Integration;
using RagnarokJobs.Items;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RagnarokJobs.Ui
{
    /// <summary>
    /// The build-materials picker: pick a piece, set a count, take the materials out of chests near you.
    /// The piece list on the left, with tabs and a search box above it; on the right the piece's materials
    /// against what you carry and what the chests hold, with Take beneath. Built in code, no assets.
    ///
    /// Opening it closes the mod's other windows first.
    /// </summary>
    public class BuildMaterialsWindow : MonoBehaviour
    {
        /// <summary>
        /// Sizes are in canvas units at the 1920x1080 reference; the hard-coded 984 widths of the
        /// hint and tab rows equal Width minus two Pad (1040 - 56).
        /// </summary>
        private const float Width = 1040f, Height = 720f;
        private const float Pad = 28f;
        /// <summary>
        /// With the 660-wide grid, FillGrid fits floor((660 + 6) / (58 + 6)) = 10 cells per row.
        /// </summary>
        private const float Cell = 58f, CellGap = 6f;
        /// <summary>
        /// The name and requirement widths derive from this: 300 - 90 = 210 for the name, 300 - 24
        /// = 276 for the rows and the Take button.
        /// </summary>
        private const float Info = 300f;
        private const float ListTop = 160f;     // below the tabs
        /// <summary>
        /// Used here only as the info icon's side and the name row's height.
        /// </summary>
        private const float Footer = 56f;

        /// <summary>
        /// Null until the first Open and reset by Destroy; every static accessor checks it first.
        /// </summary>
        private static BuildMaterialsWindow _instance;
        private GameObject _canvasRoot;
        private PadNav _pad;
        private RectTransform _tabs, _grid, _reqs;
        private TextMeshProUGUI _hint, _countLabel;
        private TextMeshProUGUI _infoName, _takeLabel;
        private Button _take;
        private Image _infoIcon;
        private TMP_InputField _search;
        /// <summary>
        /// Reloaded on every Refresh; the tabs and the grid are both filtered from this list.
        /// </summary>
        private List<Piece> _pieces = new List<Piece>();
        /// <summary>
        /// One entry per grid cell, cleared and refilled by FillGrid, so Repaint can recolor
        /// without recreating objects.
        /// </summary>
        private readonly List<(Piece piece, Image icon, Image frame)> _cells = new List<(Piece, Image, Image)>();
        /// <summary>
        /// The piece the info pane is drawing, which may be a hovered piece rather than the picked
        /// one; Step redraws it with the new count.
        /// </summary>
        private Piece _shown;
        /// <summary>
        /// The piece Take acts on; Refresh clears it once it is no longer among the known pieces.
        /// </summary>
        private Piece _picked;
        /// <summary>
        /// -1 means All; any other value is the int of a PieceCategory.
        /// </summary>
        private int _tab = -1;
        /// <summary>
        /// Kept between openings because Refresh never resets it; Step keeps it within 1..50.
        /// </summary>
        private int _count = 1;
        /// <summary>
        /// Reset to zero by Refresh, by Step and by picking a different piece; Take asks for _count
        /// * (_sets + 1).
        /// </summary>
        private int _sets;          // sets taken on the picked piece
        /// <summary>
        /// Shown whenever SetHint gets null; Take replaces it with the reply line from
        /// BuildMaterials.
        /// </summary>
        private string _idleHint = "";

        /// <summary>The tabs, in the game's category order, with their labels.</summary>
        private static readonly (Piece.PieceCategory cat, string name)[] Categories =
        {
            (Piece.PieceCategory.Misc, "Misc"),
            (Piece.PieceCategory.Crafting, "Crafting"),
            (Piece.PieceCategory.BuildingWorkbench, "Building"),
            (Piece.PieceCategory.BuildingStonecutter, "Heavy Build"),
            (Piece.PieceCategory.Furniture, "Furniture"),
            (Piece.PieceCategory.Other, "Other"),
            (Piece.PieceCategory.Feasts, "Feasts"),
            (Piece.PieceCategory.Food, "Food"),
            (Piece.PieceCategory.Meads, "Meads"),
        };

        /// <summary>
        /// The instance alone is not enough, because Build leaves the canvas inactive until Open
        /// activates it.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvasRoot.activeSelf;
        /// <summary>
        /// Finds the child named "Panel" that Build creates; null before the first Open.
        /// </summary>
        public static RectTransform Panel => _instance != null
            ? (RectTransform)_instance._canvasRoot.transform.Find("Panel") : null;

        /// <summary>True while the search field has focus, so keys go to the text.</summary>
        public static bool Typing => IsOpen && _instance._search && _instance._search.isFocused;

        public static void Toggle()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        public static void Open()
        {
            // Refresh, Repaint and Take all read Player.m_localPlayer, so nothing opens without
            // one.
            if (Player.m_localPlayer == null)
            {
                return;
            }

            Windows.CloseAll();     // mutual exclusion

            if (_instance == null)
            {
                var go = new GameObject("RagnarokJobs_BuildMaterialsWindow");
                // Keeps the window across scene loads, so Build runs once unless Destroy is
                // called.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<BuildMaterialsWindow>();
                _instance.Build();
            }

            // Showing, blocking input and then refreshing happens on every Open, so the lists and
            // chest counts are current each time the window appears.
            _instance._canvasRoot.SetActive(true);
            GUIManager.BlockInput(true);
            _instance.Refresh();
        }

        public static void Close()
        {
            if (!IsOpen)
            {
                return;
            }

            // Only hides the canvas; the pick, the count and the search text remain for the next
            // Open.
            _instance._canvasRoot.SetActive(false);
            GUIManager.BlockInput(false);
        }

        public static void Destroy()
        {
            if (_instance == null)
            {
                return;
            }

            // Close first, so input blocking is released before the object goes away.
            Close();
            UnityEngine.Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        private void Update()
        {
            // Not while typing in search.
            if (IsOpen && !Typing)
            {
                _pad.Update();
            }
        }

        private void Build()
        {
            // The canvas is a child of this object, so destroying the window's GameObject removes
            // the whole UI.
            _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
            _canvasRoot.transform.SetParent(transform, false);
            _pad = new PadNav((RectTransform)_canvasRoot.transform, Close);

            var canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above screen-space overlay canvases with a lower sorting order.
            canvas.sortingOrder = 120;

            // Scales with the screen from a 1080p reference.
            var scaler = _canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 weighs width and height equally when the screen's aspect differs from 16:9.
            scaler.matchWidthOrHeight = 0.5f;
            scaler.referencePixelsPerUnit = SeneaLBridge.PixelsPerUnit;

            // Without a raycaster the buttons, the input field and the scroll view would receive
            // no pointer events.
            _canvasRoot.AddComponent<GraphicRaycaster>();

            var panel = UiFactory.Place(UiFactory.Rect("Panel", _canvasRoot.transform),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, Height));
            UiFactory.Image(panel, UiFactory.PanelColor, ThemePart.Panel);

            var title = UiFactory.Text(
                UiFactory.Place(UiFactory.Rect("Title", panel), new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(400f, 34f)),
                "Text", 24f, TextAlignmentOptions.Center, UiFactory.AccentColor, true);
            title.characterSpacing = 6f;
            title.SetText("Build Materials");

            // Anchored bottom-left along the panel's foot, 984 wide: Width minus two Pad.
            var hintRect = UiFactory.Place(UiFactory.Rect("Hint", panel), new Vector2(0f, 0f), new Vector2(Pad, 10f), new Vector2(984f, 40f));
            _hint = UiFactory.Text(hintRect, "Text", 15f, TextAlignmentOptions.MidlineLeft, UiFactory.MutedColor);

            // Type to narrow: pieces are found by name ("wal" is walls), then taken as usual.
            var searchRect = UiFactory.Place(UiFactory.Rect("Search", panel), new Vector2(0f, 1f), new Vector2(Pad, -66f), new Vector2(320f, 34f));
            var searchImage = UiFactory.Image(searchRect, UiFactory.SlotColor);
            var searchArea = UiFactory.Stretch(UiFactory.Rect("Area", searchRect), 6f);
            // Clips text that runs past the 6-unit inset, since wrapping is turned off below.
            searchArea.gameObject.AddComponent<RectMask2D>();
            var searchText = UiFactory.Text(searchArea,
                "Text", 15f, TextAlignmentOptions.Left, UiFactory.TextColor);
            searchText.textWrappingMode = TextWrappingModes.NoWrap;
            var searchHolder = UiFactory.Text(searchArea,
            "Placeholder", 15f, TextAlignmentOptions.Left, UiFactory.MutedColor);
            searchHolder.SetText("Search pieces...");

            _search = searchRect.gameObject.AddComponent<TMP_InputField>();
            _search.targetGraphic = searchImage;
            _search.textViewport = searchArea;
            _search.textComponent = searchText;
            _search.placeholder = searchHolder;
            // Every change to the text rebuilds the grid; the tabs stay as they are.
            _search.onValueChanged.AddListener(_ => FillGrid());

            // The count sits on the search row, at the right.
            UiFactory.Button(UiFactory.Place(UiFactory.Rect("Fewer", panel), new Vector2(1f, 1f), new Vector2(-178f, -66f), new Vector2(34f, 34f)),
                "-", 20f, () => Step(-1));
            var countRect = UiFactory.Place(UiFactory.Rect("Count", panel), new Vector2(1f, 1f), new Vector2(-68f, -66f), new Vector2(110f, 34f));
            _countLabel = UiFactory.Text(
                countRect, "Text", 15f, TextAlignmentOptions.Center, UiFactory.TextColor);
            UiFactory.Button(UiFactory.Place(UiFactory.Rect("More", panel), new Vector2(1f, 1f), new Vector2(-28f, -66f), new Vector2(34f, 34f)),
                "+", 20f, () => Step(1));

            _tabs = UiFactory.Place(UiFactory.Rect("Tabs", panel),
                new Vector2(0f, 1f), new Vector2(Pad, -110f), new Vector2(984f, 34f));

            // The grid is the scroll view's content: a 660 x 504 viewport starting 160 below the
            // panel's top, the same top and height as the info pane.
            _grid = Scroller(panel, top: ListTop, height: 504f, width: 660f);

            // The piece's materials: its cost for the count, against what the player carries and what the
            // chests within reach hold, with Take beneath.
            var infoRect = UiFactory.Place(UiFactory.Rect("Info", panel),
                new Vector2(1f, 1f), new Vector2(-28f, -160f), new Vector2(Info, 504f));
            UiFactory.Image(infoRect, UiFactory.RowColor);

            var iconRect = UiFactory.Place(UiFactory.Rect("Icon", infoRect), new Vector2(0f, 1f), new Vector2(12f, -12f), new Vector2(Footer, Footer));
            _infoIcon = UiFactory.Image(iconRect, Color.white);
            _infoIcon.preserveAspect = true;
            var nameRect = UiFactory.Place(UiFactory.Rect("Name", infoRect), new Vector2(0f, 1f), new Vector2(78f, -12f), new Vector2(Info - 90f, Footer));
            _infoName = UiFactory.Text(
                nameRect, "Text", 18f, TextAlignmentOptions.MidlineLeft, UiFactory.AccentColor, true);

            // 352 tall; at 50 units per row ShowInfo fits seven requirement rows, the seventh
            // ending at 348.
            _reqs = UiFactory.Place(UiFactory.Rect("Reqs", infoRect), new Vector2(0f, 1f), new Vector2(12f, -80f), new Vector2(Info - 24f, 352f));

            var takeRect = UiFactory.Place(UiFactory.Rect("Take", infoRect), new Vector2(0.5f, 0f), new Vector2(0f, 12f), new Vector2(Info - 24f, 44f));
            _take = UiFactory.Button(takeRect, "Take", 17f, Take, true);
            // The label is looked up so Repaint can switch it between "Pick a piece", "Take" and
            // "Take for N×".
            _takeLabel = takeRect.GetComponentInChildren<TextMeshProUGUI>();

            // Built hidden, so IsOpen stays false until Open activates the canvas.
            _canvasRoot.SetActive(false);
        }

        /// <summary>A scroll view: a masked viewport with the content taller than it, and a bar beside it
        /// mirroring the position. Returns the content rect to fill.</summary>
        private static RectTransform Scroller(RectTransform parent, float top, float height, float width)
        {
            var viewport = UiFactory.Place(UiFactory.Rect("Viewport", parent),
                new Vector2(0f, 1f), new Vector2(Pad, -top), new Vector2(width, height));
            UiFactory.Image(viewport, Color.clear);
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = UiFactory.Rect("Content", viewport);
            // A top-left anchor and pivot make the content grow downward, so cells placed at
            // negative y run down from the top.
            content.anchorMin = content.anchorMax = content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = new Vector2(width, height);

            var barRect = UiFactory.Place(UiFactory.Rect("Bar", parent),
                new Vector2(0f, 1f), new Vector2(Pad + width + 6f, -top), new Vector2(8f, height));
            UiFactory.Image(barRect, new Color(1f, 1f, 1f, 0.06f));
            var handleRect = UiFactory.Stretch(UiFactory.Rect("Handle", UiFactory.Stretch(UiFactory.Rect("Area", barRect))));
            var handleImage = UiFactory.Image(handleRect, UiFactory.AccentColor);
            var bar = barRect.gameObject.AddComponent<Scrollbar>();
            // BottomToTop matches the ScrollRect's vertical position, where 1 is the top.
            bar.direction = Scrollbar.Direction.BottomToTop;
            bar.handleRect = handleRect;
            bar.targetGraphic = handleImage;

            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the content from being dragged past its ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 128f;
            scroll.verticalScrollbar = bar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return content;
        }

        private void Refresh()
        {
            var player = Player.m_localPlayer;
            _pieces = BuildMaterials.Known(player);
            // The survey runs before FillGrid and ShowInfo, whose Enough and Chests calls are read
            // for every cell and row.
            BuildMaterials.Survey(player);  // one sweep, then it coasts; out of the hovers below

            // The hint depends on the server option; the range is printed without decimals.
            _idleHint = ModConfig.TakeBuildMaterials.Value
                ? $"Pick a piece, then Take: its materials come from chests within {ModConfig.TakeBuildRange.Value:0} m into your inventory. Press again for one more set. Dimmed: not enough even with the chests."
                : "Taking build materials from chests is off on this server: this only shows what pieces cost.";
            SetHint(null);
            _countLabel.SetText($"For {_count}×");

            // Unity's object truth test also treats a destroyed piece as absent here.
            if (_picked && !_pieces.Contains(_picked))
            {
                _picked = null;
            }

            // After reopening, the first Take asks for _count alone.
            _sets = 0;
            FillTabs();
            FillGrid();
            ShowInfo(_picked);
        }

        private void Step(int by)
        {
            // + steps by 1 below 5 and by 5 from 5 up; - steps by 5 above 5 and by 1 at or below
            // 5. So the count runs 1, 2, 3, 4, 5, 10, 15 … 50, and from 10 a press of - gives 5,
            // then 4.
            int step = by > 0 ? (_count >= 5 ? 5 : 1) : (_count > 5 ? -5 : -1);
            _count = Mathf.Clamp(_count + step, 1, 50);
            _countLabel.SetText($"For {_count}×");
            // A new count restarts the set counting; Repaint redoes the dimming and the Take
            // label, and ShowInfo redraws the needs of whichever piece the pane shows.
            _sets = 0;
            Repaint();
            ShowInfo(_shown);
        }

        private void FillTabs()
        {
            foreach (Transform child in _tabs)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }

            // Only the categories that hold a known piece, in the game's own order, with All first.
            var shown = Categories
                .Where(c => _pieces.Any(p => p.m_category == c.cat))
                .ToList();
            // When the selected tab's category no longer holds a known piece, the selection falls
            // back to All.
            if (_tab >= 0 && shown.All(c => (int)c.cat != _tab))
            {
                _tab = -1;
            }

            var ids = new List<(int id, string name)> { (-1, "All") };
            ids.AddRange(shown.Select(c => ((int)c.cat, c.name)));

            // The tabs share the 984-unit row equally, less the 6-unit gaps, up to 130 each. All
            // plus nine categories: (984 - 54) / 10 = 93. Four tabs: (984 - 18) / 4 = 241.5,
            // capped at 130.
            float w = Mathf.Min(130f, (_tabs.sizeDelta.x - (ids.Count - 1) * 6f) / ids.Count);
            for (int i = 0; i < ids.Count; i++)
            {
                // Copied into a local so each click closure captures its own tab id rather than
                // the loop variable.
                int id = ids[i].id;
                var rect = UiFactory.Place(UiFactory.Rect("Tab", _tabs), new Vector2(0f, 1f), new Vector2(i * (w + 6f), 0f), new Vector2(w, 34f));
                // A click rebuilds the tabs, so the highlight passed as id == _tab moves, and then
                // rebuilds the grid.
                UiFactory.Button(rect, ids[i].name, 15f, () =>
                {
                    _tab = id;
                    FillTabs();
                    FillGrid();
                }, id == _tab);
            }
        }

        private void FillGrid()
        {
            foreach (Transform child in _grid)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }

            _cells.Clear();
            // A null text is treated as empty and the text is trimmed; empty means no name filter.
            // Otherwise a piece matches when its localized name contains the text, ignoring case
            // in the current culture.
            string words = (_search.text ?? "").Trim();
            var shown = _pieces
                .Where(p => _tab < 0 || (int)p.m_category == _tab)
                .Where(p => words.Length == 0 || Localization.instance.Localize(p.m_name)
                    .IndexOf(words, StringComparison.CurrentCultureIgnoreCase) >= 0)
                .ToList();
            // Max(1, …) keeps at least one column even if the grid were narrower than a cell.
            int perRow = Mathf.Max(1, Mathf.FloorToInt((_grid.sizeDelta.x + CellGap) / (Cell + CellGap)));

            for (int i = 0; i < shown.Count; i++)
            {
                var piece = shown[i];
                // Column is i % perRow and row is i / perRow; with 10 per row, i = 13 lands at
                // column 3, row 1, that is (192, -64).
                var cell = UiFactory.Place(UiFactory.Rect("Piece", _grid), new Vector2(0f, 1f),
                    new Vector2((i % perRow) * (Cell + CellGap), -(i / perRow) * (Cell + CellGap)), new Vector2(Cell, Cell));
                var frame = UiFactory.Image(cell, UiFactory.SlotColor);
                var button = cell.gameObject.AddComponent<Button>();
                button.targetGraphic = frame;
                // piece is declared inside the loop, so each button and hover closure keeps its
                // own piece.
                button.onClick.AddListener(() => Pick(piece));

                var icon = UiFactory.Image(UiFactory.Stretch(UiFactory.Rect("Icon", cell), 6f), Color.white);
                icon.sprite = piece.m_icon;
                icon.preserveAspect = true;
                icon.raycastTarget = false;

                var hover = cell.gameObject.AddComponent<LootFilterHover>();
                // Hovering shows that piece in the info pane; leaving brings back the picked
                // piece, or the empty pane if none is picked.
                hover.Show = () => ShowInfo(piece);
                hover.Hide = () => ShowInfo(_picked);

                _cells.Add((piece, icon, frame));
            }

            // Height is whole rows times 64: 23 pieces at 10 per row make 3 rows, or 192 units.
            // The scroll is then reset to the top.
            _grid.sizeDelta = new Vector2(_grid.sizeDelta.x, ((shown.Count + perRow - 1) / perRow) * (Cell + CellGap));
            _grid.anchoredPosition = Vector2.zero;
            Repaint();
        }

        /// <summary>Icons go dark where you cannot make a set, and the picked piece gets a gold frame.</summary>
        private void Repaint()
        {
            var player = Player.m_localPlayer;
            if (!player)
            {
                return;
            }

            foreach (var (piece, icon, frame) in _cells)
            {
                // Icons fall to 30% alpha when Enough says the player cannot cover _count sets.
                icon.color = BuildMaterials.Enough(player, piece, _count)
                    ? Color.white
                    : new Color(1f, 1f, 1f, 0.30f);
                // Multiplying by (1, 1, 1, 0.55) keeps the accent's hue and lowers its alpha for
                // the picked frame.
                frame.color = piece == _picked ? UiFactory.AccentColor * new Color(1f, 1f, 1f, 0.55f) : UiFactory.SlotColor;
            }

            // Take is clickable only with a piece picked and the server option on.
            _take.interactable = _picked && ModConfig.TakeBuildMaterials.Value;
            _takeLabel.SetText(_picked
                ? (_count > 1 ? $"Take for {_count}×" : "Take")
                : "Pick a piece");
        }

        private void Pick(Piece piece)
        {
            // Clicking the already picked piece keeps the set progress; a different piece restarts
            // it.
            if (piece != _picked)
            {
                _sets = 0;
            }

            _picked = piece;
            Repaint();
            ShowInfo(piece);
        }

        private void Take()
        {
            var player = Player.m_localPlayer;
            var piece = _picked;
            if (!player || !piece)
            {
                return;
            }

            // The baseline for judging success: the total carried of all the piece's materials.
            int before = Carried(player, piece);
            string line;
            try
            {
                // With count 3, the first click asks for 3; once a set arrives _sets is 1, so the
                // next click asks for 6.
                line = BuildMaterials.Take(player, piece, _count * (_sets + 1));

                // Already carrying enough for that many sets: top up to the next whole set instead.
                for (int top = 0; top < 100 && line.StartsWith("You already carry"); top++)
                {
                    line = BuildMaterials.Take(player, piece, _count * (++_sets + 1));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"Take build materials for {piece.name}: {e}");
                line = "Something went wrong taking the materials (see the log).";
            }

            // Success is judged by the carried total rising, not by the reply text; only then is
            // the player's pickup effect played at their position.
            if (Carried(player, piece) > before)
            {
                _sets++;    // a set went in, so the next click tops up the next whole set
                player.m_pickupEffects.Create(player.transform.position, Quaternion.identity, null, 1f);
            }

            // The reply, or the error line, stays in the hint bar until the next Take or Refresh.
            _idleHint = line;
            SetHint(null);
            Repaint();
            ShowInfo(piece);
        }

        /// <summary>What the player already carries of the piece's materials: the mark a Take is measured
        /// against, so a click that gets the next set shows up.</summary>
        private static int Carried(Player player, Piece piece)
        {
            var inventory = player.GetInventory();
            int total = 0;
            foreach (var req in piece.m_resources)
            {
                if (req?.m_resItem != null)
                {
                    total += inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name);
                }
            }

            return total;
        }

        private void ShowInfo(Piece piece)
        {
            // Set even for null, so a later Step redraws the empty pane.
            _shown = piece;
            foreach (Transform child in _reqs)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }

            var player = Player.m_localPlayer;
            // The old rows were already destroyed above, so the pane is left with just the
            // placeholder name.
            if (!piece || !player)
            {
                _infoIcon.enabled = false;
                _infoName.SetText("Pick a piece");
                return;
            }

            _infoIcon.enabled = true;
            _infoIcon.sprite = piece.m_icon;
            _infoName.SetText(Localization.instance.Localize(piece.m_name) + (_count > 1 ? $"  <size=15>×{_count}</size>" : ""));

            var inventory = player.GetInventory();
            float y = 0f;
            foreach (var req in piece.m_resources)
            {
                // Requirements without an item or with a zero amount get no row.
                if (req?.m_resItem == null || req.m_amount <= 0)
                {
                    continue;
                }

                var item = req.m_resItem.m_itemData;
                // The per-piece amount times the count: 4 of a material at count 3 needs 12.
                int need = req.m_amount * _count;
                int carry = inventory.CountItems(item.m_shared.m_name);
                // The chest count comes from BuildMaterials, from the survey made in Refresh.
                int from = BuildMaterials.Chests(item.m_shared.m_name);

                var row = UiFactory.Place(UiFactory.Rect("Req", _reqs), new Vector2(0f, 1f), new Vector2(0f, -y), new Vector2(_reqs.sizeDelta.x, 48f));
                var icon = UiFactory.Image(UiFactory.Place(UiFactory.Rect("Icon", row), new Vector2(0f, 1f), Vector2.zero, new Vector2(40f, 40f)), Color.white);
                icon.sprite = item.GetIcon();
                icon.preserveAspect = true;

                var textRect = UiFactory.Place(UiFactory.Rect("Text", row), new Vector2(0f, 1f), new Vector2(48f, 0f), new Vector2(_reqs.sizeDelta.x - 48f, 44f));
                // Green when the player carries enough alone, plain text when carried plus chests
                // cover it, red otherwise. Need 12, carrying 5, chests 10: 15 ≥ 12, so plain.
                var color = carry >= need ? UiFactory.GoodColor : carry + from >= need ? UiFactory.TextColor : UiFactory.BadColor;
                string muted = ColorUtility.ToHtmlStringRGB(UiFactory.MutedColor);
                var text = UiFactory.Text(textRect, "Text", 15f, TextAlignmentOptions.MidlineLeft, color);
                text.SetText($"{Localization.instance.Localize(item.m_shared.m_name)}  ×{need}\n" +
                             $"<size=13><color=#{muted}>carrying {carry} · chests {from}</color></size>");

                // Each row is 48 tall with a 2-unit gap.
                y += 50f;
            }
        }

        private void SetHint(string text)
        {
            // Every caller here passes null, so the bar shows the idle hint.
            _hint.SetText(text ?? _idleHint);
        }
    }

    /// <summary>The search box holds the game's typing capture: its keys become the text, not hotkeys.</summary>
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    public static class BuildMaterialsTypingPatch
    {
        private static bool Prefix()
        {
            // Returning false from a Harmony prefix skips the original InventoryGui.Update for
            // that frame, so it does not run while the search field has focus.
            return !BuildMaterialsWindow.Typing;
        }
    }
}
