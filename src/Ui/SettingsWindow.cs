/*
 * Builds and runs an in-game settings overlay over the entries of the mod's BepInEx config file.
 * The window is created on the first Open and kept across scene loads. Build lays out the canvas,
 * the note, the scrolling list, the description strip and three buttons. BuildList groups entries
 * by section, and BuildRow picks a control for each setting type. Each control adds a redraw
 * closure to _refresh, and every change to a value ends in RefreshAll so all labels and Default
 * buttons match the config again. Update drives the timed two-click buttons, key capture,
 * controller navigation and Esc-to-close, and key capture takes priority over the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RagnarokJobs.Ui
{
    // The mod's own settings window: one scrollable list of every BepInEx setting,
    // with a live description for whichever row is under the pointer.
    public class SettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// The one shared window, null until the first Open and again after Destroy. IsOpen, Close
        /// and Destroy check it before touching it.
        /// </summary>
        private static SettingsWindow _instance;
        /// <summary>
        /// Root of the whole UI. Toggling its active state opens and closes the window, while the
        /// hosting GameObject stays alive.
        /// </summary>
        private GameObject _canvasRoot;
        private TextMeshProUGUI _about;
        /// <summary>
        /// Entry whose key is being rebound, or null. While it is set, Update sends all key input
        /// to Capture instead of pad navigation and Esc-to-close. It is cleared on open, close,
        /// reset all, recommended and once a key is stored.
        /// </summary>
        private ConfigEntryBase _capture;
        private TextMeshProUGUI _resetText;
        private TextMeshProUGUI _recommendedText;
        /// <summary>
        /// Modifier pressed first during capture, so that a lone modifier becomes a bind only when
        /// that same key is released. It is reset to None each time capture starts.
        /// </summary>
        private KeyCode _modifierDown;
        /// <summary>
        /// Unscaled time until which the reset button counts as armed. The value -1 means not
        /// armed, and Update tests &gt; 0 to tell the two apart.
        /// </summary>
        private float _resetArmedUntil = -1f;
        private float _recommendedArmedUntil = -1f;
        /// <summary>
        /// Redraw closures for Default button visibility, toggle text, number text, key labels and
        /// text fields. They are added once while the list is built and run in order by RefreshAll.
        /// </summary>
        private readonly List<Action> _refresh = new List<Action>();

        /// <summary>
        /// Panel size in units of the 1920x1080 reference. The list page and the description strip
        /// are 56 narrower, and the backing is 8 smaller.
        /// </summary>
        private const float Width = 920f;
        private const float Height = 820f;
        private const float RowHeight = 46f;
        private const float HeadHeight = 40f;  // heading rows
        private const string ServerTagColor = "#ffbf4d";
        private const string RecommendedLabel = "Recommended settings";
        private const string RecommendedAbout =
            "<b>Recommended settings</b>: the setup the mod is played with. Changes only these; everything else stays as you set it.\n" +
            "<b>Ragnarok RPG</b>: no camera shake; stacks 5x bigger, food doesn't spoil, produce goes into chests and the auto cook takes from chests (server side).\n" +
            "<b>SeneaL UI</b>: area pickup (10 m), autosmelters that fill themselves, crafting and building from chests within 30 m, a coin wallet with feather-light coins, a trash slot (it asks first), ore found on the map, pings last 30 s.\n" +
            "<color=#e8a33c><b>Notice:</b> this turns on automation: smelters, kilns and fires fill themselves, the auto cook and produce use your chests, crafting and building take from chests, and area pickup gathers everything around. Less of the vanilla grind; skip it if you want that.</color>";
        /// <summary>
        /// Controller navigation over the canvas, built with Close as one of its actions. It is
        /// updated only while no key is being captured.
        /// </summary>
        private PadNav _pad;

        // Section keys in display order, with the heading each one is shown under.
        private static readonly (string Key, string Title)[] Sections =
        {
            ("Server", "World (server side)"),
            ("QoL", "Quality of life (server side)"),
            ("SkillBar", "Skill bar"),
            ("Keys", "Keys"),
            ("Gamepad", "Controller"),
            ("Display", "Display"),
            ("Music", "Music"),
            ("Sounds", "Sounds"),
            ("Textures", "Textures"),
        };

        /// <summary>
        /// Fixed display names, looked up by key alone, so the same key in any section gets the
        /// same name. For example, "Enabled" shows as "Controller skill controls".
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>
        {
            ["MobScaling"] = "Creature scaling",
            ["JobExpRate"] = "Job EXP rate",
            ["RoMonsters"] = "RO monsters",
            ["RoMvps"] = "RO MVPs",
            ["MvpSpawnChance"] = "MVP spawn chance",
            ["MvpRespawnHours"] = "MVP respawn hours",
            ["RoDamageNumbers"] = "RO damage numbers",
            ["RoClientFolder"] = "RO client folder",
            ["PreferRoTextures"] = "Prefer RO textures",
            ["UseModMusic"] = "Mod music",
            ["Enabled"] = "Controller skill controls",
            ["Stacks"] = "Skill stacks",
            ["NoFoodDegradation"] = "No food degradation",
            ["CameraShake"] = "Camera shake",
        };

        /// <summary>
        /// False before the first Open and after Destroy, as well as while the canvas is hidden.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvasRoot.activeSelf;

        /// <summary>
        /// Creates and builds the window on the first call only. Every call then drops any pending
        /// key capture and shows the canvas. It redraws every control, so rows show values changed
        /// elsewhere since the last close, and it resets the description strip to its prompt.
        /// </summary>
        public static void Open()
        {
            if (_instance == null)
            {
                var go = new GameObject("RagnarokJobs_SettingsWindow");
                // Keeps the window through scene loads, so Build runs only once for each instance.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<SettingsWindow>();
                _instance.Build();
            }
            _instance._capture = null;
            Patches.CameraShakeSync.FromGame();
            _instance._canvasRoot.SetActive(true);
            _instance.RefreshAll();
            _instance.Describe(null);
        }

        /// <summary>
        /// Hides the window without destroying it, so the next Open reuses the rows and their
        /// closures. Pending capture is dropped so that reopening does not resume a half-finished
        /// bind.
        /// </summary>
        public static void Close()
        {
            if (!IsOpen) return;
            _instance._capture = null;
            _instance._canvasRoot.SetActive(false);
        }

        /// <summary>
        /// Removes the GameObject and clears the static reference, so the next Open builds a fresh
        /// window.
        /// </summary>
        public static void Destroy()
        {
            if (_instance == null) return;
            // The one-argument call resolves to Unity's Object.Destroy, not to this parameterless
            // method.
            Destroy(_instance.gameObject);
            _instance = null;
        }

        private void Build()
        {
            _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
            // Created inactive so nothing shows until Open activates it.
            _canvasRoot.SetActive(false);
            _canvasRoot.transform.SetParent(transform, false);
            _pad = new PadNav((RectTransform)_canvasRoot.transform, Close, null);

            var canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 140;
            var scaler = _canvasRoot.AddComponent<CanvasScaler>();
            // Scales with screen size against 1920x1080, weighting width and height equally, so
            // the fixed unit layout below keeps its proportions at other resolutions.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            scaler.referencePixelsPerUnit = Integration.SeneaLBridge.PixelsPerUnit;
            _canvasRoot.AddComponent<GraphicRaycaster>();

            var shade = UiFactory.Rect("Shade", _canvasRoot.transform);
            UiFactory.Stretch(shade, 0f);
            UiFactory.Image(shade, new Color(0f, 0f, 0f, 0.6f));

            // Created before Panel, so it renders beneath it as a sibling.
            var backing = UiFactory.Rect("Backing", _canvasRoot.transform);
            UiFactory.Place(backing, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width - 8f, Height - 8f));
            UiFactory.Image(backing, new Color(0.09f, 0.075f, 0.06f, 0.98f));

            var panel = UiFactory.Rect("Panel", _canvasRoot.transform);
            UiFactory.Place(panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, Height));
            UiFactory.Image(panel, UiFactory.PanelColor, ThemePart.Panel);

            // Title and a short note.
            var title = UiFactory.Place(UiFactory.Rect("Title", panel), new Vector2(0.5f, 1f), new Vector2(0f, -34f), new Vector2(Width - 60, HeadHeight));
            UiFactory.Text(title, "Text", 28f, TextAlignmentOptions.Center, UiFactory.TextColor, true).SetText("Ragnarok RPG settings");

            var note = UiFactory.Place(UiFactory.Rect("Note", panel), new Vector2(0.5f, 1f), new Vector2(0f, -84f), new Vector2(864f, 70f));
            UiFactory.Image(note, new Color(1f, 0.75f, 0.3f, 0.12f));
            var noteText = UiFactory.Text(UiFactory.Stretch(UiFactory.Rect("Inset", note), 8f),
                "Text", 15f, TextAlignmentOptions.Center, UiFactory.TextColor, false);
            noteText.SetText("<color=" + ServerTagColor + "><b>SERVER</b></color> settings are server side: they " +
                "only apply to worlds you start or host (single player too). Joining someone else's server, " +
                "its own settings are used and yours change nothing there.\n" +
                "You can also change these any time in game: <b>Esc → Mod Settings</b> (server ones by admins only).");

            // The scrolling list of settings.
            const float listTop = 166f;
            // visibleH is also passed to BuildList, where it becomes the scrollbar height.
            var bottomY = 70f;
            var visibleH = 464f;
            var page = UiFactory.Place(UiFactory.Rect("Page", panel), new Vector2(0.5f, 1f),
                new Vector2(0f, -listTop), new Vector2(Width - 56f, visibleH));
            BuildList(page, visibleH);

            // Everything that explains a setting lives in one strip between the list and the buttons.
            var about = UiFactory.Place(UiFactory.Rect("About", panel), new Vector2(0.5f, 0f), new Vector2(0f, bottomY), new Vector2(Width - 56f, 108f));
            UiFactory.Image(about, UiFactory.SlotColor);
            _about = UiFactory.Text(UiFactory.Stretch(UiFactory.Rect("Inset", about), 12f),
                "Text", 15f, TextAlignmentOptions.TopLeft, UiFactory.TextColor, false);
            // Auto-sizing between 11 and 15 lets long texts such as RecommendedAbout shrink to fit
            // the fixed 108-tall strip.
            _about.enableAutoSizing = true;
            _about.fontSizeMin = 11f;
            _about.fontSizeMax = 15f;

            // The three buttons share y 14 and are spaced 240 apart: Close on the right, Reset all
            // in the centre and Recommended on the left.
            UiFactory.Button(UiFactory.Place(UiFactory.Rect("Close", panel), new Vector2(0.5f, 0f), new Vector2(240f, 14f), new Vector2(220f, RowHeight)),
                "Close", 18f, Close, true);
            var reset = UiFactory.Button(UiFactory.Place(UiFactory.Rect("ResetAll", panel), new Vector2(0.5f, 0f), new Vector2(0f, 14f), new Vector2(220f, RowHeight)),
                "Reset all to defaults", 16f, ResetAll, false);
            // The label is kept so that the two-click buttons can change their caption and colour
            // while armed.
            _resetText = reset.GetComponentInChildren<TextMeshProUGUI>(true);
            var recommended = UiFactory.Button(UiFactory.Place(UiFactory.Rect("Recommended", panel), new Vector2(0.5f, 0f), new Vector2(-240f, 14f), new Vector2(220f, RowHeight)),
                RecommendedLabel, 16f, ApplyRecommended, false);
            _recommendedText = recommended.GetComponentInChildren<TextMeshProUGUI>(true);

            // Hovering over the Recommended button shows what it changes, just as hovering over a
            // row describes its setting.
            var hint = recommended.gameObject.AddComponent<EventTrigger>();
            var hover = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            hover.callback.AddListener(_ => _about.SetText(RecommendedAbout));
            hint.triggers.Add(hover);
        }

        /// <summary>
        /// Stacks headings and rows top-down in a content rect pinned to the top-left, with y as
        /// the running offset. Each section adds 44 for its heading, 48 per row and 8 after the
        /// section. For example, a section with 3 settings takes 44 + 3×48 + 8 = 196 units. The
        /// final y becomes the content height, which sets how far the ScrollRect can scroll.
        /// </summary>
        private void BuildList(RectTransform page, float pageHeight)
        {
            var view = UiFactory.Rect("View", page);
            UiFactory.Stretch(view, 0f);
            // Keeps the right 14 units clear of the view, and the 6-wide scrollbar sits in that
            // gap at the page edge.
            view.offsetMax = new Vector2(-14f, 0f);
            UiFactory.Image(view, new Color(0f, 0f, 0f, 0f));
            // Clips rows that are scrolled outside the view.
            view.gameObject.AddComponent<RectMask2D>();

            var content = UiFactory.Rect("Content", view);
            content.anchorMin = content.anchorMax = content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;

            var y = 0f;
            // With the 864-wide page, rows are 864 − 6 − 8 = 850 wide.
            var rowWidth = page.sizeDelta.x - 6f - 8f;
            var stripe = false;
            foreach (var (section, heading, entries) in Grouped())
            {
                var head = UiFactory.Place(UiFactory.Rect("Head_" + section, content), new Vector2(0f, 1f), new Vector2(0f, -y), new Vector2(rowWidth, HeadHeight));
                UiFactory.Text(head, "Text", 20f, TextAlignmentOptions.BottomLeft, UiFactory.AccentColor, true).SetText(heading);
                y += 44f;
                foreach (var entry in entries)
                {
                    var row = UiFactory.Place(UiFactory.Rect("Row_" + entry.Definition.Key, content), new Vector2(0f, 1f), new Vector2(0f, -y), new Vector2(rowWidth, RowHeight));
                    // stripe flips before each row, so the first row gets true and rows alternate,
                    // with the flip carrying across sections.
                    BuildRow(row, entry, stripe = !stripe);
                    y += RowHeight + 2f;
                }
                y += 8f;  // gap between sections
            }
            content.sizeDelta = new Vector2(rowWidth, y);

            // Scrollbar.
            var barRoot = UiFactory.Place(UiFactory.Rect("Bar", page), new Vector2(1f, 1f), Vector2.zero, new Vector2(6f, pageHeight));
            UiFactory.Image(barRoot, new Color(1f, 1f, 1f, 0.06f));
            var handle = UiFactory.Stretch(UiFactory.Rect("Handle", UiFactory.Stretch(UiFactory.Rect("Area", barRoot), 0f)), 0f);
            var handleImg = UiFactory.Image(handle, UiFactory.AccentColor);
            var scrollbar = barRoot.gameObject.AddComponent<Scrollbar>();
            // Bottom-to-top matches ScrollRect's vertical position, where 1 is the top.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImg;

            var scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            // Wheel sensitivity is set to the row height.
            scroll.scrollSensitivity = RowHeight;
            scroll.verticalScrollbar = scrollbar;
            // Hides the bar whenever the content fits in the view.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        // Section order is the declared one (Sections), then anything a plugin added under its
        // own name.
        private static IEnumerable<(string Section, string Heading, List<ConfigEntryBase> Entries)> Grouped()
        {
            // Every entry in the file is listed except ModConfig.ApplyRecommended.
            var all = ModConfig.File.Select(kv => kv.Value).Where(e => e != ModConfig.ApplyRecommended).ToList();
            var order = Sections.Select(s => s.Key).ToList();
            // Sections missing from Sections get index int.MaxValue and so sort after the known
            // ones. OrderBy is stable, so those keep their first-seen order among themselves. For
            // example, a section "Extra" met before "Keys" is still placed after "Textures".
            foreach (var section in all.Select(e => e.Definition.Section).Distinct().OrderBy(s => order.IndexOf(s) < 0 ? int.MaxValue : order.IndexOf(s)))
            {
                // For an unknown section FirstOrDefault yields the default tuple, whose Title is
                // null, so the raw section key becomes the heading.
                var heading = Sections.FirstOrDefault(s => s.Key == section).Title ?? section;
                // Within a section, entries keep the order in which the file enumerates them.
                yield return (section, heading, all.Where(e => e.Definition.Section == section).ToList());
            }
        }

        /// <summary>
        /// odd picks the row shade. The row describes its entry on pointer enter and labels it,
        /// adding a SERVER tag for admin-only entries. It has a Default button shown only while the
        /// value differs from its default, and one control chosen by SettingType. Any type other
        /// than bool, int, float and KeyboardShortcut gets the text field.
        /// </summary>
        private void BuildRow(RectTransform row, ConfigEntryBase entry, bool odd)
        {
            UiFactory.Image(row, odd ? UiFactory.RowColor : new Color(1f, 1f, 1f, 0.02f));

            var trigger = row.gameObject.AddComponent<EventTrigger>();
            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ => Describe(entry));
            trigger.triggers.Add(enter);

            // The label is the row width less 490 wide, which leaves room for the 80-wide Default
            // button at -380 and the 360-wide control at -12.
            UiFactory.Text(UiFactory.Place(UiFactory.Rect("Label", row), new Vector2(0f, 0.5f), new Vector2(16f, 0f), new Vector2(row.sizeDelta.x - 490f, RowHeight)),
                "Text", 17f, TextAlignmentOptions.Left, UiFactory.TextColor, false)
                .SetText(DisplayName(entry) + (IsServer(entry) ? "  <size=12><color=" + ServerTagColor + "><b>SERVER</b></color></size>" : ""));

            var control = UiFactory.Place(UiFactory.Rect("Control", row), new Vector2(1f, 0.5f), new Vector2(-12f, 0f), new Vector2(360f, 38f));

            var defaultBtn = UiFactory.Button(UiFactory.Place(UiFactory.Rect("Default", row), new Vector2(1f, 0.5f), new Vector2(-380f, 0f), new Vector2(80f, 32f)),
                "Default", 13f, () => ResetOne(entry), false);
            _refresh.Add(() => defaultBtn.gameObject.SetActive(!IsDefault(entry)));

            var type = entry.SettingType;
            if (type == typeof(bool)) BoolControl(control, entry);
            else if (type == typeof(int) || type == typeof(float)) NumberControl(control, entry);
            else if (type == typeof(KeyboardShortcut)) KeyControl(control, entry);
            else TextControl(control, entry);
        }

        /// <summary>
        /// The button flips the value, then refreshes all rows so that the Default button's
        /// visibility follows. Its text starts empty and is filled by the refresh closure: On in
        /// the good colour, Off muted.
        /// </summary>
        private void BoolControl(RectTransform rt, ConfigEntryBase entry)
        {
            var toggle = UiFactory.Button(UiFactory.Place(UiFactory.Rect("Toggle", rt), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(140f, 38f)),
                "", 17f, () =>
                {
                    entry.BoxedValue = !(bool)entry.BoxedValue;
                    Describe(entry);
                    RefreshAll();
                }, false);
            var text = toggle.GetComponentInChildren<TextMeshProUGUI>(true);
            _refresh.Add(() =>
            {
                var on = (bool)entry.BoxedValue;
                text.SetText(on ? "On" : "Off");
                text.color = on ? UiFactory.GoodColor : UiFactory.MutedColor;
            });
        }

        /// <summary>
        /// Shows a value box with &lt; and &gt; buttons 98 units to either side. Floats show up to
        /// two decimals, so 1.5 shows as "1.5" and 2 as "2". Ints use ToString.
        /// </summary>
        private void NumberControl(RectTransform rt, ConfigEntryBase entry)
        {
            var value = UiFactory.Place(UiFactory.Rect("Value", rt), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(140f, 38f));
            UiFactory.Image(value, UiFactory.SlotColor);
            var text = UiFactory.Text(value, "Text", 17f, TextAlignmentOptions.Center, UiFactory.TextColor, true);
            UiFactory.Button(UiFactory.Place(UiFactory.Rect("Less", rt), new Vector2(0.5f, 0.5f), new Vector2(-98f, 0f), new Vector2(46f, 38f)),
                "<", 18f, () => Step(entry, -1), false);
            UiFactory.Button(UiFactory.Place(UiFactory.Rect("More", rt), new Vector2(0.5f, 0.5f), new Vector2(98f, 0f), new Vector2(46f, 38f)),
                ">", 18f, () => Step(entry, +1), false);
            _refresh.Add(() => text.SetText(entry.BoxedValue is float f ? f.ToString("0.##") : entry.BoxedValue.ToString()));
        }

        /// <summary>
        /// Ints move by 1 and are clamped to the range. Floats step by a size chosen from the range
        /// width: 0.1 up to a span of 2, 0.5 up to 20, and 1 above that. The result is then snapped
        /// to a multiple of the step and clamped. For example, with range 0–10 and value 1.3, the
        /// step is 0.5: 1.3 + 0.5 = 1.8, 1.8 / 0.5 = 3.6 rounds to 4, giving 2.0.
        /// </summary>
        private void Step(ConfigEntryBase entry, int dir)
        {
            var (min, max) = Range(entry);
            // The bounds come back as floats and are cast to int for the clamp.
            if (entry.BoxedValue is int i) entry.BoxedValue = Mathf.Clamp(i + dir, (int)min, (int)max);
            else
            {
                var span = max - min;
                var step = span <= 2 ? 0.1f : span <= 20 ? 0.5f : 1f;
                var next = Mathf.Round(((float)entry.BoxedValue + dir * step) / step) * step;
                entry.BoxedValue = Mathf.Clamp(next, min, max);
            }
            Describe(entry);
            RefreshAll();
        }

        /// <summary>
        /// Reads min and max from an int or float AcceptableValueRange. Any other constraint, or
        /// none, gives 0–1000, which then also bounds stepping and the range shown by Describe.
        /// </summary>
        private static (float Min, float Max) Range(ConfigEntryBase entry)
        {
            switch (entry.Description.AcceptableValues)
            {
                case AcceptableValueRange<int> i: return (i.MinValue, i.MaxValue);
                case AcceptableValueRange<float> f: return (f.MinValue, f.MaxValue);
            }
            return (0, 1000);
        }

        /// <summary>
        /// A click starts capture for this entry, and Update then hands input to Capture until a
        /// key is stored or Esc cancels. _modifierDown is cleared, so a modifier already held when
        /// capture starts counts only if it is pressed again.
        /// </summary>
        private void KeyControl(RectTransform rt, ConfigEntryBase entry)
        {
            var bind = UiFactory.Button(UiFactory.Place(UiFactory.Rect("Key", rt), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(240f, 38f)),
                "", 17f, () =>
                {
                    _capture = entry;
                    _modifierDown = KeyCode.None;
                    Describe(entry);
                    RefreshAll();
                }, false);
            var text = bind.GetComponentInChildren<TextMeshProUGUI>(true);
            _refresh.Add(() =>
            {
                // Identity, not value: only the entry being bound is capturing.
                var capturing = ReferenceEquals(_capture, entry);
                text.SetText(capturing ? "Press a key… (Esc: cancel)" : ModConfig.Label((KeyboardShortcut)entry.BoxedValue));
                text.color = capturing ? UiFactory.AccentColor : UiFactory.TextColor;
            });
        }

        /// <summary>
        /// Builds a TMP_InputField by hand: a masked text area inset by 8, non-wrapping text and a
        /// muted "(not set)" placeholder. The value is saved with surrounding whitespace trimmed
        /// when editing ends.
        /// </summary>
        private void TextControl(RectTransform rt, ConfigEntryBase entry)
        {
            var field = UiFactory.Place(UiFactory.Rect("Field", rt), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(340f, 38f));
            var bg = UiFactory.Image(field, UiFactory.SlotColor);
            var area = UiFactory.Rect("Area", field);
            UiFactory.Stretch(area, 8f);
            area.gameObject.AddComponent<RectMask2D>();
            var textComponent = UiFactory.Text(area, "Text", 15f, TextAlignmentOptions.Left, UiFactory.TextColor, false);
            textComponent.textWrappingMode = TextWrappingModes.NoWrap;
            var placeholder = UiFactory.Text(area, "Placeholder", 15f, TextAlignmentOptions.Left, UiFactory.MutedColor, false);
            placeholder.SetText("(not set)");

            var input = field.gameObject.AddComponent<TMP_InputField>();
            input.targetGraphic = bg;
            input.textViewport = area;
            input.textComponent = textComponent;
            input.placeholder = placeholder;
            input.onSelect.AddListener(_ => Describe(entry));
            input.onEndEdit.AddListener(v =>
            {
                entry.BoxedValue = v.Trim();
                RefreshAll();
            });
            // A focused field is skipped so that redraws caused by other rows do not overwrite
            // text being typed. A null value shows as an empty field.
            _refresh.Add(() => { if (!input.isFocused) input.SetTextWithoutNotify((string)entry.BoxedValue ?? ""); });
        }

        // Two clicks: the first arms, the second resets.
        private void ResetAll()
        {
            if (Time.unscaledTime > _resetArmedUntil)
            {
                // The arm window is 4 seconds of unscaled time, so it runs out even while game
                // time is paused or scaled.
                _resetArmedUntil = Time.unscaledTime + 4f;
                _resetText.SetText("Click again to reset all");
                _resetText.color = UiFactory.AccentColor;
                return;
            }
            _resetArmedUntil = -1f;
            _resetText.SetText("Reset all to defaults");
            _resetText.color = UiFactory.TextColor;
            foreach (var entry in ModConfig.File.Select(kv => kv.Value))
                entry.BoxedValue = entry.DefaultValue;
            _capture = null;
            Describe(null);
            RefreshAll();
        }

        // Two clicks as well: the first shows what changes, the second applies it.
        private void ApplyRecommended()
        {
            _about.SetText(RecommendedAbout);
            if (Time.unscaledTime > _recommendedArmedUntil)
            {
                _recommendedArmedUntil = Time.unscaledTime + 4f;
                _recommendedText.SetText("Click again to apply");
                _recommendedText.color = UiFactory.AccentColor;
                return;
            }
            _recommendedArmedUntil = -1f;
            _recommendedText.SetText(RecommendedLabel);
            _recommendedText.color = UiFactory.TextColor;
            var changed = RecommendedSettings.Apply();
            _capture = null;
            RefreshAll();
            _about.SetText(RecommendedAbout + "\n<color=#a59e8f>Applied: " + changed + " setting(s) changed.</color>");
        }

        /// <summary>
        /// Cancels capture only when this entry is the one being captured, so resetting another row
        /// leaves a pending bind alone.
        /// </summary>
        private void ResetOne(ConfigEntryBase entry)
        {
            entry.BoxedValue = entry.DefaultValue;
            if (ReferenceEquals(_capture, entry)) _capture = null;
            Describe(entry);
            RefreshAll();
        }

        /// <summary>
        /// The static Equals compares the boxed values through their own Equals, so two separately
        /// boxed 5s count as equal.
        /// </summary>
        private static bool IsDefault(ConfigEntryBase entry) => Equals(entry.BoxedValue, entry.DefaultValue);

        private void RefreshAll()
        {
            foreach (var r in _refresh) r();
        }

        /// <summary>
        /// With null it shows the prompt. Otherwise it shows the bold name, a server note for
        /// admin-only entries and, for numbers, the range and default, with the description on the
        /// next line. For example, an int range of 1–10 with default 3 adds "(1 – 10, default 3)".
        /// </summary>
        private void Describe(ConfigEntryBase entry)
        {
            if (entry == null)
            {
                _about.SetText("<color=#a59e8f>Point at a setting to read what it does.</color>");
                return;
            }
            var server = IsServer(entry)
                ? "  <color=" + ServerTagColor + ">(server side: applies to worlds you start or host, not on someone else's server)</color>"
                : "";
            var range = "";
            if (entry.SettingType == typeof(int) || entry.SettingType == typeof(float))
            {
                var (min, max) = Range(entry);
                range = "  <color=#a59e8f>(" + min.ToString("0.##") + " – " + max.ToString("0.##") + ", default " + entry.DefaultValue + ")</color>";
            }
            _about.SetText("<b>" + DisplayName(entry) + "</b>" + server + range + "\n" + entry.Description.Description);
        }

        /// <summary>
        /// Server side means an admin-only ConfigurationManagerAttributes among the description
        /// tags. With no tags it is false.
        /// </summary>
        private static bool IsServer(ConfigEntryBase entry)
        {
            return entry.Description.Tags != null &&
                entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly);
        }

        /// <summary>
        /// Uses Names first. Otherwise it inserts a space at each lower-to-upper boundary,
        /// lowercases the result and capitalises the first letter. For example, "AutoPickupRange"
        /// becomes "Auto pickup range", while a run of capitals is not split, so "HUDScale" gives
        /// "Hudscale".
        /// </summary>
        private static string DisplayName(ConfigEntryBase entry)
        {
            var key = entry.Definition.Key;
            if (Names.TryGetValue(key, out var n)) return n;
            // Split CamelCase into words.
            var s = Regex.Replace(key, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Expires each armed button once its 4 seconds pass and restores its caption, even without
        /// a second click. While a key is being captured, all input goes to Capture and pad
        /// navigation and Esc-to-close are skipped, so Esc then only cancels the bind.
        /// </summary>
        private void Update()
        {
            if (!IsOpen) return;
            // A value above 0 means armed, and -1 means idle.
            if (_resetArmedUntil > 0f && Time.unscaledTime > _resetArmedUntil)
            {
                _resetArmedUntil = -1f;
                _resetText.SetText("Reset all to defaults");
                _resetText.color = UiFactory.TextColor;
            }
            if (_recommendedArmedUntil > 0f && Time.unscaledTime > _recommendedArmedUntil)
            {
                _recommendedArmedUntil = -1f;
                _recommendedText.SetText(RecommendedLabel);
                _recommendedText.color = UiFactory.TextColor;
            }
            if (_capture != null)
            {
                Capture();
                return;
            }
            _pad.Update();
            if (Input.GetKeyDown(KeyCode.Escape)) Close();
        }

        // Keys other than modifiers make a bind. A modifier alone, pressed and released,
        // makes a bind of its own.
        private void Capture()
        {
            // Esc cancels capture for this frame. It is also left out of CaptureKeys, so it can
            // never be bound.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                _capture = null;
                RefreshAll();
                return;
            }
            // Any non-modifier key pressed this frame binds at once, with the modifiers held at
            // that moment. For example, holding LeftControl and pressing K gives K with
            // LeftControl.
            foreach (var key in CaptureKeys)
            {
                if (!Input.GetKeyDown(key)) continue;
                SetKey(new KeyboardShortcut(key, ModifierKeys.Where(Input.GetKey).ToArray()));
                return;
            }
            // The first modifier to go down is remembered. If it is released before any other key
            // is pressed, it is bound alone. A key pressed while it is held goes through the loop
            // above instead.
            foreach (var key in ModifierKeys)
            {
                if (Input.GetKeyDown(key) && _modifierDown == KeyCode.None) _modifierDown = key;
                else if (Input.GetKeyUp(key) && _modifierDown == key)
                {
                    SetKey(new KeyboardShortcut(key));
                    return;
                }
            }
        }

        /// <summary>
        /// _capture is cleared before the value is stored, so the refresh draws the row as a label
        /// again.
        /// </summary>
        private void SetKey(KeyboardShortcut shortcut)
        {
            var entry = _capture;
            _capture = null;
            entry.BoxedValue = shortcut;
            Describe(entry);
            RefreshAll();
        }

        /// <summary>
        /// Modifiers are kept out of CaptureKeys and handled on their own by Capture.
        /// </summary>
        private static readonly KeyCode[] ModifierKeys =
        {
            KeyCode.LeftAlt, KeyCode.RightAlt, KeyCode.LeftControl, KeyCode.RightControl,
            KeyCode.LeftShift, KeyCode.RightShift
        };
        /// <summary>
        /// Every KeyCode except None, Escape, Mouse0, Mouse1, the modifiers and any code whose name
        /// starts with "Joystick". Distinct keeps each value once even when several names share it.
        /// </summary>
        private static readonly KeyCode[] CaptureKeys = ((KeyCode[])Enum.GetValues(typeof(KeyCode)))
            .Where(k => k != KeyCode.None && k != KeyCode.Escape && k != KeyCode.Mouse0 && k != KeyCode.Mouse1
                        && !ModifierKeys.Contains(k) && !k.ToString().StartsWith("Joystick"))
            .Distinct().ToArray();
    }
}
