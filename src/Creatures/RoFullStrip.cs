using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace RagnarokJobs.Creatures {
  /// Full Strip: the player loses his weapons, shield, chest armour and helm, and cannot put them back on
  /// while the effect lasts.
  public class SE_RoFullStrip : StatusEffect {
    public override void Setup(Character character) {
      base.Setup(character);
      var p = character as Player;
      // Only the owner of the player's network view unequips, so the gear comes off once and on
      // the right client.
      if (p == null || !p.m_nview.IsOwner()) return;
      // A null slot is skipped; an empty slot is nothing to take off.
      foreach (var gear in new[] { p.m_rightItem, p.m_leftItem, p.m_chestItem, p.m_helmetItem })
        if (gear != null) p.UnequipItem(gear);
      p.Message(MessageHud.MessageType.Center, "Full Strip! Your weapon, shield and armour are off");
    }

    /// Weapons, bows, torches, shields, chest armour and helms: what the status effect keeps off his body.
    public static bool Stripped(ItemDrop.ItemData item) {
      var t = item.m_shared.m_itemType;
      // TwoHandedWeaponLeft is listed alongside the other two-handed weapons so that every held
      // weapon kind is blocked.
      return t is ItemDrop.ItemData.ItemType.OneHandedWeapon or ItemDrop.ItemData.ItemType.Bow
        or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.Helmet or ItemDrop.ItemData.ItemType.Chest
        or ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.Torch
        or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
    }
  }

  [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
  public static class FullStripEquipPatch {
    static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) {
      // Only the local player is blocked; other humanoids and remote players equip normally.
      if (item == null || !(__instance is Player p) || p != Player.m_localPlayer) return true;
      if (!SE_RoFullStrip.Stripped(item)) return true;
      // The effect is found by its hashed name, so the name must match the registered status
      // effect.
      var se = p.GetSEMan()?.GetStatusEffect("RO_MobFullStrip".GetStableHashCode());
      if (!se) return true;
      // The remaining time is rounded up, so 0.2 s left shows as 1 s.
      p.Message(MessageHud.MessageType.Center, $"Stripped: {Mathf.CeilToInt(se.GetRemaningTime())} s before you can put it on");
      // Skipping the original with a false result reports the equip as failed.
      __result = false;
      return false;
    }
  }
}
