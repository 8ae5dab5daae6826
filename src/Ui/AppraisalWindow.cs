/*
 * Shows the local player's inventory as a list of rows, each with a per-unit price and buttons to
 * sell the items for coins through ItemAppraisal. A single window instance is built the first time
 * Open runs. Open stores the level, shows the canvas and blocks game input. Each frame, Update
 * closes the window if the player dies, advances pad navigation, drops an expired "sell all"
 * arming and rebuilds the rows when the inventory's signature changes. Every sale clears the
 * arming and rebuilds the whole list. Selling a whole stack needs two clicks within
 * ConfirmSeconds.
 */
using System.Collections.Generic;
using System.Linq;
using RagnarokJobs.Integration;
using RagnarokJobs.SkillSystem;
using SeneaL.API;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui
{
    // Appraisal's inventory window: lists every slot with what it would fetch
    // and a Sell button.
    public class AppraisalWindow : MonoBehaviour
    {
        /// <summary>
        /// The panel is 90 + 440 + 60 = 590 units tall, and rows are stacked 48 + 4 = 52 units
        /// apart.
        /// </summary>
        private const float Width = 620f, ListHeight = 440f, RowHeight = 48f, RowGap = 4f;
        /// <summary>
        /// A "sell all" click stays armed for this many seconds of Time.time before it needs arming
        /// again.
        /// </summary>
        private const float ConfirmSeconds = 3f;
        /// <summary>
        /// This one instance backs all the static members, and it is null until the first Open.
        /// </summary>
        private static AppraisalWindow _instance;

        private GameObject _canvasRoot;
        private PadNav _pad;
        private RectTransform _list;
        private TextMeshProUGUI _footer;
        private int _level;
        private ItemDrop.ItemData _confirming;     // first "Sell all" click arms this
        /// <summary>
        /// Holds the Time.time deadline for the arming, and the arming counts only while Time.time
        /// is at or before it.
        /// </summary>
        private float _confirmUntil;
        /// <summary>
        /// Holds the inventory hash taken at the last Refresh, which Update compares each frame.
        /// </summary>
        private int _signature;

        /// <summary>
        /// Returns true only once the window has been built and its canvas is active.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._canvasRoot.activeSelf;

        /// <summary>
        /// Transform.Find here looks only at direct children of the canvas, where Build placed the
        /// "Panel" rect.
        /// </summary>
        public static RectTransform Panel =>
            _instance != null ? (RectTransform)_instance._canvasRoot.transform.Find("Panel") : null;

        public static void Open(int level)
        {
            // With no local player, nothing is built or shown.
            if (Player.m_localPlayer == null) return;
            // One pad screen at a time.
            Windows.CloseAll();
            // The window is built once and survives scene loads, so later calls only update it and
            // show it again.
            if (_instance == null)
            {
                var go = new GameObject("RagnarokJobs_AppraisalWindow");
                DontDestroyOnLoad(go);
                _instance = go.AddComponent<AppraisalWindow>();
                _instance.Build();
            }
            _instance._level = level;
            // Clears any arming left from an earlier session, so one click cannot sell a whole
            // stack.
            _instance._confirming = null;
            _instance._canvasRoot.SetActive(true);
            // Input is blocked here and unblocked in Close, so the two calls stay paired.
            GUIManager.BlockInput(true);
            _instance.Refresh();
        }

        public static void Close()
        {
            // This guard keeps repeated Close calls (from Destroy, from Update and from the
            // buttons) from unblocking input more than once.
            if (!IsOpen) return;
            _instance._canvasRoot.SetActive(false);
            GUIManager.BlockInput(false);
        }

        public static void Destroy()
        {
            if (_instance == null) return;
            Close();
            // Called with an argument, this resolves to UnityEngine's Object.Destroy and not to
            // this parameterless method.
            Destroy(_instance.gameObject);
            _instance = null;
        }

        private void Update()
        {
            if (!IsOpen) return;
            var player = Player.m_localPlayer;
            if (player == null || player.IsDead()) { Close(); return; }
            _pad.Update();
            // Refresh rebuilds the row so the button stops reading "Confirm?", and it also records
            // a new signature, so the signature check is skipped this frame.
            if (_confirming != null && Time.time > _confirmUntil) { _confirming = null; Refresh(); return; }
            // Repaint only when the inventory's signature has changed.
            if (Signature(player) != _signature) Refresh();
        }

        /// <summary>
        /// Folds each item's hash, stack size and equipped flag into one int, and int arithmetic
        /// wraps on overflow by default. The result depends on item order, so the same items in a
        /// different order also count as a change and trigger a repaint.
        /// </summary>
        private static int Signature(Player p)
        {
            int h = 17;
            foreach (var item in p.GetInventory().GetAllItems())
                h = h * 31 + item.GetHashCode() * 7 + item.m_stack + (item.m_equipped ? 1 : 0);
            return h;
        }

        // ---- Construction ---------------------------------------------------

        private void Build()
        {
            _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
            _canvasRoot.transform.SetParent(transform, false);
            // PadNav gets the canvas root and Close as the action it can call.
            _pad = new PadNav((RectTransform)_canvasRoot.transform, Close);

            var canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 120 draws this overlay above overlay canvases that have a lower
            // order.
            canvas.sortingOrder = 120;
            var scaler = _canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // With a 1080p reference and a match of 0.5, the UI scales by a blend of screen width
            // and height.
            scaler.matchWidthOrHeight = 0.5f;
            scaler.referencePixelsPerUnit = SeneaLBridge.PixelsPerUnit;
            _canvasRoot.AddComponent<GraphicRaycaster>();

            float height = 90f + ListHeight + 60f;
            var panel = UiFactory.Place(UiFactory.Rect("Panel", _canvasRoot.transform),
                new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(Width, height));
            UiFactory.Image(panel, UiFactory.PanelColor, ThemePart.UIPanel);

            var title = UiFactory.Place(UiFactory.Rect("Title", panel), new Vector2(0f, 1f),
                new Vector2(28f, -20f), new Vector2(400f, 40f));
            UiFactory.Text(title, "Text", 24f, TextAlignmentOptions.Left, UiFactory.TextColor, true)
                .SetText("Quick Sale");
            UiFactory.Button(UiFactory.Place(UiFactory.Rect("Close", panel), new Vector2(1f, 1f),
                new Vector2(-18f, -18f), new Vector2(40f, 40f)), "X", 20f, Close);

            // List viewport + content (scrolled by the pad).
            float viewW = Width - 70f;
            // The viewport sits 28 units in from the left and 72 below the top, and it is 620 - 70
            // = 550 wide.
            var viewport = UiFactory.Place(UiFactory.Rect("ListView", panel), new Vector2(0f, 1f),
                new Vector2(28f, -72f), new Vector2(viewW, ListHeight));
            UiFactory.Image(viewport, new Color(0, 0, 0, 0), null);
            // RectMask2D clips any rows that lie outside the viewport.
            viewport.gameObject.AddComponent<RectMask2D>();
            _list = UiFactory.Rect("List", viewport);
            // With a top-left anchor and pivot, a row placed at -y sits y units below the top of
            // the content.
            _list.anchorMin = _list.anchorMax = _list.pivot = new Vector2(0f, 1f);
            _list.anchoredPosition = Vector2.zero;
            _list.sizeDelta = new Vector2(viewW, ListHeight);

            // Overflow scrollbar (mouse; the pad still scrolls via PadNav).
            var bar = UiFactory.Place(UiFactory.Rect("ListBar", panel), new Vector2(0f, 1f),
                new Vector2(28f + viewW + 6f, -72f), new Vector2(8f, ListHeight));
            UiFactory.Image(bar, new Color(1f, 1f, 1f, 0.06f), null);
            var handle = UiFactory.Stretch(UiFactory.Rect("Handle", UiFactory.Stretch(
                UiFactory.Rect("Area", bar), 0f)), 0f);
            var handleImg = UiFactory.Image(handle, UiFactory.AccentColor, null);
            var sb = bar.gameObject.AddComponent<Scrollbar>();
            sb.direction = Scrollbar.Direction.BottomToTop;
            sb.handleRect = handle;
            sb.targetGraphic = handleImg;
            var scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = _list;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped movement stops the content from scrolling past its ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 26f * 6f;
            scroll.verticalScrollbar = sb;
            // AutoHide hides the bar whenever the content fits, that is, whenever Refresh leaves
            // the height at ListHeight.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

            var footer = UiFactory.Place(UiFactory.Rect("Footer", panel), new Vector2(0f, 0f),
                new Vector2(28f, 20f), new Vector2(viewW, 50f));
            _footer = UiFactory.Text(footer, "Text", 16f, TextAlignmentOptions.Left, UiFactory.MutedColor, false);

            // The window starts hidden, and only Open shows it.
            _canvasRoot.SetActive(false);
        }

        // ---- State ----------------------------------------------------------

        private void Refresh()
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            _signature = Signature(p);
            // The list is rebuilt from nothing on every refresh, so no row keeps state between
            // refreshes.
            foreach (Transform child in _list) Destroy(child.gameObject);

            // Sellable entries first, most valuable stacks on top, then by name.
            var rows = p.GetInventory().GetAllItems()
                .Select(i => (item: i, price: ItemAppraisal.UnitPrice(i, _level),
                              why: ItemAppraisal.Blocker(p, i, _level)))
                .OrderBy(x => x.why != null)
                .ThenByDescending(x => x.price * x.item.m_stack)
                .ThenBy(x => x.item.m_shared.m_name)
                .ToList();

            // Each row is placed at y, so the third row lands at 2 × 52 = 104.
            float y = 0f;
            foreach (var (item, price, why) in rows)
            {
                BuildRow(p, item, price, why, y);
                y += RowHeight + RowGap;
            }
            // The content is never shorter than the viewport. For example, 10 rows give y = 520,
            // which is more than 440, so the list scrolls.
            _list.sizeDelta = new Vector2(_list.sizeDelta.x, Mathf.Max(ListHeight, y));

            // Counts coins by the shared item name "$item_coins".
            int coins = p.GetInventory().CountItems("$item_coins");
            _footer.SetText($"Coins: <color=#{ColorUtility.ToHtmlStringRGB(UiFactory.AccentColor)}>{coins}</color>   "
                          + $"Quick Sale Lv {_level}: {ItemAppraisal.LevelFactor(_level) * 100f:0}% of full price "
                          + "(Haldor's valuables always pay his price)");
        }

        private void BuildRow(Player p, ItemDrop.ItemData item, float price, string why, float y)
        {
            float viewW = _list.sizeDelta.x;
            var row = UiFactory.Place(UiFactory.Rect("Row", _list), new Vector2(0f, 1f),
                new Vector2(0f, -y), new Vector2(viewW, RowHeight));
            UiFactory.Image(row, UiFactory.RowColor, ThemePart.UIMenuInactiveTile);

            // Rows that have a blocker reason are drawn in the muted color and get no buttons.
            var textColor = why == null ? UiFactory.TextColor : UiFactory.MutedColor;
            var icon = UiFactory.Place(UiFactory.Rect("Icon", row), new Vector2(0f, 0.5f),
                new Vector2(6f, 0f), new Vector2(38f, 38f)).gameObject.AddComponent<Image>();
            icon.sprite = item.GetIcon();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            if (why != null) icon.color = new Color(1f, 1f, 1f, 0.45f);

            string name = Localization.instance.Localize(item.m_shared.m_name);
            // A quality star appears only above quality 1, and the count appears only when the
            // stack holds more than one item.
            string tail = item.m_quality > 1 ? $" ★{item.m_quality}" : "";
            string count = item.m_stack > 1 ? $"  ×{item.m_stack}" : "";
            string muted = ColorUtility.ToHtmlStringRGB(UiFactory.MutedColor);
            int bundle = ItemAppraisal.Bundle(item, _level);
            // When a bundle is more than 1 the line reads like "3 for a coin". Otherwise it shows
            // the unit price with at most one decimal, such as "2.5 coins each".
            string sub = why != null
                ? $"<size=13><color=#{muted}>{why}</color></size>"
                : $"<size=13><color=#{muted}>" + (bundle > 1 ? $"{bundle} for a coin" : $"{price:0.#} coins each")
                  + "</color></size>";
            var label = UiFactory.Place(UiFactory.Rect("Name", row), new Vector2(0f, 0.5f),
                new Vector2(52f, 0f), new Vector2(viewW - 300f, RowHeight));
            UiFactory.Text(label, "Text", 16f, TextAlignmentOptions.Left, textColor, false)
                .SetText(name + tail + count + "\n" + sub);

            // Blocked rows stop here, once their icon and text are in place.
            if (why != null) return;

            // Per-bundle sell.
            var sellOne = UiFactory.Place(UiFactory.Rect("SellOne", row), new Vector2(1f, 0.5f),
                new Vector2(-136f, 0f), new Vector2(110f, 34f));
            // Shown only when the stack holds at least one full bundle. With a bundle of 3 and a
            // stack of 2, this button is left out.
            if (bundle <= item.m_stack)
                UiFactory.Button(sellOne, $"Sell {bundle}  ({ItemAppraisal.SalePrice(item, bundle, _level)})",
                    14f, () => Sell(item, bundle));

            // Shown only when the stack holds more than one bundle. When the stack equals the
            // bundle, the bundle button already sells everything.
            if (item.m_stack <= bundle) return;
            // The arming is read when the row is built, and Update rebuilds the row once the
            // arming runs out.
            bool armed = _confirming == item && Time.time <= _confirmUntil;
            var sellAll = UiFactory.Place(UiFactory.Rect("SellAll", row), new Vector2(1f, 0.5f),
                new Vector2(-6f, 0f), new Vector2(124f, 34f));
            UiFactory.Button(sellAll,
                armed ? "Confirm?" : $"All  ({ItemAppraisal.SalePrice(item, item.m_stack, _level)})",
                14f, () => SellAll(item), armed);
        }

        private void Sell(ItemDrop.ItemData item, int count)
        {
            var p = Player.m_localPlayer;
            if (p == null) return;
            string name = Localization.instance.Localize(item.m_shared.m_name);
            int earned = ItemAppraisal.Sell(p, item, count, _level);
            // The message and the coin sound appear only when something was earned, but the arming
            // is cleared and the list rebuilt in every case.
            if (earned > 0)
            {
                p.Message(MessageHud.MessageType.TopLeft,
                    $"Sold {count} {name} for {earned} coins");
                RoClientAudio.Play(RoClientAudio.Get("data\\wav\\effect\\ef_coin3.wav"),
                    p.transform.position);
            }
            _confirming = null;
            Refresh();
        }

        private void SellAll(ItemDrop.ItemData item)
        {
            // A second click on the same item inside the confirmation window sells the whole
            // stack.
            if (_confirming == item && Time.time <= _confirmUntil)
            {
                Sell(item, item.m_stack);
                return;
            }
            // Arming an item replaces any arming on another item, so only one row shows "Confirm?"
            // at a time.
            _confirming = item;
            _confirmUntil = Time.time + ConfirmSeconds;
            Refresh();
        }
    }
}
