using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui
{
    /// <summary>
    /// Classic Ragnarok Online damage numbers: pixel-art digits drawn over a dark contrast copy,
    /// floating up from the hit with a small sway. Only plain, weak, resisted, immune and heal
    /// numbers (and "Miss") are drawn here; every other floater keeps Valheim's own text.
    /// </summary>
    public class RoDamageNumbers : MonoBehaviour
    {
        private static RoDamageNumbers _instance;
        private static Dictionary<char, Sprite> _glyphs;   // fill row of the digit sheet
        private static Dictionary<char, Sprite> _outlines;  // dark contrast copies behind them
        private static Sprite _burst;                       // gold starburst, crits only
        internal static bool Handled;                       // the last floater was drawn by us
        private readonly List<Popup> _popups = new List<Popup>();
        private Canvas _canvas;

        // Digit sheet layout: one 16 px cell per glyph, the fill row above the outline row,
        // 14 px tall each.
        public const char CritMark = '\x01'; // prepended by our Harmony patch on the game's crit path
        private const string Order = "0123456789Mis";
        private const int Cell = 16;
        private const int Height = 14;
        private const int Outline = 2;
        private const float Texel = 2f; // each sheet pixel drawn as 2x2 on a 1080p-referenced canvas
        private const int Max = 150;    // most popups alive at once; the oldest goes first

        private readonly struct Style // fill over a deep contrast
        {
            public readonly Color Fill, Outline;
            public Style(Color fill, Color outline) { Fill = fill; Outline = outline; }
        }
        private static class Styles
        {
            public static readonly Style Normal = new Style(Color.white, new Color(0.09f, 0.06f, 0.04f)); // white over dark brown
            public static readonly Style Weak   = new Style(new Color(1f, 0.95f, 0.3f), new Color(0.45f, 0.12f, 0.02f)); // yellow over deep orange
            public static readonly Style Resisted = new Style(new Color(0.82f, 0.84f, 0.88f), new Color(0.16f, 0.2f, 0.28f)); // cool grey
            public static readonly Style Immune = new Style(new Color(0.16f, 0.16f, 0.16f), new Color(0.72f, 0.72f, 0.72f)); // dark-on-light so it survives any backdrop
            public static readonly Style Taken  = new Style(new Color(1f, 0.93f, 0.9f), new Color(0.75f, 0.04f, 0.04f)); // red for hits on me
            public static readonly Style Crit   = new Style(new Color(1f, 0.85f, 0.15f), new Color(0.32f, 0.02f, 0f));
            public static readonly Style Heal   = new Style(new Color(0.78f, 1f, 0.72f), new Color(0.04f, 0.32f, 0.08f));
            public static readonly Style Miss   = new Style(new Color(1f, 0.8f, 0.85f), new Color(0.35f, 0.04f, 0.16f));
        }
        /// <summary>
        /// Clearing the instance lets Ensure build a fresh canvas on the next hit.
        /// </summary>
        public static void Destroy() { if (_instance) Destroy(_instance.gameObject); _instance = null; }

        public static bool Show(DamageText owner, DamageText.TextType type, Vector3 pos, string text, bool mySelf)
        {
            bool crit = text.Length > 0 && text[0] == CritMark;
            if (crit) text = text.Substring(1);

            Kind kind; string shown; Style style; float scale = 1f;
            if (text == "Miss")
            {
                kind = Kind.Rise; shown = "Miss"; style = Styles.Miss;
            }
            else if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                     && (type == DamageText.TextType.Heal || type <= DamageText.TextType.Immune))
            {
                int hpDamage = Mathf.RoundToInt(value);
                // Rounding sends 0.4 to 0, which would show as an immune 0. A positive fraction is
                // lifted to 1.
                if (hpDamage == 0 && value > 0f) hpDamage = 1; // fractional graze: show the 1 the player felt
                shown = hpDamage.ToString(CultureInfo.InvariantCulture);
                kind = Kind.Hit;
                switch (type)
                {
                    case DamageText.TextType.Weak: scale = 1.2f; break;
                    case DamageText.TextType.Resistant: scale = 0.9f; break;
                    case DamageText.TextType.Immune: scale = 0.85f; break;
                    // A plain 0 shrinks like an immune hit and, through the style chain below, is
                    // drawn in the immune style.
                    default: scale = hpDamage == 0 ? 0.85f : 1f; break;
                }
                if (type == DamageText.TextType.Heal)
                {
                    // Heals drop the scale chosen above and always use Rise at 1.0, whatever the
                    // type switch picked.
                    kind = Kind.Rise; style = Styles.Heal; scale = 1f;
                }
                else if (hpDamage == 0 || type == DamageText.TextType.Immune) style = Styles.Immune;
                else if (mySelf) style = Styles.Taken; // hits on me outrank the crit
                else if (crit) { kind = Kind.Crit; style = Styles.Crit; }
                else style = type == DamageText.TextType.Weak ? Styles.Weak
                           : type == DamageText.TextType.Resistant ? Styles.Resisted : Styles.Normal;
            }
            else return false;

            if (!Ensure()) return false;
            _instance.Add(kind, pos, shown, style, mySelf, scale);
            return true;
        }

        private static bool Ensure()
        {
            if (_instance) return true;
            if (!LoadSprites()) return false;
            GameObject go = new GameObject("RO_DamageNumbers", typeof(RectTransform));
            // The canvas outlives scene loads. Destroy() is the explicit teardown.
            DontDestroyOnLoad(go);
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // This sorting order places the numbers above overlay canvases left at order 0.
            canvas.sortingOrder = 1;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;
            _instance = go.AddComponent<RoDamageNumbers>();
            _instance._canvas = canvas;
            Plugin.Log.LogInfo("RO damage numbers ready");
            return true;
        }

        private static bool LoadSprites()
        {
            // Sprites are built once and live across any re-created canvas.
            if (_glyphs != null) return true;
            Texture2D sheet = Load("damage_digits");
            Texture2D burst = Load("damage_crit");
            // Either texture missing makes Show return false, so the game's text stays. A later
            // floater tries the load again.
            if (!sheet || !burst) return false;
            // These widths line up index for index with Order. Changing the glyph set means
            // changing both.
            int[] widths = { 11, 11, 11, 11, 11, 11, 11, 11, 11, 11, 13, 6, 10 }; // ink width per glyph
            _glyphs = new Dictionary<char, Sprite>();
            _outlines = new Dictionary<char, Sprite>();
            for (int i = 0; i < Order.Length; i++)
            {
                // Fill sprites come from the upper row at y = Height, since Unity's texture rect
                // origin is at the bottom-left. Outlines come from y = 0.
                _glyphs[Order[i]] = Sprite.Create(sheet, new Rect(i * Cell, Height, widths[i], Height),
                    new Vector2(0.5f, 0.5f), 100f);
                _outlines[Order[i]] = Sprite.Create(sheet, new Rect(i * Cell, 0, widths[i], Height),
                    new Vector2(0.5f, 0.5f), 100f);
            }
            _burst = Sprite.Create(burst, new Rect(0, 0, burst.width, burst.height),
                new Vector2(0.5f, 0.5f), 100f);
            return true;
        }

        private static Texture2D Load(string name)
        {
            using Stream stream = typeof(RoDamageNumbers).Assembly.GetManifestResourceStream("Textures/Damage/" + name + ".png");
            if (stream == null) { Plugin.Log.LogWarning(name + ".png missing: Valheim's damage text stays"); return null; }
            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "RO_" + name };
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Point; // the numbers are pixel art: crisp at any size
            // A failed decode gives null, which LoadSprites treats the same as a missing file.
            return tex.LoadImage(bytes) ? tex : null;
        }

        private void Add(Kind kind, Vector3 pos, string shown, Style style, bool mySelf, float scale)
        {
            // Dropping index 0 removes the oldest popup, which keeps at most Max popups alive.
            if (_popups.Count >= Max) Remove(0);
            GameObject go = new GameObject("RO_Damage", typeof(RectTransform), typeof(CanvasGroup));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(transform, false);
            CanvasGroup group = go.GetComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            float totalWidth = 0f;
            // Neighbouring glyphs overlap by the 2 px outline. For example, "12" is
            // (11-2)+(11-2)+2 = 20 px of sheet.
            foreach (char c in shown) totalWidth += _glyphs[c].rect.width - Outline;
            totalWidth += Outline;
            if (kind == Kind.Crit) // behind the digits, wider than the number so the flash shows
            {
                // The minimum keeps a one-digit crit's burst readable. For a width of 11, max(29,
                // 36.4)*2 gives about 72.8 by 58.
                float burst = Mathf.Max(totalWidth + 18f, 36.4f) * 2f;
                Image(rt, _burst, Vector2.zero, new Vector2(burst, burst * 0.8f), Color.white);
            }
            foreach ((Dictionary<char, Sprite> set, Color color) in new[] {
                (_outlines, style.Outline), (_glyphs, style.Fill) }) // contrast copies first, digits over
            {
                // The run starts at minus half the width, so the number is centred on the popup.
                float x = -totalWidth / 2f;
                foreach (char c in shown)
                {
                    float width = set[c].rect.width;
                    // Sheet pixels are scaled by Texel, so an 11 px glyph becomes 22 canvas units.
                    Image(rt, set[c], new Vector2((x + width / 2f) * Texel, 0f), new Vector2(width, Height) * Texel, color);
                    x += width - Outline;
                }
            }
            _popups.Add(new Popup
            {
                Rect = rt, Group = group,
                World = pos + UnityEngine.Random.insideUnitSphere * 0.25f,
                Kind = kind,
                Duration = kind == Kind.Rise ? 1.4f : kind == Kind.Crit ? 1.5f : 1.3f,
                Side = (mySelf ? -1f : 1f) * UnityEngine.Random.Range(0.8f, 1.2f),
                Scale = scale
            });
        }

        private static void Image(RectTransform parent, Sprite sprite, Vector2 at, Vector2 size, Color color)
        {
            GameObject go = new GameObject("Glyph", typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchoredPosition = at;
            rt.sizeDelta = size;
            Image image = go.AddComponent<Image>();
            image.sprite = sprite;
            image.color = color;
            image.raycastTarget = false;
        }

        private void LateUpdate()
        {
            Camera cam = Utils.GetMainCamera();
            float dt = Time.deltaTime;
            _canvas.enabled = !Hud.IsUserHidden(); // hidden along with the game's HUD
            // The loop runs backwards so that Remove(i) does not shift entries still waiting to be
            // visited.
            for (int i = _popups.Count - 1; i >= 0; i--)
            {
                Popup popup = _popups[i];
                popup.Age += dt;
                // A popup whose object was destroyed elsewhere is dropped. Ageing still runs with
                // no camera, so popups expire anyway.
                if (popup.Age >= popup.Duration || !popup.Rect) { Remove(i); continue; }
                if (!cam) continue;
                float t = popup.Age / popup.Duration;
                Vector3 offset;
                float baseScale;
                if (popup.Kind == Kind.Rise)
                {
                    offset = Vector3.up * (0.2f + 1.4f * t); // drifts straight up, no sway
                    baseScale = Mathf.Lerp(1.15f, 0.95f, Mathf.Min(1f, t * 4f));
                }
                else
                {
                    offset = cam.transform.right * (popup.Side * 1.1f * t) // sways out to the side as it rises
                           + Vector3.up * (4.2f * t - 6f * t * t);        // rises, then falls
                    baseScale = Mathf.Lerp(popup.Kind == Kind.Crit ? 1.6f : 1.3f, 0.85f, t);
                }
                Vector3 screen = Utils.WorldToScreenPointScaled(cam, popup.World + offset);
                // A z of 0 or less means the point is behind the camera, and it is hidden instead
                // of mirrored.
                bool visible = screen.z > 0f && screen.x >= 0 && screen.x <= Screen.width
                            && screen.y >= 0 && screen.y <= Screen.height;
                if (popup.Rect.gameObject.activeSelf != visible) popup.Rect.gameObject.SetActive(visible);
                if (!visible) continue;
                float distance = Vector3.Distance(cam.transform.position, popup.World);
                popup.Rect.position = screen;
                // Distance scaling is capped at 0.9 to 1.15, so that is 1.0 at 12 m. The floor of
                // 0.1 avoids dividing by zero.
                popup.Rect.localScale = Vector3.one * (baseScale * popup.Scale * Mathf.Clamp(12f / Mathf.Max(distance, 0.1f), 0.9f, 1.15f));
                // Full opacity until 70% of the lifetime, then a linear fade to 0 at the end.
                popup.Group.alpha = t < 0.7f ? 1f : 1f - (t - 0.7f) / 0.3f;
            }
        }

        private void Remove(int index)
        {
            if (_popups[index].Rect) Destroy(_popups[index].Rect.gameObject);
            _popups.RemoveAt(index);
        }

        private enum Kind { Hit, Crit, Rise } // hit and crit sway and fall; rise drifts straight up

        private sealed class Popup
        {
            public RectTransform Rect;
            public CanvasGroup Group;
            public Vector3 World;
            public Kind Kind;
            public float Age, Duration, Side;
            public float Scale;
        }
    }

    [HarmonyPatch(typeof(DamageText), nameof(DamageText.AddInworldText))]
    public static class RoDamageTextPatch
    {
        static bool Prefix(DamageText __instance, DamageText.TextType type, Vector3 pos, ref string text, bool mySelf)
        {
            // Reset on every call, so the SeneaL skip below never acts on a stale result from an
            // earlier floater.
            RoDamageNumbers.Handled = false;
            if (!ModConfig.RoDamageNumbers.Value) // off: the game's own text, minus our crit mark
            {
                if (text.Length > 0 && text[0] == RoDamageNumbers.CritMark) text = text.Substring(1);
                return true;
            }
            RoDamageNumbers.Handled = RoDamageNumbers.Show(__instance, type, pos, text, mySelf);
            // When Show declines, for example an unparsed string or missing textures, the game
            // draws the text itself, so the mark has to go.
            if (!RoDamageNumbers.Handled && text.Length > 0 && text[0] == RoDamageNumbers.CritMark)
                text = text.Substring(1); // can't draw it: in the game's text it's a box glyph
            // Returning false skips the game's own text; true lets it run.
            return !RoDamageNumbers.Handled;
        }
    }

    // Records whether the damage being applied counts as a crit (backstab or stagger on a
    // non-player), so the damage text shown meanwhile can be marked.
    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    public static class RoDamageCritPatch
    {
        internal static bool Crit;

        private static void Prefix(Character __instance, bool showDamageText)
        {
            // Comparing m_backstabTime with Time.time is true only within the same frame the
            // backstab was recorded. Players never count as crit targets, so hits on me carry no
            // mark from this path.
            Crit = showDamageText && !__instance.IsPlayer()
                && (__instance.IsStaggering() || __instance.m_backstabTime == Time.time);
        }

        private static void Finalizer() => Crit = false; // exception-safe: crits never leak onto the next text
    }

    // Prepends the crit mark to damage texts shown while a crit is being applied.
    [HarmonyPatch(typeof(DamageText), nameof(DamageText.ShowText), new Type[] {
        typeof(DamageText.TextType), typeof(Vector3), typeof(string), typeof(bool) })]
    public static class RoDamageCritMarkPatch
    {
        private static void Prefix(DamageText.TextType type, ref string text)
        {
            // Only types up to Immune plus the crit flag get the mark, so heal and other floaters
            // pass through unchanged. Show strips the mark again before it parses the number.
            if (RoDamageCritPatch.Crit && type <= DamageText.TextType.Immune)
                text = RoDamageNumbers.CritMark + text;
        }
    }

    // SeneaL restyles Valheim's damage text in a postfix; it is skipped for floaters we drew.
    [HarmonyPatch]
    public static class SeneaLDamageStylePatch
    {
        private static System.Reflection.MethodBase _target;

        /// <summary>
        /// When that type or method is absent, Prepare returns false and Harmony applies no patch
        /// at all.
        /// </summary>
        static bool Prepare()
        {
            Type t = AccessTools.TypeByName("SeneaLUI.Patches.DamageTextPatch");
            _target = t != null ? AccessTools.Method(t, "Postfix") : null;
            return _target != null;
        }

        static System.Reflection.MethodBase TargetMethod() => _target;

        /// <summary>
        /// Returning false skips the other mod's postfix on the game text while our popup replaces
        /// it. When Handled is false, that postfix runs as usual.
        /// </summary>
        static bool Prefix() => !RoDamageNumbers.Handled;
    }
}
