using System.Collections.Generic;
using HarmonyLib;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Items;

/// <summary>Marks the loot the filter keeps in two ways: a minimap pin that follows the drop, and a sound when a fresh rare drop lands.
/// Drops the filter ignores have their auto-pickup turned off, and get it back once the filter no longer ignores them.
/// The landing sounds are whatever clips RoClientAudio has for the two paths; without a clip there is only the pin.</summary>
public static class LootMarks
{
    /// <summary>
    /// Both paths are looked up through RoClientAudio, so a missing file only means that group
    /// plays nothing.
    /// </summary>
    public const string RareSound = "data\\wav\\effect\\loot_rare.wav";
    public const string VeryRareSound = "data\\wav\\effect\\loot_very_rare.wav";

    /// <summary>
    /// Seconds between rescans; the minimap pin update runs far more often than that.
    /// </summary>
    private const float ScanEvery = 1f;
    /// <summary>
    /// A drop whose ZDO spawn time is older than this on Awake is treated as reloaded rather than
    /// new.
    /// </summary>
    private const float FreshSeconds = 3f;
    private static readonly Dictionary<ItemDrop, Minimap.PinData> Pins = new Dictionary<ItemDrop, Minimap.PinData>();
    /// <summary>
    /// Only drops this class switched off are kept here, so it never turns on auto-pickup on a drop
    /// that started with it off.
    /// </summary>
    private static readonly HashSet<ItemDrop> Muted = new HashSet<ItemDrop>();
    private static Minimap _map;
    private static float _nextScan;
    /// <summary>
    /// Set when the filter changes, so the next scan drops every pin and rebuilds them with the new
    /// icons.
    /// </summary>
    private static bool _repin;
    /// <summary>
    /// True only while ItemDrop.DropItem runs, so the Awake postfix can tell a hand drop from loot.
    /// </summary>
    private static bool _handDrop;
    /// <summary>
    /// Reused on each scan, because the Pins dictionary can't be changed while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<ItemDrop> Gone = new List<ItemDrop>();

    static LootMarks()
    {
        // Subscribed once in the static constructor and undone only in Destroy.
        LootFilter.Changed += Refilter;
    }

    private static void Refilter()
    {
        // Pins are only flagged here and rebuilt on the next scan, which also has the minimap at
        // hand.
        _repin = true;
        foreach (var item in ItemDrop.s_instances)
        {
            // Destroyed drops still in s_instances compare false in Unity and are skipped.
            if (item) Mute(item);
        }
    }

    /// <summary>Vanilla picks an item up the moment someone walks onto it.
    /// A drop the filter ignores has that turned off, and gets it back once the filter no longer ignores it.</summary>
    private static void Mute(ItemDrop d)
    {
        // Auto-pickup is switched off only if it was on, and back on only for drops in Muted.
        bool ignored = LootFilter.Ignored(d);
        if (ignored && d.m_autoPickup)
        {
            d.m_autoPickup = false;
            Muted.Add(d);
        }
        else if (!ignored && Muted.Remove(d))
        {
            d.m_autoPickup = true;
        }
    }

    /// <summary>
    /// Only Rare and VeryRare have a sound; any other group gives null.
    /// </summary>
    public static AudioClip Clip(LootFilter.Group g) => g switch
    {
        LootFilter.Group.VeryRare => RoClientAudio.Get(VeryRareSound),
        LootFilter.Group.Rare => RoClientAudio.Get(RareSound),
        _ => null,
    };

    public static void Play(LootFilter.Group g, Vector3 at)
        => RoClientAudio.Play(Clip(g), at, LootFilter.Volume);

    /// <summary>
    /// A null icon means the drop gets no pin.
    /// </summary>
    private static Sprite PinIcon(LootFilter.Group g) => g switch
    {
        LootFilter.Group.VeryRare => Ui.ModIcons.Item("loot_very_rare"),
        LootFilter.Group.Rare => Ui.ModIcons.Item("loot_rare"),
        _ => null,
    };

    private static void ClearPins(Minimap map)
    {
        // Without a minimap the pin objects can't be removed, but the dictionary is still emptied
        // so no stale entry stays.
        if (map && map.m_pins != null)
        {
            foreach (var p in Pins.Values)
            {
                map.DestroyPinMarker(p);
                map.m_pins.Remove(p);
            }
            // Makes the minimap redraw its pins without the removed ones.
            map.m_pinUpdateRequired = true;
        }
        Pins.Clear();
    }

    /// <summary>A change of filter changes every pin's icon, so instead of walking the kept drops the pins are thrown out and the world is walked again - the old pins are destroyed first or the map keeps them.</summary>
    private static void Scan(Minimap map)
    {
        if (_repin)
        {
            _repin = false;
            ClearPins(map);
        }
        foreach (ItemDrop item in ItemDrop.s_instances)
        {
            // Drops that already have a pin are skipped, so each drop gets at most one pin.
            if (!item || Pins.ContainsKey(item))
            {
                continue;
            }
            Sprite icon = PinIcon(LootFilter.Of(item));
            if (!icon)
            {
                continue;
            }
            // Type None with no name and m_save false, so the pin is never written to the saved
            // map data.
            var pin = new Minimap.PinData
            {
                m_name = "",
                m_type = Minimap.PinType.None,
                m_icon = icon,
                m_pos = item.transform.position,
                m_save = false,
            };
            map.m_pins.Add(pin);     // what UpdatePins walks, and what DestroyPinMarker takes the pin out of
            Pins[item] = pin;
            map.m_pinUpdateRequired = true;
        }

        Gone.Clear();
        foreach (var kv in Pins)
        {
            ItemDrop item = kv.Key;
            // A destroyed drop compares false even while it is still a key, and inactive drops
            // count as gone too.
            if (!item || !item.isActiveAndEnabled)
            {
                Gone.Add(item); // picked up, decayed or destroyed
                continue;
            }
            kv.Value.m_pos = item.transform.position; // the pin follows it
        }

        // Removal happens after the loop, so the Pins dictionary isn't changed while it is being
        // enumerated.
        foreach (ItemDrop item in Gone)
        {
            map.DestroyPinMarker(Pins[item]);
            map.m_pins.Remove(Pins[item]);
            Pins.Remove(item);
            map.m_pinUpdateRequired = true;
        }

        // Destroyed drops are dropped from Muted, so it doesn't grow over a session.
        Muted.RemoveWhere(d => !d);
    }

