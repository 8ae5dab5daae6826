/*
 * Builds a HUD skill bar and refreshes it every frame. EnsureCreated makes one bar under the HUD
 * root, and Build lays out eight slot widgets plus a hint line. Update first feeds the experience,
 * MVP and dungeon trackers. It then hides the bar while a window covers it; otherwise it refreshes
 * the hints and key labels and redraws each visible slot's icon tint, level and cooldown from the
 * skill assigned in SkillBar. In gamepad mode only SkillBar.PadSlots slots are shown, centred, and
 * they read from the page chosen by PadHalf. A second hint is created lazily inside the native
 * HotkeyBar, so Destroy removes it on its own.
 */
using System;
using RagnarokJobs.Dungeons;
using RagnarokJobs.Integration;
using RagnarokJobs.SkillSystem;
using SeneaL.API;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui;

/// <summary>
/// HUD skill bar. Eight slots (four with a gamepad), each showing its key,
/// the skill icon tinted by whether it can be cast, the level, and a
/// cooldown wipe. A hint line explains the skill mode keys, and a second
/// hint sits under the native item hotbar.
/// </summary>
public class SkillBarHud : MonoBehaviour
{
    private const float SlotSize = 54f;
    private const float Gap = 6f;
    private const int Slots = 8;

    /// <summary>
    /// The single bar; EnsureCreated returns early while it is set, so at most one bar exists at a
    /// time.
    /// </summary>
    private static SkillBarHud _instance;

    private TextMeshProUGUI _hint;
    private RectTransform _itemHint;
    private TextMeshProUGUI _itemHintText;
    private HotkeyBar _hotkeyBar;
    private CanvasGroup _group;
    /// <summary>
    /// Stays null unless the SeneaL API reports "hud", which is why Update checks it before setting
    /// Busy.
    /// </summary>
    private SeneaL.API.HudElement _element;

    public static void Destroy()
    {
        if (!_instance) return;
        // The item hint is parented to the HotkeyBar, not to this bar, so destroying the bar's
        // GameObject would leave it behind.
        if (_instance._itemHint) Destroy(_instance._itemHint.gameObject);
        Destroy(_instance.gameObject);
        _instance = null;
    }

    /// <summary>
    /// Idempotent: creates the bar under the HUD root when it is missing,
    /// e.g. after the HUD containers were rebuilt.
    /// </summary>
    public static void EnsureCreated()
    {
        if (_instance || Hud.instance == null || Hud.instance.m_rootObject == null) return;
        var rect = UiFactory.Rect("RagnarokJobs_SkillBar", Hud.instance.m_rootObject.transform);
        // Eight 54-wide slots with seven 6-wide gaps: 432 + 42 = 474.
        float w = Slots * SlotSize + (Slots - 1) * Gap;
        UiFactory.Place(rect, new Vector2(0.5f, 0f), new Vector2(0f, 215f), new Vector2(w, 72f));
        _instance = rect.gameObject.AddComponent<SkillBarHud>();
        _instance.Build(rect);
    }

