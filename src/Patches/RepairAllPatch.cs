/*
 * Adds a repair-all control beside the inventory's repair button and keeps it in step with that
 * button through a postfix on UpdateRepair. Postfix builds the control lazily through Make. At
 * most once a second, Make scans the scene for an input handler named "repair" and clones it;
 * after three scans that find none, it clones the game's own repair button instead. Later calls
 * move the clone beside that widget and mirror the repair button's visibility and interactable
 * state. A click runs RepairAll, which restores each worn item the GUI says it can repair and then
 * refreshes the GUI.
 */
using System.Collections.Generic;
using HarmonyLib;
using RagnarokJobs.Ui;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Patches;

/// <summary>
/// Adds a "Repair all" button next to the repair button. It sits left of SeneaL's repair widget when that is present,
/// otherwise it goes under Valheim's repair button. A click repairs every worn item the current station can repair.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateRepair))]
public static class RepairAllPatch
{
    /// <summary>
    /// Marks the clone so that a later scan in Make can find and destroy leftover copies.
    /// </summary>
    private const string Name = "RO_RepairAll";
    private const string Label = "Repair all";
    /// <summary>
    /// The clone in use; _seneal and _group belong to a clone of the found widget, and
    /// _vanillaButton to a clone of the repair button.
    /// </summary>
    private static RectTransform _root;
    private static RectTransform _seneal;
    private static CanvasGroup _group;
    private static Button _vanillaButton;
    /// <summary>
    /// Set by a caught exception and never reset, after which Postfix does nothing for the rest of
    /// the session.
    /// </summary>
    private static bool _failed;
    /// <summary>
    /// Unscaled time before which Make skips its scan; _looks counts the scans that found no
    /// widget.
    /// </summary>
    private static float _lookAgain;
    private static int _looks;

    private static void Postfix(InventoryGui __instance)
    {
        var repair = __instance.m_repairButton;
        if (!repair || _failed)
        {
            return;
        }
        try
        {
            if (!_root)
            {
                Make(__instance);
            }
            // Make may have returned early because it was throttled or is still waiting for the
            // widget, so there may be no clone yet.
            if (!_root)
            {
                return;
            }
            bool show = repair.gameObject.activeSelf;
            if (_seneal)
            {
                show = show && _seneal.gameObject.activeInHierarchy;
                if (_root.parent != _seneal.parent)
                {
                    // worldPositionStays is false, so the anchored position set below applies
                    // relative to the new parent.
                    _root.SetParent(_seneal.parent, false);
                }
                float left = _seneal.anchoredPosition.x;
                // If a visible sibling named "radius" sits on the same row (within 1 unit of y),
                // the clone goes left of whichever starts further left. For example, widget x 200,
                // radius x 150 and clone width 90 give an x of 150 - 8 - 90 = 52.
                var radius = _seneal.parent.Find("radius");
                if (radius && radius.gameObject.activeSelf
                    && Mathf.Abs(((RectTransform)radius).anchoredPosition.y - _seneal.anchoredPosition.y) < 1f)
                {
                    left = Mathf.Min(left, ((RectTransform)radius).anchoredPosition.x);
                }
                _root.anchoredPosition = new Vector2(left - 8f - _root.sizeDelta.x, _seneal.anchoredPosition.y);
                if (_group)
                {
                    // The widget clone has no Button, so a disabled repair button is mirrored by
                    // fading the clone to 45% and ignoring pointer input.
                    _group.alpha = repair.interactable ? 1f : 0.45f;
                    _group.blocksRaycasts = repair.interactable;
                }
            }
            else if (_vanillaButton)
            {
                _vanillaButton.interactable = repair.interactable;
            }
            if (_root.gameObject.activeSelf != show)
            {
                _root.gameObject.SetActive(show);
            }
        }
        catch (System.Exception e)
        {
            _failed = true;
            Plugin.Log.LogWarning($"Repair all button failed: {e}");
        }
    }

    private static void Make(InventoryGui gui)
    {
        if (Time.unscaledTime < _lookAgain)
        {
            return;
        }
        // Uses unscaled time, so the one-second throttle still runs while game time is paused.
        _lookAgain = Time.unscaledTime + 1f;
        foreach (var handler in Object.FindObjectsByType<UIInputHandler>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // Any clone found here predates the current one, because Make runs only while _root is
            // unset.
            if (handler.name == Name)
            {
                Object.Destroy(handler.gameObject);
            }
            else if (handler.name == "repair" && !_seneal)
            {
                _seneal = (RectTransform)handler.transform;
            }
        }
        if (_seneal)
        {
            MakeSeneaL(gui);
            return;
        }
        // SeneaL's widget may appear a little later: Valheim's button only after a few looks
        if (++_looks >= 3)
        {
            MakeVanilla(gui);
        }
    }