    /// <summary>Hands the game back what it was mid-way through: when this mod is turned off, the drops left on the ground would otherwise stay unpickable and stay marked.</summary>
    public static void Destroy()
    {
        // Unsubscribe first, so a filter change can't mute drops again once they have been handed
        // back.
        LootFilter.Changed -= Refilter;
        // _map is null after leaving a world; ClearPins then only empties the dictionary.
        ClearPins(_map);
        foreach (ItemDrop d in Muted)
        {
            // Only drops that still exist get their auto-pickup back.
            if (d) d.m_autoPickup = true;
        }
        Muted.Clear();
    }

    /// <summary>Every new drop is muted as the filter says, and a fresh rare drop that was not dropped by hand gets a landing sound.</summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
    public static class AppearPatch
    {
        private static void Postfix(ItemDrop __instance)
        {
            ZNetView nv = __instance.GetComponent<ZNetView>();
            // Skips prefabs and objects without a valid network view or a running ZNet, such as
            // the template instances made at load.
            if (!nv || !nv.IsValid() || !ZNet.instance)
            {
                return;
            }
            // Muted before the sound check, so hand drops and common drops follow the filter too.
            Mute(__instance);
            // Groups are compared by order; anything below Rare plays nothing.
            if (_handDrop || LootFilter.Of(__instance) < LootFilter.Group.Rare)
            {
                return;
            }
            long spawned = nv.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L);
            // Ticks are 100 ns, so dividing by 1e7 gives seconds: a 50,000,000-tick gap is 5 s,
            // which is more than 3, so the drop counts as reloaded. A spawn time of 0 counts as
            // fresh.
            if (spawned != 0 && (ZNet.instance.GetTime().Ticks - spawned) / 1e7 > FreshSeconds)
            {
                return; // a reload of an old drop, not a new one
            }
            // The group is stored on the component now; LootLanding plays it once the drop lands.
            __instance.gameObject.AddComponent<LootLanding>().Group = LootFilter.Of(__instance);
        }
    }

    /// <summary>A drop by hand is the player's own choice, so it gets no landing sound.</summary>
    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.DropItem))]
    public static class HandDropPatch
    {
        private static void Prefix() => _handDrop = true;

        /// <summary>
        /// Finalizer rather than Postfix, so the flag is cleared even when DropItem throws.
        /// </summary>
        private static void Finalizer() => _handDrop = false;
    }

    /// <summary>Rescans the drops at most once a second, and keeps the loot pins' type visible on the map.</summary>
    [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
    public static class PinPatch
    {
        private static void Postfix(Minimap __instance)
        {
            // Throttles the scan to once every ScanEvery seconds while the minimap keeps calling
            // UpdatePins.
            if (!__instance || __instance.m_pins == null || Time.time < _nextScan)
            {
                return;
            }
            _nextScan = Time.time + ScanEvery;
            // Kept so Destroy can remove the pins from the same map.
            _map = __instance;
            int noneType = (int)Minimap.PinType.None;
            if (__instance.m_visibleIconTypes != null && noneType < __instance.m_visibleIconTypes.Length)
            {
                // Loot pins use PinType.None, so that type's visible flag is forced on or the map
                // would hide them.
                __instance.m_visibleIconTypes[noneType] = true;
            }
            Scan(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    public static class LeaveWorldPatch
    {
        /// <summary>
        /// Leaving the world destroys the drops and map pins anyway; only the references are
        /// dropped here, and none of the drops get their auto-pickup back.
        /// </summary>
        private static void Prefix()
        {
            Pins.Clear();
            Muted.Clear();
            _map = null;
        }
    }
}

/// <summary>Waits for a drop to reach the ground, then plays its group's sound once and removes itself.</summary>
public class LootLanding : MonoBehaviour
{
    public LootFilter.Group Group;

    private float _until;

    private void Start()
    {
        // A drop that never touches static ground still says so after a while, so the script doesn't stay for good.
        _until = Time.time + 4f;
    }

    private void OnCollisionEnter(Collision c)
    {
        // Only a collider without a rigidbody counts as ground, so bumping another drop or a
        // creature doesn't play the sound.
        if (c.collider && !c.collider.attachedRigidbody)
        {
            Land();
        }
    }

    private void Update()
    {
        if (Time.time >= _until)
        {
            Land();
        }
    }

    private void Land()
    {
        // Both the collision and the timeout can call this; the enabled flag keeps the sound to a
        // single play.
        if (!enabled)
        {
            return;
        }
        enabled = false;
        LootMarks.Play(Group, transform.position);
        // Removes only this component, not the drop.
        Destroy(this);
    }
}