    private void Build(RectTransform root)
    {
        _group = gameObject.AddComponent<CanvasGroup>();
        // The bar neither blocks nor takes pointer input, so clicks pass through to the game.
        _group.blocksRaycasts = false;
        _group.interactable = false;

        for (int i = 0; i < Slots; i++)
        {
            // Each slot steps 60 to the right, so slot 8 starts at x = 420 and ends at the 474 bar
            // width.
            var row = UiFactory.Place(UiFactory.Rect($"Slot{i + 1}", root),
                new Vector2(0f, 0.5f), new Vector2(i * (SlotSize + Gap), 0f), new Vector2(SlotSize, SlotSize));
            var slot = new Slot
            {
                Background = UiFactory.Image(row, UiFactory.SlotColor, ThemePart.Panel),
            };

            var icon = UiFactory.Stretch(UiFactory.Rect("Icon", row), 10f);
            slot.Icon = icon.gameObject.AddComponent<Image>();
            slot.Icon.preserveAspect = true;
            slot.Icon.raycastTarget = false;
            slot.Abbrev = UiFactory.Text(row, "Abbrev", 20f, TextAlignmentOptions.Center, UiFactory.TextColor, true);

            // Inset only 2, against 10 for the icon, so the cooldown shade covers almost the whole
            // slot.
            var cd = UiFactory.Stretch(UiFactory.Rect("Cooldown", row), 2f);
            slot.Cooldown = cd.gameObject.AddComponent<Image>();
            slot.Cooldown.sprite = UiFactory.White;
            slot.Cooldown.color = new Color(0f, 0f, 0f, 0.65f);
            slot.Cooldown.type = Image.Type.Filled;
            // A radial fill from the top, turning counter-clockwise; Update sets how much of the
            // circle is shaded.
            slot.Cooldown.fillMethod = Image.FillMethod.Radial360;
            slot.Cooldown.fillOrigin = (int)Image.Origin360.Top;
            slot.Cooldown.fillClockwise = false;
            slot.Cooldown.raycastTarget = false;

            var key = UiFactory.Text(row, "Key", 13f, TextAlignmentOptions.BottomLeft, UiFactory.MutedColor, true);
            key.margin = new Vector4(4f, 0f, 0f, 2f);
            key.SetText((i + 1).ToString());
            slot.Key = key;

            slot.Level = UiFactory.Text(row, "Level", 12f, TextAlignmentOptions.TopRight, UiFactory.AccentColor, true);
            slot.Level.margin = new Vector4(0f, 2f, 4f, 0f);

            _slots[i] = slot;
        }

        var hintRect = UiFactory.Rect("Hint", root);
        hintRect.anchorMin = hintRect.anchorMax = new Vector2(0f, 0f);
        // A top pivot at the bar's bottom-left corner makes the hint hang just below the bar,
        // raised 2 units.
        hintRect.pivot = new Vector2(0f, 1f);
        hintRect.anchoredPosition = new Vector2(0f, 2f);
        // 8 × 60 − 6 = 474, the same width as the bar.
        hintRect.sizeDelta = new Vector2(Slots * (SlotSize + Gap) - Gap, 20f);
        _hint = UiFactory.Text(hintRect, "Text", 13f, TextAlignmentOptions.Top, UiFactory.MutedColor, false);
        _hint.textWrappingMode = TextWrappingModes.NoWrap;
        if (SeneaL.API.Api.Has("hud"))
            _element = SeneaL.API.HudElements.Add("ragnarokjobs.valheim", "skillbar", "Skill bar (RagnarokJobs)", root);
    }

