/*
 * Runs the job-change window as one lazily built Unity canvas in two modes: an altar mode with one
 * row per 1st job and a weapon replacement row, and a statue mode with an advance/return row and a
 * grid of switch rows. Open builds the UI once, sets the mode, calls Layout to show, hide and
 * place the parts for that mode, and then calls Refresh to fill texts, icons and enabled states
 * from JobData, JobInfo and JobChange. Each button handler calls a JobChange Try method, closing
 * on success and refreshing otherwise. Update drives gamepad navigation and the hint while the
 * canvas is shown.
 */
using RagnarokJobs.Integration;
using RagnarokJobs.Items;
using RagnarokJobs.Jobs;
using System.Linq;
using System.Collections.Generic;
using Jotunn.Managers;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui
{
    /// <summary>
    /// The job-change window. The Job Altar offers the six 1st jobs, lets a 2nd job return to its
    /// 1st job and replaces a lost job weapon; the Valkyrie Statue offers the advance to a 2nd job
    /// (or the return to the 1st job) and a free switch to the jobs you have mastered.
    /// </summary>
    public class JobAltarWindow : MonoBehaviour
    {
        /// <summary>
        /// True only once the instance exists and its canvas is active; Close and Update rely on
        /// this to act only on a shown window.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvasRoot.activeSelf;
        /// <summary>
        /// Found by the child name "Panel" that Build gives the panel; null until the first Open
        /// has built the window.
        /// </summary>
        public static RectTransform Panel => _instance == null ? null : (RectTransform)_instance._canvasRoot.transform.Find("Panel");

        /// <summary>
        /// Layout must run after _valkyrie is set and before Refresh, because in statue mode
        /// RefreshSwitches overrides the base panel height that Layout sets.
        /// </summary>
        public static void Open(bool valkyrie = false)
        {
            if (Player.m_localPlayer == null)
                return;

            Windows.CloseAll();
            if (_instance == null)
            {
                var go = new GameObject("RagnarokJobs_JobAltarWindow");
                // Keeps the window object across scene loads, so _instance stays usable until
                // Destroy clears it.
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<JobAltarWindow>();
                _instance.Build();
            }

            _instance._valkyrie = valkyrie;
            _instance.Layout();
            _instance._canvasRoot.SetActive(true);
            // Paired with the unblock in Close; Close returns early when the window is not open,
            // so a second Close does not release input again.
            GUIManager.BlockInput(true);
            _instance.Refresh();
        }

        public static void Close()
        {
            if (!IsOpen)
                return;

            _instance._canvasRoot.SetActive(false);
            GUIManager.BlockInput(false);
        }

        /// <summary>
        /// Closes first so the input block is released, then clears the static so the next Open
        /// builds a fresh window.
        /// </summary>
        public static void Destroy()
        {
            if (_instance == null)
                return;

            Close();
            Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        /// <summary>
        /// Runs every frame even while hidden; PadNav was given Close as a callback, so IsOpen is
        /// checked again before each step.
        /// </summary>
        private void Update()
        {
            if (IsOpen)
                _pad.Update();

            if (IsOpen)
                ShowHint();

            // Hides the window once the local player is gone, since every handler and Refresh need
            // that player.
            if (IsOpen && Player.m_localPlayer == null)
                Close();
        }

        /// <summary>Jobs offered by the Job Altar, one row each.</summary>
        private static readonly Job[] Jobs =
        {
            Job.Swordman, Job.Archer, Job.Mage, Job.Thief, Job.Acolyte, Job.Merchant
        };

        /// <summary>
        /// Build indexes this for every altar job, so each entry of Jobs needs a blurb;
        /// RefreshAdvance uses TryGetValue and shows an empty blurb for a missing job.
        /// </summary>
        private static readonly Dictionary<Job, string> Blurbs = new Dictionary<Job, string>
        {
            { Job.Swordman, "Sword and shield. Bash, Magnum Break, Endure." },
            { Job.Archer, "Bow. Double Strafe, Arrow Shower, Owl's Eye." },
            { Job.Mage, "Staff and eitr. Bolts, Napalm Beat, Frost Diver." },
            { Job.Thief, "Knife. Double Attack, Envenom, Hiding, Steal." },
            { Job.Acolyte, "Staff or mace. Heal, Blessing, Increase AGI, Holy Light." },
            { Job.Merchant, "Axe, mace or sword. Mammonite, more wood and ore, a bigger load." },
            { Job.Knight, "Swordman's 2nd job. Bowling Bash; more melee damage and health." },
            { Job.Hunter, "Archer's 2nd job. Blitz Beat and the falcon; more bow damage and stamina." },
            { Job.Wizard, "Mage's 2nd job. Storm Gust; MATK and eitr keep growing." },
            { Job.Assassin, "Thief's 2nd job. Sonic Blow; more knife damage and evade." },
            { Job.Priest, "Acolyte's 2nd job. Sanctuary, Kyrie Eleison, Magnus Exorcismus, Resurrection; buffs for the group." },
            { Job.Blacksmith, "Merchant's 2nd job. Forging, Adrenaline Rush, Over Thrust, Maximize Power; more axe and mace damage, a bigger load." }
        };

        /// <summary>
        /// Creates the controls for both modes once; Layout later toggles which ones are visible.
        /// Offsets are in reference pixels of the 1920x1080 scaler below.
        /// </summary>
        private void Build()
        {
            _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
            _canvasRoot.transform.SetParent(transform, false);
            // PadNav works on the canvas root and calls Close as its close action.
            _pad = new PadNav((RectTransform)_canvasRoot.transform, Close);
            var canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with a lower order.
            canvas.sortingOrder = 120;
            var scaler = _canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A match of 0.5 weighs width and height equally, so the layout scales evenly on other
            // aspect ratios.
            scaler.matchWidthOrHeight = 0.5f;
            scaler.referencePixelsPerUnit = SeneaLBridge.PixelsPerUnit;
            _canvasRoot.AddComponent<GraphicRaycaster>();

            var panel = _panel = UiFactory.Place(UiFactory.Rect("Panel", _canvasRoot.transform), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(720f, 712f));
            UiFactory.Image(panel, UiFactory.PanelColor, ThemePart.Panel);

            var titleRect = UiFactory.Place(UiFactory.Rect("Title", panel), new Vector2(0f, 1f), new Vector2(28f, -20f), new Vector2(600f, 40f));
            _title = UiFactory.Text(titleRect, "Text", 24f, TextAlignmentOptions.MidlineLeft, UiFactory.TextColor, true);
            UiFactory.Button(UiFactory.Place(UiFactory.Rect("Close", panel), new Vector2(1f, 1f), new Vector2(-18f, -18f), new Vector2(40f, 40f)), "X", 20f, Close, false);

            var statusRect = UiFactory.Place(UiFactory.Rect("Status", panel), new Vector2(0f, 1f), new Vector2(28f, -64f), new Vector2(664f, 56f));
            _status = UiFactory.Text(statusRect, "Text", 17f, TextAlignmentOptions.TopLeft, UiFactory.MutedColor);

            for (var i = 0; i < Jobs.Length; i++)
            {
                var job = Jobs[i];
                // Rows are 82 tall with a 10 gap: Swordman at i=0 sits at -130, Merchant at i=5
                // sits at -590.
                var y = -130f - i * 92f;
                var rowRect = UiFactory.Place(UiFactory.Rect(job + "Row", panel), new Vector2(0f, 1f), new Vector2(28f, y), new Vector2(664f, 82f));
                UiFactory.Image(rowRect, UiFactory.RowColor);
                var emblem = ModIcons.Emblem(UiFactory.Place(UiFactory.Rect("Emblem", rowRect), new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(64f, 64f)));
                // The lambda captures the loop-local job, so each button chooses its own job
                // rather than the last one.
                var button = UiFactory.Button(UiFactory.Place(UiFactory.Rect("Button", rowRect), new Vector2(0f, 0.5f), new Vector2(82f, 0f), new Vector2(170f, 52f)), job.ToString(), 20f, () => Choose(job));
                UiFactory.Text(UiFactory.Place(UiFactory.Rect("Blurb", rowRect), new Vector2(0f, 1f), new Vector2(266f, -8f), new Vector2(390f, 34f)), "Text", 16f, TextAlignmentOptions.TopLeft, UiFactory.TextColor).SetText(Blurbs[job]);
                var note = UiFactory.Text(UiFactory.Place(UiFactory.Rect("Note", rowRect), new Vector2(0f, 0f), new Vector2(266f, 8f), new Vector2(390f, 34f)), "Text", 15f, TextAlignmentOptions.BottomLeft, UiFactory.MutedColor);
                // Tuple order is job, button, emblem, note; Layout and Refresh reach the row
                // object through the button's parent.
                _rows.Add((job, button, emblem, note));
            }

            // Placed below the six rows at -130 - 6*92 - 8 = -690; Layout uses the same formula in
            // altar mode and moves the row up to -130 in statue mode.
            var advanceRect = _advanceRow = UiFactory.Place(UiFactory.Rect("AdvanceRow", panel), new Vector2(0f, 1f),
                new Vector2(28f, -130f - Jobs.Length * 92f - 8f), new Vector2(664f, 82f));
            UiFactory.Image(advanceRect, UiFactory.RowOnColor);
            _advanceEmblem = ModIcons.Emblem(UiFactory.Place(UiFactory.Rect("Emblem", advanceRect), new Vector2(0f, 0.5f), new Vector2(10f, 0f), new Vector2(64f, 64f)));
            _advance = UiFactory.Button(UiFactory.Place(UiFactory.Rect("Button", advanceRect), new Vector2(0f, 0.5f), new Vector2(82f, 0f), new Vector2(170f, 52f)), "Advance", 20f, AdvanceOrReturn);
            // Can be null if the button has no text child, which is why RefreshAdvance uses a
            // null-conditional call.
            _advanceLabel = _advance.GetComponentInChildren<TextMeshProUGUI>();
            var blurbRect = UiFactory.Place(UiFactory.Rect("Blurb", advanceRect), new Vector2(0f, 1f), new Vector2(266f, -8f), new Vector2(390f, 34f));
            _advanceBlurb = UiFactory.Text(blurbRect, "Text", 16f, TextAlignmentOptions.TopLeft, UiFactory.TextColor);
            var noteRect = UiFactory.Place(UiFactory.Rect("Note", advanceRect), new Vector2(0f, 0f), new Vector2(266f, 8f), new Vector2(390f, 34f));
            _advanceNote = UiFactory.Text(noteRect, "Text", 15f, TextAlignmentOptions.BottomLeft, UiFactory.MutedColor);

            // The header sits at -226, just above the first grid row at -262.
            _switchHeader = UiFactory.Place(UiFactory.Rect("SwitchHeader", panel), new Vector2(0f, 1f), new Vector2(28f, -226f), new Vector2(664f, 28f));
            _switchText = UiFactory.Text(_switchHeader, "Text", 18f, TextAlignmentOptions.MidlineLeft, UiFactory.TextColor, true);
            // Each 1st job is followed by its 2nd job, and Job.Novice is dropped for a 1st job that
            // has no 2nd job. That order becomes the order of the grid.
            foreach (var job in Jobs.SelectMany(f => new[] { f, JobInfo.SecondJobOf(f) }).Where(j => j != Job.Novice))
            {
                // Every switch row starts at the same spot; RefreshSwitches moves the visible ones
                // into a grid.
                var rowRect = UiFactory.Place(UiFactory.Rect(job + "Switch", panel), new Vector2(0f, 1f), new Vector2(28f, -262f), new Vector2(328f, 64f));
                UiFactory.Image(rowRect, UiFactory.RowColor);
                var emblem = ModIcons.Emblem(UiFactory.Place(UiFactory.Rect("Emblem", rowRect), new Vector2(0f, 0.5f), new Vector2(8f, 0f), new Vector2(48f, 48f)));
                var button = UiFactory.Button(UiFactory.Place(UiFactory.Rect("Button", rowRect), new Vector2(0f, 0.5f), new Vector2(64f, 0f), new Vector2(150f, 44f)), job.ToString(), 18f, () => Switch(job));
                var note = UiFactory.Text(UiFactory.Place(UiFactory.Rect("Note", rowRect), new Vector2(0f, 0.5f), new Vector2(222f, 0f), new Vector2(100f, 44f)), "Text", 15f, TextAlignmentOptions.MidlineLeft, UiFactory.MutedColor);
                // A switch row always stands for one job, so its emblem is set once here, unlike
                // the altar rows whose emblem changes in Refresh.
                ModIcons.Show(emblem, ModIcons.Job(job));
                _switches.Add((job, button, emblem, note));
            }

            // Anchored to the panel's bottom edge, so it stays at the bottom when Layout changes
            // the panel height.
            var replaceRect = UiFactory.Place(UiFactory.Rect("ReplaceRow", panel), new Vector2(0f, 0f), new Vector2(28f, 44f), new Vector2(664f, 60f));
            _replace = UiFactory.Button(UiFactory.Place(UiFactory.Rect("Button", replaceRect), new Vector2(0f, 0.5f), new Vector2(12f, 0f), new Vector2(190f, 44f)), "Replace weapon", 17f, Replace, false);
            var replaceNoteRect = UiFactory.Place(UiFactory.Rect("Note", replaceRect), new Vector2(0f, 0.5f), new Vector2(220f, 0f), new Vector2(430f, 44f));
            _replaceNote = UiFactory.Text(replaceNoteRect, "Text", 15f, TextAlignmentOptions.MidlineLeft, UiFactory.MutedColor);

            var hintRect = UiFactory.Place(UiFactory.Rect("Hint", panel), new Vector2(0f, 0f), new Vector2(28f, 12f), new Vector2(664f, 24f));
            _hint = UiFactory.Text(hintRect, "Text", 15f, TextAlignmentOptions.MidlineLeft, UiFactory.MutedColor);

            // Built hidden; only Open shows it.
            _canvasRoot.SetActive(false);
        }

        /// <summary>
        /// Only toggles visibility, position and size for the current mode; all texts and states
        /// come from Refresh.
        /// </summary>
        private void Layout()
        {
            _title.SetText(_valkyrie ? "Valkyrie Statue" : "Job Altar");
            foreach (var row in _rows)
                row.Item2.transform.parent.gameObject.SetActive(!_valkyrie);
            _replace.transform.parent.gameObject.SetActive(!_valkyrie);
            _switchHeader.gameObject.SetActive(_valkyrie);
            // In statue mode the switch rows are left alone here, because RefreshSwitches decides
            // each row's visibility.
            if (!_valkyrie)
                foreach (var row in _switches)
                    row.Item2.transform.parent.gameObject.SetActive(false);

            _advanceRow.anchoredPosition = new Vector2(28f, _valkyrie ? -130f : -130f - Jobs.Length * 92f - 8f);
            // Statue mode starts at 300 tall, which RefreshSwitches then grows to fit its grid.
            _panel.sizeDelta = new Vector2(720f, _valkyrie ? 300f : 732f);
            // The preferred path is built from the same names Build gave, e.g.
            // "Panel/SwordmanRow/Button" in altar mode.
            _pad.Preferred = _valkyrie ? "Panel/AdvanceRow/Button" : $"Panel/{Jobs[0]}Row/Button";
        }

        /// <summary>
        /// Null until the first ShowHint, so the first call always writes the hint text.
        /// </summary>
        private bool? _hintShown;

        private void ShowHint()
        {
            var pad = ZInput.IsGamepadActive() && ModConfig.GamepadControls.Value;
            // The text is rewritten only when the gamepad state changes, not every frame.
            if (_hintShown == pad)
                return;
            _hintShown = pad;
            // Builds a rich-text colour tag from the accent colour, so the button names stand out.
            var gold = "<color=#" + ColorUtility.ToHtmlStringRGB(UiFactory.AccentColor) + ">";
            _hint.SetText(pad
                ? $"{gold}D-pad</color>: move   {gold}A</color>: choose   {gold}B</color>: close"
                : "");
        }

        private void Choose(Job job)
        {
            var player = Player.m_localPlayer;
            if (player != null && JobChange.TryChange(player, job))
                Close();
            else
                Refresh();
        }

        private void AdvanceOrReturn()
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return;
            // A 2nd job uses this button to return to its 1st job; any other job uses it to
            // advance.
            if (JobInfo.IsSecondJob(JobData.GetJob(player)) ? JobChange.TryRevert(player) : JobChange.TryAdvance(player))
                Close();
            else
                Refresh();
        }

        private void Switch(Job job)
        {
            var player = Player.m_localPlayer;
            if (player != null && JobChange.TrySwitch(player, job))
                Close();
            else
                Refresh();
        }

        /// <summary>
        /// Never closes the window; the refresh shows the new blocker and note after the attempt.
        /// </summary>
        private void Replace()
        {
            var player = Player.m_localPlayer;
            if (player != null)
                JobChange.TryReplace(player);
            Refresh();
        }

        private void Refresh()
        {
            var player = Player.m_localPlayer;
            if (player == null)
                return;

            var current = JobData.GetJob(player);
            // Only RefreshAdvance uses this, as the target of an advance.
            var next = JobInfo.SecondJobOf(current);
            if (_valkyrie)
            {
                RefreshAdvance(player, current, next);
                RefreshSwitches(player, current);
                // Three cases: Novice, a 1st job (tier 1), and otherwise a job that can only
                // return or switch.
                _status.SetText(current == Job.Novice
                    ? "The Valkyrie judges those who already walk a path. Take a job at Freya's Job Altar first."
                    : JobInfo.Tier(current) == 1
                        ? $"{current}, prove yourself and the Valkyrie raises you to {JobInfo.SecondJobName(current)}. "
                            + "Any job you have mastered (Lv 50), and the 2nd job of a mastered 1st job, she grants at once."
                        : $"You are a {current}. The Valkyrie can return you to {JobInfo.FirstJobOf(current)}, or to any job you have "
                            + $"mastered; your {current} levels and skills wait for you.");
                // Altar rows and the replace row are not updated in statue mode; Layout has hidden
                // them.
                return;
            }

            _status.SetText(current == Job.Novice
                ? $"You are a Novice, Job Lv {JobData.GetJobLevel(player, Job.Novice)}/10. Choose your path: the job's weapon is your reward."
                : JobInfo.IsSecondJob(current)
                    ? $"You are a {current}. Freya only changes 1st jobs: return to {JobInfo.FirstJobOf(current)} below (free), "
                        + "then choose again. Your 2nd-job levels and skills are kept."
                    : $"You are a {current}. To change job, trade in your {JobWeapons.Name(current)}. Job levels and skills are kept per job."
                        + (JobInfo.Tier(current) == 1 ? $" To become a {JobInfo.SecondJobOf(current)}, seek the Valkyrie where Moder fell." : ""));

            foreach (var (job, button, emblem, note) in _rows)
            {
                // The row of the player's own line shows the current job: a Knight sees "Knight"
                // and the Knight level on the Swordman row, while the blocker is still checked for
                // Swordman.
                var row = JobInfo.FirstJobOf(current) == job ? current : job;
                var blocked = JobChange.Blocker(player, job);
                button.interactable = blocked == null;
                var label = button.GetComponentInChildren<TextMeshProUGUI>();
                if (label)
                    label.SetText(row.ToString());
                ModIcons.Show(emblem, ModIcons.Job(row));
                // A blocked row is greyed unless it belongs to the player's own line.
                emblem.color = blocked == null || job == JobInfo.FirstJobOf(current) ? Color.white : new Color(0.5f, 0.5f, 0.5f, 0.8f);
                note.color = blocked == null ? UiFactory.GoodColor : UiFactory.MutedColor;
                var due = JobWeapons.DueName(player, job);
                // A non-null blocker string replaces the whole note; otherwise it names the weapon
                // still due, plus the row's job level for anyone past Novice.
                note.SetText(blocked ?? ((due != null ? "Receive: " + due : "Weapon already given")
                    + (current == Job.Novice ? "" : $"  (Job Lv {JobData.GetJobLevel(player, row)})")));
            }

            // In altar mode the advance row appears only as the return button of a 2nd job.
            if (JobInfo.IsSecondJob(current))
                RefreshAdvance(player, current, next);
            else
                _advanceRow.gameObject.SetActive(false);

            var replaceBlocked = JobChange.ReplaceBlocker(player);
            // Weapon replacement is offered only to 1st jobs; the note is cleared otherwise.
            _replace.gameObject.SetActive(JobInfo.IsFirstJob(current));
            _replace.interactable = replaceBlocked == null;
            // Switches to the plural wording when the job's weapon set has more than one item, and
            // appends the blocker reason in brackets.
            _replaceNote.SetText(JobInfo.IsFirstJob(current)
                ? (JobWeapons.All(current).Length > 1 ? "Lost your " + JobWeapons.Name(current) + "? A new pair costs 1 Hard antler; the old ones crumble." : "Lost your " + JobWeapons.Name(current) + "? A new one costs 1 Hard antler; the old one crumbles.") + (replaceBlocked != null ? " (" + replaceBlocked + ")" : "")
                : "");
        }

        /// <summary>
        /// Fills the shared advance row either as a return to the 1st job or as an advance to the
        /// 2nd job; each case uses its own blocker.
        /// </summary>
        private void RefreshAdvance(Player player, Job current, Job next)
        {
            var returning = JobInfo.IsSecondJob(current);
            var first = returning ? JobInfo.FirstJobOf(current) : next;
            var blocked = returning ? JobChange.RevertBlocker(player) : JobData.AdvanceBlocker(player);
            // Hidden when the current job's tier is below 1.
            _advanceRow.gameObject.SetActive(JobInfo.Tier(current) >= 1);
            _advance.interactable = blocked == null;
            _advanceLabel?.SetText(returning ? $"Return: {first}" : "Advance: " + JobInfo.SecondJobName(current));
            ModIcons.Show(_advanceEmblem, ModIcons.Job(first));
            _advanceEmblem.color = blocked == null ? Color.white : new Color(0.5f, 0.5f, 0.5f, 0.8f);
            // Shows the blurb of the job the button leads to, the 1st job when returning.
            _advanceBlurb.SetText(Blurbs.TryGetValue(first, out var blurb) ? blurb : "");
            _advanceNote.color = blocked == null ? UiFactory.GoodColor : UiFactory.MutedColor;
            _advanceNote.SetText(blocked ?? (returning
                ? $"Free. Your {current} levels and skills are kept."
                : $"Ready: Moder is defeated and {current} is Job Lv 40+. You keep your {current} skills and weapon."));
        }

        /// <summary>Lists the jobs the Valkyrie can switch to: the current job, the mastered jobs and the 2nd jobs of mastered 1st jobs.</summary>
        private void RefreshSwitches(Player player, Job current)
        {
            // Counts the rows shown so far; it sets each row's grid cell and, after the loop, the
            // panel height.
            var listed = 0;
            foreach (var (job, button, emblem, note) in _switches)
            {
                var blocked = JobChange.SwitchBlocker(player, job);
                var level = JobData.GetJobLevel(player, job);
                // Listed when the switch is allowed, when it is the current job, or when it is a
                // 2nd job whose 1st job is at level 50 or more, even if still blocked.
                var show = blocked == null || job == current || (JobInfo.IsSecondJob(job) && JobData.GetJobLevel(player, JobInfo.FirstJobOf(job)) >= 50);
                var row = (RectTransform)button.transform.parent;
                row.gameObject.SetActive(show);
                if (!show)
                    continue;
                // Two columns 336 apart and 72 per row: listed 0 goes to (28, -262), 1 to (364,
                // -262), 2 to (28, -334).
                row.anchoredPosition = new Vector2(28f + listed % 2 * 336f, -262f - listed / 2 * 72f);
                listed++;
                button.interactable = blocked == null;
                emblem.color = Color.white;
                note.color = blocked == null ? UiFactory.GoodColor : UiFactory.MutedColor;
                // The current job reads "Current", a blocked row "After Moder", then the level, or
                // "Advance" for a job still at level 1 or below.
                note.SetText(job == current ? "Current" : blocked != null ? "After Moder" : level >= JobInfo.MaxLevel(job) ? "Lv 50" : level > 1 ? $"Lv {level}" : "Advance");
            }

            _switchText.SetText(listed > 0
                ? "Mastered jobs: switch for free, levels and skills kept"
                : "Mastered jobs: none yet. Take a job to Job Lv 50 to switch to it (or a 1st job's 2nd job) here from any job.");
            // Adds one 72-tall band per pair of rows, rounding up: 3 listed rows give 300 + 2*72 =
            // 444.
            _panel.sizeDelta = new Vector2(720f, 300f + (listed + 1) / 2 * 72f);
        }

        /// <summary>
        /// Altar rows, one per entry of Jobs, in the same order.
        /// </summary>
        private readonly List<(Job, Button, Image, TextMeshProUGUI)> _rows = new List<(Job, Button, Image, TextMeshProUGUI)>();
        /// <summary>
        /// Switch rows in grid order, each 1st job followed by its 2nd job.
        /// </summary>
        private readonly List<(Job, Button, Image, TextMeshProUGUI)> _switches = new List<(Job, Button, Image, TextMeshProUGUI)>();
        /// <summary>
        /// The single window shared by the static Open, Close, IsOpen and Destroy.
        /// </summary>
        private static JobAltarWindow _instance;
        private GameObject _canvasRoot;
        private PadNav _pad;
        private RectTransform _panel;
        private TextMeshProUGUI _title;
        private RectTransform _advanceRow;
        /// <summary>
        /// Set by Open: true for the statue mode, false for the altar mode.
        /// </summary>
        private bool _valkyrie;
        private TextMeshProUGUI _status;
        private Button _replace;
        private TextMeshProUGUI _replaceNote;
        private Button _advance;
        private TextMeshProUGUI _advanceLabel;
        private Image _advanceEmblem;
        private TextMeshProUGUI _advanceBlurb;
        private TextMeshProUGUI _advanceNote;
        private TextMeshProUGUI _hint;
        private RectTransform _switchHeader;
        private TextMeshProUGUI _switchText;
    }
}
