/*
 * Crafting output from smelters, fermenters, beehives, sap collectors and cooking stations goes
 * into nearby player-placed chests. Chests is a set of every container seen: the first Gather
 * scans the scene for it once, and the Awake patch adds containers that wake later. Gather turns
 * that set into Candidates, the usable chests in range sorted nearest first. Store, Count and Take
 * all read that last gathered list. When Store returns 0, a patch lets the game's own output step
 * run. Cooking stations with auto-cook on also pull raw food back from the chests.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Patches
{
  // Stations put their output into nearby chests, onto matching stacks first,
  // and what does not fit comes out at the station as before.
  public static class AutoStore
  {
    // Every chest, found once, then tracked as more of them wake.
    private static readonly HashSet<Container> Chests = new HashSet<Container>();
    /// <summary>
    /// Each Gather overwrites this list. Store, Count, Take, Found and the cooking loader all read
    /// it, so they see whatever location was gathered last.
    /// </summary>
    private static readonly List<(Container container, float distance)> Candidates = new List<(Container, float)>();
    /// <summary>
    /// Set on the first Gather so the scene-wide scan happens only once.
    /// </summary>
    private static bool _seeded;

    private static bool On => ModConfig.AutoStoreProduce.Value;

    // How much of the amount went into nearby chests.
    public static int Store(Vector3 at, GameObject prefab, int amount, bool allOrNothing = false)
    {
      ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
      // A result of 0 is the callers' signal to fall back to the normal drop.
      if (!On || drop == null || amount <= 0) return 0;

      ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
      Gather(at);
      if (Candidates.Count == 0) return 0;

      if (allOrNothing)
      {
        int room = 0;
        // All-or-nothing adds up room in every candidate first: asking for 5 with rooms of 3 and 1
        // gives 4, so nothing is stored.
        foreach (var (container, _) in Candidates) room += Room(container.GetInventory(), shared);
        if (room < amount) return 0;
      }

      int left = amount;
      // The first pass visits only chests that already hold the item, the second pass any chest.
      // For 30 items, with chest A holding the item and having room for 20 and chest B empty, A
      // takes 20 and B takes 10.
      for (int pass = 0; pass < 2 && left > 0; pass++)
      {
        foreach (var (container, _) in Candidates)
        {
          Inventory inv = container.GetInventory();
          if (pass == 0 && !inv.HaveItem(shared.m_name)) continue;

          int put = Mathf.Min(left, Room(inv, shared));
          if (put <= 0) continue;

          ZNetView nview = container.m_nview;
          // Ownership is claimed before the inventory is written, so this peer's change is the one
          // that is kept.
          if (!nview.IsOwner()) nview.ClaimOwnership();

          // A fresh copy with the world level and full durability.
          ItemDrop.ItemData data = drop.m_itemData.Clone();
          data.m_dropPrefab = prefab;
          data.m_stack = put;
          data.m_worldLevel = (byte)Game.m_worldLevel;
          data.m_durability = data.GetMaxDurability();
          // A failed add leaves left unchanged and moves on to the next chest.
          if (!inv.AddItem(data)) continue;

          left -= put;
          if (left == 0) break;
        }
      }

      // Without all-or-nothing this can be a partial amount, and callers drop the rest.
      return amount - left;
    }

    // Stock across every gathered chest counted together.
    internal static int Count(string name)
    {
      int total = 0;
      foreach ((Container c, float _) in Candidates) total += c.GetInventory().CountItems(name);
      return total;
    }

    // Takes from the gathered chests, nearest first.
    internal static bool Take(string name, int amount)
    {
      // If the total stock is short, it returns false without removing anything. Otherwise it
      // removes from the nearest chest first.
      if (Count(name) < amount) return false;

      int left = amount;
      foreach ((Container c, float _) in Candidates)
      {
        Inventory inv = c.GetInventory();
        int removed = Mathf.Min(left, inv.CountItems(name));
        if (removed <= 0) continue;

        if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
        inv.RemoveItem(name, removed);
        left -= removed;
        if (left == 0) break;
      }

      return left == 0;
    }

    // Free space on matching stacks plus empty slots.
    private static int Room(Inventory inv, ItemDrop.ItemData.SharedData shared)
    {
      // Cap 50, one stack of 30 and two empty slots give 20 + 2 × 50 = 120. Each slot counts as at
      // least 1 even when the max stack size is 0.
      return inv.FindFreeStackSpace(shared.m_name, Game.m_worldLevel) + inv.GetEmptySlots() * Mathf.Max(1, shared.m_maxStackSize);
    }

    // The last gathered chests, nearest first
    internal static List<(Container container, float distance)> Found => Candidates;

    internal static void Gather(Vector3 at)
    {
      Gather(at, ModConfig.AutoStoreRange.Value);
    }

    internal static void Gather(Vector3 at, float range)
    {
      if (!_seeded)
      {
        _seeded = true;
        // This picks up containers already in the scene, and TrackPatch adds the ones that wake
        // later.
        foreach (Container c in UnityEngine.Object.FindObjectsOfType<Container>()) Chests.Add(c);
      }

      Candidates.Clear();
      // Destroyed containers fail Unity's null check and are dropped from the set.
      Chests.RemoveWhere(delegate(Container c) { return !c; });

      // With no local player, ID 0 is passed to the access check.
      long player = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerID() : 0L;

      foreach (Container c in Chests)
      {
        float d = Vector3.Distance(c.transform.position, at);
        if (d > range || !Usable(c, player)) continue;
        Candidates.Add((c, d));
      }

      // Sorting by ascending distance gives nearest-first order for every consumer.
      Candidates.Sort(delegate((Container container, float distance) a, (Container container, float distance) b) { return a.distance.CompareTo(b.distance); });
    }

    private static bool Usable(Container c, long player)
    {
      ZNetView nview = c.m_nview;
      if (!nview || !nview.IsValid() || c.GetInventory() == null) return false;

      Piece piece = c.GetComponent<Piece>();
      // Only player-placed pieces qualify, and none parented under a Ship or Vagon.
      if (!piece || !piece.IsPlacedByPlayer()) return false;
      if (c.GetComponentInParent<Ship>() || c.GetComponentInParent<Vagon>()) return false;
      if (!c.CheckAccess(player)) return false;

      // A chest that another peer owns must not be in use.
      return nview.IsOwner() || !c.IsInUse();
    }

    // Chests that wake later are tracked too
    [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
    public static class TrackPatch
    {
      private static void Postfix(Container __instance) => Chests.Add(__instance);
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.QueueProcessed))]
    public static class SmelterQueuePatch
    {
      private static bool Prefix(Smelter __instance, string ore)
      {
        ItemDrop bar = __instance.GetItemConversion(ore)?.m_to;
        // One bar stored replaces queuing it: the produce effect plays and the original method is
        // skipped.
        if (!On || !bar || Store(__instance.m_outputPoint.position, bar.gameObject, 1) == 0) return true;

        __instance.m_produceEffects.Create(__instance.transform.position, __instance.transform.rotation);
        return false;
      }
    }

    [HarmonyPatch(typeof(Smelter), nameof(Smelter.Spawn))]
    public static class SmelterSpawnPatch
    {
      private static bool Prefix(Smelter __instance, string ore, ref int stack)
      {
        ItemDrop bar = __instance.GetItemConversion(ore)?.m_to;
        if (!On || !bar) return true;

        // The original spawns only the remainder: for a stack of 5 with 3 stored, it spawns 2.
        stack -= Store(__instance.m_outputPoint.position, bar.gameObject, stack);
        return stack > 0;
      }
    }

    [HarmonyPatch(typeof(Fermenter), nameof(Fermenter.SlowUpdate))]
    public static class FermenterPatch
    {
      private static void Postfix(Fermenter __instance)
      {
        if (!On || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;
        // Only a Ready barrel is emptied, and only if its whole yield fits.
        if (__instance.GetStatus() != Fermenter.Status.Ready) return;

        Fermenter.ItemConversion c = __instance.GetItemConversion(__instance.GetContent());
        if (c == null || !c.m_to) return;

        // All of it goes into chests, or it stays in the barrel
        if (Store(__instance.m_outputPoint.position, c.m_to.gameObject, c.m_producedItems, allOrNothing: true) == 0) return;

        __instance.m_tapEffects.Create(__instance.transform.position, __instance.transform.rotation);
        ZDO zdo = __instance.m_nview.GetZDO();
        // Clearing content, start time and the cheated flag in the ZDO empties the barrel for
        // every peer.
        zdo.Set(ZDOVars.s_content, "");
        zdo.Set(ZDOVars.s_startTime, 0);
        zdo.Set(ZDOVars.s_cheatedQueued, false);
      }
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.IncreseLevel))]
    public static class BeehivePatch
    {
      private static void Postfix(Beehive __instance)
      {
        if (!On || !__instance.m_nview.IsOwner()) return;
        int level = __instance.GetHoneyLevel();
        // Level 4 with a scaled drop of 1 gives 4 honey. The hive is reset only if all 4 are
        // stored.
        int amount = level * Game.instance.ScaleDrops(__instance.m_honeyItem.m_itemData, 1);
        if (level > 0 && Store(__instance.m_spawnPoint.position, __instance.m_honeyItem.gameObject, amount, allOrNothing: true) > 0)
          __instance.ResetLevel();
      }
    }

    [HarmonyPatch(typeof(SapCollector), nameof(SapCollector.IncreseLevel))]
    public static class SapCollectorPatch
    {
      private static void Postfix(SapCollector __instance)
      {
        if (!On || !__instance.m_nview.IsOwner()) return;
        int level = __instance.GetLevel();
        int amount = level * Game.instance.ScaleDrops(__instance.m_spawnItem.m_itemData, 1);
        if (level <= 0 || Store(__instance.m_spawnPoint.position, __instance.m_spawnItem.gameObject, amount, allOrNothing: true) == 0) return;

        __instance.ResetLevel();
        // The RPC sends the reset to every peer so they refresh the collector's effects.
        __instance.m_nview.InvokeRPC(ZNetView.Everybody, nameof(SapCollector.RPC_UpdateEffects));
      }
    }

    // Done food goes into chests, and with auto-cook on, raw food comes back
    // in from them.
    [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
    public static class CookingPatch
    {
      private static void Postfix(CookingStation __instance)
      {
        if (!On || !__instance.m_nview.IsValid() || !__instance.m_nview.IsOwner()) return;

        for (int slot = 0; slot < __instance.m_slots.Length; slot++)
        {
          __instance.GetSlot(slot, out string item, out _, out _, out _);
          // Empty slots hold an empty string. Only done items are moved.
          if (item == "" || !__instance.IsItemDone(item)) continue;

          // What does not fit stays on the station
          if (Store(__instance.m_slots[slot].position, ObjectDB.instance.GetItemPrefab(item), 1) == 0) continue;

          // The slot is cleared locally, and the visual change is sent to every peer.
          __instance.SetSlot(slot, "", 0f, CookingStation.Status.NotDone, false, 0L);
          __instance.m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", slot, "");
        }

        // Loading after unloading lets the slots that were just freed take new raw food.
        if (AutoCook.IsOn(__instance)) Load(__instance);
      }

      private static void Load(CookingStation station)
      {
        // Only over a lit fire, or with fuel in
        if (!(station.m_requireFire && station.IsFireLit() || station.m_useFuel && station.GetFuel() > 0f)) return;
        // Nothing is gathered when no slot is free.
        if (station.GetFreeSlot() < 0) return;

        AutoStore.Gather(station.transform.position);
        // Each round moves one raw unit onto the station, until slots run out or no conversion
        // qualifies.
        while (station.GetFreeSlot() >= 0 && TakeRaw(station, out string prefab, out bool cheated))
          station.RPC_AddItem(0L, prefab, cheated);
      }

      // The add takes one unit of `from`, the done dish comes back as `to`
      private static bool TakeRaw(CookingStation station, out string prefab, out bool cheated)
      {
        foreach (CookingStation.ItemConversion c in station.m_conversion)
        {
          if (!c.m_from || !c.m_to) continue;

          AutoCook.Rule rule = AutoCook.RuleOf(station, c.m_from.gameObject.name);
          if (!rule.On) continue;

          string food = c.m_from.m_itemData.m_shared.m_name;
          // With Keep 5 and 6 in stock, one unit is taken and the next check stops at 5. Stop caps
          // the cooked result instead.
          if (AutoStore.Count(food) <= rule.Keep) continue;
          if (rule.Stop > 0 && AutoStore.Count(c.m_to.m_itemData.m_shared.m_name) >= rule.Stop) continue;

          foreach (var (container, _) in AutoStore.Candidates)
          {
            Inventory inv = container.GetInventory();
            ItemDrop.ItemData item = inv.GetItem(food);
            if (item == null) continue;

            if (!container.m_nview.IsOwner()) container.m_nview.ClaimOwnership();
            // The cheated flag is read before removal, because the item may be gone afterwards.
            cheated = item.m_cheated;
            if (!inv.RemoveItem(item, 1)) continue;

            prefab = c.m_from.gameObject.name;
            return true;
          }
        }

        // Both out values are set on failure too, as C# requires.
        prefab = null;
        cheated = false;
        return false;
      }
    }
  }
}