    private static void MakeSeneaL(InventoryGui gui)
    {
        var copy = Object.Instantiate(_seneal.gameObject, _seneal.parent, false);
        copy.name = Name;
        _root = (RectTransform)copy.transform;
        _group = copy.GetComponent<CanvasGroup>();
        var handler = copy.GetComponent<UIInputHandler>();
        // Leaves left click as the only callback, which repairs.
        handler.m_onPointerEnter = null;
        handler.m_onPointerExit = null;
        handler.m_onRightClick = null;
        handler.m_onLeftClick = _ => RepairAll(gui);
        var text = copy.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text)
        {
            // Widens the clone by how much wider the new label is than the template's text, and
            // never shrinks it: 40 versus 70 adds 30.
            float grow = text.GetPreferredValues(Label).x - text.GetPreferredValues(text.text).x;
            text.SetText(Label);
            _root.sizeDelta = new Vector2(_root.sizeDelta.x + Mathf.Max(0f, grow), _root.sizeDelta.y);
        }
    }

    private static void MakeVanilla(InventoryGui gui)
    {
        var button = gui.m_repairButton;
        var copy = Object.Instantiate(button.gameObject, button.transform.parent, false);
        copy.name = Name;
        foreach (var pad in copy.GetComponentsInChildren<UIGamePad>(true))
        {
            Object.Destroy(pad);
        }
        if (gui.m_repairButtonGlow)
        {
            var glow = copy.transform.Find(gui.m_repairButtonGlow.name);
            if (glow)
            {
                Object.Destroy(glow.gameObject);
            }
        }
        _root = (RectTransform)copy.transform;
        var original = (RectTransform)button.transform;
        // Puts the copy directly below the original with a 6-unit gap: a 30-high button at y -100
        // gives -136.
        _root.anchoredPosition = original.anchoredPosition + new Vector2(0f, -(original.rect.height + 6f));
        _vanillaButton = copy.GetComponent<Button>();
        // A fresh event replaces the copied listeners, so a click runs only RepairAll.
        _vanillaButton.onClick = new Button.ButtonClickedEvent();
        _vanillaButton.onClick.AddListener(() => RepairAll(gui));
        var tooltip = copy.GetComponent<UITooltip>();
        if (tooltip)
        {
            tooltip.m_topic = Label;
            tooltip.m_text = "Repairs every worn item this station can repair";
        }
        var label = UiFactory.Text(copy.transform, "Label", 13f, TextAlignmentOptions.Bottom, new Color(1f, 0.9f, 0.6f), true);
        if (!label.font)
        {
            label.font = UiFactory.FallbackFont();
        }
        label.text = "ALL";
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.margin = new Vector4(0f, 0f, 0f, 2f);
    }

    private static void RepairAll(InventoryGui gui)
    {
        var player = Player.m_localPlayer;
        if (player == null)
        {
            return;
        }
        var station = player.GetCurrentCraftingStation();
        // && binds tighter than ||. The method returns when there is no station and the no-cost
        // cheat is off, or when a station exists but the player can't use it.
        if (station == null && !player.NoCostCheat() || station && !station.CheckUsable(player, false))
        {
            return;
        }
        // A shared static buffer, cleared so that items from the previous click don't carry over.
        Worn.Clear();
        player.GetInventory().GetWornItems(Worn);
        int repaired = 0;
        foreach (var item in Worn)
        {
            if (gui.CanRepair(item))
            {
                // Skill gain is the missing share of durability, for example 0.75 for an item at
                // 25 of 100. It must be read before durability is reset on the next line.
                player.RaiseSkill(Skills.SkillType.Crafting, 1f - item.m_durability / item.GetMaxDurability());
                item.m_durability = item.GetMaxDurability();
                repaired++;
            }
        }
        if (repaired > 0 && station)
        {
            // Plays once per click, and only when there is a real station.
            station.m_repairItemDoneEffects.Create(station.transform.position, Quaternion.identity, null, 1f, -1, default);
        }
        player.Message(MessageHud.MessageType.Center,
            repaired > 0 ? $"Repaired {repaired} item{(repaired == 1 ? "" : "s")}" : "No more item to repair");
        // Refreshes the repair state, so the next Postfix sees whether the repair button is still
        // interactable.
        gui.UpdateRepair();
        gui.UpdateCraftingPanel(false);
    }

    private static readonly List<ItemDrop.ItemData> Worn = new();
}
