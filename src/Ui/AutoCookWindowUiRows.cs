/*
 * Builds one reusable list row under the panel: an icon in a frame, the food's name, its stock
 * text, a gear button and an on/off switch. Refresh later fills, shows or hides and positions each
 * row, so here the row is left at zero. The buttons capture only the row's index and look the food
 * up through _rows when clicked.
 */
using RagnarokJobs.Patches;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Image = UnityEngine.UI.Image;

namespace RagnarokJobs.Ui
{
    public partial class AutoCookWindow
    {
        private AutoCookWindow.Row BuildRow(int index)
        {
            var row = new AutoCookWindow.Row();
            // 464 is Width less twice Pad, and 50 matches CellHeight, so the rows fill the card's
            // inner width and line up with the steps of Refresh's cursor.
            row.Root = UiFactory.Place(UiFactory.Rect("Row" + index, _panel), new Vector2(0.5f, 1f),
                Vector2.zero, new Vector2(464f, 50f));
            UiFactory.Image(row.Root, UiFactory.RowColor, SeneaL.API.ThemePart.Row);

            var iconFrame = UiFactory.Place(UiFactory.Rect("Frame", row.Root), new Vector2(0f, 0.5f),
                new Vector2(5f, 0f), new Vector2(40f, 40f));
            UiFactory.Image(iconFrame, new Color(0f, 0f, 0f, 0.35f), SeneaL.API.ThemePart.SlotFrame);
            row.Icon = UiFactory.Image(UiFactory.Place(UiFactory.Rect("Icon", iconFrame), new Vector2(0.5f, 0.5f),
                    Vector2.zero, new Vector2(32f, 32f)), Color.white);
            row.Icon.preserveAspect = true;

            var nameRt = UiFactory.Place(UiFactory.Rect("Name", row.Root), new Vector2(0f, 0.5f),
                new Vector2(56f, 0f), new Vector2(190f, 30f));
            row.Name = UiFactory.Text(nameRt, "Text", 18f, TextAlignmentOptions.MidlineLeft, UiFactory.TextColor, true);
            row.Name.textWrappingMode = TextWrappingModes.NoWrap;
            row.Name.overflowMode = TextOverflowModes.Ellipsis;

            // Starts at 250, the name's x plus its width plus a gap of 4, so the stock text
            // follows the name.
            var stockRt = UiFactory.Place(UiFactory.Rect("Stock", row.Root), new Vector2(0f, 0.5f),
                new Vector2(56f + 190f + 4f, 0f), new Vector2(100f, 26f));
            row.Stock = UiFactory.Text(stockRt, "Text", 14f, TextAlignmentOptions.MidlineLeft, UiFactory.MutedColor);

            var gearRt = UiFactory.Place(UiFactory.Rect("Gear", row.Root), new Vector2(1f, 0.5f),
                new Vector2(-64f, 0f), new Vector2(22f, 22f));
            row.Gear = UiFactory.Image(gearRt, UiFactory.MutedColor);
            // Every row shares the one cached cog. Refresh tints it with the accent colour when
            // the food's rules are open or set.
            row.Gear.sprite = Gear();
            var gearButton = gearRt.gameObject.AddComponent<Button>();
            gearButton.targetGraphic = row.Gear;
            // The index is captured, not the prefab, so a click acts on whatever food Refresh last
            // put in this row.
            gearButton.onClick.AddListener(() => ToggleRules(index));

            var switchRt = UiFactory.Place(UiFactory.Rect("Switch", row.Root), new Vector2(1f, 0.5f),
                new Vector2(-12f, 0f), new Vector2(40f, 22));
            row.Track = UiFactory.Image(switchRt, new Color(1f, 1f, 1f, 0.12f));
            // Sliced with Round's borders, the 22-high sprite stretches to the 40-wide track
            // without distorting its round ends.
            row.Track.sprite = Round(22);
            row.Track.type = Image.Type.Sliced;
            var trackButton = switchRt.gameObject.AddComponent<Button>();
            trackButton.targetGraphic = row.Track;
            trackButton.onClick.AddListener(() => Switch(index));

            // Refresh moves the knob to x ±9. With the track 20 wide on each side of centre and
            // the knob 8, that leaves a gap of 3 at either end.
            row.Knob = UiFactory.Place(UiFactory.Rect("Knob", switchRt), new Vector2(0.5f, 0.5f), Vector2.zero,
                new Vector2(16, 16));
            UiFactory.Image(row.Knob, new Color(0.95f, 0.92f, 0.85f)).sprite = Round(16);

            return row;
        }
    }
}
