/*
 * Keeps each cooking station's auto-cook rules as one comma-separated string in its ZDO, with
 * entries such as "+Meat|k3|s10": a leading plus means the rule is on, and k and s carry Keep and
 * Stop. Rules parses that string into one shared static dictionary, so every call clears what the
 * previous call returned. Set reads the rules, changes one entry and writes the whole string back.
 * The Harmony patches let the held key open the rule window in place of the original handler, and
 * add a hover line naming the foods that are switched on.
 */
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using UnityEngine;

// Auto-cook rules per cooking station, stored as one string in the station's ZDO. The rule window is
// opened by holding the configured key (LT on a gamepad) while using the station.
namespace RagnarokJobs.Patches
{
    public static class AutoCook
    {
        public const string Key = "RO_AutoCook";

        public static bool Enabled
        {
            // Both options must be on; otherwise IsOn reports false, no window opens and no hover
            // line is added.
            get { return ModConfig.AutoStoreProduce.Value && ModConfig.AutoCookFromChests.Value; }
        }

        /// <summary>
        /// Reused by every Rules call, so a caller must finish with one result before calling
        /// Rules, RuleOf, IsOn or Set again.
        /// </summary>
        private static readonly Dictionary<string, Rule> Parsed = new Dictionary<string, Rule>();

        public struct Rule
        {
            public bool On;
            public int Keep;
            public int Stop;
            /// <summary>
            /// A rule with nothing set is removed by Set rather than stored.
            /// </summary>
            public bool Any { get { return On || Keep > 0 || Stop > 0; } }
        }

        public static Dictionary<string, Rule> Rules(CookingStation s) { return Rules(s.m_nview); }
        public static Dictionary<string, Rule> Rules(ZNetView view)
        {
            Parsed.Clear();
            // A missing or invalid view parses as the empty string, which gives an empty
            // dictionary.
            string raw = view && view.IsValid() ? view.GetZDO().GetString(Key, "") : "";
            foreach (string e in raw.Split(','))
            {
                if (e.Length == 0) continue;
                string[] p = e.Split('|');
                // The first field is the prefab name, possibly with the plus sign; later fields
                // are the tagged numbers.
                Rule r = new Rule { On = p[0].StartsWith("+") };
                for (int i = 1; i < p.Length; i++)
                {
                    int n;
                    // Needs a letter and at least one digit, so "k" alone or "kx" is skipped.
                    // Letters other than k and s are ignored. Tracing "+Meat|k3|s10" gives On
                    // true, Keep 3, Stop 10, stored under "Meat".
                    if (p[i].Length < 2 || !int.TryParse(p[i].Substring(1), out n)) continue;
                    if (p[i][0] == 'k') r.Keep = n;
                    else if (p[i][0] == 's') r.Stop = n;
                }
                // A name that appears twice keeps its last entry.
                Parsed[p[0].TrimStart('+')] = r;
            }
            return Parsed;
        }

        public static Rule RuleOf(CookingStation s, string rawPrefab) { return RuleOf(s.m_nview, rawPrefab); }
        public static Rule RuleOf(ZNetView view, string key)
        {
            Rule r;
            // An unknown prefab gives the default rule: off, with Keep and Stop both 0.
            return Rules(view).TryGetValue(key, out r) ? r : default(Rule);
        }
        public static bool IsOn(CookingStation s) { return IsOn(s.m_nview); }
        public static bool IsOn(ZNetView view)
        {
            if (!Enabled) return false;
            foreach (Rule r in Rules(view).Values) if (r.On) return true;
            return false;
        }
        public static bool Has(CookingStation s, string rawPrefab) { return RuleOf(s, rawPrefab).On; }
        public static void Set(CookingStation s, string rawPrefab, Rule rule)
        {
            Set(s.m_nview, rawPrefab, rule);
            // The switch's hover text is rebuilt so it shows the updated rules.
            if (s.m_addFoodSwitch) s.m_addFoodSwitch.m_hoverText = s.HoverText();   // name the key on the switch
        }
        public static void Set(ZNetView view, string key, Rule rule)
        {
            if (!view || !view.IsValid()) return;
            var d = Rules(view);
            if (rule.Any) d[key] = rule; else d.Remove(key);
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, Rule> kv in d)
            {
                Rule r = kv.Value;
                // Keep and Stop are written only when above zero, so On with Keep 3 and Stop 0
                // becomes "+Meat|k3".
                parts.Add((r.On ? "+" : "") + kv.Key + (r.Keep > 0 ? "|k" + r.Keep : "") + (r.Stop > 0 ? "|s" + r.Stop : ""));
            }
            // Ownership is claimed before the ZDO is written.
            if (!view.IsOwner()) view.ClaimOwnership();
            view.GetZDO().Set(Key, string.Join(",", parts));
        }

