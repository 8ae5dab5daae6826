using HarmonyLib;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace RagnarokJobs.Ui;

/// <summary>
/// Adds a "Ragnarok RPG" button to the main menu, right under "Mods".
/// The Mods button is cloned, its UIGamePad components and their hints are
/// removed, and the clone is wired to the settings window.
/// </summary>
public static class SettingsMenuButton
{
    /// <summary>
    /// Holds the clone between calls; Unity's overloaded bool test also treats a destroyed button
    /// as missing, so Attach can build a fresh one.
    /// </summary>
    private static GameObject _button;

    public static void Attach(FejdStartup menu)
    {
        // Runs once per menu: a second Start postfix sees the live button and returns, and an
        // empty button list leaves nothing to clone.
        if (_button || menu == null || !menu.m_menuList || menu.m_menuButtons == null || menu.m_menuButtons.Length == 0)
            return;

        // The clone is always taken from the first entry, and the new button is inserted straight
        // after it.
        var source = menu.m_menuButtons[0];                 // "Mods"
        var go = Object.Instantiate(source.gameObject, source.transform.parent);
        go.name = "RagnarokJobs_Settings";
        // Without these, the copied gamepad bindings and their hint icons would show and fire next
        // to the originals.
        foreach (var pad in go.GetComponentsInChildren<UIGamePad>(true))
        {
            if (pad.m_hint) Object.Destroy(pad.m_hint);
            Object.Destroy(pad);
        }

        var button = go.GetComponent<Button>();
        // A fresh event drops the listeners copied from the source, so clicking only opens the
        // settings window.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(SettingsWindow.Open);
        go.GetComponentInChildren<TMPro.TMP_Text>(true)?.SetText("Ragnarok RPG");

        var rect = (RectTransform)go.transform;
        var slot = source.transform.GetSiblingIndex() + 1;

        // On a plain RectTransform parent (no LayoutGroup) place it under
        // Mods by hand and shove the rest of the list down a row.
        if (!source.transform.parent.GetComponent<LayoutGroup>())
        {
            var h = ((RectTransform)source.transform).rect.height;
            var parent = source.transform.parent;
            // Starts at the old index of the entry after the source; the clone, last among the
            // siblings at this point, is skipped by the r != rect test.
            for (int i = slot; i < parent.childCount; i++)
                if (parent.GetChild(i) is RectTransform r && r != rect)
                    r.anchoredPosition -= new Vector2(0f, h);
            rect.anchoredPosition = ((RectTransform)source.transform).anchoredPosition - new Vector2(0f, h);
        }
        // With a LayoutGroup, the sibling index alone places it, because the group positions its
        // children by order.
        go.transform.SetSiblingIndex(slot);

        var buttons = menu.m_menuButtons.ToList();          // keep the gamepad cycle coherent
        // Index 1 matches the sibling slot under the first button, so gamepad navigation follows
        // the visual order.
        buttons.Insert(1, button);
        menu.m_menuButtons = buttons.ToArray();

        _button = go;
    }

    public static void Destroy()
    {
        if (!_button) return;
        var menu = FejdStartup.instance;
        if (menu != null && menu.m_menuButtons != null)
        {
            var button = _button.GetComponent<Button>();
            menu.m_menuButtons = menu.m_menuButtons.Where(b => b != button).ToArray();
            // Mirrors Attach: entries below the button move back up one row, only when there is no
            // LayoutGroup.
            if (_button.transform.parent && !_button.transform.parent.GetComponent<LayoutGroup>())
            {
                var h = ((RectTransform)_button.transform).rect.height;
                var parent = _button.transform.parent;
                for (int i = _button.transform.GetSiblingIndex() + 1; i < parent.childCount; i++)
                    if (parent.GetChild(i) is RectTransform r)
                        r.anchoredPosition += new Vector2(0f, h);
            }
        }
        // Destroy takes effect at the end of the frame; clearing the field lets Attach run again
        // straight away.
        Object.Destroy(_button);
        _button = null;
    }
}

[HarmonyPatch(typeof(FejdStartup), "Start")]
public static class SettingsMenuButtonPatch
{
    private static void Postfix(FejdStartup __instance) => SettingsMenuButton.Attach(__instance);
}
