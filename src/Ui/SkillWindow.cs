/*
 * Builds and runs the in-game skill window: a scrollable list of skills and buff macros, a detail
 * pane with learn and lower buttons, and an editable 8-slot skill bar split into stacks. The
 * window is a single lazily created MonoBehaviour reached through static Open, Close, Toggle and
 * Destroy. Refresh is the one rebuild path: it recomputes the change signature and then redraws
 * the header, list, stack buttons, slots, detail pane and hint in that order. Every action
 * (learning, clicking or dragging slots, macro edits, reset) changes player data through
 * SkillData, SkillBar or BuffMacro and then calls Refresh. Update polls every half second and
 * rebuilds only when the signature changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using RagnarokJobs.Jobs;
using RagnarokJobs.SkillSystem;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RagnarokJobs.Ui
{
/// <summary>
/// A persistent overlay window with a single live instance held in a static field, so callers use
/// the static members rather than the component itself.
/// </summary>
public class SkillWindow : MonoBehaviour
{
    /// <summary>
    /// Null until the first Open; Destroy sets it back to null so the next Open builds a fresh
    /// window.
    /// </summary>
    private static SkillWindow _instance;
    /// <summary>
    /// Layout sizes in canvas units. A list row advances y by RowHeight + RowGap (36) and a section
    /// header by HeaderHeight + RowGap (28).
    /// </summary>
    private const float RowHeight = 34;
    private const float HeaderHeight = 26;
    private const float RowGap = 2;
    /// <summary>
    /// The list content is never shorter than ListHeight, so a short list still fills the 680×680
    /// viewport.
    /// </summary>
    private const float ListWidth = 680, ListHeight = 680;

    /// <summary>
    /// Root of the whole UI; its active flag is what IsOpen reports.
    /// </summary>
    private GameObject _canvasRoot;
    /// <summary>
    /// Gamepad navigation, fed the close action and the bar slots as targets; updated each frame
    /// while the window is open.
    /// </summary>
    private PadNav _pad;
    private RectTransform _list;
    private ScrollRect _scroll;
    private TextMeshProUGUI _header, _detail;
    private Button _learnButton, _unlearnButton, _resetButton;
    private TextMeshProUGUI _resetLabel;
    /// <summary>
    /// Unscaled time until which a second click confirms the reset; 0 means not armed.
    /// </summary>
    private float _resetArmedUntil;                           // click twice to reset skill points
    private TextMeshProUGUI _learnReason;
    private TextMeshProUGUI _hint;
    /// <summary>
    /// Parent of the stack-selector buttons, emptied and refilled by BuildStacks.
    /// </summary>
    private RectTransform _stackRow;
    private RectTransform _ghost;                             // drag preview
    private Image _ghostIcon;
    private TextMeshProUGUI _ghostAbbrev;
    private bool _dragging;                                   // a row drag is in progress
    private SkillDef _dragDef;
    /// <summary>
    /// Bar slot the drag started from, or -1 when the drag started from a list row.
    /// </summary>
    private int _dragFromSlot = -1;
    /// <summary>
    /// Set by DropOnSlot so EndDrag can tell a drop on a slot from a release elsewhere.
    /// </summary>
    private bool _dropped;
    /// <summary>
    /// Id of the selected skill or macro; it drives the detail pane, the row highlight and what a
    /// slot click assigns.
    /// </summary>
    private string _selectedId;
    /// <summary>
    /// 1-based stack whose 8 slots the bar currently shows and edits; Refresh clamps it to
    /// SkillBar.Stacks.
    /// </summary>
    private int _editStack = 1;
    /// <summary>
    /// Last value from Signature; Update compares against it to decide whether a full Refresh is
    /// needed.
    /// </summary>
    private string _signature;
    /// <summary>
    /// Time.time at which Update next checks the signature, giving at most one check every 0.5 s.
    /// </summary>
    private float _nextHeader;
    /// <summary>
    /// Whether the gamepad hint is currently shown; Update compares it with the live gamepad state
    /// and redraws the hint when they differ.
    /// </summary>
    private bool _padHint;
    /// <summary>
    /// One entry per bar slot, in slot order, holding the graphics UpdateSlots repaints.
    /// </summary>
    private readonly List<(Image bg, Image icon, TextMeshProUGUI abbrev)> _slots = new List<(Image, Image, TextMeshProUGUI)>();
    /// <summary>
    /// The two macro buttons; their meaning depends on the selection (see UpdateMacroButtons).
    /// </summary>
    private readonly Button[] _macroButtons = new Button[2];
    private readonly TextMeshProUGUI[] _macroLabels = new TextMeshProUGUI[2];

    public static bool IsOpen => _instance != null && _instance._canvasRoot.activeSelf;
    /// <summary>
    /// Looks the panel up by the name "Panel" given in Build; null until the window has been
    /// created.
    /// </summary>
    public static RectTransform Panel => _instance == null ? null : (RectTransform) _instance._canvasRoot.transform.Find("Panel");

    public static void Toggle()
    {
        if (IsOpen) Close();
        else Open();
    }

    /// <summary>
    /// Does nothing without a local player. Other windows are closed first, the window is built on
    /// first use, game input is blocked while it is shown, and a full Refresh shows current data
    /// right away.
    /// </summary>
    public static void Open()
    {
        if (Player.m_localPlayer == null) return;
        Windows.CloseAll();
        if (_instance == null) Create();
        _instance._canvasRoot.SetActive(true);
        GUIManager.BlockInput(true);
        _instance._signature = null;
        _instance.Refresh();
    }

    /// <summary>
    /// Cancels any drag in progress before hiding, so the ghost is not left visible and no drag
    /// state carries over to the next opening.
    /// </summary>
    public static void Close()
    {
        if (!IsOpen) return;
        _instance.CancelDrag();
        _instance._canvasRoot.SetActive(false);
        GUIManager.BlockInput(false);
    }

    /// <summary>
    /// Hides the window, releasing the input block, before destroying the object; the static is
    /// cleared so a later Open calls Create again.
    /// </summary>
    public static void Destroy()
    {
        if (_instance == null) return;
        Close();
        UnityEngine.Object.Destroy(_instance.gameObject);
        _instance = null;
    }

    private static void Create()
    {
        var go = new GameObject("RagnarokJobs_SkillWindow");
        // Kept across scene loads, so the single instance outlives scene changes until Destroy is
        // called.
        UnityEngine.Object.DontDestroyOnLoad(go);
        _instance = go.AddComponent<SkillWindow>();
        _instance.Build();
    }

    /// <summary>
    /// Runs every frame, but the pad and the hint are handled only while open, and the signature
    /// check is rate-limited by _nextHeader.
    /// </summary>
    private void Update()
    {
        if (IsOpen) _pad.Update();
        // Redraws the hint only when gamepad use or the gamepad setting has changed since the last
        // ShowHint.
        if (IsOpen && _padHint != (ZInput.IsGamepadActive() && ModConfig.GamepadControls.Value)) ShowHint();
        if (!IsOpen) return;
        var player = Player.m_localPlayer;
        // The player can disappear while the window is open (for example on logout); the window
        // then closes itself.
        if (player == null) { Close(); return; }

        // Undoes an unconfirmed reset: once 3 s pass without a second click, the button goes back
        // to its normal label.
        if (_resetArmedUntil > 0 && Time.unscaledTime > _resetArmedUntil)
        {
            _resetArmedUntil = 0;
            _resetLabel.SetText("Reset skills");
        }

        // Time.time and Time.unscaledTime are separate clocks here: the header poll follows game
        // time, while the reset window follows real time.
        if (Time.time < _nextHeader) return;
        _nextHeader = Time.time + 0.5f;
        // A signature change (job, job level or any visible skill level) triggers a full rebuild;
        // otherwise only the header text is redrawn, so EXP can tick up without rebuilding the
        // list.
        if (Signature(player) != _signature) Refresh();
        else UpdateHeader(player);
    }

    // ---- build -------------------------------------------------------------------------------

    private void Build()
    {
        _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
        _canvasRoot.transform.SetParent(transform, false);
        // PadNav is given the canvas rect, Close as its close action and SlotTargets, so the bar
        // slots are also reachable by gamepad.
        _pad = new PadNav((RectTransform) _canvasRoot.transform, Close, SlotTargets);

        var canvas = _canvasRoot.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Screen-space overlay with a fixed sorting order, so the window is drawn above overlay
        // canvases with a lower order.
        canvas.sortingOrder = 120;
        var scaler = _canvasRoot.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920, 1080);
        // Scales with screen size, weighting width and height equally against the 1920×1080
        // reference.
        scaler.matchWidthOrHeight = 0.5f;
        scaler.referencePixelsPerUnit = RagnarokJobs.Integration.SeneaLBridge.PixelsPerUnit;
        _canvasRoot.AddComponent<GraphicRaycaster>();

        var panel = UiFactory.Place(UiFactory.Rect("Panel", _canvasRoot.transform), new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(1200, 940));
        UiFactory.Image(panel, UiFactory.PanelColor, ThemePart.Panel);

        var head = UiFactory.Place(UiFactory.Rect("Header", panel), new Vector2(0, 1),
            new Vector2(28, -20), new Vector2(1080, 40));
        _header = UiFactory.Text(head, "Text", 22, TextAlignmentOptions.MidlineLeft, UiFactory.TextColor, true);

        var close = UiFactory.Place(UiFactory.Rect("Close", panel), new Vector2(1, 1),
            new Vector2(-18, -18), new Vector2(40, 40));
        UiFactory.Button(close, "X", 20, Close);

        var reset = UiFactory.Place(UiFactory.Rect("Reset", panel), new Vector2(1, 1),
            new Vector2(-70, -18), new Vector2(200, 40));
        _resetButton = UiFactory.Button(reset, "Reset skills", 16, ResetClicked);
        _resetLabel = _resetButton.GetComponentInChildren<TextMeshProUGUI>();

        // skill list (scrollable)
        var listView = UiFactory.Place(UiFactory.Rect("ListView", panel), new Vector2(0, 1),
            new Vector2(28, -72), new Vector2(680, 680));
        UiFactory.Image(listView, new Color(0, 0, 0, 0));
        // RectMask2D clips rows that scroll outside the 680×680 view.
        listView.gameObject.AddComponent<RectMask2D>();

        _list = UiFactory.Rect("List", listView);
        // Content anchored and pivoted at its top-left, so rows placed at y = -offset stack
        // downward from the top, and growing sizeDelta.y extends the list down.
        _list.anchorMin = _list.anchorMax = _list.pivot = new Vector2(0, 1);
        _list.anchoredPosition = Vector2.zero;
        _list.sizeDelta = new Vector2(ListWidth, ListHeight);

        // the bar sits outside the viewport (no mask), so it draws its own faint track
        var barRect = UiFactory.Place(UiFactory.Rect("ListBar", panel), new Vector2(0, 1),
            new Vector2(714, -72), new Vector2(8, 680));
        UiFactory.Image(barRect, new Color(1, 1, 1, 0.06f));
        var area = UiFactory.Stretch(UiFactory.Rect("Area", barRect), 0);
        var handle = UiFactory.Stretch(UiFactory.Rect("Handle", area), 0);
        var handleImage = UiFactory.Image(handle, UiFactory.AccentColor);

        var scrollBar = barRect.gameObject.AddComponent<Scrollbar>();
        scrollBar.direction = Scrollbar.Direction.BottomToTop;
        scrollBar.handleRect = handle;
        scrollBar.targetGraphic = handleImage;

        _scroll = listView.gameObject.AddComponent<ScrollRect>();
        _scroll.viewport = listView;
        _scroll.content = _list;
        _scroll.horizontal = false;
        _scroll.vertical = true;
        // Clamped movement stops scrolling at the list ends, and AutoHide hides the bar when the
        // content fits the view.
        _scroll.movementType = ScrollRect.MovementType.Clamped;
        _scroll.scrollSensitivity = 108;
        _scroll.verticalScrollbar = scrollBar;
        _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

        // detail panel
        var detail = UiFactory.Place(UiFactory.Rect("Detail", panel), new Vector2(1, 1),
            new Vector2(-28, -72), new Vector2(440, 560));
        UiFactory.Image(detail, UiFactory.RowColor, ThemePart.Frame);
        _detail = UiFactory.Text(detail, "Text", 17, TextAlignmentOptions.TopLeft, UiFactory.TextColor);
        _detail.margin = new Vector4(16, 14, 16, 14);

        var learn = UiFactory.Place(UiFactory.Rect("Learn", panel), new Vector2(1, 1),
            new Vector2(-28, -644), new Vector2(280, 46));
        _learnButton = UiFactory.Button(learn, "Learn (+1)", 20, LearnSelected, true);

        var unlearn = UiFactory.Place(UiFactory.Rect("Unlearn", panel), new Vector2(1, 1),
            new Vector2(-318, -644), new Vector2(150, 46));
        _unlearnButton = UiFactory.Button(unlearn, "Lower (−1)", 18, UnlearnSelected);

        var reason = UiFactory.Place(UiFactory.Rect("Reason", panel), new Vector2(1, 1),
            new Vector2(-28, -696), new Vector2(440, 30));
        _learnReason = UiFactory.Text(reason, "Text", 15, TextAlignmentOptions.Center, UiFactory.MutedColor);

        // macro buttons sit just above the skill bar box
        for (var i = 0; i < 2; i++)
        {
            // The copy is needed because a C# for-loop variable is shared by every closure;
            // capturing i directly would make each button see its final value (2).
            var index = i;
            var macro = UiFactory.Place(UiFactory.Rect($"Macro{index + 1}", panel), new Vector2(1, 1),
                new Vector2(-28 - (1 - i) * 226, -730), new Vector2(214, 40));
            _macroButtons[i] = UiFactory.Button(macro, "", 15, () => MacroClicked(index + 1));
            _macroLabels[i] = _macroButtons[i].GetComponentInChildren<TextMeshProUGUI>();
        }

        // skill bar: stack buttons and the 8 slots of the stack being edited
        var stackLabel = UiFactory.Place(UiFactory.Rect("StackLabel", panel), new Vector2(0, 0),
            new Vector2(28, 158), new Vector2(260, 28));
        UiFactory.Text(stackLabel, "Text", 17, TextAlignmentOptions.MidlineLeft, UiFactory.AccentColor, true)
            .SetText("Skill stacks (keys 1-8)");

        _stackRow = UiFactory.Place(UiFactory.Rect("Stacks", panel), new Vector2(0, 0),
            new Vector2(28, 106), new Vector2(260, 44));

        // Slots are anchored bottom-left at x = 310 + i * 74 (310, 384, … 828), each 66 wide,
        // leaving 8-unit gaps.
        for (var i = 0; i < 8; i++)
        {
            var index = i;
            var slot = UiFactory.Place(UiFactory.Rect($"Slot{i + 1}", panel), new Vector2(0, 0),
                new Vector2(310 + i * 74, 96), new Vector2(66, 66));
            var bg = UiFactory.Image(slot, UiFactory.SlotColor, ThemePart.Slot);
            // Icons and their text don't take raycasts, so clicks, drags and drops land on the
            // slot object that carries the handlers.
            var icon = UiFactory.Stretch(UiFactory.Rect("Icon", slot), 12).gameObject.AddComponent<Image>();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            var abbrev = UiFactory.Text(slot, "Abbrev", 22, TextAlignmentOptions.Center, UiFactory.TextColor, true);
            var key = UiFactory.Text(slot, "Key", 14, TextAlignmentOptions.BottomLeft, UiFactory.MutedColor, true);
            key.margin = new Vector4(5, 0, 0, 3);
            key.SetText((i + 1).ToString());

            var click = slot.gameObject.AddComponent<ClickHandler>();
            click.OnClick = button => SlotClicked(index, button);

            var drag = slot.gameObject.AddComponent<DragHandler>();
            // A drag from a slot picks up whatever that slot holds in the stack being edited; an
            // empty slot passes null, and BeginDrag then starts no real drag.
            drag.OnBegin = e => BeginDrag(Player.m_localPlayer != null ? SkillBar.Get(Player.m_localPlayer, _editStack, index) : null, index, e);
            drag.OnMove = MoveDrag;
            drag.OnEnd = _ => EndDrag();

            var drop = slot.gameObject.AddComponent<DropHandler>();
            // A drop only takes effect if BeginDrag accepted a skill; DropOnSlot ignores drops
            // when _dragDef is null.
            drop.OnDropped = () => DropOnSlot(index);

            _slots.Add((bg, icon, abbrev));
        }

        var hint = UiFactory.Place(UiFactory.Rect("Hint", panel), new Vector2(0, 0),
            new Vector2(28, 18), new Vector2(1144, 64));
        _hint = UiFactory.Text(hint, "Text", 15, TextAlignmentOptions.TopLeft, UiFactory.MutedColor);

        // drag preview, outside the panel and always on top
        _ghost = UiFactory.Place(UiFactory.Rect("DragGhost", _canvasRoot.transform), new Vector2(0.5f, 0.5f),
            Vector2.zero, new Vector2(60, 60));
        UiFactory.Image(_ghost, UiFactory.SlotColor, ThemePart.Slot);
        var group = _ghost.gameObject.AddComponent<CanvasGroup>();
        // The ghost must not take raycasts, or it would sit under the pointer and stop drop events
        // from reaching the slot below.
        group.blocksRaycasts = false;
        group.alpha = 0.85f;
        var ghostIconRect = UiFactory.Stretch(UiFactory.Rect("Icon", _ghost), 10);
        _ghostIcon = ghostIconRect.gameObject.AddComponent<Image>();
        _ghostIcon.preserveAspect = true;
        _ghostIcon.raycastTarget = false;
        _ghostAbbrev = UiFactory.Text(_ghost, "Abbrev", 20, TextAlignmentOptions.Center, UiFactory.TextColor, true);
        // The ghost begins hidden; BeginDrag shows it and CancelDrag hides it again.
        _ghost.gameObject.SetActive(false);

        _canvasRoot.SetActive(false);
    }

    // ---- content -----------------------------------------------------------------------------

    private static string Signature(Player p)
    {
        var sb = new StringBuilder();
        sb.Append(JobData.GetJob(p)).Append(JobData.GetJobLevel(p, JobData.GetJob(p)));
        foreach (var def in SkillData.Visible(p)) sb.Append(def.Id).Append(SkillData.GetLevel(p, def.Job, def.Id));
        return sb.ToString();
    }

    private void Refresh()
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        _signature = Signature(p);

        // The stack count can change between refreshes, so the remembered stack is clamped into
        // 1..Stacks before it is used.
        _editStack = Mathf.Clamp(_editStack, 1, SkillBar.Stacks);
        // A selected buff macro stays selected for any job except Novice, even though macros are
        // not in the visible skill list.
        var macro = SkillDb.TryGet(_selectedId, out var chosen) && BuffMacro.IsMacro(chosen) && JobData.GetJob(p) != Job.Novice;
        // Otherwise a missing or no-longer-visible selection falls back to the first visible
        // skill, or to null if none are visible.
        if (_selectedId == null || (!macro && SkillData.Visible(p).All(d => d.Id != _selectedId)))
            _selectedId = SkillData.Visible(p).FirstOrDefault()?.Id;

        // Order matters: the rows, slots and detail pane all read _selectedId and _editStack as
        // fixed above.
        UpdateHeader(p);
        BuildRows(p);
        BuildStacks();
        UpdateSlots(p);
        UpdateDetail(p);
        ShowHint();
    }

    /// <summary>
    /// Writes the header: job name, job level against its current cap, EXP toward the next level
    /// (or "MAX" once level &gt;= cap), and available skill points, using TextMesh Pro rich-text
    /// tags for size and color.
    /// </summary>
    private void UpdateHeader(Player p)
    {
        var job = JobData.GetJob(p);
        var level = JobData.GetJobLevel(p, job);
        var cap = job.CurrentCap();
        var exp = level >= cap ? "MAX" : $"{JobData.GetJobExp(p, job)} / {JobExp.ExpToNext(job, level)}";
        _header.SetText($"{job}" + $"   <size=18><color=#{ColorUtility.ToHtmlStringRGB(UiFactory.MutedColor)}>" +
            $"Job Lv {level} / {cap}   ·   EXP {exp}   ·   </color>" +
            $"<color=#{ColorUtility.ToHtmlStringRGB(UiFactory.AccentColor)}>Skill points {SkillData.AvailablePoints(p, job)}</color></size>");
    }

    /// <summary>
    /// Rebuilds the list from scratch on every Refresh: an optional macro section, then the visible
    /// skills with a header whenever the job changes. y is the running top offset. For example, one
    /// header plus three skills places rows at 28, 64 and 100 and ends at y = 136, and the content
    /// height is then max(680, 136) = 680.
    /// </summary>
    private void BuildRows(Player p)
    {
        foreach (Transform child in _list) Destroy(child.gameObject);

        var y = 0f;
        // Novices get no buff-macro section.
        if (JobData.GetJob(p) != Job.Novice)
        {
            var macros = UiFactory.Place(UiFactory.Rect("SectionMacros", _list), new Vector2(0, 1),
                new Vector2(4, -y), new Vector2(ListWidth, HeaderHeight));
            UiFactory.Text(macros, "Text", 15, TextAlignmentOptions.BottomLeft, UiFactory.AccentColor, true)
                .SetText($"BUFF MACROS  <size=13><color=#{ColorUtility.ToHtmlStringRGB(UiFactory.MutedColor)}>" +
                    $"one press casts up to 4 buffs</color></size>");
            y += HeaderHeight + RowGap;
            foreach (var def in BuffMacro.Defs)
            {
                BuildMacroRow(p, def, y);
                y += RowHeight + RowGap;
            }
        }

        Job? section = null;
        foreach (var def in SkillData.Visible(p))
        {
            // A header is added each time the job differs from the previous skill's job, so if
            // Visible returned jobs interleaved, a job would get more than one header.
            if (section != def.Job)
            {
                section = def.Job;
                var header = UiFactory.Place(UiFactory.Rect($"Section{def.Job}", _list), new Vector2(0, 1),
                    new Vector2(4, -y), new Vector2(ListWidth, HeaderHeight));
                UiFactory.Text(header, "Text", 15, TextAlignmentOptions.BottomLeft, UiFactory.AccentColor, true)
                    .SetText($"{def.Job.ToString().ToUpperInvariant()}  ({SkillData.AvailablePoints(p, def.Job)} points)");
                y += HeaderHeight + RowGap;
            }

            BuildRow(p, def, y);
            y += RowHeight + RowGap;
        }
        // Content height covers every row but never drops below the viewport height.
        _list.sizeDelta = new Vector2(ListWidth, Mathf.Max(ListHeight, y));
    }

    /// <summary>
    /// Adds one skill row at top offset y: selectable, draggable to the bar, with an icon, name and
    /// tags, a level readout and +/− buttons.
    /// </summary>
    private void BuildRow(Player p, SkillDef def, float y)
    {
        var row = UiFactory.Place(UiFactory.Rect(def.Id, _list), new Vector2(0, 1),
            new Vector2(0, -y), new Vector2(ListWidth, RowHeight));
        var selected = def.Id == _selectedId;
        var rowImage = UiFactory.Image(row, selected ? UiFactory.RowOnColor : UiFactory.RowColor,
            selected ? ThemePart.RowOn : ThemePart.Row);
        var click = row.gameObject.AddComponent<Button>();
        click.targetGraphic = rowImage;
        // Clicks are ignored while _dragging is set, so releasing a row drag does not also change
        // the selection.
        click.onClick.AddListener(() => { if (!_dragging) { _selectedId = def.Id; Refresh(); } });

        // dragging a skill row starts the same drag-to-bar as dragging a slot
        var drag = row.gameObject.AddComponent<DragHandler>();
        drag.OnBegin = e => BeginDrag(def, -1, e);
        drag.OnMove = MoveDrag;
        drag.OnEnd = _ => EndDrag();

        var level = SkillData.GetLevel(p, def.Job, def.Id);
        // Skills not yet implemented are drawn in the muted color throughout the row.
        var dim = def.Implemented ? UiFactory.TextColor : UiFactory.MutedColor;

        var iconRect = UiFactory.Place(UiFactory.Rect("Icon", row), new Vector2(0, 0.5f),
            new Vector2(8, 0), new Vector2(HeaderHeight, HeaderHeight));
        var icon = iconRect.gameObject.AddComponent<Image>();
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        var abbrev = UiFactory.Text(iconRect, "Abbrev", 14, TextAlignmentOptions.Center, dim, true);
        UiFactory.SetIcon(icon, abbrev, def, level > 0 ? UiFactory.AccentColor : dim);

        var name = UiFactory.Place(UiFactory.Rect("Name", row), new Vector2(0, 0.5f),
            new Vector2(44, 0), new Vector2(430, RowHeight));
        var tags = (def.Active ? "" : "  <size=13><color=#" +
            ColorUtility.ToHtmlStringRGB(UiFactory.MutedColor) + ">passive</color></size>") +
            (def.Implemented ? "" : "  <size=13><color=#" +
            ColorUtility.ToHtmlStringRGB(UiFactory.MutedColor) + ">(coming soon)</color></size>");
        UiFactory.Text(name, "Text", 17, TextAlignmentOptions.MidlineLeft, dim)
            .SetText(def.Name + tags);

        var levelRect = UiFactory.Place(UiFactory.Rect("Level", row), new Vector2(1, 0.5f),
            new Vector2(-100, 0), new Vector2(110, RowHeight));
        UiFactory.Text(levelRect, "Text", 16, TextAlignmentOptions.MidlineRight,
                level > 0 ? UiFactory.AccentColor : UiFactory.MutedColor, true)
            .SetText($"{level} / {def.MaxLevel}");

        var plus = UiFactory.Place(UiFactory.Rect("Plus", row), new Vector2(1, 0.5f),
            new Vector2(-6, 0), new Vector2(40, 28));
        var plusButton = UiFactory.Button(plus, "+", 20, () => Learn(def));
        // + is enabled only when SkillData.CanLearn allows it; − is enabled for any learned level,
        // and SkillData.Unlearn decides the rest.
        plusButton.interactable = SkillData.CanLearn(p, def, out _);

        var minus = UiFactory.Place(UiFactory.Rect("Minus", row), new Vector2(1, 0.5f),
            new Vector2(-50, 0), new Vector2(40, 28));
        var minusButton = UiFactory.Button(minus, "−", 20, () => Unlearn(def));
        minusButton.interactable = level > 0;
    }

    // A buff macro row: icon, name and a summary of the buffs it casts
    private void BuildMacroRow(Player p, SkillDef def, float y)
    {
        var row = UiFactory.Place(UiFactory.Rect(def.Id, _list), new Vector2(0, 1),
            new Vector2(0, -y), new Vector2(ListWidth, RowHeight));
        var selected = def.Id == _selectedId;
        var rowImage = UiFactory.Image(row, selected ? UiFactory.RowOnColor : UiFactory.RowColor,
            selected ? ThemePart.RowOn : ThemePart.Row);
        var click = row.gameObject.AddComponent<Button>();
        click.targetGraphic = rowImage;
        click.onClick.AddListener(() => { if (!_dragging) { _selectedId = def.Id; Refresh(); } });

        var drag = row.gameObject.AddComponent<DragHandler>();
        drag.OnBegin = e => BeginDrag(def, -1, e);
        drag.OnMove = MoveDrag;
        drag.OnEnd = _ => EndDrag();

        // The macro number comes from the def; an empty macro shows a muted badge and summary.
        var empty = BuffMacro.Get(p, BuffMacro.NumberOf(def)).Count == 0;
        var badge = UiFactory.Place(UiFactory.Rect("Icon", row), new Vector2(0, 0.5f),
            new Vector2(8, 0), new Vector2(HeaderHeight, HeaderHeight));
        var icon = badge.gameObject.AddComponent<Image>();
        icon.preserveAspect = true;
        icon.raycastTarget = false;
        var abbrev = UiFactory.Text(badge, "Abbrev", 14, TextAlignmentOptions.Center, UiFactory.TextColor, true);
        UiFactory.SetIcon(icon, abbrev, def, empty ? UiFactory.MutedColor : UiFactory.AccentColor);

        var name = UiFactory.Place(UiFactory.Rect("Name", row), new Vector2(0, 0.5f),
            new Vector2(44, 0), new Vector2(200, RowHeight));
        UiFactory.Text(name, "Text", 17, TextAlignmentOptions.MidlineLeft, UiFactory.TextColor).SetText(def.Name);

        var buffs = UiFactory.Place(UiFactory.Rect("Buffs", row), new Vector2(1, 0.5f),
            new Vector2(-10, 0), new Vector2(420, RowHeight));
        var list = UiFactory.Text(buffs, "Text", 14, TextAlignmentOptions.MidlineRight,
            empty ? UiFactory.MutedColor : UiFactory.TextColor);
        list.SetText(BuffMacro.Summary(p, BuffMacro.NumberOf(def)));
        // The summary stays on one line and is cut with an ellipsis, so a long buff list doesn't
        // push into the row's other items.
        list.textWrappingMode = TextWrappingModes.NoWrap;
        list.overflowMode = TextOverflowModes.Ellipsis;
    }

    /// <summary>
    /// Redraws one button per stack in the fixed 260-wide row. Width is min(58, 260 / stacks): 4
    /// stacks give 58 (52-wide buttons), and 5 give 52 (46-wide buttons).
    /// </summary>
    private void BuildStacks()
    {
        foreach (Transform child in _stackRow) Destroy(child.gameObject);

        var stacks = SkillBar.Stacks;
        var width = Mathf.Min(58f, 260f / stacks);
        for (var i = 0; i < stacks; i++)
        {
            var stack = i + 1;
            var button = UiFactory.Button(UiFactory.Place(UiFactory.Rect($"Stack{stack}", _stackRow), new Vector2(0, 0.5f),
                    new Vector2(i * width, 0), new Vector2(width - 6, 40)),
                SkillBar.Roman(stack), 18, () => { _editStack = stack; Refresh(); }, stack == _editStack);
            // The current stack's button is highlighted and disabled; the others switch _editStack
            // and rebuild.
            button.interactable = stack != _editStack;
        }
    }

    /// <summary>
    /// Repaints each slot from the stack being edited, with the selected skill's slot in the accent
    /// color.
    /// </summary>
    private void UpdateSlots(Player p)
    {
        for (var i = 0; i < _slots.Count; i++)
        {
            var def = SkillBar.Get(p, _editStack, i);
            var (_, icon, abbrev) = _slots[i];
            UiFactory.SetIcon(icon, abbrev, def, def != null && def.Id == _selectedId ? UiFactory.AccentColor : UiFactory.TextColor);
        }
    }

    /// <summary>
    /// Fills the detail pane and sets the learn, lower and reason widgets for the selection. A
    /// macro gets the macro text with both buttons off; no valid selection gets the Novice text (or
    /// nothing for other jobs); a skill gets the full breakdown.
    /// </summary>
    private void UpdateDetail(Player p)
    {
        UpdateMacroButtons(p);
        if (SkillDb.TryGet(_selectedId, out var macro) && BuffMacro.IsMacro(macro))
        {
            _detail.SetText(MacroText(p, BuffMacro.NumberOf(macro)));
            _learnButton.interactable = false;
            _unlearnButton.interactable = false;
            _learnReason.SetText("Drag it onto the bar like a skill");
            return;
        }
        if (!SkillDb.TryGet(_selectedId, out var def))
        {
            _detail.SetText(JobData.GetJob(p) == Job.Novice ? NoviceText(p) : "");
            _learnButton.interactable = false;
            _unlearnButton.interactable = false;
            _learnReason.SetText("");
            return;
        }

        var level = SkillData.GetLevel(p, def.Job, def.Id);
        var accent = "#" + ColorUtility.ToHtmlStringRGB(UiFactory.AccentColor);
        var muted = "#" + ColorUtility.ToHtmlStringRGB(UiFactory.MutedColor);
        var good = "#" + ColorUtility.ToHtmlStringRGB(UiFactory.GoodColor);
        var bad = "#" + ColorUtility.ToHtmlStringRGB(UiFactory.BadColor);

        var sb = new StringBuilder();
        sb.Append("<size=26><b>" + def.Name + "</b></size>\n");
        sb.Append($"<color={muted}>{(def.Active ? "Active" : "Passive")} · {def.Job} · Lv {level} / {def.MaxLevel}");
        sb.Append("</color>\n");
        if (!def.Implemented) sb.Append("<color=" + bad + ">Coming soon: not playable yet.</color>\n");
        // Each weapon requirement adds its own line; a requirement not covered by these checks
        // adds no line.
        if (def.Weapon == WeaponReq.Melee)
            sb.Append("<color=" + muted + ">Needs a melee weapon.</color>\n");
        if (def.Weapon == WeaponReq.Bow)
            sb.Append("<color=" + muted + ">Needs a bow and arrows.</color>\n");
        if (def.Weapon == WeaponReq.Dagger)
            sb.Append("<color=" + muted + ">Needs a knife.</color>\n");
        if (def.Weapon == WeaponReq.Sword)
            sb.Append("<color=" + muted + ">Needs a sword (one- or two-handed).</color>\n");
        if (def.Weapon == WeaponReq.Staff)
            sb.Append("<color=" + muted + ">Needs a staff (it sets MATK and max eitr).</color>\n");
        if (def.Weapon == WeaponReq.Spear)
            sb.Append("<color=" + muted + ">Needs a spear or atgeir.</color>\n");
        if (def.Weapon == WeaponReq.SwordOrSpear)
            sb.Append("<color=" + muted + ">Needs a sword, spear or atgeir.</color>\n");
        if (def.Weapon == WeaponReq.TwoHandSword)
            sb.Append("<color=" + muted + ">Needs a two-handed sword.</color>\n");

        if (def.Prereqs.Length > 0)
        {
            sb.Append("\nRequires: ");
            sb.Append(string.Join(", ", def.Prereqs.Select(pre =>
            {
                // A prerequisite is shown in the good color once the player's level in it, read
                // under this skill's job, reaches the required level.
                var have = SkillData.GetLevel(p, def.Job, pre.Id) >= pre.Level;
                return $"<color={(have ? good : bad)}>{SkillDb.Get(pre.Id).Name} Lv {pre.Level}</color>";
            })));
            sb.Append('\n');
        }

        // Shows the current level's effect when learned and the next level's effect unless maxed;
        // a level-0 skill shows only "Next (Lv 1)".
        if (level > 0) sb.Append($"\n<color={accent}>Now (Lv {level})</color>\n{def.Describe(level)}\n");
        if (level < def.MaxLevel) sb.Append($"\n<color={accent}>Next (Lv {level + 1})</color>\n{def.Describe(level + 1)}\n");

        if (def.Active)
        {
            var planned = Mathf.Max(1, level);                      // cost at the current level (Lv 1 if not learned)
            var costs = new List<string>();
            var stamina = def.StaminaFor(p, planned);
            if (stamina > 0)
                costs.Add($"{stamina:0.#} stamina" + (def.StaminaPerSwing != null ? " (with this weapon)" : ""));
            if (def.EitrCost(planned) > 0) costs.Add($"{def.EitrCost(planned):0.#} eitr");
            sb.Append("\n<color=" + muted + ">Cost: " + (costs.Count > 0 ? string.Join(", ", costs) : "none"));
            sb.Append($"\nAfter-cast delay: {def.AfterCastDelay(planned):0.0#} s");
            if (def.Cooldown(planned) > 0) sb.Append($"   Cooldown: {def.Cooldown(planned):0.#} s");
            sb.Append("</color>");

            // Staff skills also show the player's MATK, or a warning when it is 0 or less.
            if (def.Weapon == WeaponReq.Staff)
            {
                var matk = SkillAttacks.Matk(p);
                sb.Append(matk > 0
                    ? $"\n<color={muted}>Your MATK: {matk:0.#}</color>"
                    : "\n<color=" + bad + ">Equip a staff to cast (it sets MATK).</color>");
            }
        }

        _detail.SetText(sb.ToString());

        // PlanLearn returns the levels a learn would set (this skill and any prerequisites it
        // pulls in), or null with a reason when learning isn't possible.
        var plan = SkillData.PlanLearn(p, def, out var learnReason);
        var canLearn = plan != null;
        var canUnlearn = SkillData.CanUnlearn(p, def, out var unlearnReason);
        _learnButton.interactable = canLearn;
        _unlearnButton.interactable = canUnlearn;
        // The reason line shows either the learn cost or why learning is blocked, and for a
        // learned skill adds whether Lower can give the point back.
        _learnReason.SetText((canLearn ? LearnCost(p, def, plan) : learnReason)
            + (SkillData.GetLevel(p, def.Job, def.Id) > 0 ? canUnlearn ? " · Lower gives it back" : " · Can't lower: " + unlearnReason : ""));
    }

    /// <summary>
    /// Detail text for macro n: its buffs in order, each with its effective level and eitr cost at
    /// that level (or "not learned"), then fixed rules text.
    /// </summary>
    private static string MacroText(Player p, int n)
    {
        var accent = "#" + ColorUtility.ToHtmlStringRGB(UiFactory.AccentColor);
        var muted = "#" + ColorUtility.ToHtmlStringRGB(UiFactory.MutedColor);
        var content = BuffMacro.Get(p, n);
        var sb = new StringBuilder();
        sb.Append("<size=26><b>Buff Macro " + SkillBar.Roman(n) + "</b></size>\n");
        sb.Append($"<color={muted}>Casts its buffs one after another with one press.</color>\n\n");
        if (content.Count == 0)
            sb.Append($"<color={muted}>Empty. Select a buff in the list and add it with the buttons below (up to 4).</color>\n");
        for (var i = 0; i < content.Count; i++)
        {
            var level = SkillData.EffectiveLevel(p, content[i]);
            sb.Append($"{i + 1}. {content[i].Name}" +
                (level > 0 ? $" <color={muted}>Lv {level}, {content[i].EitrCost(level):0} eitr</color>" : $" <color={muted}>(not learned)</color>") + "\n");
        }
        sb.Append("\n<color=" + accent + ">How it works</color>\n");
        sb.Append("• The target is whoever is under the crosshair when you press it (else yourself); every buff goes to them.\n");
        sb.Append("• Buffs with more than 15 s left on the target are skipped, so one press tops everything up.\n");
        sb.Append("• Each buff still costs its eitr and waits for its cast and after-cast delay, as if pressed by hand.\n");
        sb.Append("• Buffs on cooldown or that you can't afford are skipped. Attacking, dodging, jumping or a stagger stops it; so does pressing it again.\n");
        sb.Append($"<color={muted}>Only buffs can go in a macro (no attacks or heals).</color>");
        return sb.ToString();
    }

    /// <summary>
    /// The two buttons change role with the selection. With a macro selected, button 1 removes its
    /// last buff and button 2 clears it, both enabled only if the macro has content. With a learned
    /// buff selected, button i adds it to or takes it out of macro i. With anything else, both are
    /// hidden.
    /// </summary>
    private void UpdateMacroButtons(Player p)
    {
        SkillDb.TryGet(_selectedId, out var chosen);
        var selected = BuffMacro.NumberOf(chosen);
        var isBuff = BuffMacro.IsBuff(chosen);
        var canAddSelected = isBuff && SkillData.EffectiveLevel(p, chosen) > 0;
        for (var i = 0; i < 2; i++)
        {
            var n = i + 1;
            var button = _macroButtons[i];
            button.gameObject.SetActive(selected > 0 || canAddSelected);
            if (selected > 0)
            {
                var count = BuffMacro.Get(p, selected).Count;
                _macroLabels[i].SetText(i == 0 ? "Remove last" : "Clear macro");
                button.interactable = count > 0;
            }
            else if (canAddSelected)
            {
                var content = BuffMacro.Get(p, n);
                var contains = content.Contains(chosen);
                _macroLabels[i].SetText(contains
                    ? "Take out of Macro " + SkillBar.Roman(n)
                    : $"Add to Macro {SkillBar.Roman(n)} ({content.Count}/4)");
                // Taking out is always allowed; adding is allowed only while the macro holds fewer
                // than 4 buffs.
                button.interactable = contains || content.Count < 4;
            }
        }
    }

    /// <summary>
    /// Applies the roles set in UpdateMacroButtons: edits the selected macro, or toggles the
    /// selected buff in macro n; a false return from Toggle is reported as a full macro.
    /// </summary>
    private void MacroClicked(int n)
    {
        var player = Player.m_localPlayer;
        if (player == null || !SkillDb.TryGet(_selectedId, out var def)) return;
        var selected = BuffMacro.NumberOf(def);
        if (selected > 0)
        {
            if (n == 1) BuffMacro.RemoveLast(player, selected);
            else BuffMacro.Clear(player, selected);
        }
        else if (!BuffMacro.Toggle(player, n, def))
            player.Message(MessageHud.MessageType.Center, $"Buff Macro {SkillBar.Roman(n)} is full (4 buffs)");
        Refresh();
    }

    private static string NoviceText(Player p)
    {
        var level = JobData.GetJobLevel(p, Job.Novice);
        var accent = "#" + ColorUtility.ToHtmlStringRGB(UiFactory.AccentColor);
        return "<size=26><b>Novice</b></size>\n\nNovices have no skills. Kill creatures to gain Job EXP.\n\n"
             + (JobData.CanChangeJob(p)
                 ? $"<color={accent}>Job Lv {level}: you can change job.</color>\nPick Swordman, Archer, Mage or Thief at a Job Altar (built with the hammer after Eikthyr; dev: <b>ro_altar</b>)."
                 : $"Reach <color={accent}>Job Lv 10</color> to change job (now Lv {level}).");
    }

    /// <summary>
    /// Builds the learn reason from PlanLearn's result, which maps each skill to the level it would
    /// reach. A single entry costs 1 point. Otherwise points are totaled per job as target minus
    /// current level. For example, a prerequisite going from 1 to 3 plus the skill itself from 0 to
    /// 1, both in one job, gives "… (3 &lt;job&gt; points)".
    /// </summary>
    private static string LearnCost(Player p, SkillDef def, Dictionary<SkillDef, int> plan)
    {
        if (plan.Count == 1) return "Learn costs 1 skill point";
        var byJob = plan.GroupBy(x => x.Key.Job).Select(g =>
            $"{g.Sum(x => x.Value - SkillData.GetLevel(p, x.Key.Job, x.Key.Id))} {g.Key}");
        // Lists every planned skill except the one being learned, with its target level.
        var prereqs = plan.Keys.Where(d => d != def).Select(d => $"{d.Name} {plan[d]}");
        return "Learn also raises " + string.Join(", ", prereqs) + " (" + string.Join(" + ", byJob) + " points)";
    }

    /// <summary>
    /// Learns through SkillData.Learn, lists each skill that changed with its new level, and
    /// selects the skill so the detail pane follows it.
    /// </summary>
    private void Learn(SkillDef def)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        _selectedId = def.Id;
        var learned = SkillData.Learn(player, def);
        if (learned != null) player.Message(MessageHud.MessageType.TopLeft,
            string.Join(", ", learned.Select(d => $"{d.Name} Lv {SkillData.GetLevel(player, d.Job, d.Id)}")));
        Refresh();
    }

    private void LearnSelected()
    {
        if (SkillDb.TryGet(_selectedId, out var def)) Learn(def);
    }

    /// <summary>
    /// Lowers by one level through SkillData.Unlearn and reports either the new level or the
    /// refusal reason.
    /// </summary>
    private void Unlearn(SkillDef def)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        _selectedId = def.Id;
        var ok = SkillData.Unlearn(player, def, out var reason);
        player.Message(MessageHud.MessageType.TopLeft, ok
            ? $"{def.Name} Lv {SkillData.GetLevel(player, def.Job, def.Id)} (1 point back)"
            : reason);
        Refresh();
    }

    private void UnlearnSelected()
    {
        if (SkillDb.TryGet(_selectedId, out var def)) Unlearn(def);
    }

    /// <summary>
    /// Two-step reset: the first click arms a 3-second window in real time; a second click inside
    /// it resets every skill and returns the points. Update restores the label if the window runs
    /// out.
    /// </summary>
    private void ResetClicked()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        if (Time.unscaledTime > _resetArmedUntil)
        {
            _resetArmedUntil = Time.unscaledTime + 3f;
            _resetLabel.SetText("Click again to reset");
            return;
        }
        _resetArmedUntil = 0f;
        _resetLabel.SetText("Reset skills");
        SkillData.ResetAll(player);
        player.Message(MessageHud.MessageType.TopLeft, "Skill points reset");
        Refresh();
    }

    /// <summary>
    /// The hint follows the input in use; the chosen mode is stored in _padHint so Update can spot
    /// a switch.
    /// </summary>
    private void ShowHint()
    {
        _padHint = ZInput.IsGamepadActive() && ModConfig.GamepadControls.Value;
        _hint.SetText(_padHint ? PadHintText() : MouseHintText());
    }

    private static string PadHintText()
    {
        var accent = "<color=#" + ColorUtility.ToHtmlStringRGB(UiFactory.AccentColor) + ">";
        return accent + "D-pad</color>: move   " + accent + "A</color> on a skill: select it, on <b>+</b> / <b>−</b>: learn / lower   " +
            accent + "A</color> on a slot: put the selected skill there   " + accent + "X</color> on a slot: clear it   " +
            accent + "B</color>: close\nIn play: " + accent + "LT + Y/X/B/A</color> cast slots 1-4 of a page   " +
            accent + "LT + D-pad down/up</color>: next / previous page (slots 5-8, next stack)   " + accent + "LT + RB</color>: dodge";
    }

    /// <summary>
    /// The key names come from the live config values, so the hint matches the player's bindings.
    /// </summary>
    private static string MouseHintText()
    {
        return "Click a skill for details, <b>+</b> to learn it (missing requirements are learned with it). " +
            "<b>Drag</b> an active skill onto a slot (or select it and click a slot). " +
            "Drag between slots to swap; drag off the bar or right-click to clear.\n" +
            $"<color=#{ColorUtility.ToHtmlStringRGB(UiFactory.AccentColor)}>{ModConfig.SkillStackKey.Value}</color>: keys 1-8 cast skills (press again for the next stack)   " +
            $"<color=#{ColorUtility.ToHtmlStringRGB(UiFactory.AccentColor)}>{ModConfig.ItemBarKey.Value}</color>: back to items   " +
            $"<color=#{ColorUtility.ToHtmlStringRGB(UiFactory.AccentColor)}>{ModConfig.SkillWindowKey.Value}</color>: this window";
    }

    // ---- drag & drop (drag an active skill onto the bar) -------------------------------------

    private IEnumerable<PadNav.Target> SlotTargets()
    {
        for (var i = 0; i < _slots.Count; i++)
        {
            var slot = i;
            yield return new PadNav.Target
            {
                Rect = _slots[i].bg.rectTransform,
                Press = () => SlotClicked(slot, PointerEventData.InputButton.Left),
                Alt = () => SlotClicked(slot, PointerEventData.InputButton.Right),
            };
        }
    }

    /// <summary>
    /// A right-click clears the slot. A left-click assigns the selection when it is a learned
    /// active skill; otherwise it selects the slot's skill, or explains why the selection can't be
    /// placed.
    /// </summary>
    private void SlotClicked(int slot, PointerEventData.InputButton button)
    {
        var p = Player.m_localPlayer;
        if (p == null) return;
        if (button == PointerEventData.InputButton.Right)
        {
            SkillBar.Set(p, _editStack, slot, null);
            Refresh();
            return;
        }

        if (SkillDb.TryGet(_selectedId, out var def) && def.Active && SkillData.EffectiveLevel(p, def) > 0)
            Assign(p, def, slot);
        else if (SkillBar.Get(p, _editStack, slot) is { } existing)
            _selectedId = existing.Id;
        else if (def != null) p.Message(MessageHud.MessageType.Center,
            !def.Active ? def.Name + " is passive" : "Learn " + def.Name + " first");
        Refresh();
    }

    /// <summary>
    /// Assigns a skill within the stack being edited; the same skill may still sit in a slot of
    /// another stack.
    /// </summary>
    private void Assign(Player player, SkillDef def, int slot)
    {
        // a skill can only live in one slot, so moving it clears its old slot
        for (var i = 0; i < 8; i++)
            if (SkillBar.Get(player, _editStack, i)?.Id == def.Id) SkillBar.Set(player, _editStack, i, null);
        SkillBar.Set(player, _editStack, slot, def);
    }

    /// <summary>
    /// Starts a drag from a list row (fromSlot -1) or a bar slot. Passive or unlearned skills only
    /// produce a message and leave _dragDef null, so the move, drop and end handlers do nothing for
    /// them.
    /// </summary>
    private void BeginDrag(SkillDef def, int fromSlot, PointerEventData e)
    {
        _dragging = true;                                     // a click right after a drag must not fire
        var p = Player.m_localPlayer;
        if (p == null || def == null) return;
        if (!def.Active || SkillData.EffectiveLevel(p, def) <= 0)
        {
            p.Message(MessageHud.MessageType.Center,
                !def.Active ? def.Name + " is passive" : "Learn " + def.Name + " first");
            return;
        }
        _dragDef = def;
        _dragFromSlot = fromSlot;
        _dropped = false;
        UiFactory.SetIcon(_ghostIcon, _ghostAbbrev, def, UiFactory.AccentColor);
        // Moved to the last sibling so the ghost draws above everything else on the canvas.
        _ghost.SetAsLastSibling();
        _ghost.gameObject.SetActive(true);
        MoveDrag(e);
    }

    private void MoveDrag(PointerEventData e)
    {
        if (_dragDef == null) return;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
            (RectTransform) _canvasRoot.transform, e.position, null, out var local)) _ghost.anchoredPosition = local;
    }

    /// <summary>
    /// A slot-to-slot drop swaps: dragging A from slot 2 onto slot 5 holding B leaves A in 5 and B
    /// in 2. A drop from the list goes through Assign instead, so the skill leaves any other slot
    /// it held.
    /// </summary>
    private void DropOnSlot(int slot)
    {
        var p = Player.m_localPlayer;
        if (_dragDef == null || p == null) return;
        _dropped = true;
        if (_dragFromSlot >= 0)
        {
            // swap: what's here moves back to where the drag started
            var displaced = SkillBar.Get(p, _editStack, slot);
            SkillBar.Set(p, _editStack, slot, _dragDef);
            if (_dragFromSlot != slot) SkillBar.Set(p, _editStack, _dragFromSlot, displaced);
        }
        else Assign(p, _dragDef, slot);
        // The dropped skill becomes the selection. No Refresh here, because EndDrag rebuilds once
        // the drag finishes.
        _selectedId = _dragDef.Id;
    }

    /// <summary>
    /// Runs when any drag ends. A slot drag released anywhere but on a slot empties its source
    /// slot. The window is rebuilt only if a real drag was in progress.
    /// </summary>
    private void EndDrag()
    {
        var p = Player.m_localPlayer;
        if (_dragDef != null && !_dropped && _dragFromSlot >= 0 && p != null)
            SkillBar.Set(p, _editStack, _dragFromSlot, null); // dragged off the bar: clear it
        var refresh = _dragDef != null;
        CancelDrag();
        if (refresh) Refresh();
    }

    /// <summary>
    /// Resets all drag state to idle. Close calls it, as does EndDrag.
    /// </summary>
    private void CancelDrag()
    {
        _dragging = false;
        _dragDef = null;
        _dragFromSlot = -1;
        _dropped = false;
        if (_ghost != null) _ghost.gameObject.SetActive(false);
    }
}
}
