using System;
using System.Collections.Generic;
using System.Globalization;
using Jotunn.Managers;
using RagnarokJobs.Integration;
using RagnarokJobs.SkillSystem;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui;

/// <summary>
/// Where Acolyte's Warp Portal leads, picked from a list: the bed, or one of
/// the memorized spots.
///
/// Built once, like the other windows, on its own canvas that survives scene loads.
/// </summary>
public class WarpPortalWindow : MonoBehaviour
{
	public const int MaxMemos = 3;

	private static WarpPortalWindow? _instance;

	/// <summary>
	/// Open means the instance exists and its canvas is active; Close only hides it, so the
	/// instance lives on.
	/// </summary>
	public static bool IsOpen => _instance != null && _instance._canvasRoot.activeSelf;

	/// <summary>The window's panel while the window exists, else null.</summary>
	public static RectTransform? Panel => _instance != null
		? (RectTransform?)_instance._canvasRoot.transform.Find("Panel") : null;

	private GameObject _canvasRoot = null!;
	private PadNav? _pad;
	private RectTransform? _panel;
	private readonly List<(Button button, TextMeshProUGUI label)> _rows = new();
	private int _level;

	/// <summary>Opens the picker for a Warp Portal of <paramref name="level">the
	/// skill's level</paramref>.</summary>
	public static void Open(int level)
	{
		if (Player.m_localPlayer == null) return;
		// Other windows close first so only one holds the input block at a time.
		Windows.CloseAll();
		if (_instance == null)
		{
			GameObject go = new GameObject("RagnarokJobs_WarpPortalWindow");
			DontDestroyOnLoad(go);
			_instance = go.AddComponent<WarpPortalWindow>();
			_instance.Build();
		}
		// Stored before Refresh, which reads it to decide how many memo rows to show.
		_instance._level = level;
		// Re-add any pin that is missing for the current memos.
		AddPins(Player.m_localPlayer);
		_instance._canvasRoot.SetActive(true);
		// BlockInput is paired with Close's unblock, and Close returns early when hidden, so the
		// two can't stack.
		GUIManager.BlockInput(true);
		_instance.Refresh();
	}

	public static void Close()
	{
		if (!IsOpen) return;
		_instance!._canvasRoot.SetActive(false);
		GUIManager.BlockInput(false);
	}

	/// <summary>Closes the window and destroys it.</summary>
	public static void Destroy()
	{
		if (_instance == null) return;
		Close();
		UnityEngine.Object.Destroy(_instance.gameObject);
		_instance = null;
	}

	private void Update()
	{
		// Pad navigation runs only while visible, and Close is its cancel action.
		if (IsOpen) _pad!.Update();
		// Without a local player there is nothing to pick for.
		if (IsOpen && Player.m_localPlayer == null) Close();
	}

	// ---- remembered destinations ---------------------------------------
	// Row 0 is the bed, rows 1..MaxMemos the memorized spots.

	private static string KeyMemo(int slot) => $"RO_WarpMemo{slot}";