        internal static bool Held()
        {
            if (ZInput.GamepadActive) return PadInput.Held("JoyLTrigger");
            BepInEx.Configuration.KeyboardShortcut c = ModConfig.AutoCookWindowKey.Value;
            // The main key and every modifier must be down; a shortcut with no main key never
            // counts as held.
            if (c.MainKey == KeyCode.None || !BepInEx.UnityInput.Current.GetKey(c.MainKey)) return false;
            foreach (KeyCode m in c.Modifiers) if (!BepInEx.UnityInput.Current.GetKey(m)) return false;
            return true;
        }
        static bool Open(CookingStation station, Humanoid user, ref bool result)
        {
            // Returning true lets the original method run. Returning false skips it and reports
            // the interaction as handled.
            if (!Enabled || !(user is Player p) || p != Player.m_localPlayer || !Held()) return true;
            RagnarokJobs.Ui.AutoCookWindow.Open(station);
            result = true;
            return false;
        }
        // What the station currently has latched. The hover line names the foods rather than showing a count.
        internal static string HoverLine(ZNetView view)
        {
            string key = ZInput.GamepadActive ? "LT + $KEY_Use" : ModConfig.Label(ModConfig.AutoCookWindowKey.Value) + " + $KEY_Use";
            List<string> names = new List<string>();
            foreach (KeyValuePair<string, Rule> kv in Rules(view))
            {
                if (!kv.Value.On) continue;
                GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(kv.Key) : null;
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (drop) names.Add(drop.m_itemData.m_shared.m_name);
            }
            return "\n[<color=yellow><b>" + key + "</b></color>] Auto-cook: " +
                   (names.Count > 0 ? "<color=#8f8>" + string.Join(", ", names) + "</color>" : "off");
        }

        // The LT+key window replaces Valheim's add-food panel instead of appearing on top of it.
        [HarmonyPatch(typeof(CookingStation), "OnAddFoodSwitch")]
        public static class OpenSwitchPatch
        {
            static bool Prefix(CookingStation __instance, Humanoid user, ref bool __result)
            { return Open(__instance, user, ref __result); }
        }
        // Stations without an add-food switch never reach OnAddFoodSwitch, so their Use opens the window here.
        // A hold always runs the original.
        [HarmonyPatch(typeof(CookingStation), "Interact")]
        public static class OpenStationPatch
        {
            /// <summary>
            /// Holding Use, or a station that has an add-food switch, always falls through to the
            /// original Interact.
            /// </summary>
            static bool Prefix(CookingStation __instance, Humanoid user, bool hold, ref bool __result)
            { return hold || __instance.m_addFoodSwitch || Open(__instance, user, ref __result); }
        }
        [HarmonyPatch(typeof(CookingStation), "HoverText")]
        public static class HoverPatch
        {
            static void Postfix(CookingStation __instance, ref string __result)
            {
                if (!Enabled) return;
                // The line is added after the original text, and only while the feature is
                // enabled.
                __result += HoverLine(__instance.m_nview);
            }
        }
    }
}
