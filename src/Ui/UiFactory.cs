using RagnarokJobs.Integration;
using RagnarokJobs.SkillSystem;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui;

/// <summary>
/// Small builders for the mod's code-built UGUI.
/// Colors and borders come from SeneaL so the mod matches the player's theme.
/// </summary>
public static class UiFactory
{
	/// <summary>
	/// A solid sprite for flat panels and bars, made once.
	/// </summary>
	private static Sprite _white;
	public static Sprite White
	{
		get
		{
			// Unity's overloaded bool test also treats a destroyed sprite as missing, so it is
			// rebuilt after a scene unload.
			if (_white) return _white;
			Texture2D tex = Texture2D.whiteTexture;
			_white = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
			return _white;
		}
	}

	/// <summary>
	/// Each getter asks the theme on every read, so a theme change shows up without rebuilding; the
	/// literal is used when the theme has no such color.
	/// </summary>
	public static Color TextColor => SeneaLBridge.Color(ThemeColor.StatInfo,
		new Color(0.93f, 0.9f, 0.82f));
	public static Color MutedColor => SeneaLBridge.Color(ThemeColor.Muted,
		new Color(0.65f, 0.62f, 0.56f));
	public static Color AccentColor => SeneaLBridge.Color(ThemeColor.Accent,
		new Color(1f, 0.75f, 0.3f));
	public static Color GoodColor => SeneaLBridge.Color(ThemeColor.Good,
		new Color(0.5f, 0.85f, 0.45f));
	public static Color BadColor => SeneaLBridge.Color(ThemeColor.Bad,
		new Color(0.95f, 0.4f, 0.35f));

	private static TMP_FontAsset _font;
	/// <summary>
	/// The first font found is kept unless one named "Averia" turns up; with no fonts loaded it
	/// returns null and tries again on the next call.
	/// </summary>
	public static TMP_FontAsset FallbackFont()
	{
		if (_font) return _font;
		TMP_FontAsset[] fonts = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
		foreach (TMP_FontAsset f in fonts)
		{
			if (!_font) _font = f;
			if (f.name.Contains("Averia")) { _font = f; break; }
		}
		return _font;
	}

	public static RectTransform Rect(string name, Transform parent)
	{
		GameObject go = new GameObject(name, typeof(RectTransform));
		go.transform.SetParent(parent, false);
		return (RectTransform)go.transform;
	}

	/// <summary>Anchors and pivot to one point, offset by <paramref name="position"/>.
	/// Sizing with delta keeps the window the same size at every UI scale.</summary>
	public static RectTransform Place(RectTransform rt, Vector2 anchor, Vector2 position, Vector2 size)
	{
		// Anchors, pivot and position share one point, so (1,1) with (-18,-18) puts the top-right
		// corner 18 units in from the parent's top-right.
		rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
		rt.anchoredPosition = position;
		rt.sizeDelta = size;
		return rt;
	}

	public static RectTransform Stretch(RectTransform rt, float inset = 0f)
	{
		rt.anchorMin = Vector2.zero;
		rt.anchorMax = Vector2.one;
		// Positive inset shrinks the rect on every side, e.g. 4 leaves a 4-unit margin all round.
		rt.offsetMin = new Vector2(inset, inset);
		rt.offsetMax = new Vector2(-inset, -inset);
		return rt;
	}
	
	public static Image Image(RectTransform rt, Color color, ThemePart? part = null)
	{
		Image image = rt.gameObject.AddComponent<Image>();
		// A theme sprite wins over the color; the color only applies to the flat white fallback.
		Sprite sprite = part.HasValue ? SeneaLBridge.Sprite(part.Value) : null;
		if (sprite)
		{
			ApplySliced(image, sprite);
			return image;
		}
		image.sprite = White;
		image.color = color;
		return image;
	}

	/// <summary>Puts a theme sprite on as 9-slice, its borders scaled from the
	/// theme's pixels per unit to the canvas's.</summary>
	private static void ApplySliced(Image image, Sprite sprite)
	{
		image.sprite = sprite;
		image.type = UnityEngine.UI.Image.Type.Sliced;
		image.color = Color.white;
		CanvasScaler scaler = image.GetComponentInParent<CanvasScaler>();
		// The scaler is looked up through the parents, so the image must already be under its
		// canvas; outside one 100 is assumed.
		float ppu = scaler ? scaler.referencePixelsPerUnit : 100f;
		// Theme PPU is clamped to at least 1 so a zero never divides; e.g. canvas 100 over theme
		// 50 gives a multiplier of 2.
		image.pixelsPerUnitMultiplier = ppu / Mathf.Max(1f, SeneaLBridge.PixelsPerUnit);
	}

