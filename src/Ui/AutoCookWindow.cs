using System.Collections.Generic;
using HarmonyLib;
using RagnarokJobs.Integration;
using RagnarokJobs.Patches;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui
{
    /// <summary>
    /// Asks a cooking station or cauldron what it should make on its own — one screen, one row per food, each with two rules of its own: how much to keep in the chests, and when to stop.
    /// </summary>
    public partial class AutoCookWindow : MonoBehaviour
    {
        /// <summary>
        /// The fixed rows are built once; a station or cauldron with more foods than this shows
        /// only the first twelve.
        /// </summary>
        private const int MaxRows = 12;
        /// <summary>
        /// Each press of plus or minus moves a rule by this much, so with the 0–999 clamp a rule
        /// steps 0, 5, 10 and so on up to 995, then lands on 999.
        /// </summary>
        private const int Step = 5;
        private const float CellHeight = 50f, Width = 520f;
        /// <summary>
        /// Top is the distance from the card's top edge to the first row; Pad is the inner margin
        /// on each side, so rows and the rules box are Width − 2 × Pad = 464 wide.
        /// </summary>
        private const float Gap = 6f, Top = 104f, Pad = 28f;
        /// <summary>
        /// RuleLine is the spacing between the two rule lines; RulesHeight is the box they sit in,
        /// inserted under the open row.
        /// </summary>
        private const float RuleLine = 28f, RulesHeight = 70f;

        // The title is set between two hairline rules.
        private const float Footer = 84f, TitleMid = -38f;

        /// <summary>
        /// Exactly MaxRows rows, built once in Build and reused; Refresh only shows, hides and
        /// moves them.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Rebuilt on every Refresh; the food at index i is drawn by row i.
        /// </summary>
        private readonly List<Food> _foods = new List<Food>();

        /// <summary>The cooking station this window is open on.</summary>
        private CookingStation _station;

        /// <summary>
        /// Builds the whole card once, hidden. Refresh then lays it out, because row count, title
        /// width and the open rules all change the card's size.
        /// </summary>
        private void Build()
        {
            _canvasRoot = new GameObject("Canvas", typeof(RectTransform));
            _canvasRoot.transform.SetParent(transform, false);
            _pad = new PadNav((RectTransform)_canvasRoot.transform, Close);

            var canvas = _canvasRoot.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Drawn above the game's own overlay canvases at lower orders.
            canvas.sortingOrder = 120;

            var scaler = _canvasRoot.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // Halfway between matching width and height, so the card keeps its size on wide and
            // tall screens alike.
            scaler.matchWidthOrHeight = 0.5f;
            scaler.referencePixelsPerUnit = SeneaLBridge.PixelsPerUnit;
            _canvasRoot.AddComponent<GraphicRaycaster>();

            _panel = UiFactory.Place(UiFactory.Rect("Panel", _canvasRoot.transform), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(Width, 300f));
            UiFactory.Image(_panel, UiFactory.PanelColor, ThemePart.Frame);

            var titleRt = UiFactory.Place(UiFactory.Rect("Title", _panel), new Vector2(0.5f, 1f), new Vector2(0f, -21f),
                new Vector2(300f, 34f));
            _title = UiFactory.Text(titleRt, "Text", 24f, TextAlignmentOptions.Center, UiFactory.AccentColor, true);
            _title.characterSpacing = 6f;
            _title.textWrappingMode = TextWrappingModes.NoWrap;

            // The title sits between two hairlines, each ending in a small diamond.
            _ornament = new RectTransform[4];

            // Indices 0–1 are the hairlines and 2–3 the diamonds. Refresh relies on this order
            // when it sets _ornament[i] and _ornament[i + 2].
            for (int i = 0; i < 4; i++)
            {
                var diamond = i >= 2;
                var bar = UiFactory.Place(UiFactory.Rect(diamond ? "Diamond" : "Rule", _panel),
                    new Vector2(0.5f, 1f), new Vector2(0f, TitleMid), diamond ? new Vector2(7f, 7f) : new Vector2(100f, 1f));
                // A centre pivot lets Refresh place each piece by its middle and turns the diamond
                // about its own centre.
                bar.pivot = new Vector2(0.5f, 0.5f);
                UiFactory.Image(bar, diamond ? UiFactory.AccentColor : new Color(UiFactory.AccentColor.r, UiFactory.AccentColor.g, UiFactory.AccentColor.b, 0.45f));

                if (diamond)
                {
                    // A 7 × 7 square turned 45° is drawn as a diamond.
                    bar.localRotation = Quaternion.Euler(0f, 0f, 45f);
                }

                _ornament[i] = bar;
            }

            // What the list is, over it. The hint beside it turns red when there is no fire to tend.
            UiFactory.Text(UiFactory.Place(UiFactory.Rect("Section", _panel),
                    new Vector2(0f, 1f), new Vector2(Pad, -72f), new Vector2(240, 26f)), "Text", 18f,
                TextAlignmentOptions.MidlineLeft, UiFactory.AccentColor, true).SetText("Food");

            var hintRt = UiFactory.Place(UiFactory.Rect("Hint", _panel), new Vector2(1f, 1f),
                new Vector2(-Pad, -72f), new Vector2(240, 26f));
            _hint = UiFactory.Text(hintRt, "Text", 14f, TextAlignmentOptions.MidlineRight, UiFactory.MutedColor);

            var emptyRt = UiFactory.Place(UiFactory.Rect("Empty", _panel), new Vector2(0.5f, 1f),
                new Vector2(0f, -Top), new Vector2(Width - 2 * Pad, CellHeight));
            _empty = UiFactory.Text(emptyRt, "Text", 16f, TextAlignmentOptions.Center, UiFactory.MutedColor);

            // Every row exists up front, so a refresh never adds or removes objects, only toggles
            // them.
            for (var i = 0; i < MaxRows; i++)
            {
                _rows.Add(BuildRow(i));
            }

            // After the rows, so the rules box is a later sibling and draws over any row it
            // overlaps.
            BuildRules();

            var cancel = UiFactory.Button(UiFactory.Place(UiFactory.Rect("Cancel", _panel), new Vector2(0.5f, 0f),
                new Vector2(0f, 24f), new Vector2(150f, 46f)), "CANCEL", 18f, Close);
            var cancelLabel = cancel.GetComponentInChildren<TextMeshProUGUI>();
            cancelLabel.characterSpacing = 4f;

            // Hidden until Show; IsOpen reads this flag.
            _canvasRoot.SetActive(false);
        }

        /// <summary>
        /// The two rules for one food, opened from its gear: how much to keep in the chests, and when to stop. Plus and minus only.
        /// </summary>
        private void BuildRules()
        {
            var height = RulesHeight;
            _rules = UiFactory.Place(UiFactory.Rect("Rules", _panel), new Vector2(0.5f, 1f),
                Vector2.zero, new Vector2(Width - 2 * Pad, height));
            UiFactory.Image(_rules, new Color(0f, 0f, 0f, 0.30f), ThemePart.SlotFrame);

            _keepValue = RuleLineUi(0, delta => ChangeRule(delta, 0), out _keepLabel);
            _stopValue = RuleLineUi(1, delta => ChangeRule(0, delta), out _stopLabel);
        }

        /// <summary>
        /// Opens or closes one food's two rules. One food at a time.
        /// </summary>
        private void ToggleRules(int index)
        {
            // Indices come from row buttons captured at build time; a row hidden since then has a
            // null Prefab and does nothing.
            if (index >= _rows.Count || _rows[index].Prefab == null) return;
            // Clicking the open food's gear closes it; clicking another food's gear moves the one
            // open slot to that food.
            _expanded = _expanded == _rows[index].Prefab ? null : _rows[index].Prefab;
            Refresh();
        }

        /// <summary>Adjusts the open food's two rules, kept between 0 and 999.</summary>
        private void ChangeRule(int keep, int stop)
        {
            // The Unity bool check also catches a station destroyed while the window is open.
            if (!View || _expanded == null) return;
            var rule = AutoCook.RuleOf(View, _expanded);
            // Both sides are clamped on every call, though only one delta is non-zero: keep 995 +
            // 5 gives 999, and 0 − 5 stays 0.
            rule.Keep = Mathf.Clamp(rule.Keep + keep, 0, 999);
            rule.Stop = Mathf.Clamp(rule.Stop + stop, 0, 999);
            SetRule(_expanded, rule);
            Refresh();
        }

        /// <summary>Turns one food's cooking on or off — the switch beside it.</summary>
        private void Switch(int index)
        {
            if (!View || index >= _rows.Count || _rows[index].Prefab == null)
            {
                return;
            }
            var rule = AutoCook.RuleOf(View, _rows[index].Prefab);
            // Flips only On and writes back Keep and Stop as read.
            rule.On = !rule.On;            SetRule(_rows[index].Prefab, rule);
            Refresh();
        }

        /// <summary>
        /// Key is the food's prefab name for a station, or the cauldron's recipe key.
        /// </summary>
        private void SetRule(string key, AutoCook.Rule rule)
        {
            // A cooking station has its own overload; anything else goes by its view.
            if (_station)
            {
                AutoCook.Set(_station, key, rule);
            }
            else
            {
                AutoCook.Set(View, key, rule);
            }
        }

        /// <summary>How many of the station's slots hold this food.</summary>
        private int OnStation(string prefab)
        {
            var n = 0;
            // Counts the slots now cooking this food, shown before the chest stock as "slots +
            // chests".
            for (var i = 0; i < _station.m_slots.Length; i++)
            {
                _station.GetSlot(i, out var item, out _, out _, out _);
                if (item == prefab)
                {
                    n++;
                }
            }
            return n;
        }

        private void Refresh()
        {
            // Any refresh, whether timed or from a click, pushes the next timed one half a second
            // away.
            _refreshAt = Time.unscaledTime + 0.5f;
            // Nothing to show once the station or cauldron is gone.
            if (!Where) return;

            _title.SetText(Localization.instance.Localize(_station ? _station.m_name : _cauldron.m_name).ToUpperInvariant());

            // A rule either side of the title, as long as the card leaves room for, with a diamond at the title's end.
            var titleWidth = _title.GetPreferredValues(_title.text).x + 16f;
            // Whatever width is left after the title is split between the two hairlines, less 24
            // on each side for the diamond gap. The result can go negative with a very long title.
            var span = (Width - 2 * Pad - titleWidth) / 2f - 24f;

            for (var i = 0; i < 2; i++)
            {
                var side = i == 0 ? -1f : 1f;
                _ornament[i].sizeDelta = new Vector2(span, 1f);
                // The inner end of each hairline sits 24 past the title's edge; the diamond sits
                // halfway, at 12.
                _ornament[i].anchoredPosition = new Vector2(side * (titleWidth / 2f + 24f + span / 2f), TitleMid);
                _ornament[i + 2].anchoredPosition = new Vector2(side * (titleWidth / 2f + 12f), TitleMid);
            }

            // Takes stock of the chests around the station before anything below counts from them.
            AutoStore.Gather(Where.position);
            // A copy, so changes made from this window show on the next refresh without changing
            // this snapshot.
            var rules = new Dictionary<string, AutoCook.Rule>(AutoCook.Rules(View));
            _foods.Clear();

            if (_station)
            {
                foreach (var conversion in _station.m_conversion)
                {
                    if (!conversion.m_from || !conversion.m_to)
                    {
                        continue;
                    }
                    var key = conversion.m_from.gameObject.name;
                    // Several conversions can share one raw input; only the first is listed.
                    if (_foods.Exists(f => f.Key == key)) continue;
                    var stock = AutoStore.Count(conversion.m_from.m_itemData.m_shared.m_name);

                    // Shown when the chests hold some, or when it already has a rule.
                    if (stock > 0 || rules.ContainsKey(key))
                        _foods.Add(new Food { Key = key, Item = conversion.m_from.m_itemData, Stock = $"{OnStation(key)} + {stock}" });
                }

                // Fire and fuel are both checked; either one counts as hot.
                var hot = _station.m_requireFire && _station.IsFireLit() || _station.m_useFuel && _station.GetFuel() > 0f;
                _hint.SetText(hot ? $"chests within {ModConfig.AutoStoreRange.Value:0} m" : "<color=#f98>not lit / no fuel</color>");
                _empty.SetText($"No raw food it can cook in chests within {ModConfig.AutoStoreRange.Value:0} m.");
                _keepLabel.SetText("Keep in chests at least (raw)");
                _stopLabel.SetText("Stop when chests hold (cooked)");
            }
            else
            {
                var me = Player.m_localPlayer;

                // At most as many as there are rows.
                foreach (var recipe in AutoCauldron.Recipes(_cauldron))
                {
                    var key = AutoCauldron.KeyOf(recipe);
                    // Once the list holds MaxRows foods, every later recipe is skipped.
                    if (_foods.Exists(f => f.Key == key) || _foods.Count >= MaxRows) continue;

                    // Known to the player, or free under the no-cost cheat.
                    var ready = me && (me.NoCostCheat() || me.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name));

                    var batch = AutoCauldron.Batches(recipe, 0);
                    // A recipe with a rule stays listed even when nothing can be made right now,
                    // so its rule can still be changed.
                    if (ready && batch > 0 || rules.ContainsKey(key)) _foods.Add(new Food { Key = key, Item = recipe.m_item.m_itemData, Stock = $"×{batch}" });
                }

                var hot = AutoCauldron.Ready(_cauldron);
                _hint.SetText(hot ? $"chests within {ModConfig.AutoStoreRange.Value:0} m" : "<color=#f98>no fire</color>");
                _empty.SetText($"Nothing it can make from chests within {ModConfig.AutoStoreRange.Value:0} m.");
                _keepLabel.SetText("Keep in chests at least (each ingredient)");
                _stopLabel.SetText("Stop when chests hold (made)");
            }

            // The placeholder takes the first row's place when no food is listed.
            _empty.gameObject.SetActive(_foods.Count == 0);

            // One card, one column of rows: the card's height is the rows' own.
            var cursor = -Top;
            var opened = false;
            for (var i = 0; i < _rows.Count; i++)
            {
                var row = _rows[i];
                var shown = i < _foods.Count;
                row.Root.gameObject.SetActive(shown);
                // Hidden rows get a null Prefab, which the row buttons check before acting.
                row.Prefab = shown ? _foods[i].Key : null;
                if (!shown) continue;

                var food = _foods[i];
                // A food without a rule reads as the default: off, with both limits zero.
                rules.TryGetValue(row.Prefab, out var rule);
                var expanded = row.Prefab == _expanded;

                row.Root.anchoredPosition = new Vector2(0f, cursor);
                cursor -= CellHeight + Gap;

                row.Icon.sprite = food.Item.GetIcon();
                row.Name.SetText(Localization.instance.Localize(food.Item.m_shared.m_name));
                row.Name.color = rule.On ? UiFactory.TextColor : UiFactory.MutedColor;
                row.Stock.SetText(food.Stock);

                // Lit while the rules are open or either limit is set, so set limits show even
                // with the box closed.
                row.Gear.color = expanded || rule.Keep > 0 || rule.Stop > 0 ? UiFactory.AccentColor : UiFactory.MutedColor;
                row.Track.color = rule.On ? UiFactory.GoodColor : new Color(1f, 1f, 1f, 0.12f);
                // Nine units either side of the track's centre: right for on, left for off.
                row.Knob.anchoredPosition = new Vector2(rule.On ? 9f : -9f, 0f);

                // The open food's two rules go in under its own row, pushing the rows below.
                if (!expanded) continue;
                opened = true;
                // Half a gap up, so the box tucks under its row instead of floating a full gap
                // away.
                _rules.anchoredPosition = new Vector2(0f, cursor + Gap / 2);
                cursor -= RulesHeight + Gap;

                _keepValue.SetText(rule.Keep > 0 ? rule.Keep.ToString() : "off");
                _stopValue.SetText(rule.Stop > 0 ? rule.Stop.ToString() : "off");
            }
            _rules.gameObject.SetActive(opened);
            // An open food that has dropped off the list stays closed, and does not reopen if it
            // comes back later.
            if (!opened) _expanded = null;

            // With no foods, one row's height for the placeholder; otherwise the distance the
            // cursor has moved down from Top, open rules included.
            var gridHeight = _foods.Count == 0 ? CellHeight + Gap : -cursor - Top;
            _panel.sizeDelta = new Vector2(Width, Top + gridHeight + Footer);
        }
    }
}
