// Stand-in for the SeneaL API mod's themes (SeneaL.API.Themes): blank placeholder sprites and fonts, a fixed palette.
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace SeneaL.API
{
    public enum ThemeFont
    {
        Body,
        Strong,
    }

    public enum ThemeColor
    {
        StatInfo,
        Muted,
        Accent,
        Good,
        Bad,
    }

    public enum ThemePart
    {
        Panel,
        Frame,
        Popup,
        PrimaryButton,
        SecondaryButton,
        Row,
        RowOn,
        Slot,
        SlotFrame,
        Tab,
        TabFrame,
        Tooltip,
        UIMenuInactiveTile,
        UIPanel,
        WindowBackground,
    }

    public static class Themes
    {
        private static readonly Color[] Palette =
        {
            new Color(0.86f, 0.82f, 0.74f),
            new Color(0.55f, 0.55f, 0.55f),
            new Color(1f, 0.75f, 0.3f),
            new Color(0.45f, 0.85f, 0.45f),
            new Color(0.9f, 0.35f, 0.3f),
        };

        private static readonly Dictionary<string, UnityEngine.Object> Made = new Dictionary<string, UnityEngine.Object>();

        public static float PixelsPerUnit => 100f;

        public static TMP_FontAsset Font(ThemeFont font) => Get("font." + font, ScriptableObject.CreateInstance<TMP_FontAsset>);

        public static bool TryColor(ThemeColor color, out Color got)
        {
            got = Palette[(int)color];
            return true;
        }

        public static Sprite Sprite(ThemePart part) => Blank("part." + part);

        public static Sprite Icon(string name) => Blank("icon." + name);

        private static Sprite Blank(string key) => Get(key, () =>
            UnityEngine.Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f)));

        private static T Get<T>(string key, Func<T> make) where T : UnityEngine.Object
        {
            if (!Made.TryGetValue(key, out var made) || !made)
            {
                made = make();
                made.name = key;
                Made[key] = made;
            }
            return (T)made;
        }
    }
}
