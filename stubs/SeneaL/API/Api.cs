// Stand-in for the SeneaL API mod (SeneaL.API): keeps the settings rows, character tabs, slots, HUD gauges and HUD elements other mods add.
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SeneaL.API
{
    [BepInPlugin("seneaL.valheim.api", "SeneaL API", "1.0.0")]
    public class ApiPlugin : BaseUnityPlugin
    {
    }

    public static class Api
    {
        private static readonly HashSet<string> Features = new HashSet<string>
        {
            "settings", "tabs", "slots", "slots.linked", "slots.handlers", "hud", "hud.gauges", "theme", "theme.icons",
        };

        public static bool Has(string feature) => Features.Contains(feature);
    }

    internal sealed class ModSetting
    {
        public string Owner, Group;
        public ConfigEntryBase Entry;
        public Func<string> Label;
    }

    public static class ModSettings
    {
        internal static readonly List<ModSetting> All = new List<ModSetting>();

        public static void Add(string owner, string group, ConfigEntryBase entry, Func<string> label)
        {
            All.Add(new ModSetting { Owner = owner, Group = group, Entry = entry, Label = label });
        }

        public static void RemoveAll(string owner) => All.RemoveAll(s => s.Owner == owner);
    }

    public sealed class CharacterTab
    {
        public readonly string Owner, Id;
        public readonly Func<string> Title;
        public readonly Action OnClick;
        public string IconName { get; set; }
        public Func<string> Tip { get; set; }
        public Func<bool> Active { get; set; }
        public Func<int> Badge { get; set; }

        internal CharacterTab(string owner, string id, Func<string> title, Action onClick)
        {
            Owner = owner;
            Id = id;
            Title = title;
            OnClick = onClick;
        }
    }

    public static class CharacterTabs
    {
        internal static readonly List<CharacterTab> All = new List<CharacterTab>();

        public static CharacterTab Add(string owner, string id, Func<string> title, Action onClick)
        {
            All.RemoveAll(t => t.Owner == owner && t.Id == id);
            var tab = new CharacterTab(owner, id, title, onClick);
            All.Add(tab);
            return tab;
        }

        public static void RemoveAll(string owner) => All.RemoveAll(t => t.Owner == owner);
    }

    public enum SlotMode
    {
        Linked,
    }

    public enum SlotPlace
    {
        Linked,
        Hud,
    }

    public sealed class SlotDef
    {
        public readonly string Id;
        public string Title { get; set; }
        public string Hint { get; set; }
        public string IconName { get; set; }
        public SlotMode Mode { get; set; }
        public SlotPlace Place { get; set; }
        public int Order { get; set; }
        public bool EquipOnUse { get; set; }
        public float EquipTime { get; set; }
        public Func<Player, ItemDrop.ItemData> Source { get; set; }
        public Func<ItemDrop.ItemData, bool> Accepts { get; set; }
        public Func<Player, ItemDrop.ItemData, bool> Put { get; set; }
        public Func<Player, ItemDrop.ItemData, bool> Take { get; set; }
        public string Owner { get; internal set; }

        public SlotDef(string id)
        {
            Id = id;
        }
    }

    public static class CustomSlots
    {
        internal static readonly List<SlotDef> All = new List<SlotDef>();

        public static void Add(string owner, SlotDef def)
        {
            All.RemoveAll(d => d.Owner == owner && d.Id == def.Id);
            def.Owner = owner;
            All.Add(def);
        }

        public static void RemoveAll(string owner) => All.RemoveAll(d => d.Owner == owner);
    }

    public enum GaugeShape
    {
        Line,
    }

    public enum GaugeReadout
    {
        Percent,
    }

    public sealed class HudGauge
    {
        public readonly string Owner, Id, Title;
        public GaugeShape Shape { get; set; }
        public GaugeReadout Readout { get; set; }
        public Color Fill { get; private set; } = Color.white;
        public Vector2 Anchor { get; set; }
        public float Length { get; set; } = 240f;
        public float Thickness { get; set; } = 8f;
        public bool Visible { get; set; } = true;
        public float Value { get; private set; }
        public float Max { get; private set; } = 1f;
        public string Text { get; set; }

        internal HudGauge(string owner, string id, string title)
        {
            Owner = owner;
            Id = id;
            Title = title;
        }

        public void SetFill(Color color) => Fill = color;

        public void Set(float value, float max)
        {
            Value = value;
            Max = max;
        }

        internal string Shown => Text ?? $"{(Max > 0f ? Value / Max * 100f : 0f):0.#}%";
    }

    public static class HudGauges
    {
        internal static readonly List<HudGauge> All = new List<HudGauge>();

        public static HudGauge Add(string owner, string id, string title)
        {
            All.RemoveAll(g => g.Owner == owner && g.Id == id);
            var gauge = new HudGauge(owner, id, title);
            All.Add(gauge);
            return gauge;
        }

        public static void RemoveAll(string owner) => All.RemoveAll(g => g.Owner == owner);
    }

    public sealed class HudElement
    {
        public readonly string Owner, Id, Title;
        public readonly RectTransform Root;
        public bool Busy { get; set; }

        internal HudElement(string owner, string id, string title, RectTransform root)
        {
            Owner = owner;
            Id = id;
            Title = title;
            Root = root;
        }
    }

    public static class HudElements
    {
        internal static readonly List<HudElement> All = new List<HudElement>();

        public static HudElement Add(string owner, string id, string title, RectTransform root)
        {
            All.RemoveAll(e => e.Owner == owner && e.Id == id);
            var element = new HudElement(owner, id, title, root);
            All.Add(element);
            return element;
        }

        public static void RemoveAll(string owner) => All.RemoveAll(e => e.Owner == owner);
    }
}