    private void Update()
    {
        var p = Player.m_localPlayer;
        // With no local player, the gauges and trackers are not updated either.
        if (p == null) return;
        SeneaLBridge.UpdateExpGauge(p);
        RoDungeonMvpTrack.Update(p);
        SeneaLBridge.UpdateDungeonGauge(p);

        bool skillMode = SkillBar.InSkillMode;
        int stack = SkillBar.ShownStack;
        // Hiding works through alpha, and the early return skips the slot refresh; the item hint
        // lies outside the CanvasGroup, so it needs its own SetActive.
        if (SkillWindow.IsOpen || Windows.Cover((RectTransform)transform))
        {
            _group.alpha = 0f;
            if (_itemHint) _itemHint.gameObject.SetActive(false);
            return;
        }
        bool pad = PadInput.Active;
        // The bar is dimmed to 0.45 only when it is in neither skill mode nor gamepad mode.
        _group.alpha = skillMode || pad ? 1f : 0.45f;
        if (_element != null) _element.Busy = skillMode;
        UpdateHints(skillMode, stack, pad);
        UpdateKeys(pad);

        float acd = SkillCaster.AcdFraction;
        var weapon = p.GetCurrentWeapon();
        int shown = pad ? SkillBar.PadSlots : Slots;
        // In pad mode slots are read from a page offset; for example, with PadSlots 4 and PadHalf
        // 1, visible slots 0–3 map to stack slots 4–7.
        int baseSlot = pad ? SkillBar.PadHalf * SkillBar.PadSlots : 0;
        for (int i = 0; i < shown; i++)
        {
            var slot = _slots[i];
            var def = SkillBar.Get(p, stack, baseSlot + i);
            int level = def != null ? SkillData.EffectiveLevel(p, def) : 0;
            // A skill is castable only when it is assigned and learned, the weapon fits, and
            // stamina and eitr can be paid.
            bool castable = def != null && level > 0 && WeaponOk(def, weapon) && HasResources(p, def, level);

            // Empty slots are clear, castable ones use the normal text colour, and learned skills
            // with the wrong weapon are shown in the bad colour; everything else is muted.
            Color col = def == null ? Color.clear :
                castable ? UiFactory.TextColor :
                level > 0 && !WeaponOk(def, weapon) ? UiFactory.BadColor : UiFactory.MutedColor;
            // The icon is redrawn only when the skill changes or on every 15th frame, so tint
            // changes can lag by up to 15 frames.
            if (slot.ShownId != def?.Id || Time.frameCount % 15 == 0) // periodic resync
            {
                UiFactory.SetIcon(slot.Icon, slot.Abbrev, def, col);
                slot.ShownId = def?.Id;
            }
            // The level is left blank for unlearned skills and for buff macros.
            slot.Level.SetText(def != null && level > 0 && !BuffMacro.IsMacro(def) ? level.ToString() : "");
            // The shade shows whichever is larger, the shared after-cast delay or this skill's own
            // cooldown; for example, 0.3 and 0.8 shade 0.8.
            slot.Cooldown.fillAmount = def == null ? 0f : Mathf.Max(acd, SkillCaster.CooldownFraction(def.Id));
        }
    }

    private readonly Slot[] _slots = new Slot[Slots];

    /// <summary>
    /// Label and colour for each gamepad slot, looked up by slot position.
    /// </summary>
    private static readonly (string, string)[] Face =
    {
        ("Y", "#F5C542"), ("X", "#4FA3F7"), ("B", "#F0564B"), ("A", "#62C556"),
    };

    private void UpdateKeys(bool pad)
    {
        // Runs only when the mode changes; the keyboard labels set in Build already match the
        // initial false state.
        if (pad == _padKeys) return;
        _padKeys = pad;
        int shown = pad ? SkillBar.PadSlots : Slots;
        // Centres the visible slots; with 4 shown, origin = 4 × 60 / 2 = 120, so the four slots
        // span 120 to 354 of the 474 width.
        float origin = (Slots - shown) * (SlotSize + Gap) / 2f;
        for (int i = 0; i < Slots; i++)
        {
            var slot = _slots[i];
            var rect = slot.Background.rectTransform;
            rect.gameObject.SetActive(i < shown);
            rect.anchoredPosition = new Vector2(origin + i * (SlotSize + Gap), 0f);
            // A value that also differs from null, so empty slots resync as well.
            slot.ShownId = "\n"; // force an icon resync on the next refresh
            if (i < shown)
            {
                slot.Key.SetText(pad ? $"<color={Face[i].Item2}>{Face[i].Item1}</color>" : (i + 1).ToString());
                slot.Key.fontSize = pad ? 15f : 13f;
            }
        }
    }

    private bool _padKeys;

