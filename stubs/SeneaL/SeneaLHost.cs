// Host-only view of what the SeneaL API stand-in holds, for the example's /screen (settings, tabs, gauges, HUD elements, slots).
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
    }
}