	/// <summary>Skins an existing image with a theme part. <paramref name="fallback"/>
	/// applies only when the theme has no such part.</summary>
	public static void SetPart(Image image, ThemePart part, Color fallback)
	{
		Sprite sprite = SeneaLBridge.Sprite(part);
		if (sprite)
		{
			ApplySliced(image, sprite);
			return;
		}
		image.sprite = White;
		// Reset to Simple so a previously sliced image doesn't keep slicing the plain white
		// sprite.
		image.type = UnityEngine.UI.Image.Type.Simple;
		image.color = fallback;
	}

	public static TextMeshProUGUI Text(Transform parent, string name, float size,
		TextAlignmentOptions align, Color color, bool strong = false)
	{
		TextMeshProUGUI t = Stretch(Rect(name, parent)).gameObject.AddComponent<TextMeshProUGUI>();
		TMP_FontAsset f = SeneaLBridge.Font(strong);
		if (f) t.font = f;
		t.fontSize = size;
		t.alignment = align;
		t.color = color;
		// Labels never take raycasts, so clicks pass through to the button underneath.
		t.raycastTarget = false;
		t.textWrappingMode = TextWrappingModes.Normal;
		t.richText = true;
		return t;
	}

	public static Button Button(RectTransform rt, string? label, float fontSize,
		System.Action onClick, bool primary = false)
	{
		Image bg = Image(rt, primary ? new Color(0.55f, 0.38f, 0.12f, 0.95f) : new Color(1, 1, 1, 0.1f),
			primary ? ThemePart.PrimaryButton : ThemePart.SecondaryButton);
		Button btn = rt.gameObject.AddComponent<Button>();
		btn.targetGraphic = bg;
		// Wrapped in a lambda so the caller's delegate is fixed at build time and not removable by
		// reference.
		btn.onClick.AddListener(() => onClick());
		if (label != null) Text(rt, "Label", fontSize, TextAlignmentOptions.Center, TextColor, true);
		// Any existing TMP child is found, so a null label on a button that already has text sets
		// that text to null.
		TextMeshProUGUI? tmp = rt.GetComponentInChildren<TextMeshProUGUI>(true);
		if (tmp == null) return btn;
		tmp.SetText(label);
		return btn;
	}

	public static readonly Color PanelColor = new Color(0.08f, 0.07f, 0.06f, 0.94f);
	public static readonly Color RowColor = new Color(1, 1, 1, 0.05f);
	public static readonly Color RowOnColor = new Color(1f, 0.75f, 0.3f, 0.22f);
	public static readonly Color SlotColor = new Color(0, 0, 0, 0.55f);

	/// <summary>
	/// Tint for one of our own drawn icons, which carry their own brightness:
	/// white, dimmed for muted slots, reddened for bad ones, clear when hidden.
	/// </summary>
	private static Color OwnIconTint(Color tint)
	{
		if (tint.a <= 0f) return Color.clear;
		// Drawn PNGs carry the icon's own brightness - the HUD's slot-state colors
		// would darken one too much.
		if (tint == MutedColor) return new Color(0.42f, 0.42f, 0.42f);
		if (tint == BadColor) return new Color(1f, 0.5f, 0.5f);
		return Color.white;
	}

	public static void SetIcon(Image icon, TextMeshProUGUI fallback, SkillDef? def,
		Color tint)
	{
		Sprite mine = def != null ? ModIcons.Skill(def.Id) : null;
		// The mod's own PNG beats the theme icon; with no def, both are null and the icon is
		// hidden.
		Sprite s = mine ? mine : def != null ? SeneaLBridge.Icon(def.Icon) : null;
		icon.enabled = s != null;
		if (s)
		{
			icon.sprite = s;
			// Theme icons take the slot tint as is; our own icons get the softened mapping.
			icon.color = mine ? OwnIconTint(tint) : tint;
		}
		// With no icon at all the skill's abbreviation stands in.
		fallback.SetText(def != null && !s ? def.Abbrev : "");
		fallback.color = tint;
	}
}
