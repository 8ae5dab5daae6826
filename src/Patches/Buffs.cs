using System.Collections.Generic;
using HarmonyLib;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Patches
{
    // Smith tick, weapon aura publishing and level publishing for the local player.
    [HarmonyPatch(typeof(Player), "Update")]
    public static class BlacksmithTickPatch
    { static float _next, _nextAura;
      static void Postfix(Player __instance)
      {
          if (__instance != Player.m_localPlayer) return;
          Blacksmith.Tick(__instance, Time.deltaTime);
          // The aura is published at most every 0.25 s, and the levels at most once per second.
          if (Time.time >= _nextAura) { _nextAura = Time.time + 0.25f; SkillSystem.WeaponAuras.Publish(__instance); }
          // Both timers are static, so they are shared by all Player instances. Only the local
          // player ever advances them.
          if (Time.time < _next) return; _next = Time.time + 1f;
          Blacksmith.PublishLevels(__instance);
      }
    }

    // Over Thrust, the Blacksmith's hilt, Weapon Perfection and forging on the local player's weapon hits.
    // Low priority so other postfixes have run first.
    [HarmonyPatch(typeof(Attack), "ModifyDamage")]
    public static class BlacksmithDamagePatch
    {
        [HarmonyPriority(200)]
        static void Postfix(Attack __instance, HitData hitData)
        {
            Player p = Player.m_localPlayer;
            if (!p || __instance.m_character != p || __instance.m_weapon == null) return;
            // Skill hits that carry their own spell damage, and staves, are left as they are.
            SkillHit tag = SkillAttacks.GetTag(__instance);
            if (tag != null && tag.SpellDamage.HasValue) return;
            if (Forging.IsStaff(__instance.m_weapon)) return;

            // Order matters here. Over Thrust scales physical damage first, then the flat bonuses
            // are added, and Weapon Perfection's 1.05 multiplier also applies to its own +5 and
            // the hilt's +4.
            int overThrust = AcolyteBuffs.Level(p, "over_thrust");
            if (overThrust > 0) Physical(ref hitData.m_damage, 1f + Blacksmith.OverThrustDamage(overThrust));
            if (Blacksmith.IsBlacksmith(p) && Blacksmith.HasHilt(p)) AcolyteBuff.AddFlat(ref hitData.m_damage, 4f);
            if (Buffs.IsActive("weapon_perfection")) { AcolyteBuff.AddFlat(ref hitData.m_damage, 5f); Physical(ref hitData.m_damage, 1.05f); }

            // Forged weapons convert their damage after the bonuses.
            Forging.Convert(__instance.m_weapon, ref hitData.m_damage);
            // A fire-forged hit with no status effect of its own carries the instant-fire marker, resolved on receipt.
            if (hitData.m_statusEffectHash == 0 && Forging.GetElement(__instance.m_weapon) == Forging.Element.Fire && hitData.m_damage.m_fire > 0f)
                hitData.m_statusEffectHash = Forging.InstantFireMarker;
        }
        /// <summary>
        /// Only blunt, slash and pierce are scaled. Elemental damage is left alone.
        /// </summary>
        static void Physical(ref HitData.DamageTypes d, float m) { d.m_blunt *= m; d.m_slash *= m; d.m_pierce *= m; }
    }

    // Maximize Power: the local player's skill rolls take the Blacksmith's best roll.
    [HarmonyPatch(typeof(Skills), "GetRandomSkillFactor")]
    public static class MaximizePowerPatch
    {
        static void Postfix(Skills __instance, Skills.SkillType skillType, ref float __result)
        {
            // This replaces the random roll outright instead of adjusting it.
            if (__instance.m_player == null || __instance.m_player != Player.m_localPlayer || !Buffs.IsActive("maximize_power")) return;
            __result = Blacksmith.BestRoll(__instance, skillType);
        }
    }

    // Skin Tempering: flat resistance against fire and physical damage, read from the defender's own skill.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class SkinTemperingPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || !(__instance is Player p) || p != Player.m_localPlayer || !Blacksmith.IsBlacksmith(p)) return;
            int level = SkillData.EffectiveLevel(p, "skin_tempering");
            if (level <= 0) return;
            // Example: if SkinFire returns 0.2, a hit of 50 fire becomes 40.
            hit.m_damage.m_fire *= 1f - Blacksmith.SkinFire(level);
            float physical = 1f - Blacksmith.SkinPhysical(level);
            hit.m_damage.m_blunt *= physical; hit.m_damage.m_slash *= physical; hit.m_damage.m_pierce *= physical;
        }
    }
    // A held forged weapon raises max health, stamina and eitr by its Power.
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    public static class ForgedMaxStatsPatch
    {
        [HarmonyPriority(200)]
        static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (__instance != Player.m_localPlayer) return;
            var w = __instance.GetCurrentWeapon();
            // These are multipliers on the food totals. A Power of 0.1 turns 100 hp into 110.
            hp *= 1f + Forging.PowerOf(w, Forging.Power.Hp);
            stamina *= 1f + Forging.PowerOf(w, Forging.Power.Stamina);
            eitr *= 1f + Forging.PowerOf(w, Forging.Power.Eitr);
        }
    }
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    public static class ForgingTooltipPatch
    { static void Postfix(ItemDrop.ItemData item, ref string __result) { string s = Forging.Tooltip(item); if (s != null) __result += "\n" + s; } }

    // Players register the weapon-repair RPC and get a weapon aura.
    [HarmonyPatch(typeof(Character), "Awake")]
    public static class BlacksmithAwakePatch
    {
        static void Postfix(Character __instance)
        {
            if (!(__instance is Player pl) || !pl.m_nview || pl.m_nview.GetZDO() == null) return;
            // This is registered on every player's view, not only the local one, so the RPC can be
            // received on any client.
            pl.m_nview.Register("RO_WeaponRepair", (long sender) => Blacksmith.RPC_Repair(pl, sender));
            if (!pl.GetComponent<SkillSystem.WeaponAura>()) pl.gameObject.AddComponent<SkillSystem.WeaponAura>();
        }
    }
    // Tempering: the owner stores the Tempering level of whoever adds ore on the smelter's ZDO; a bar it
    // produces may then be queued a second time.
    [HarmonyPatch(typeof(Smelter), "RPC_AddOre")]
    public static class TemperingAddOrePatch
    {
        static void Prefix(Smelter __instance, long sender)
        {
            // Only the owner writes to the ZDO. The level comes from whoever added the ore last,
            // which overwrites the previous value.
            if (!__instance.m_nview || !__instance.m_nview.IsOwner()) return;
            int level = Blacksmith.TemperingOf(sender);
            ZDO zdo = __instance.m_nview.GetZDO();
            // The value is only set when it changed, which avoids a ZDO write on every ore.
            if (zdo.GetInt("RO_SmelterTempering", 0) != level) zdo.Set("RO_SmelterTempering", level);
        }
    }
    [HarmonyPatch(typeof(Smelter), "QueueProcessed")]
    public static class TemperingOutputPatch
    {
        static bool _extra;
        static void Postfix(Smelter __instance, string ore)
        {
            // The _extra guard stops the recursive QueueProcessed call from rolling again, so each
            // bar gets at most one extra.
            if (_extra || !__instance.m_nview || !__instance.m_nview.IsValid()) return;
            int level = __instance.m_nview.GetZDO().GetInt("RO_SmelterTempering", 0);
            if (level <= 0) return;
            Smelter.ItemConversion c = __instance.GetItemConversion(ore);
            // The extra is only given for bar outputs, with chance TemperingChance(level).
            // Random.value is in [0,1), so a chance of 1 always passes.
            if (c?.m_to == null || !Blacksmith.IsBar(c.m_to.name) || UnityEngine.Random.value >= Blacksmith.TemperingChance(level)) return;
            _extra = true;
            try { __instance.QueueProcessed(ore); }
            finally { _extra = false; }
        }
    }
    // A received hit carrying the instant-fire marker has the marker cleared and is flagged while it is applied.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class ForgedFireReceivePatch
    {
        /// <summary>
        /// This is a static flag shared across all characters, valid only between this Prefix and
        /// the Finalizer of the same RPC_Damage.
        /// </summary>
        internal static bool Active;                  // read by ForgedFireResistPatch
        static void Prefix(HitData hit)
        {
            if (hit == null || hit.m_statusEffectHash != Forging.InstantFireMarker) return;
            hit.m_statusEffectHash = 0;
            Active = true;
        }
        /// <summary>
        /// The Finalizer resets the flag even if RPC_Damage throws, so the flag cannot leak into
        /// later hits.
        /// </summary>
        static void Finalizer() { Active = false; }
    }
    // While such a hit is applied, its fire is turned into plain damage after resistances.
    [HarmonyPatch(typeof(HitData), "ApplyResistance")]
    public static class ForgedFireResistPatch
    {
        static void Postfix(HitData __instance)
        {
            if (!ForgedFireReceivePatch.Active) return;
            // The fire is moved after resistances, so fire resistance still applied to it first,
            // but burning and fire weakness do not follow.
            __instance.m_damage.m_damage += __instance.m_damage.m_fire;
            __instance.m_damage.m_fire = 0f;
        }
    }

    // Keeps the mod's camera shake option and the game's camera shake setting in step, copying in whichever
    // direction changed; the guard stops the two from writing each other back.
    public static class CameraShakeSync
    {
        const string Pref = "CameraShake";
        static bool _copying;

        public static void ToGame()
        {
            // The guard blocks the write-back while FromGame is assigning the config value.
            if (_copying || ModConfig.CameraShake == null) return;
            PlatformPrefs.SetInt(Pref, ModConfig.CameraShake.Value ? 1 : 0);
            PlatformPrefs.Save();
            if (GameCamera.instance) GameCamera.instance.ApplySettings();
        }
        public static void FromGame()
        {
            if (ModConfig.CameraShake == null) return;
            // A missing pref counts as on (1). Any other stored value counts as off.
            bool v = PlatformPrefs.GetInt(Pref, 1) == 1;
            if (ModConfig.CameraShake.Value == v) return;
            _copying = true;
            try { ModConfig.CameraShake.Value = v; }
            finally { _copying = false; }
        }
    }
    // The accessibility settings were accepted: take the game's value.
    [HarmonyPatch(typeof(Valheim.SettingsGui.AccessibilitySettings), "OnOkAsync")]
    public static class CameraShakeFromSettingsPatch
    {
        static void Postfix() => CameraShakeSync.FromGame();
    }
    // At the main menu: take the game's value.
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    public static class CameraShakeAtMenuPatch
    {
        static void Postfix() => CameraShakeSync.FromGame();
    }

    // Dragging an item out of one of the mod's hand slots in the SeneaL inventory view.
    internal static class HandSlotDrag
    {
        internal static ItemDrop.ItemData Item;
        internal static SeneaL.API.SlotDef Def;
        internal static bool Held;
        internal static bool Disabled;

        internal static void Clear() { Item = null; Def = null; Held = false; }

        // Starts a drag of the cell's item when the cell is one of the mod's slots. `held` is whether the
        // left button is still down for this press.
        static System.Reflection.FieldInfo _def, _item;
        internal static bool PickUp(object cell, bool held)
        {
            InventoryGui gui = InventoryGui.instance; Player p = Player.m_localPlayer;
            if (Disabled || gui == null || p == null || cell == null || gui.m_dragGo != null) return false;
            // The field lookups are cached from the first cell's type, which assumes every cell
            // has the same type.
            _def = _def ?? AccessTools.Field(cell.GetType(), "Def");
            _item = _item ?? AccessTools.Field(cell.GetType(), "Item");
            SeneaL.API.SlotDef d = _def?.GetValue(cell) as SeneaL.API.SlotDef;
            ItemDrop.ItemData item = _item?.GetValue(cell) as ItemDrop.ItemData;
            // Only slots owned by this mod's id are picked up, and only while the item is still in
            // the player's inventory.
            if (d == null || item == null || d.Owner != "ragnarokjobs.valheim" || !p.GetInventory().ContainsItem(item)) return false;
            // The whole stack is dragged.
            gui.SetupDragItem(item, p.GetInventory(), item.m_stack);
            Item = item; Def = d; Held = held;
            return true;
        }

        // The hovered cell of the player or container grid, if any.
        internal static bool CellUnderPointer(InventoryGui gui, out InventoryGrid grid, out Vector2i pos)
        {
            foreach (InventoryGrid g in new[] { gui.m_playerGrid, gui.m_containerGrid })
            {
                if (g == null || !g.isActiveAndEnabled || g.GetInventory() == null) continue;
                InventoryElement e = g.GetHoveredElement();
                if (e == null) continue;
                grid = g; pos = g.GetElementPos(e); return true;
            }
            grid = null; pos = default(Vector2i); return false;
        }

        // The frame the left button came up after a held drag.
        internal static int ReleaseFrame = -1;

    }
    // Hooks the left-press of each linked cell in the SeneaL inventory view so a press starts a drag.
    [HarmonyPatch]
    public static class HandSlotPressPatch
    {
        static System.Reflection.FieldInfo _slot;
        static bool Prepare() => AccessTools.TypeByName("SeneaLUI.Inv.InventoryView") != null;
        static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("SeneaLUI.Inv.InventoryView"), "LinkCellAt");
        static void Postfix(object __result)
        {
            if (__result == null) return;
            _slot = _slot ?? AccessTools.Field(__result.GetType(), "Slot");
            object s = _slot?.GetValue(__result);
            RectTransform root = s == null ? null : AccessTools.Field(s.GetType(), "Root")?.GetValue(s) as RectTransform;
            UIInputHandler input = root ? root.GetComponentInChildren<UIInputHandler>(true) : null;
            // The Hooked set keeps each input handler from being subscribed twice when a cell is
            // linked again.
            if (input == null || !Hooked.Add(input)) return;
            object cell = __result;
            input.m_onLeftDown += _ => HandSlotDrag.PickUp(cell, true);
        }
        static readonly System.Collections.Generic.HashSet<UIInputHandler> Hooked
            = new System.Collections.Generic.HashSet<UIInputHandler>();
    }
    // Adds the `hit` child of each active linked cell to the view's gamepad buttons.
    [HarmonyPatch]
    public static class HandSlotPadPatch
    {
        static System.Reflection.FieldInfo _links, _slot, _root;
        static bool Prepare() => AccessTools.TypeByName("SeneaLUI.Inv.InventoryView") != null;
        static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("SeneaLUI.Inv.InventoryView"), "PadButtons");
        static void Postfix(object __instance, System.Collections.Generic.List<RectTransform> into)
        {
            if (HandSlotDrag.Disabled) return;
            if (into == null) return;
            _links = _links ?? AccessTools.Field(__instance.GetType(), "_links");
            var links = _links?.GetValue(__instance) as System.Collections.IList;
            if (links == null) return;
            foreach (object l in links)
            {
                _slot = _slot ?? AccessTools.Field(l.GetType(), "Slot");
                object s = _slot?.GetValue(l);
                if (s == null) continue;
                _root = _root ?? AccessTools.Field(s.GetType(), "Root");
                RectTransform root = _root?.GetValue(s) as RectTransform;
                RectTransform hit = root && root.gameObject.activeInHierarchy ? root.Find("hit") as RectTransform : null;
                if (hit != null) into.Add(hit);
            }
        }
    }
    // A click on a linked cell: swallowed while the mod's own drag is still being pressed or was released this
    // frame, left to the view on a right click, otherwise it starts a drag if the cell is one of the mod's.
    [HarmonyPatch]
    public static class HandSlotPickUpPatch
    {
        static bool Prepare() => AccessTools.TypeByName("SeneaLUI.Inv.InventoryView") != null;
        static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("SeneaLUI.Inv.InventoryView"), "LinkClick");
        static bool Prefix(object cell)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || HandSlotDrag.Disabled) return true;

            // When a held drag releases over the cell, the view still gets a click. Swallowing it
            // for that frame stops the drag from being taken again at once.
            if (HandSlotDrag.Item != null && gui.m_dragItem == HandSlotDrag.Item
                && (HandSlotDrag.Held || HandSlotDrag.ReleaseFrame == Time.frameCount)) return false;

            if (RightClick()) return true;
            return !HandSlotDrag.PickUp(cell, false);
        }
        static bool RightClick() => Input.GetMouseButton(1) || Input.GetMouseButtonDown(1) || Input.GetMouseButtonUp(1);
    }
    // When the left button comes up during a held drag, the item is dropped on the cell under the pointer.
    [HarmonyPatch(typeof(InventoryGui), "Update")]
    public static class HandSlotReleasePatch
    {
        static void Postfix(InventoryGui __instance)
        {
            // The press is only treated as over once the left button is up.
            if (!HandSlotDrag.Held || Input.GetMouseButton(0)) return;
            HandSlotDrag.Held = false;
            // The release frame is recorded so that the click arriving this same frame is
            // swallowed.
            HandSlotDrag.ReleaseFrame = Time.frameCount;
            // The drag already ended, or it is no longer ours.
            if (__instance.m_dragGo == null || __instance.m_dragItem != HandSlotDrag.Item) return;
            if (!HandSlotDrag.CellUnderPointer(__instance, out InventoryGrid grid, out Vector2i pos)) return;
            ItemDrop.ItemData onto = grid.GetInventory().GetItemAt(pos.x, pos.y);
            // Dropping the item onto its own position does nothing, and the drag stays open.
            if (onto == HandSlotDrag.Item) return;                      // dropped back where it came from
            __instance.OnSelectedItem(grid, onto, pos, InventoryGrid.Modifier.Select);
        }
    }
    // The dragged item lands on a grid: the slot gives it up.
    [HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
    public static class HandSlotDropPatch
    {
        /// <summary>
        /// This runs early, so the slot gives up its item before the game moves it into the grid.
        /// </summary>
        [HarmonyPriority(800)]
        static void Prefix(InventoryGui __instance, InventoryGrid grid)
        {
            ItemDrop.ItemData item = HandSlotDrag.Item;
            if (item == null || __instance.m_dragGo == null || __instance.m_dragItem != item || grid == null) return;
            Player p = Player.m_localPlayer;
            SeneaL.API.SlotDef d = HandSlotDrag.Def;
            // The drag state is cleared before Take or Unequip runs, so any callback from them
            // sees no active slot drag.
            HandSlotDrag.Clear();
            if (p == null || d == null) return;

            if (d.Take != null) d.Take(p, item);
            else p.UnequipItem(item, true);
        }
    }
    // Any other drag forgets the one started from a slot.
    [HarmonyPatch(typeof(InventoryGui), "SetupDragItem")]
    public static class HandSlotDragEndPatch
    {
        /// <summary>
        /// A new drag of the same item, which is the one PickUp itself starts, keeps the state.
        /// </summary>
        static void Postfix(ItemDrop.ItemData item) { if (item != HandSlotDrag.Item) HandSlotDrag.Clear(); }
    }
    // Marks the bridge as parking while the SeneaL slots park their items.
    [HarmonyPatch]
    public static class HandSlotParkPatch
    {
        static bool Prepare() => AccessTools.TypeByName("SeneaLUI.Inv.Slots") != null;
        static System.Reflection.MethodBase TargetMethod() => AccessTools.Method(AccessTools.TypeByName("SeneaLUI.Inv.Slots"), "Park");
        static void Prefix() => RagnarokJobs.Integration.SeneaLBridge.Parking = true;
        static void Finalizer() => RagnarokJobs.Integration.SeneaLBridge.Parking = false;
    }
}
