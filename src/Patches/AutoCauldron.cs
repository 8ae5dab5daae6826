/*
 * Cauldrons with auto-cook switched on brew by themselves from a CheckFire postfix that runs only
 * on the owning peer. Each call adds one to a per-station counter, and every tenth call checks
 * fire and roof. If those pass, it gathers nearby chests through AutoStore, and from the recipe
 * after the last one made it brews the first whose rule and chest stock allow it. Make stores the
 * whole product before it takes any ingredient, so a full set of chests uses up nothing. Separate
 * patches open the auto-cook window on a held key and add a status line to the hover text.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Patches
{
  // A cauldron set to auto-cook brews its enabled recipes from the materials
  // in nearby chests.
  public static class AutoCauldron
  {
    /// <summary>
    /// A station counts as a cauldron by its name token alone, so any station sharing that token
    /// matches.
    /// </summary>
    private const string Name = "$piece_cauldron";
    /// <summary>
    /// Counts CheckFire calls, not measured time.
    /// </summary>
    private const float Seconds = 10f;

    /// <summary>
    /// Both are keyed by station instance: ticks since the last attempt and the recipe index to
    /// start from next.
    /// </summary>
    private static readonly Dictionary<CraftingStation, float> Elapsed = new Dictionary<CraftingStation, float>();
    private static readonly Dictionary<CraftingStation, int> Turn = new Dictionary<CraftingStation, int>();
    /// <summary>
    /// Every Recipes call clears and refills this one list, so a list returned earlier changes
    /// under its holder.
    /// </summary>
    private static readonly List<Recipe> Found = new List<Recipe>();

    // ---------------------------------------------------------------- the rules
    public static bool Is(CraftingStation station) => station && station.m_name == Name;

    // Fire and roof, as far as the station itself asks for them
    public static bool Ready(CraftingStation station)
    {
      if (station.m_craftRequireFire && !station.m_haveFire) return false;

      if (station.m_craftRequireRoof)
      {
        Cover.GetCoverForPoint(station.m_roofCheckPoint.position, out float cover, out bool hasRoof);
        // A roof needs both a hit above the check point and at least 0.7 cover.
        if (!hasRoof || cover < 0.7f) return false;
      }

      return true;
    }

    public static List<Recipe> Recipes(CraftingStation station)
    {
      Found.Clear();
      if (!ObjectDB.instance) return Found;

      // Recipes that need a higher station level at quality 1 than this cauldron has are skipped.
      int level = station.GetLevel(true);
      foreach (Recipe r in ObjectDB.instance.m_recipes)
      {
        if (!r || !r.m_enabled || !r.m_item) continue;
        // Batches and Make take every requirement, so any-one-ingredient recipes and recipes with
        // no resources are left out.
        if (r.m_requireOnlyOneIngredient || r.m_resources.Length == 0) continue;
        if (!r.m_craftingStation || r.m_craftingStation.m_name != station.m_name) continue;
        if (r.GetRequiredStationLevel(1) > level) continue;
        Found.Add(r);
      }

      return Found;
    }

    public static string KeyOf(Recipe r) => r.m_item.gameObject.name;

    // How many times over the materials in nearby chests cover the recipe,
    // the keep floor set aside
    public static int Batches(Recipe r, int keep = 0)
    {
      // The result is the minimum over requirements of (stock minus keep, floored at 0) divided by
      // the amount, using integer division. For 2 meat and 1 honey, with 7 meat, 3 honey and keep
      // 1: 6/2 = 3, 2/1 = 2, giving 2. Count reads the last gathered chests, so Gather must run
      // first. With no counted requirement the result is 0.
      int batches = int.MaxValue;
      foreach (Piece.Requirement req in r.m_resources)
      {
        int amount = req.GetAmount(1);
        if (req.m_resItem && amount > 0)
          batches = Mathf.Min(batches, Mathf.Max(0, AutoStore.Count(req.m_resItem.m_itemData.m_shared.m_name) - keep) / amount);
      }

      return batches == int.MaxValue ? 0 : batches;
    }

    // ---------------------------------------------------------------- the brewing
    // Each CheckFire counts a second; every ten, the cauldron makes one recipe.
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.CheckFire))]
    public static class TickPatch
    {
      private static void Postfix(CraftingStation __instance)
      {
        ZNetView nview = __instance.m_nview;
        // Only the owner ticks, so one peer brews each cauldron.
        if (!Is(__instance) || !nview || !nview.IsValid() || !nview.IsOwner() || !AutoCook.IsOn(nview)) return;
        Tick(__instance);
      }
    }

    private static void Tick(CraftingStation station)
    {
      if (!Elapsed.TryGetValue(station, out float seconds)) seconds = 0f;
      seconds += 1f;
      // The counter resets at ten even if Ready fails below, so an unlit cauldron tries again ten
      // ticks later.
      if (seconds < Seconds) { Elapsed[station] = seconds; return; }
      Elapsed[station] = 0f;
      if (!Ready(station)) return;

      Dictionary<string, AutoCook.Rule> rules = new Dictionary<string, AutoCook.Rule>(AutoCook.Rules(station.m_nview));
      List<Recipe> recipes = Recipes(station);
      if (recipes.Count == 0) return;
      // Count, Take and Store all read the list this call fills, so it has to come before the rule
      // checks.
      AutoStore.Gather(station.transform.position);
      if (!Turn.TryGetValue(station, out int start)) start = 0;

      for (int i = 0; i < recipes.Count; i++)
      {
        // Round robin: with 4 recipes and Turn at 3, the order is 3, 0, 1, 2. Turn can be stored
        // as Count, and the modulo wraps it. At most one recipe is brewed per attempt.
        int at = (start + i) % recipes.Count;
        Recipe r = recipes[at];
        if (!rules.TryGetValue(KeyOf(r), out AutoCook.Rule rule) || !rule.On) continue;
        // A Stop of 0 means no cap. Otherwise brewing pauses once the product stock reaches Stop.
        if (rule.Stop > 0 && AutoStore.Count(r.m_item.m_itemData.m_shared.m_name) >= rule.Stop) continue;
        if (Batches(r, rule.Keep) < 1) continue;

        if (Make(station, r))
        {
          Turn[station] = at + 1;
          return;
        }
      }
    }

    // All of the product fits into chests, or nothing is made.
    private static bool Make(CraftingStation station, Recipe r)
    {
      int amount = Mathf.Max(1, r.m_amount);
      // The all-or-nothing store runs first, so ingredients are removed only once the whole
      // product is in chests.
      if (AutoStore.Store(station.transform.position, r.m_item.gameObject, amount, allOrNothing: true) == 0) return false;

      foreach (Piece.Requirement req in r.m_resources)
      {
        if (req.m_resItem && req.GetAmount(1) > 0)
          AutoStore.Take(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(1));
      }

      station.m_craftItemDoneEffects.Create(station.transform.position, Quaternion.identity);
      return true;
    }

    // ------------------------------------------------------------ and the panel
    // With the key held, using the cauldron opens the auto-cook window instead.
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.Interact))]
    public static class OpenPatch
    {
      private static bool Prefix(CraftingStation __instance, Humanoid user, bool repeat, ref bool __result)
      {
        // Repeated interaction from holding the use key goes to the normal crafting path.
        if (repeat || !AutoCook.Enabled || !Is(__instance)) return true;
        if (!(user is Player player) || player != Player.m_localPlayer || !AutoCook.Held()) return true;

        AutoCookWindow.Open(__instance);
        __result = true;
        return false;
      }
    }

    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.GetHoverText))]
    public static class HoverPatch
    {
      private static void Postfix(CraftingStation __instance, ref string __result)
      {
        if (!AutoCook.Enabled || !Is(__instance) || !__instance.m_nview || !__instance.m_nview.IsValid()) return;
        // The auto-cook line is localized before it is appended to the existing hover text.
        __result += Localization.instance.Localize(AutoCook.HoverLine(__instance.m_nview));
      }
    }
  }
}