    private void UpdateHints(bool skillMode, int stack, bool pad)
    {
        bool show = ModConfig.ShowKeyHints.Value;
        string skillKey = ModConfig.Label(ModConfig.SkillStackKey.Value);
        string itemKey = ModConfig.Label(ModConfig.ItemBarKey.Value);
        string accent = "#" + ColorUtility.ToHtmlStringRGB(UiFactory.AccentColor);

        _hint.gameObject.SetActive(show);
        if (show && pad)
        {
            // Shown one-based; for example, PadHalf 1 with 4 pad slots reads "5-8".
            int first = SkillBar.PadHalf * SkillBar.PadSlots + 1;
            _hint.SetText($"<color={accent}>Skills {SkillBar.Roman(stack)} {first}-{first + SkillBar.PadSlots - 1}</color>   " +
                $"LT + Y/X/B/A: cast   <color={accent}>LT + D-pad</color>: page   LT + RB: dodge   LB + D-pad: zoom   LB + Y: skills");
        }
        else if (show)
        {
            // The next stack wraps around; with 3 stacks, stack 3 gives 3 % 3 + 1 = 1.
            _hint.SetText(skillMode
                ? $"<color={accent}>Skills {SkillBar.Roman(stack)}</color>   1-8: cast   Alt+1-8: items   " +
                  $"<color={accent}>{skillKey}</color>: next stack ({SkillBar.Roman(stack % SkillBar.Stacks + 1)})   " +
                  $"<color={accent}>{itemKey}</color>: items"
                : $"Alt+1-8: cast Skills {SkillBar.Roman(stack)}   <color={accent}>{skillKey}</color>: keys 1-8 for skills");
        }

        // The item hint hangs under the first slot of the native hotbar.
        if (_hotkeyBar == null) _hotkeyBar = Hud.instance ? Hud.instance.GetComponentInChildren<HotkeyBar>(true) : null;
        // _hotkeyBar stays null while the hotbar is missing, so the lookup is retried on the next
        // frame.
        if (_hotkeyBar == null) return;
        if (_itemHint == null)
        {
            _itemHint = UiFactory.Rect("RagnarokJobs_ItemHint", _hotkeyBar.transform);
            _itemHint.pivot = new Vector2(0f, 1f);
            _itemHint.sizeDelta = new Vector2(Slots * _hotkeyBar.m_elementSpace, 20f);
            _itemHintText = UiFactory.Text(_itemHint, "Text", 13f, TextAlignmentOptions.TopLeft, UiFactory.MutedColor, false);
            _itemHintText.textWrappingMode = TextWrappingModes.NoWrap;
        }
        var firstCell = _hotkeyBar.m_elements.Count > 0 ? _hotkeyBar.m_elements[0].m_go : null;
        // The item hint is shown only with hints on, in keyboard mode, while the hotbar is visible
        // and has a first cell.
        bool onBar = show && !pad && firstCell && _hotkeyBar.gameObject.activeInHierarchy;
        _itemHint.gameObject.SetActive(onBar);
        if (!onBar) return;

        var corners = new Vector3[4];
        ((RectTransform)firstCell.transform).GetWorldCorners(corners);
        // corners[0] is the cell's bottom-left world corner; with the top-left pivot, the hint
        // hangs directly below that cell.
        _itemHint.position = corners[0];
        _itemHintText.SetText(skillMode
            ? $"Alt+1-8: items   <color={accent}>{itemKey}</color>: back to 1-8"
            : $"1-8: items   <color={accent}>{skillKey}</color>: skills");
    }

    private static bool WeaponOk(SkillDef def, ItemDrop.ItemData weapon) =>
        SkillAttacks.WeaponOk(def.Weapon, weapon);

    /// <summary>Whether the player can pay the skill's stamina and eitr cost.</summary>
    private static bool HasResources(Player p, SkillDef def, int level)
    {
        // Dev aid: skip the resource check entirely.
        if (SkillCaster.DevNoCooldown) return true;
        float stamina = def.StaminaFor(p, level), eitr = def.EitrCost(level);
        // A cost of zero or less passes without checking the player's pool.
        return (stamina <= 0f || p.HaveStamina(stamina)) && (eitr <= 0f || p.HaveEitr(eitr));
    }

    private sealed class Slot
    {
        public Image Background, Icon, Cooldown;
        public TextMeshProUGUI Abbrev, Level, Key;
        /// <summary>
        /// Id of the skill last drawn in the icon, compared in Update to decide when to redraw.
        /// </summary>
        public string ShownId;
    }
}
