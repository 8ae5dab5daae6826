/*
 * Draws a small statistics panel beside a training dummy on a screen-space overlay canvas that
 * every board shares. Awake caches the dummy's Character and ZNetView components. Each LateUpdate
 * projects a point beside the dummy into screen space, hides the panel when it is out of range,
 * behind the camera or the dummy is dead, and builds the panel on first need. Describe reads hit
 * counters from the dummy's ZDO to produce the text, refreshed every tenth of a second. DestroyAll
 * tears down every board and the shared canvas.
 */
using RagnarokJobs.Dev;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui
{
    // World-space panel floating above a combat training dummy, showing its live damage
    // statistics. It is NOT reparented: the screen position is recomputed from the camera every frame —
    // the emote-balloon technique — so the panel tracks the dummy exactly.
    public class DummyBoard : MonoBehaviour
    {
        private const float Range = 30f;
        private const float Width = 260f;
        private const float Height = 72f;

        /// <summary>
        /// Shared by all boards and created lazily by Overlay; DestroyAll nulls it so the next
        /// board rebuilds it.
        /// </summary>
        private static Canvas _canvas;

        private Character _character;
        private ZNetView _nview;
        private RectTransform _panel;
        private TextMeshProUGUI _text;
        private float _nextText;

        public static void DestroyAll()
        {
            // Destroying each component runs its OnDestroy, which removes its panel from the
            // shared canvas before the canvas itself goes.
            foreach (var board in FindObjectsOfType<DummyBoard>()) Destroy(board);
            if (_canvas) Destroy(_canvas.gameObject);
            _canvas = null;
        }

        private void Awake()
        {
            _character = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }

        private void OnDestroy()
        {
            // The panel is parented to the shared canvas, not the dummy, so it has to be destroyed
            // explicitly here.
            if (_panel) Destroy(_panel.gameObject);
        }

        // Screen-space overlay canvas that lives for the whole session (own GameObject — never a child
        // of a gameplay UI).
        private static Canvas Overlay()
        {
            if (_canvas) return _canvas;
            var go = new GameObject("RO_DummyBoards", typeof(RectTransform));
            DontDestroyOnLoad(go);
            _canvas = go.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _canvas.sortingOrder = 0;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            return _canvas;
        }

        private void Build()
        {
            _panel = UiFactory.Place(UiFactory.Rect("RO_DummyBoard", Overlay().transform), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, Height));
            _panel.anchorMin = _panel.anchorMax = Vector2.zero;
            // The top-left pivot puts the panel's top-left corner on the projected point, so the
            // text hangs down and to the right of the spot beside the dummy.
            _panel.pivot = new Vector2(0f, 1f);
            _text = UiFactory.Text(_panel, "Text", 19f, TextAlignmentOptions.TopLeft, Color.white, false);
            _text.enableWordWrapping = false;
            _text.outlineWidth = 0.2f;
            _text.outlineColor = new Color32(0, 0, 0, 220);
        }

        // LateUpdate + Utils.GetMainCamera(): the project's sanctioned world-to-screen path.
        private void LateUpdate()
        {
            var cam = Utils.GetMainCamera();
            var zdo = _nview ? _nview.GetZDO() : null;

            // Anchor beside the dummy, at chest height (the billboard's own visual centre).
            var pos = _character
                ? _character.GetCenterPoint() + (cam ? cam.transform.right : Vector3.right) * (_character.GetRadius() + 0.3f)
                : transform.position;

            bool visible = cam && zdo != null && !_character.IsDead() && Vector3.Distance(cam.transform.position, pos) <= Range;
            Vector3 screen = visible ? Utils.WorldToScreenPointScaled(cam, pos) : Vector3.zero;

            // A screen z of zero or less means the point is behind the camera, where the
            // projection would otherwise place the panel mirrored on screen.
            if (!visible || screen.z <= 0f)
            {
                if (_panel && _panel.gameObject.activeSelf) _panel.gameObject.SetActive(false);
                return;
            }

            if (!_panel) Build();
            if (!_panel.gameObject.activeSelf) _panel.gameObject.SetActive(true);
            _panel.position = screen;

            float dist = Vector3.Distance(cam.transform.position, pos);
            // Shrinks with distance: at 5 m the factor is 2, clamped to 1; at 12.5 m it is 0.8; at
            // 20 m it is 0.5, clamped to 0.6.
            _panel.localScale = Vector3.one * Mathf.Clamp(10f / Mathf.Max(dist, 0.1f), 0.6f, 1f);

            // Position follows every frame, but the text is rebuilt at most every 0.1 s.
            if (Time.time < _nextText) return;
            _nextText = Time.time + 0.1f;
            _text.SetText(Describe(zdo));
        }

        private static string Describe(ZDO zdo)
        {
            int hits = zdo.GetInt("RO_DpsHits", 0);
            long last = zdo.GetLong("RO_DpsLast", 0);
            // Timestamps are in milliseconds, so five seconds without a hit resets the readout,
            // and total and last hit then show zero.
            if (DummyStats.NowMs() - last > 5000f) hits = 0;
            float total = hits == 0 ? 0f : zdo.GetFloat("RO_DpsTotal", 0f);
            float dps = 0f;
            if (hits > 0)
            {
                float span = Mathf.Max(0f, (last - zdo.GetLong("RO_DpsStart", 0)) / 1000f);
                // Stretches the span from first to last hit by hits/(hits-1). For example, 3 hits
                // over 2000 ms give 2 s × 3/2 = 3 s, so 300 damage reads as 100 DPS. A single hit
                // has no span and divides by the 1 s floor.
                float scaled = hits > 1 ? span * hits / (hits - 1) : 0f;
                dps = total / Mathf.Max(scaled, 1f);
            }
            float lastHit = hits == 0 ? 0f : zdo.GetFloat("RO_DpsLastHit", 0f);

            return string.Format("Total Dmg: {0:0.00}\nDPS: {1:0.00}\nLast Hit: {2:0.00}", total, dps, lastHit);
        }
    }
}
