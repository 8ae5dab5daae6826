/*
 * Builds a screen-space overlay window and shows it on demand. Open creates the hosting GameObject
 * on first use, keeps it across scene loads, shows the canvas and blocks game input. Close hides
 * the canvas and releases input. While the window is open, Update refreshes it at most every half
 * second. Refresh either writes titled sections from StatusText into three scrolling columns, or
 * pushes the cards from StatusText.AllJobs, by index, into the card views made in Build. ShowTab
 * swaps the pages and zeroes the refresh timer so the next frame redraws the page now in front.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RagnarokJobs.Jobs;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ColorBlock = UnityEngine.UI.ColorBlock;
using Object = UnityEngine.Object;

namespace RagnarokJobs.Ui
{
    /// <summary>
    /// The player's status in one window: the header carries the current job's icon, the Status tab shows
    /// the character, the vitals, what is inherited, the attack, magic and defense figures, and the passives
    /// and active effects; the Jobs tab shows a card for every first and second job.
    /// </summary>
    public class StatusWindow : MonoBehaviour
    {
        /// <summary>
        /// The one instance behind every static member; null until the first Open and again after
        /// Destroy.
        /// </summary>
        private static StatusWindow _instance;
        private GameObject _canvasRoot;
        private PadNav _pad;
        private RectTransform _statusPage;
        private RectTransform _jobsPage;
        /// <summary>
        /// One text block per status column, filled by Refresh from left to right.
        /// </summary>
        private readonly TextMeshProUGUI[] _columns = new TextMeshProUGUI[3];
        /// <summary>
        /// Card views in build order, first-job cards then second-job cards; Refresh matches them
        /// by index against the same order.
        /// </summary>
        private readonly List<CardView> _cards = new List<CardView>();
        private TabView _statusTab;
        private TabView _jobsTab;
        private bool _showJobs;
        /// <summary>
        /// Time.time at which the next refresh is due; zero forces a refresh on the next Update,
        /// since Time.time is never below it.
        /// </summary>
        private float _nextRefresh;
        private Image _emblem;

        /// <summary>
        /// True only once built and with the canvas child active; the host GameObject stays active,
        /// so Update keeps running while the window is hidden.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvasRoot.activeSelf;
        /// <summary>
        /// Looked up by its child name "Panel" under the canvas; null before the first Open.
        /// </summary>
        public static RectTransform Panel => _instance == null
            ? null : _instance._canvasRoot.transform.Find("Panel") as RectTransform;

        public static void Toggle()
        {
            if (IsOpen) Close(); else Open();
        }

        /// <summary>
        /// Does nothing without a local player, so the first build always has a player to read on
        /// its first refresh.
        /// </summary>
        public static void Open()
        {
            if (Player.m_localPlayer == null) return;
            // Runs before the build and before this canvas is shown.
            Windows.CloseAll();
            if (_instance == null)
            {
                GameObject go = new GameObject("RagnarokJobs_StatusWindow");
                // Keeps the built window across scene loads, so Build runs once per instance
                // rather than once per scene.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<StatusWindow>();
                _instance.Build();
            }
            _instance._canvasRoot.SetActive(true);
            Jotunn.Managers.GUIManager.BlockInput(true);
            // Forces Update to refresh on the next frame instead of showing stale text.
            _instance._nextRefresh = 0f;
        }

        public static void Close()
        {
            // The guard keeps BlockInput(false) from being sent for a window that is already
            // hidden.
            if (!IsOpen) return;
            _instance._canvasRoot.SetActive(false);
            Jotunn.Managers.GUIManager.BlockInput(false);
        }

        /// <summary>
        /// Closes first so the input block is released, then drops the instance so a later Open
        /// builds a fresh window.
        /// </summary>
        public static void Destroy()
        {
            if (_instance == null) return;
            Close();
            Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        private void Update()
        {
            // Gamepad navigation is polled only while the window is open, before the player check
            // can close it.
            if (IsOpen) _pad.Update();
            if (!IsOpen) return;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Close();
                return;
            }
            // Throttles refreshes: one at t=10.0 sets the next for 10.5, and frames in between
            // return here.
            if (Time.time < _nextRefresh) return;
            _nextRefresh = Time.time + 0.5f;
            Refresh(player);
        }

        private void Build()
        {
            // The canvas is a child of this component's GameObject, so hiding it leaves this
            // component, and its Update, running.
            _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
            _canvasRoot.transform.SetParent(transform, false);
            // The gamepad helper works within the canvas root and gets Close as its callback.
            _pad = new PadNav((RectTransform)_canvasRoot.transform, Close);

            Canvas canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 120 decides how this overlay stacks against other overlay canvases.
            canvas.sortingOrder = 120;
            CanvasScaler scaler = _canvasRoot.AddComponent<CanvasScaler>();
            // Scales from a 1920x1080 reference, weighting width and height equally, so every size
            // below is in reference pixels.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            scaler.referencePixelsPerUnit = Integration.SeneaLBridge.PixelsPerUnit;
            _canvasRoot.AddComponent<GraphicRaycaster>();

            // The panel is centered and measures 1380x860.
            RectTransform panel = UiFactory.Place(UiFactory.Rect("Panel", _canvasRoot.transform),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1380f, 860f));
            UiFactory.Image(panel, UiFactory.PanelColor, ThemePart.Popup);

            // The header's icon: the icon of the player's current job.
            _emblem = ModIcons.Emblem(UiFactory.Place(UiFactory.Rect("Emblem", panel),
                new Vector2(0f, 1f), new Vector2(24f, -14f), new Vector2(52f, 52f)));

            TextMeshProUGUI title = UiFactory.Text(UiFactory.Place(UiFactory.Rect("Title", panel),
                new Vector2(0f, 1f), new Vector2(86f, -20f), new Vector2(300f, 40f)),
                "Text", 24f, TextAlignmentOptions.MidlineLeft, UiFactory.TextColor);
            // The title also shows the label of the key bound to this window, in a smaller muted
            // color.
            title.SetText("Status  <size=70%><color=#A39E8F>" + ModConfig.Label(ModConfig.StatusWindowKey.Value) + "</color></size>");

            UiFactory.Image(UiFactory.Place(UiFactory.Rect("TabRule", panel),
                new Vector2(0f, 1f), new Vector2(28f, -112f), new Vector2(1324f, 1f)), new Color(1f, 1f, 1f, 0.10f));
            // The tabs are 140 wide and sit 148 apart, leaving an 8-pixel gap between them.
            _statusTab = BuildTab(panel, "Status", new Vector2(28f, -72f), () => ShowTab(false));
            _jobsTab = BuildTab(panel, "Jobs", new Vector2(176f, -72f), () => ShowTab(true));

            UiFactory.Button(UiFactory.Place(UiFactory.Rect("Close", panel),
                new Vector2(1f, 1f), new Vector2(-18f, -18f), new Vector2(40f, 40f)),
                "X", 20f, Close);

            // Pages start 124 below the panel's top, so 860 - 124 - 712 leaves a 24-pixel margin
            // at the bottom.
            float pageHeight = 712f;

            _statusPage = UiFactory.Place(UiFactory.Rect("StatusPage", panel),
                new Vector2(0f, 1f), new Vector2(28f, -124f), new Vector2(1324f, pageHeight));
            for (int i = 0; i < _columns.Length; i++)
            {
                // Columns step 444 and are 424 wide, a 20-pixel gap; all three span 2*444 + 424 =
                // 1312 of the page's 1324.
                RectTransform column = UiFactory.Place(UiFactory.Rect("Column" + i, _statusPage),
                    new Vector2(0f, 1f), new Vector2(i * 444f, 0f), new Vector2(424f, pageHeight));
                UiFactory.Image(column, UiFactory.RowColor);
                _columns[i] = ScrollingText(column, 424f, pageHeight);
            }

            _jobsPage = UiFactory.Place(UiFactory.Rect("JobsPage", panel),
                new Vector2(0f, 1f), new Vector2(28f, -124f), new Vector2(1324f, pageHeight));
            // Three 422-wide cards with two 20-pixel gaps span 1306 pixels.
            BuildJobsPage(_jobsPage, 422f, 20f, pageHeight);

            // The Status tab is in front by default; the canvas starts hidden until Open activates
            // it.
            ShowTab(false);
            _canvasRoot.SetActive(false);
        }

        // All the jobs at once: a heading and a grid of cards for the first jobs, then the same for the
        // second jobs, in a scrolling view.
        private void BuildJobsPage(RectTransform page, float cardWidth, float gap, float pageHeight)
        {
            RectTransform view = UiFactory.Stretch(UiFactory.Rect("View", page), 0f);
            // Pulls the view in 14 pixels on the right to leave room for the 6-pixel scrollbar.
            view.offsetMax = new Vector2(-14f, 0f);
            UiFactory.Image(view, new Color(0, 0, 0, 0));
            // Clips cards that have scrolled outside the view.
            view.gameObject.AddComponent<RectMask2D>();

            RectTransform content = UiFactory.Rect("Content", view);
            // Top-left anchor and pivot let y grow downwards as negative positions from the top.
            content.anchorMin = content.anchorMax = content.pivot = new Vector2(0f, 1f);
            content.anchoredPosition = Vector2.zero;
            // A running cursor shared by Heading and Row, advanced past each block they place.
            float y = 0f;

            void Heading(string text, string note)
            {
                UiFactory.Text(UiFactory.Place(UiFactory.Rect("Head", content),
                    new Vector2(0f, 1f), new Vector2(0f, -y), new Vector2(3f * cardWidth + 2f * gap, 38f)),
                    "Text", 20f, TextAlignmentOptions.BaselineLeft, UiFactory.TextColor)
                    .SetText("<color=#FFC060>" + text + "</color>  <size=70%><color=#A39E8F>" + note + "</color></size>");
                y += 46f;
            }

            void Row(int count)
            {
                for (int i = 0; i < count; i++)
                    _cards.Add(BuildCard(content, new Vector2((i % 3) * (cardWidth + gap), -y - (i / 3) * 172f), new Vector2(cardWidth, 158f)));
                // (count+2)/3 rounds the row count up, so 7 cards take 3 rows and advance y by
                // 516.
                y += ((count + 2) / 3) * 172f;
            }

            Heading("1st jobs", string.Format("from Novice Lv {0}, at Freya's Job Altar (after Eikthyr)", 10));
            Row(StatusText.FirstJobs.Length);
            Heading("2nd jobs", string.Format("from the 1st job's Lv {0}, at the Valkyrie (after Moder)", 40));
            Row(StatusText.FirstJobs.Length);
            // The content's final size gives the scroll view its extent; y is now the full height
            // of both grids.
            content.sizeDelta = new Vector2(3f * cardWidth + 2f * gap, y);

            RectTransform bar = UiFactory.Place(UiFactory.Rect("Bar", page),
                new Vector2(1f, 1f), Vector2.zero, new Vector2(6f, pageHeight));
            UiFactory.Image(bar, new Color(1f, 1f, 1f, 0.06f));
            RectTransform area = UiFactory.Stretch(UiFactory.Rect("Area", bar), 0f);
            RectTransform handle = UiFactory.Stretch(UiFactory.Rect("Handle", area), 0f);
            Image handleImage = UiFactory.Image(handle, UiFactory.AccentColor);
            Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;

            ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = content;
            scroll.horizontal = false;
            // Clamped movement stops scrolling at the content's top and bottom with no overshoot.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 79f;
            scroll.verticalScrollbar = scrollbar;
            // The scrollbar hides itself when the content fits inside the view.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        // Shows one page and marks its tab as the one in front.
        private void ShowTab(bool jobs)
        {
            // Refresh reads this to decide which page to fill.
            _showJobs = jobs;
            _statusPage.gameObject.SetActive(!jobs);
            _jobsPage.gameObject.SetActive(jobs);
            _statusTab.Set(!jobs);
            _jobsTab.Set(jobs);
            // Redraws the newly shown page on the next Update.
            _nextRefresh = 0f;
        }

        /// <summary>
        /// One tab's label and underline, both switched by Set.
        /// </summary>
        private sealed class TabView
        {
            public TextMeshProUGUI Label;
            public RectTransform Underline;

            public void Set(bool on)
            {
                // The tab in front has the accent color and an underline; the other is muted
                // without one.
                Label.color = on ? UiFactory.AccentColor : UiFactory.MutedColor;
                Underline.gameObject.SetActive(on);
            }
        }

        private static TabView BuildTab(RectTransform panel, string label, Vector2 position, Action onClick)
        {
            RectTransform rect = UiFactory.Place(UiFactory.Rect("Tab" + label, panel),
                new Vector2(0f, 1f), position, new Vector2(140f, 40f));
            // A fully transparent image gives the button a graphic to tint and a surface that
            // receives clicks.
            Image image = UiFactory.Image(rect, new Color(1f, 1f, 1f, 0f));
            Button button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            ColorBlock colors = button.colors;
            colors.normalColor = new Color(1f, 1f, 1f, 0f);
            colors.highlightedColor = new Color(1f, 1f, 1f, 0.06f);
            colors.pressedColor = new Color(1f, 1f, 1f, 0.10f);
            // Selected uses the normal color, so a clicked tab shows no tint left over from being
            // selected.
            colors.selectedColor = colors.normalColor;
            colors.colorMultiplier = 1f;
            button.colors = colors;
            button.onClick.AddListener(() => onClick());

            TabView result = new TabView
            {
                Label = UiFactory.Text(rect, "Label", 20f, TextAlignmentOptions.Center, UiFactory.MutedColor)
            };
            result.Label.SetText(label);
            // The underline is 96x3, centered on the tab's bottom edge.
            result.Underline = UiFactory.Place(UiFactory.Rect("Underline", rect),
                new Vector2(0.5f, 0f), new Vector2(0f, 0f), new Vector2(96f, 3f));
            UiFactory.Image(result.Underline, UiFactory.AccentColor);
            return result;
        }

        // A job's card: its icon and name, its state, a level bar with the locked part shaded, an
        // experience bar, and a line of information.
        private sealed class CardView
        {
            public RectTransform Root;
            public Image Background;
            public Image Icon;
            public TextMeshProUGUI Name;
            public TextMeshProUGUI State;
            public TextMeshProUGUI Level;
            public TextMeshProUGUI Exp;
            public TextMeshProUGUI Info;
            public RectTransform LevelBar;
            public RectTransform LevelFill;
            public RectTransform LevelLocked;
            public RectTransform ExpBar;
            public RectTransform ExpFill;
            /// <summary>
            /// Two markers on the level bar, for levels 30 and 40, placed by ShowCard.
            /// </summary>
            public RectTransform[] Ticks;
        }

        private static CardView BuildCard(RectTransform panel, Vector2 position, Vector2 size)
        {
            CardView view = new CardView { Root = UiFactory.Place(UiFactory.Rect("Card", panel),
                new Vector2(0f, 1f), position, size) };
            view.Background = UiFactory.Image(view.Root, UiFactory.RowColor, ThemePart.TabFrame);

            // The width left of the icon column: card width minus 88 on the left and 14 on the
            // right, so 422 gives 320.
            float inner = size.x - 88f - 14f;
            view.Icon = ModIcons.Emblem(UiFactory.Place(UiFactory.Rect("Icon", view.Root),
                new Vector2(0f, 1f), new Vector2(14f, -14f), new Vector2(60f, 60f)));
            view.Name = UiFactory.Text(UiFactory.Place(UiFactory.Rect("Name", view.Root),
                new Vector2(0f, 1f), new Vector2(88f, -12f), new Vector2(inner * 0.62f, 26f)),
                "Text", 21f, TextAlignmentOptions.MidlineLeft, UiFactory.TextColor);
            view.State = UiFactory.Text(UiFactory.Place(UiFactory.Rect("State", view.Root),
                new Vector2(1f, 1f), new Vector2(-14f, -12f), new Vector2(inner * 0.40f, 26f)),
                "Text", 14f, TextAlignmentOptions.MidlineRight, UiFactory.MutedColor, false);

            view.LevelBar = UiFactory.Place(UiFactory.Rect("LevelBar", view.Root),
                new Vector2(0f, 1f), new Vector2(88f, -46f), new Vector2(inner, 20f));
            UiFactory.Image(view.LevelBar, UiFactory.SlotColor);
            view.LevelFill = Fill(view.LevelBar, "Fill", UiFactory.AccentColor);
            // Made after the fill, so the shaded locked part is drawn over it.
            view.LevelLocked = Fill(view.LevelBar, "Locked", new Color(0f, 0f, 0f, 0.50f));
            view.Ticks = new RectTransform[2];
            for (int i = 0; i < view.Ticks.Length; i++)
            {
                view.Ticks[i] = UiFactory.Rect("Tick" + i, view.LevelBar);
                view.Ticks[i].pivot = new Vector2(0.5f, 0.5f);
                // Two pixels wide with zero extra height, so once ShowCard sets anchors spanning
                // the bar vertically the tick fills its height.
                view.Ticks[i].sizeDelta = new Vector2(2f, 0f);
                UiFactory.Image(view.Ticks[i], new Color(1f, 1f, 1f, 0.35f));
            }
            // The label stretches over the whole bar and, made last, is drawn over the fill, the
            // shading and the ticks.
            view.Level = UiFactory.Text(UiFactory.Stretch(UiFactory.Rect("Label", view.LevelBar), 0f),
                "Text", 14f, TextAlignmentOptions.Center, UiFactory.TextColor, true);

            view.ExpBar = UiFactory.Place(UiFactory.Rect("ExpBar", view.Root),
                new Vector2(0f, 1f), new Vector2(88f, -72f), new Vector2(inner, 6f));
            UiFactory.Image(view.ExpBar, UiFactory.SlotColor);
            view.ExpFill = Fill(view.ExpBar, "Fill", UiFactory.GoodColor);
            view.Exp = UiFactory.Text(UiFactory.Place(UiFactory.Rect("Exp", view.Root),
                new Vector2(0f, 1f), new Vector2(88f, -80f), new Vector2(inner, 20f)),
                "Text", 13.5f, TextAlignmentOptions.MidlineLeft, UiFactory.TextColor, false);

            UiFactory.Image(UiFactory.Place(UiFactory.Rect("Rule", view.Root),
                new Vector2(0f, 1f), new Vector2(14f, -106f), new Vector2(size.x - 28f, 1f)), new Color(1f, 1f, 1f, 0.08f));
            view.Info = UiFactory.Text(UiFactory.Place(UiFactory.Rect("Info", view.Root),
                new Vector2(0f, 1f), new Vector2(14f, -112f), new Vector2(size.x - 28f, 40f)),
                "Text", 14f, TextAlignmentOptions.TopLeft, UiFactory.MutedColor, false);
            view.Info.lineSpacing = 4f;
            // Info text longer than its 40-pixel box ends in an ellipsis.
            view.Info.overflowMode = TextOverflowModes.Ellipsis;
            return view;
        }

        /// <summary>
        /// A child stretched over the whole bar; SetSpan later narrows it through its anchors.
        /// </summary>
        private static RectTransform Fill(RectTransform bar, string name, Color color)
        {
            RectTransform fill = UiFactory.Stretch(UiFactory.Rect(name, bar), 0f);
            UiFactory.Image(fill, color);
            return fill;
        }

        /// <summary>
        /// Spans the part between two fractions of the parent's width, clamped to 0..1, and hides
        /// it when empty: (0, 0.25) covers the left quarter, while (1, 1) is hidden.
        /// </summary>
        private static void SetSpan(RectTransform rt, float from, float to)
        {
            rt.anchorMin = new Vector2(Mathf.Clamp01(from), 0f);
            rt.anchorMax = new Vector2(Mathf.Clamp01(to), 1f);
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            rt.gameObject.SetActive(to > from);
        }

        private static void ShowCard(CardView view, StatusText.JobCard card)
        {
            // A null card hides its view; Refresh passes null to cards with no job left to show.
            view.Root.gameObject.SetActive(card != null);
            if (card == null) return;
            // The player's current job gets the highlighted frame and row color.
            UiFactory.SetPart(view.Background, card.Current ? ThemePart.Tab : ThemePart.TabFrame,
                card.Current ? UiFactory.RowOnColor : UiFactory.RowColor);
            // A job never reached is greyed out, not hidden - the goal stays in sight.
            ModIcons.Show(view.Icon, ModIcons.Job(card.Job));
            // Level 0 is read as not started: the icon is drawn at 35% opacity and the name muted.
            view.Icon.color = card.Level == 0 ? new Color(1f, 1f, 1f, 0.35f) : Color.white;
            view.Name.SetText(card.Name);
            view.Name.color = card.Level == 0 ? UiFactory.MutedColor : UiFactory.TextColor;
            view.State.SetText(card.State ?? "");
            view.Info.SetText(card.Info ?? "");

            // The experience bar appears only once the job has a level.
            view.ExpBar.gameObject.SetActive(card.Level > 0);
            // A floor of 1 keeps the divisions below finite when Max is zero or negative.
            int max = Mathf.Max(1, card.Max);
            SetSpan(view.LevelFill, 0f, (float)card.Level / max);
            // Shades from the cap to the end: Max 50 and Cap 40 shade from 0.8 to 1.
            SetSpan(view.LevelLocked, (float)card.Cap / max, 1f);
            for (int i = 0; i < view.Ticks.Length; i++)
            {
                int level = 30 + 10 * i;
                // A tick is shown only when Max exceeds its level: Max 50 puts ticks at 0.6 and
                // 0.8, Max 40 shows only the one for 30, at 0.75.
                bool shown = card.Max > level;
                view.Ticks[i].gameObject.SetActive(shown);
                if (shown)
                {
                    view.Ticks[i].anchorMin = new Vector2((float)level / max, 0f);
                    view.Ticks[i].anchorMax = new Vector2((float)level / max, 1f);
                    view.Ticks[i].anchoredPosition = Vector2.zero;
                }
            }
            // Level 0 reads "Locked" for a second job and "Not started" otherwise; a cap below the
            // maximum adds it in smaller type.
            view.Level.SetText(card.Level == 0
                ? "<alpha=#99>" + (JobInfo.IsSecondJob(card.Job) ? "Locked" : "Not started")
                : card.Cap < card.Max
                    ? string.Format("Lv {0} / {1}  <size=80%><alpha=#99>cap {2}", card.Level, card.Max, card.Cap)
                    : string.Format("Lv {0} / {1}", card.Level, card.Max));
            // Exp is taken as a fraction of the bar, clamped to 0..1 by SetSpan.
            SetSpan(view.ExpFill, 0f, card.Exp);
            view.Exp.SetText(card.ExpText ?? "");
        }

        /// <summary>
        /// A block of text that scrolls - mouse wheel or scrollbar - and stops at its own top and bottom.
        /// The content's height follows the text through <see cref="ContentHeight"/>.
        /// </summary>
        private static TextMeshProUGUI ScrollingText(RectTransform column, float width, float height)
        {
            // Inset 14 on every side, then 24 on the right for the scrollbar.
            RectTransform view = UiFactory.Stretch(UiFactory.Rect("View", column), 14f);
            view.offsetMax = new Vector2(-24f, -14f);
            UiFactory.Image(view, new Color(0, 0, 0, 0));
            view.gameObject.AddComponent<RectMask2D>();

            RectTransform content = UiFactory.Rect("Content", view);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            // Starts as tall as the view, 712 - 28 = 684; ContentHeight corrects it to the text's
            // height afterwards.
            content.sizeDelta = new Vector2(0f, height - 28f);

            TextMeshProUGUI text = UiFactory.Text(content, "Text", 16f, TextAlignmentOptions.TopLeft, UiFactory.TextColor, false);
            text.lineSpacing = 6f;
            // Overflow keeps long text from being cut, while the size fitter below sets the text's
            // height to its preferred height.
            text.overflowMode = TextOverflowModes.Overflow;
            RectTransform trect = (RectTransform)text.transform;
            trect.anchorMin = new Vector2(0f, 1f);
            trect.anchorMax = new Vector2(1f, 1f);
            trect.pivot = new Vector2(0.5f, 1f);
            trect.anchoredPosition = Vector2.zero;
            trect.sizeDelta = new Vector2(0f, 0f);
            text.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            RectTransform bar = UiFactory.Place(UiFactory.Rect("Bar", column),
                new Vector2(1f, 1f), new Vector2(-8f, -14f), new Vector2(6f, height - 28f));
            // Re-pins the bar by its top-right corner, 14 pixels in from the column's corner.
            bar.pivot = new Vector2(1f, 1f);
            bar.anchoredPosition = new Vector2(-14f, -14f);
            UiFactory.Image(bar, new Color(1f, 1f, 1f, 0.06f));
            RectTransform area = UiFactory.Stretch(UiFactory.Rect("Area", bar), 0f);
            RectTransform handle = UiFactory.Stretch(UiFactory.Rect("Handle", area), 0f);
            Image handleImage = UiFactory.Image(handle, UiFactory.AccentColor);
            Scrollbar scrollbar = bar.gameObject.AddComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handle;
            scrollbar.targetGraphic = handleImage;

            ScrollRect scroll = view.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = view;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;
            scroll.verticalScrollbar = scrollbar;
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            // The text's own rect drives the height of the content that scrolls.
            text.gameObject.AddComponent<ContentHeight>().Target = content;
            return text;
        }

        /// <summary>
        /// Keeps the content as tall as its text, and never shorter than the view that holds it.
        /// </summary>
        private class ContentHeight : MonoBehaviour
        {
            public RectTransform Target;

            private void LateUpdate()
            {
                float textHeight = ((RectTransform)transform).rect.height;
                RectTransform viewport = (RectTransform)Target.parent;
                // The content is never shorter than the view, so short text leaves no room to
                // scroll: text 300 high in a 684 view gives 684, text 900 high gives 900 and 216
                // of scrolling.
                float want = Mathf.Max(textHeight, viewport.rect.height);
                // Writes only on a real change, so a steady height is not reassigned every frame.
                if (!Mathf.Approximately(Target.sizeDelta.y, want)) Target.sizeDelta = new Vector2(Target.sizeDelta.x, want);
            }
        }

        private void Refresh(Player p)
        {
            // The header shows the icon of the player's current job.
            ModIcons.Show(_emblem, ModIcons.Job(JobData.GetJob(p)));
            if (_showJobs)
            {
                (List<StatusText.JobCard> first, List<StatusText.JobCard> second) = StatusText.AllJobs(p);
                // First jobs, then second jobs, the same order in which BuildJobsPage made the
                // card views.
                List<StatusText.JobCard> cards = new List<StatusText.JobCard>(first);
                cards.AddRange(second);
                for (int i = 0; i < _cards.Count; i++)
                    ShowCard(_cards[i], i < cards.Count ? cards[i] : null);
                return;
            }
            // Each column is rewritten in full; StatusText sections that return null drop out
            // through Sections.
            _columns[0].SetText(Sections(("Character", StatusText.Character(p)),
                ("Vitals", StatusText.Vitals(p)),
                ("Inherited", StatusText.Inherited(p))));
            _columns[1].SetText(Sections(("Attack", StatusText.Attack(p)),
                ("Magic", StatusText.Magic(p))));
            _columns[2].SetText(Sections(("Defense", StatusText.Defense(p)),
                ("Passives and effects", StatusText.Effects(p))));
        }

        /// <summary>
        /// Joins titled sections with one newline between them; a null body drops its title too.
        /// ("A", "x"), ("B", null), ("C", "y") gives heading A, x, then heading C, y.
        /// </summary>
        private static string Sections(params (string title, string body)[] sections)
        {
            StringBuilder sb = new StringBuilder();
            foreach ((string title, string body) in sections)
            {
                if (body == null) continue;
                if (sb.Length > 0) sb.Append('\n');
                sb.Append("<b><size=115%><color=#FFC060>").Append(title).Append("</color></size></b>\n").Append(body);
            }
            return sb.ToString();
        }
    }
}
