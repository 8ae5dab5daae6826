/*
 * Shows a modal "You have fallen" choice that lets the player wait for a Priest's resurrection or
 * go back to bed. Open lazily creates a single persistent instance, closes other windows, resets
 * the choice, blocks game input and shows the canvas. Update runs pad navigation while open and
 * closes the window once the local player is gone or no longer fallen. Until then it refreshes the
 * countdown from Fallen.SecondsLeft. Waiting only changes this window's text and disables its
 * button, while Back to bed closes the window and calls Fallen.Die.
 */
using Jotunn.Managers;
using RagnarokJobs.Integration;
using RagnarokJobs.SkillSystem;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static RagnarokJobs.Ui.UiFactory;

namespace RagnarokJobs.Ui
{
    // "You have fallen" choice: wait a limited time for a nearby Priest's Resurrection, or
    // return to bed. The window drives itself (ticks while fallen) and closes once no longer fallen.
    public class FallenWindow : MonoBehaviour
    {
        private static FallenWindow _instance;

        private GameObject _canvasRoot;
        private PadNav _pad;
        private TextMeshProUGUI _status;
        private Button _wait;
        private TextMeshProUGUI _waitLabel;
        private bool _waiting;

        /// <summary>
        /// Open means the canvas root is active, not just that the instance exists.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvasRoot.activeSelf;

        /// <summary>
        /// Looks the panel up by the name given in Build, and yields null before the first Open.
        /// </summary>
        public static RectTransform Panel =>
            _instance != null
                ? (RectTransform)_instance._canvasRoot.transform.Find("Panel")
                : null;

        public static void Open()
        {
            Windows.CloseAll();
            if (_instance == null)
            {
                var go = new GameObject("RagnarokJobs_FallenWindow");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<FallenWindow>();
                _instance.Build();
            }

            // Each Open() is a new fall: the window always starts offering the choice again.
            _instance._waiting = false;
            // Re-enabled because choosing Wait on a previous fall disabled it.
            _instance._wait.interactable = true;

            // Input is blocked only on the closed-to-open transition, matching the single unblock
            // in Close.
            if (!IsOpen) GUIManager.BlockInput(true);
            _instance._canvasRoot.SetActive(true);
            _instance.Refresh();
        }

        public static void Close()
        {
            // The early return makes repeated Close calls harmless and keeps BlockInput(false)
            // paired with one earlier block.
            if (!IsOpen) return;
            _instance._canvasRoot.SetActive(false);
            GUIManager.BlockInput(false);
        }

        public static void Destroy()
        {
            if (_instance == null) return;
            // Closing first releases the input block before the object is destroyed.
            Close();
            Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        private void Build()
        {
            _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
            _canvasRoot.transform.SetParent(transform, false);

            // The preferred path mirrors the "Panel" and "Wait" names created below, so renaming
            // either rect means updating this string.
            _pad = new PadNav((RectTransform)_canvasRoot.transform, null, null) { Preferred = "Panel/Wait" };
            var canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This sorting order keeps the window above overlay canvases with lower orders, such
            // as the dummy boards at 0.
            canvas.sortingOrder = 130;
            var scaler = _canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            scaler.referencePixelsPerUnit = SeneaLBridge.PixelsPerUnit;
            _canvasRoot.AddComponent<GraphicRaycaster>();

            var panel = Place(Rect("Panel", _canvasRoot.transform), new Vector2(0.5f, 0.3f), Vector2.zero, new Vector2(560f, 230f));
            Image(panel, PanelColor, ThemePart.Panel);

            var title = Place(Rect("Title", panel), new Vector2(0.5f, 1f), new Vector2(0f, -36f), new Vector2(500f, 40f));
            Text(title, "Text", 26f, TextAlignmentOptions.Center, TextColor, true).SetText("You have fallen");
            var status = Place(Rect("Status", panel), new Vector2(0.5f, 1f), new Vector2(0f, -86f), new Vector2(500f, 50f));
            _status = Text(status, "Text", 18f, TextAlignmentOptions.Center, MutedColor, false);

            // The buttons sit at x = ±128 and are 240 wide, so each spans 8–248 from centre,
            // leaving a 16-pixel gap.
            _wait = Button(Place(Rect("Wait", panel), new Vector2(0.5f, 0f), new Vector2(-128f, 50f), new Vector2(240f, 50f)),
                "Wait for resurrection", 18f, () => Wait(), true);
            _waitLabel = _wait.GetComponentInChildren<TextMeshProUGUI>();

            Button(Place(Rect("Bed", panel), new Vector2(0.5f, 0f), new Vector2(128f, 50f), new Vector2(240f, 50f)),
                "Back to bed", 18f, () => BackToBed(), false);

            // The window is built hidden, and only Open shows it.
            _canvasRoot.SetActive(false);
        }

        private void Wait()
        {
            _waiting = true;
            _wait.interactable = false;
            Refresh();
        }

        private void BackToBed()
        {
            Close();
            Fallen.Die(Player.m_localPlayer);
        }

        private void Update()
        {
            if (IsOpen) _pad.Update();
            if (!IsOpen) return;
            var player = Player.m_localPlayer;
            // Closing here also lifts the input block when a resurrection succeeds or the player
            // leaves.
            if (player == null || !Fallen.IsFallen(player)) { Close(); return; }
            Refresh();
        }

        private void Refresh()
        {
            // Rounds up, so 2.1 s remaining reads as 3 s and the display reaches 0 only once no
            // time is left.
            int secs = Mathf.CeilToInt(Fallen.SecondsLeft);
            _status.SetText(_waiting ? string.Format("Waiting for a Priest's Resurrection: {0} s.\nIf none comes, you return to your bed.", secs)
                                     : string.Format("A Priest nearby can raise you within {0} s, with no death penalty.\nOr return to your bed now (a normal death).", secs));
            _waitLabel.SetText(_waiting ? string.Format("Waiting… {0} s", secs) : "Wait for resurrection");
        }
    }
}
