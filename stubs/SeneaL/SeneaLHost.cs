// Host-only view of what the SeneaL API stand-in holds, for the example's /screen (settings, tabs, gauges, HUD elements, slots),
// and the player's hand on its slots.
using System.Collections.Generic;
using SeneaL.API;

namespace StandIn
{
    public static class SeneaLHost
    {
        public static IEnumerable<string> Lines()
        {
            foreach (ModSetting s in ModSettings.All)
            {
                yield return $"Setting [{s.Group}] {s.Label?.Invoke()} = {s.Entry.GetSerializedValue()}";
            }
            foreach (CharacterTab t in CharacterTabs.All)
            {
                int badge = t.Badge?.Invoke() ?? 0;
                yield return $"Tab {t.Title?.Invoke()}{(t.Active?.Invoke() == true ? " (open)" : "")}{(badge > 0 ? $" [{badge}]" : "")}";
            }
            foreach (HudGauge g in HudGauges.All)
            {
                if (g.Visible)
                {
                    yield return $"Gauge {g.Title}: {g.Shown}";
                }
            }
            foreach (HudElement e in HudElements.All)
            {
                yield return $"HUD {e.Title}{(e.Busy ? " (busy)" : "")}";
            }
            Player player = Player.m_localPlayer;
            foreach (SlotDef d in CustomSlots.All)
            {
                ItemDrop.ItemData item = player != null ? d.Source?.Invoke(player) : null;
                yield return $"Slot {d.Title}: {(item != null ? item.m_shared.m_name : "empty")}";
            }
        }

        // The player drops an item on a slot (found by its title), as the SeneaL UI does.
        public static bool Put(string title, ItemDrop.ItemData item)
        {
            SlotDef d = CustomSlots.All.Find(s => s.Title == title);
            return d != null && d.Accepts(item) && d.Put(Player.m_localPlayer, item);
        }

        // The player drags the slot's item out.
        public static bool Take(string title)
        {
            SlotDef d = CustomSlots.All.Find(s => s.Title == title);
            ItemDrop.ItemData item = d?.Source(Player.m_localPlayer);
            return item != null && d.Take(Player.m_localPlayer, item);
        }

        // The player drags the item of that name off the slot holding it.
        public static bool TakeNamed(string name)
        {
            SlotDef d = CustomSlots.All.Find(s => s.Source?.Invoke(Player.m_localPlayer) is ItemDrop.ItemData i
                && string.Equals(Localization.instance.Localize(i.m_shared.m_name), name, System.StringComparison.OrdinalIgnoreCase));
            return d != null && Take(d.Title);
        }
    }
}
