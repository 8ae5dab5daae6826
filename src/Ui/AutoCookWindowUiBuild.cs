/*
 * Draws the window's own sprites in code and builds one line of the open food's rules panel. Round
 * and Gear paint white alpha textures pixel by pixel and cache them in statics, so every row
 * shares the same sprites and the Image colour tints them. RuleLineUi lays out a label, a minus
 * button, a value and a plus button inside _rules, and passes each step to the caller's callback.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static UnityEngine.FilterMode;

namespace RagnarokJobs.Ui
{
    /// <summary>
    /// The card's own art, drawn once: a filled round shape at any size for the switch, and the gear.
    /// </summary>
    public partial class AutoCookWindow
    {
        /// <summary>
        /// Keyed by pixel size: the switch uses 22 for its track and 16 for its knob.
        /// </summary>
        private static readonly Dictionary<int, Sprite> RoundSprites = new Dictionary<int, Sprite>();

        private static Sprite Round(int size)
        {
            // The second test catches a cached sprite that Unity has destroyed, so it is drawn
            // again instead of returned.
            if (RoundSprites.TryGetValue(size, out var sprite) && sprite) return sprite;

            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = Bilinear };
            var center = size / 2f;
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var dist = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(center, center));
                // Alpha is the distance inside the circle's edge, clamped, so the rim fades over
                // about one pixel. For size 22, the pixel centred at (0.5, 10.5) lies 10.51 from
                // the centre at 11, so it gets alpha 0.49.
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(center - dist)));
            }

            tex.Apply();
            // Borders of half minus one on every side leave only a thin middle to stretch when the
            // image is Sliced, so a 40 by 22 track keeps round ends and becomes a pill.
            var half = size / 2f - 1f;
            var rect = new Rect(0, 0, size, size);
            return RoundSprites[size] = Sprite.Create(tex, rect, new Vector2(.5f, .5f), 100f,
                0, SpriteMeshType.FullRect, new Vector4(half, half, half, half));
        }

        /// <summary>
        /// An eight-toothed cog, drawn white so the image's colour tints it.
        /// </summary>
        private static Sprite Gear()
        {
            if (_gear) return _gear;

            const int size = 48;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = Bilinear };
            const float r = size / 2f;
            for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var p = new Vector2(x + .5f - r, y + .5f - r);
                var d = p.magnitude;

                // Teeth where the angle's cosine runs high, a hole in the middle, each edge softened over a pixel.
                var coverage = Mathf.Clamp01((Mathf.Cos(8f * Mathf.Atan2(p.y, p.x)) > .25f ? 22f : 17f) - d + .5f)
                               * Mathf.Clamp01(d - 7.5f + .5f);
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, coverage));
            }

            tex.Apply();
            return _gear = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(.5f, .5f));
        }

        private TextMeshProUGUI RuleLineUi(int line, System.Action<int> change, out TextMeshProUGUI label)
        {
            var y = -7f - line * RuleLine;
            var labelRt = UiFactory.Place(UiFactory.Rect("Label" + line, _rules), new Vector2(0f, 1f), new Vector2(Pad / 2f, y),
                new Vector2(280f, RuleLine));
            label = UiFactory.Text(labelRt, "Text", 14f, TextAlignmentOptions.MidlineLeft, UiFactory.MutedColor);

            // The buttons sit 2 lower than the label and value. Each passes a signed Step of 5 to
            // the callback, which BuildRules routes to the keep or stop argument of ChangeRule.
            UiFactory.Button(UiFactory.Place(UiFactory.Rect("Less" + line, _rules), new Vector2(1f, 1f), new Vector2(-118, y - 2f), new Vector2(26, 24)),
                "−", 18f, () => change(-Step));

            var valueRt = UiFactory.Place(UiFactory.Rect("Value" + line, _rules), new Vector2(1f, 1f), new Vector2(-46, y), new Vector2(68, 28f));
            var value = UiFactory.Text(valueRt, "Text", 16f, TextAlignmentOptions.Center, UiFactory.TextColor, true);

            UiFactory.Button(UiFactory.Place(UiFactory.Rect("More" + line, _rules), new Vector2(1f, 1f), new Vector2(-Pad / 2f, y - 2f), new Vector2(26, 24)),
                "+", 18f, () => change(+Step));

            // Only the value text is returned; the label goes out through the parameter, because
            // Refresh rewrites both label and value for a station or a cauldron.
            return value;
        }
    }
}