	/// <summary>Reads a memorized spot from <see cref="Player.m_customData"/>, so it
	/// survives a restart with the character. False if the slot is empty or
	/// unreadable.</summary>
	public static bool TryGetMemo(Player p, int slot, out Vector3 pos)
	{
		pos = Vector3.zero;
		if (!p.m_customData.TryGetValue(KeyMemo(slot), out string value)) return false;
		string[] parts = value.Split(',');
		if (parts.Length != 3) return false;
		// The non-short-circuit & makes all three parses run so every coordinate is assigned; any
		// failure still returns false.
		return float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out pos.x)
			& float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out pos.y)
			& float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out pos.z);
	}

	/// <summary>
	/// The custom spawn point (the bed) when one is set, else the home point.
	/// </summary>
	public static Vector3 Bed()
	{
		PlayerProfile profile = Game.instance.GetPlayerProfile();
		return profile.HaveCustomSpawnPoint() ? profile.GetCustomSpawnPoint() : profile.GetHomePoint();
	}

	private void Build()
	{
		_canvasRoot = new GameObject("Canvas", typeof(RectTransform));
		_canvasRoot.transform.SetParent(transform, false);
		_pad = new PadNav((RectTransform)_canvasRoot.transform, Close, null);

		Canvas canvas = _canvasRoot.AddComponent<Canvas>();
		canvas.renderMode = RenderMode.ScreenSpaceOverlay;
		// Sort order 120 draws this canvas above lower-ordered overlays.
		canvas.sortingOrder = 120;

		CanvasScaler scaler = _canvasRoot.AddComponent<CanvasScaler>();
		scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
		scaler.referenceResolution = new Vector2(1920, 1080);
		scaler.matchWidthOrHeight = 0.5f;
		// Matches the theme sprites' pixels per unit, so sliced borders keep their size.
		scaler.referencePixelsPerUnit = SeneaLBridge.PixelsPerUnit;
		_canvasRoot.AddComponent<GraphicRaycaster>();

		RectTransform panel = _panel = UiFactory.Place(UiFactory.Rect("Panel", _canvasRoot.transform),
			new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(520, 376));
		UiFactory.Image(panel, UiFactory.PanelColor, SeneaL.API.ThemePart.Panel);

		UiFactory.Text(UiFactory.Place(UiFactory.Rect("Title", panel),
				new Vector2(0f, 1f), new Vector2(28, -20), new Vector2(400, 40)),
			"Text", 24, TextAlignmentOptions.MidlineLeft, UiFactory.TextColor, true).SetText("Warp Portal");

		UiFactory.Button(UiFactory.Place(UiFactory.Rect("Close", panel),
				new Vector2(1f, 1f), new Vector2(-18, -18), new Vector2(40, 40)),
			"X", 20, Close);

		// MaxMemos + 1 rows: row 0 for the bed plus three memo rows, all built up front and only
		// shown or hidden later.
		for (int slot = 0; slot <= MaxMemos; slot++)
		{
			// Copied per pass so each row's click lambda keeps its own slot number.
			int s = slot;
			RectTransform row = UiFactory.Place(UiFactory.Rect("Row" + slot, panel),
				new Vector2(0, 1f), new Vector2(28, -80 - slot * 64), new Vector2(520 - 56, 56));
			UiFactory.Image(row, UiFactory.RowColor);
			Button tap = UiFactory.Button(UiFactory.Place(UiFactory.Rect("Go", row),
					new Vector2(0, 0.5f), new Vector2(8, 0), new Vector2(520 - 72, 44)),
				"", 17, () => Pick(s), true);
			_rows.Add((tap, tap.GetComponentInChildren<TextMeshProUGUI>()!));
		}

		_canvasRoot.SetActive(false);
	}

	private void Refresh()
	{
		Player? player = Player.m_localPlayer;
		if (player == null) return;
		int count = Acolyte.WarpMemos(_level);
		for (int slot = 0; slot < _rows.Count; slot++)
		{
			(Button button, TextMeshProUGUI label) = _rows[slot];
			// Rows past what this level memorizes are hidden rather than shown as locked.
			bool active = slot <= count;
			button.transform.parent.gameObject.SetActive(active);
			if (!active) continue;
			if (slot == 0)
			{
				label.SetText("Your bed");
				button.interactable = true;
				continue;
			}
			// An empty memo row stays visible but cannot be clicked; Pick() checks
			// the memo again anyway.
			bool has = TryGetMemo(player, slot, out Vector3 m);
			label.SetText(has ? $"Memo {slot}  ({m.x:0}, {m.z:0})" : $"Memo {slot}  (empty: use the Memo skill)");
			button.interactable = has;
		}
		// The panel shrinks to the shown rows: count 2 gives 100 + 3*64 = 292 tall.
		_panel!.sizeDelta = new Vector2(520, 100 + (count + 1) * 64);
	}

	/// <summary>Remember your CURRENT standing spot as Memo 1, shifting the older
	/// ones up one slot. <paramref name="max">How many slots Warp Portal memos
	/// right now</paramref>: the shift stops there, the oldest falls off, and any
	/// slot above it is cleared.</summary>
	public static void Remember(Player p, int max)
	{
		// Pins are removed while the memos still hold the old positions, since removal finds each
		// pin by its slot's stored spot.
		RemovePins(p);
		// Runs from the top down so each slot is copied before being overwritten; with max 3, slot
		// 2 goes to 3, then 1 to 2.
		for (int i = max; i > 1; i--)
		{
			if (p.m_customData.TryGetValue(KeyMemo(i - 1), out string v)) p.m_customData[KeyMemo(i)] = v;
		}
		// Slots above max are cleared; max 1 removes slots 2 and 3.
		for (int i = max + 1; i <= 3; i++) p.m_customData.Remove(KeyMemo(i));
		Vector3 at = p.transform.position;
		p.m_customData[KeyMemo(1)] = string.Format(
			CultureInfo.InvariantCulture, "{0:0.##},{1:0.##},{2:0.##}", at.x, at.y, at.z);
		AddPins(p);
		if (IsOpen) _instance!.Refresh();
	}

	/// <summary>Name of the map pin marking a memorized spot.</summary>
	private static string PinName(int slot) => $"Memo {slot}";

	private const double PinMatchRange = 1.0;

	public static void AddPins(Player p)
	{
		if (!Minimap.instance) return;
		for (int slot = 1; slot <= MaxMemos; slot++)
		{
			if (!TryGetMemo(p, slot, out Vector3 pos)) continue;
			string name = PinName(slot);
			// A pin counts as already there when it has the same name and lies within
			// PinMatchRange, so reopening doesn't pile up duplicates.
			if (Minimap.instance.m_pins.Exists(x =>
				x.m_name == name && Vector3.Distance(x.m_pos, pos) < PinMatchRange))
				continue;
			Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, name, true, false);
		}
	}

	private static void RemovePins(Player p)
	{
		if (!Minimap.instance) return;
		for (int slot = 1; slot <= MaxMemos; slot++)
		{
			if (!TryGetMemo(p, slot, out Vector3 pos)) continue;
			Minimap.PinData? pin = Minimap.instance.m_pins.Find(x =>
				x.m_name == PinName(slot) && Vector3.Distance(x.m_pos, pos) < PinMatchRange);
			if (pin != null) Minimap.instance.RemovePin(pin);
		}
	}

	/// <summary>Pick a destination, close, and cast Warp Portal with
	/// <see cref="Acolyte.PendingWarp"/> set to it for the duration of the cast.</summary>
	private void Pick(int slot)
	{
		Player p = Player.m_localPlayer!;
		if (p == null) return;
		Vector3 dest;
		if (slot == 0) dest = WarpPortalWindow.Bed();
		else if (!TryGetMemo(p, slot, out dest)) return;

		// Closed before casting so the input block is lifted while the skill runs.
		Close();
		SkillSystem.Acolyte.PendingWarp = dest;
		if (SkillDb.TryGet("warp_portal", out SkillDef? warp)) SkillCaster.TryCast(p, warp);
		// PendingWarp is set only around this cast and cleared whether or not the skill is found
		// or cast.
		SkillSystem.Acolyte.PendingWarp = null;
	}
}
