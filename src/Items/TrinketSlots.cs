/*
 * Extra trinket seat per player. A player's EquipItem and UnequipItem calls go first to TryEquip
 * and Unequip, and vanilla runs only when those decline the item. IsItemEquiped, weight,
 * durability drain, equip status effects and stat modifiers are added after vanilla's own pass,
 * each reading Second. Update, when run, reconciles the seat with the inventory and the primary
 * trinket. The SetupVisEquipment postfix writes the seat's prefab hash on the owner's ZDO, and the
 * VisEquipment postfix reads it on every client to swap the attached models.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RagnarokJobs.Items
{
    // A second trinket slot for players. The item is kept per player in a ConditionalWeakTable and
    // published on the player's ZDO for visuals. Harmony patches cover the equip, unequip, weight,
    // durability, status-effect and modifier paths. The slot stays off when PassiveTree's trinket
    // handling is present.
    public static class TrinketSlots
    {
        /// <summary>
        /// Holds the stable hash of the seat item's drop prefab name; 0 means nothing to show.
        /// </summary>
        public const string ZdoKey = "RO_Trinket2";

        // ---- the second slot, per player ---------------------------------

        private class Seat { public ItemDrop.ItemData Item; }
        /// <summary>
        /// Keyed weakly by Player, so an entry does not keep its player alive and needs no explicit
        /// removal.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, Seat> Seats = new ConditionalWeakTable<Player, Seat>();

        /// <summary>
        /// Null until On is first read; the type lookup then runs once and its answer holds for the
        /// rest of the run.
        /// </summary>
        private static bool? _on;
        public static bool On => _on ??= AccessTools.TypeByName("PassiveTree.Trinkets") == null;

        // ---- read API ----------------------------------------------------

        public static ItemDrop.ItemData Second(Player p) => p != null && Seats.TryGetValue(p, out Seat s) ? s.Item : null;

        /// <summary>
        /// Checks the primary trinket first, then the second seat, by drop prefab name.
        /// </summary>
        public static bool Wears(Player p, string prefab)
            => p != null && (Is(p.m_trinketItem, prefab) || Is(Second(p), prefab));

        private static bool Is(ItemDrop.ItemData item, string prefab) => item != null && item.m_dropPrefab && item.m_dropPrefab.name == prefab;
        private static bool IsTrinket(ItemDrop.ItemData item) => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket;

        // Two trinkets are the same kind when they share a display name; the two slots never hold one kind twice.
        private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b) => a != null && b != null && a.m_shared.m_name == b.m_shared.m_name;
        /// <summary>
        /// The seat's current item always fits; any other trinket fits unless it is the primary's
        /// kind. A null player tests only that the slot is on and the item is a trinket.
        /// </summary>
        public static bool FitsSecond(Player p, ItemDrop.ItemData item) => On && IsTrinket(item) && (p == null || item == Second(p) || !SameKind(p.m_trinketItem, item));

        // Set by a caller to send the next trinket equip to the second slot.
        internal static bool ForceSecond;

        // ---- equip mechanics (the vanilla body, pointed at the second slot) ----

        internal static bool TryEquip(Player p, ItemDrop.ItemData item, bool effects, out bool result)
        {
            // The flag is read and cleared before any early return, so it applies to this one
            // equip call only.
            result = false;
            bool forced = ForceSecond;
            ForceSecond = false;
            // Returning false hands the call to vanilla; returning true means handled here, with
            // result as EquipItem's answer.
            if (!On || !IsTrinket(item)) return false;
            ItemDrop.ItemData second = Second(p);
            // Equipping the seat's own item again succeeds without change.
            if (item == second) { result = true; return true; }
            if (item == p.m_trinketItem) return false;
            if (forced)
            {
                // A forced equip of the primary's kind is swallowed with result false instead of
                // reaching vanilla.
                if (SameKind(p.m_trinketItem, item)) return true;        // never two of a kind
            }
            else if (!SameKind(second, item))
            {
                // Unforced, an item of a new kind reaches the seat only when the primary holds
                // another kind and the seat is empty. Example: primary A, seat empty, equip B goes
                // to the seat; with primary empty, vanilla fills the primary. An item of the
                // seat's kind skips these checks and replaces the seat's item.
                if (p.m_trinketItem == null || SameKind(p.m_trinketItem, item)) return false;
                if (second != null) return false;         // occupied second slot: leave it to vanilla
            }
            // Returns true with result false so a refused item is not equipped into the primary by
            // vanilla instead.
            if (!CanEquip(p, item)) return true;                        // refused, but handled here
            // Clears the old item's equipped flag and plays its unequip effect before the seat is
            // overwritten.
            if (second != null) Unequip(p, second, effects);            // replace the current second
            SetSecond(p, item);
            item.m_equipped = true;
            if (p.m_visEquipment && p.m_visEquipment.m_isPlayer && FejdStartup.instance == null)
                item.m_shared.m_equipEffect.Create(p.transform.position + Vector3.up, p.transform.rotation, null, 1f, -1, p.GetZDOID());
            p.SetupEquipment();
            if (effects) p.TriggerEquipEffect(item);
            result = true;
            return true;
        }

        /// <summary>
        /// Creates the seat on first write; clearing stores null rather than removing the entry.
        /// </summary>
        private static void SetSecond(Player p, ItemDrop.ItemData item) => Seats.GetOrCreateValue(p).Item = item;

        /// <summary>
        /// Only the DLC and world-level refusals message the player; the other refusals fail
        /// silently.
        /// </summary>
        private static bool CanEquip(Player p, ItemDrop.ItemData item)
        {
            if (!p.m_inventory.ContainsItem(item) || p.InAttack() || p.InDodge()) return false;
            if (!p.IsDead() && p.IsSwimming() && !p.IsOnGround()) return false;
            if (item.m_shared.m_useDurability && item.m_durability <= 0f) return false;
            if (item.m_shared.m_dlc.Length > 0 && !DLCMan.instance.IsDLCInstalled(item.m_shared.m_dlc))
            { p.Message(MessageHud.MessageType.Center, "$msg_dlcrequired"); return false; }
            // World level 0 skips this check; otherwise an item below the game's world level is
            // refused.
            if (Game.m_worldLevel > 0 && item.m_worldLevel < Game.m_worldLevel)
            { p.Message(MessageHud.MessageType.Center, "$msg_ng_item_too_low"); return false; }
            return true;
        }

        /// <summary>
        /// Acts only on the seat's own item; false for any other item lets the UnequipItem prefix
        /// fall through to vanilla.
        /// </summary>
        internal static bool Unequip(Player p, ItemDrop.ItemData item, bool effects)
        {
            if (item == null || item != Second(p)) return false;
            SetSecond(p, null);
            item.m_equipped = false;
            p.SetupEquipment();
            item.m_shared.m_unequipEffect.Create(p.transform.position, Quaternion.identity, null, 1f, -1, p.GetZDOID());
            // The unequip effect above plays whatever the flag says; only TriggerEquipEffect
            // depends on it.
            if (effects) p.TriggerEquipEffect(item);
            return true;
        }

        // ---- upkeep ------------------------------------------------------
        // Clears the second slot when its item has left the inventory or became the primary trinket.
        // While the slot is empty, every 30 frames it adopts another equipped trinket of a different kind.
        public static void Update(Player p)
        {
            if (p == null || !On) return;
            ItemDrop.ItemData spare = Second(p);
            if (spare != null)
            {
                // When the item has become the primary, its equipped flag is left on because the
                // primary still wears it.
                if (!p.m_inventory.ContainsItem(spare) || spare == p.m_trinketItem)
                {
                    SetSecond(p, null);
                    if (spare != p.m_trinketItem) spare.m_equipped = false;
                    p.SetupEquipment();
                }
                // A filled seat ends the call, so adoption runs only while the seat is empty.
                return;
            }
            // Adoption needs a primary trinket and runs only on frames whose count is a multiple
            // of 30, e.g. frame 90 but not 91.
            if (p.m_trinketItem == null || Time.frameCount % 30 != 0) return;
            // Takes the first other equipped trinket of a different kind in inventory order;
            // same-kind trinkets met before it lose their equipped flag.
            foreach (ItemDrop.ItemData item in p.m_inventory.GetAllItems())
                if (item.m_equipped && item != p.m_trinketItem && IsTrinket(item))
                {
                    if (SameKind(item, p.m_trinketItem)) item.m_equipped = false;      // one kind per slot
                    else { SetSecond(p, item); p.SetupEquipment(); return; }
                }
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    public static class SecondTrinketEquipPatch
    {
        /// <summary>
        /// Vanilla is skipped only when TryEquip claims the item, and __result then carries its
        /// answer.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            if (!(__instance is Player p) || item == null) return true;
            if (!TrinketSlots.TryEquip(p, item, triggerEquipEffects, out bool done)) return true;
            __result = done;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
    public static class SecondTrinketUnequipPatch
    {
        /// <summary>
        /// Skips vanilla only when the item was the seat's and has just been cleared.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects)
            => !(__instance is Player p && TrinketSlots.Unequip(p, item, triggerEquipEffects));
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipAllItems))]
    public static class SecondTrinketUnequipAllPatch
    {
        /// <summary>
        /// With an empty seat Unequip gets null and returns false, so nothing changes; no equip
        /// effect is triggered.
        /// </summary>
        private static void Postfix(Humanoid __instance)
        { if (__instance is Player p) TrinketSlots.Unequip(p, TrinketSlots.Second(p), false); }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsItemEquiped))]
    public static class SecondTrinketIsEquippedPatch
    {
        /// <summary>
        /// Only turns false into true, keeping vanilla's answer for its own slots.
        /// </summary>
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        { if (!__result && item != null && __instance is Player p && item == TrinketSlots.Second(p)) __result = true; }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetEquipmentWeight))]
    public static class SecondTrinketWeightPatch
    {
        private static void Postfix(Humanoid __instance, ref float __result)
        {
            ItemDrop.ItemData item = __instance is Player p ? TrinketSlots.Second(p) : null;
            if (item != null) __result += item.m_shared.m_weight;
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipment))]
    public static class SecondTrinketDurabilityPatch
    {
        /// <summary>
        /// Drains the seat item with the same dt vanilla uses for its slots.
        /// </summary>
        private static void Postfix(Humanoid __instance, float dt)
        {
            ItemDrop.ItemData item = __instance is Player p ? TrinketSlots.Second(p) : null;
            if (item != null && item.m_shared.m_useDurability) __instance.DrainEquipedItemDurability(item, dt);
        }
    }

    // Keeps the second trinket's equip status effect applied alongside the vanilla ones.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
    public static class SecondTrinketStatusEffectPatch
    {
        /// <summary>
        /// The seat's effect is taken out of the tracked list before vanilla updates it and passed
        /// to the postfix through __state.
        /// </summary>
        private static void Prefix(Humanoid __instance, out StatusEffect __state)
        {
            ItemDrop.ItemData item = __instance is Player p ? TrinketSlots.Second(p) : null;
            __state = item != null ? item.m_shared.m_equipStatusEffect : null;
            if (__state != null) __instance.m_equipmentStatusEffects.Remove(__state);
        }

        private static void Postfix(Humanoid __instance, StatusEffect __state)
        {
            if (__state == null) return;
            // Added only if no effect with that name hash is active, then put back in the tracked
            // list.
            if (!__instance.m_seman.HaveStatusEffect(__state.NameHash()))
                __instance.m_seman.AddStatusEffect(__state);
            __instance.m_equipmentStatusEffects.Add(__state);
        }
    }

    // Adds the second trinket's stat modifiers on top of the values UpdateModifiers just computed.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateModifiers))]
    public static class SecondTrinketModifiersPatch
    {
        private static void Postfix(Player __instance)
        {
            ItemDrop.ItemData item = TrinketSlots.Second(__instance);
            var fields = Player.s_equipmentModifierSourceFields;
            if (item == null || fields == null) return;
            // Field f is read from the seat item's shared data and added to value f; the loop
            // stops at the shorter array, and each field must hold a float for the cast.
            for (int f = 0; f < __instance.m_equipmentModifierValues.Length && f < fields.Length; f++)
                __instance.m_equipmentModifierValues[f] += (float)fields[f].GetValue(item.m_shared);
        }
    }

    // The owner publishes the second trinket's prefab hash on its ZDO so every client can show it.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    public static class SecondTrinketZdoPatch
    {
        private static void Postfix(Humanoid __instance, bool isRagdoll)
        {
            // Ragdolls and non-players are skipped, and nothing is published while the slot is
            // off.
            if (isRagdoll || !(__instance is Player p) || !TrinketSlots.On) return;
            ZDO zdo = p.m_nview ? p.m_nview.GetZDO() : null;
            // Only the owner writes, and only when the hash differs from the stored one.
            if (zdo == null || !p.m_nview.IsOwner()) return;
            ItemDrop.ItemData item = TrinketSlots.Second(p);
            // An empty seat or an item without a drop prefab publishes 0.
            int hash = item != null && item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0;
            if (zdo.GetInt(TrinketSlots.ZdoKey, 0) != hash) zdo.Set(TrinketSlots.ZdoKey, hash);
        }
    }

    [HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateEquipmentVisuals))]
    public static class SecondTrinketVisPatch
    {
        // The previously attached instances are removed before a different trinket is attached.
        private class Worn { public int Hash; public List<GameObject> Instances; }
        /// <summary>
        /// Per VisEquipment, remembers the hash now shown and the objects attached for it.
        /// </summary>
        private static readonly ConditionalWeakTable<VisEquipment, Worn> State = new ConditionalWeakTable<VisEquipment, Worn>();

        private static void Postfix(VisEquipment __instance)
        {
            if (!__instance.m_isPlayer || __instance.m_isArmorStand || !__instance.m_nview) return;
            ZDO zdo = __instance.m_nview.GetZDO();
            // With the slot off every player reads as 0, which removes anything still attached.
            int hash = zdo != null && TrinketSlots.On ? zdo.GetInt(TrinketSlots.ZdoKey, 0) : 0;
            Worn worn = State.GetOrCreateValue(__instance);
            // A new Worn starts at hash 0, so a player with an empty seat attaches and destroys
            // nothing.
            if (worn.Hash == hash) return;
            if (worn.Instances != null)
            {
                foreach (GameObject inst in worn.Instances)
                    if (inst)
                    {
                        // Taken out of the LOD group before destruction so the group keeps no
                        // destroyed renderers.
                        if (__instance.m_lodGroup) Utils.RemoveFromLodgroup(__instance.m_lodGroup, inst);
                        Object.Destroy(inst);
                    }
                worn.Instances = null;
            }
            worn.Hash = hash;
            // The returned instances are kept so the next hash change can remove them.
            if (hash != 0) worn.Instances = __instance.AttachArmor(hash, -1, 0);
        }
    }
}
