/*
 * Harmony patches that change equipping, kill experience, damage hooks, movement stats and loot
 * for the local player. JobWeaponBindPatch refuses a job weapon not bound to the player.
 * KillExpPatch awards experience for non-boss kills. The Character.Damage prefixes hand marked
 * hits to Knight and Wizard code, and the SEMan postfixes scale carry weight, speed and run
 * stamina by passives. LootDropBlock raises a shared _mine flag while one of the local player's
 * own hit or pick RPCs runs, and the drop-table patches strip blocked prefabs only while that flag
 * is set.
 */
using HarmonyLib;
using RagnarokJobs.Items;
using RagnarokJobs.Jobs;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Patches
{
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
    public static class JobWeaponBindPatch
    {
        /// <summary>
        /// Applies only to the local player once it has a nonzero player ID. Job weapons that are
        /// already bound pass through. Any other job weapon is refused: __result is set to false
        /// and the original EquipItem is skipped.
        /// </summary>
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance is not Player pl || pl != Player.m_localPlayer || pl.GetPlayerID() == 0L) return true;
            if (!JobWeapons.IsJobWeapon(item) || JobWeapons.IsBound(pl, item)) return true;
            __result = false;
            // A crafter ID of zero, or one equal to this player's ID, falls through to the removal
            // below. Only an item crafted by someone else is kept, and it is refused with a
            // message.
            if (item.m_crafterID != 0L && item.m_crafterID != pl.GetPlayerID())
            {
                pl.Message(MessageHud.MessageType.Center, "Bound to " + item.m_crafterName + ": it won't answer your hand");
                return false;
            }
            pl.Message(MessageHud.MessageType.Center, "This " + item.m_shared.m_name + " was replaced: it crumbles to dust");
            pl.GetInventory().RemoveItem(item);
            return false;
        }
    }

    [HarmonyPatch(typeof(Game), "RPC_RegisterKill")]
    public static class KillExpPatch
    {
        /// <summary>
        /// A postfix, so it runs after the kill is registered. Boss kills (bossNumber above zero)
        /// give no experience here. The raw enemy name picks the amount, and the localized name is
        /// the one passed on for display.
        /// </summary>
        private static void Postfix(string enemyName, int bossNumber)
        {
            var pl = Player.m_localPlayer;
            if (pl == null || bossNumber > 0) return;
            JobExp.Award(pl, JobExp.ExpForKill(enemyName), Localization.instance.Localize(enemyName));
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class PiercePatch
    {
        /// <summary>
        /// VeryHigh priority runs this before lower-priority prefixes on Character.Damage. Only
        /// hits whose m_statusEffectHash equals Knight.PierceMarker are handed on.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || hit.m_statusEffectHash != Knight.PierceMarker) return;
            Knight.SendPierceHits(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class JupitelPatch
    {
        [HarmonyPriority(Priority.VeryHigh)]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!Wizard.IsJupitelHit(hit)) return;
            Wizard.JupitelLanded(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    public static class AutoCounterPatch
    {
        /// <summary>
        /// Runs after RPC_Damage, so the hit has already been processed. It reacts only for the
        /// local player while the auto_counter buff is active.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            if (__instance is not Player pl || pl != Player.m_localPlayer || hit == null) return;
            if (!Buffs.IsActive("auto_counter")) return;
            Knight.OnHitTaken(pl, hit.GetAttacker());
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyMaxCarryWeight))]
    public static class RidingCarryPatch
    {
        private static void Postfix(SEMan __instance, ref float limit)
        {
            if (__instance.m_character is Player pl && pl == Player.m_localPlayer)
                limit += Passives.CarryWeightBonus(pl);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
    public static class RidingSpeedPatch
    {
        private static void Postfix(SEMan __instance, ref float speed)
        {
            if (__instance.m_character is Player pl && pl == Player.m_localPlayer)
                speed *= 1f + Passives.SpeedBonus(pl);
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyRunStaminaDrain))]
    public static class CavalierRunPatch
    {
        private static void Postfix(SEMan __instance, ref float drain)
        {
            if (__instance.m_character is Player pl && pl == Player.m_localPlayer)
                drain *= Mathf.Max(0f, 1f - Passives.RunStaminaCut(pl));
        }
    }

    /// <summary>
    /// The Prefix of each pair stores the previous _mine value in __state, and its Finalizer puts
    /// it back even when the original throws. Nested hit or pick RPCs therefore restore the outer
    /// value instead of leaving the flag stuck on.
    /// </summary>
    public static class LootDropBlock
    {
        [HarmonyPatch]
        public static class ByHitPatch
        {
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                // One Prefix/Finalizer pair is applied to every method yielded here, so each
                // resource type's damage or hit RPC opens the same scope.
                yield return AccessTools.Method(typeof(Destructible), "RPC_Damage");
                yield return AccessTools.Method(typeof(TreeBase), "RPC_Damage");
                yield return AccessTools.Method(typeof(TreeLog), "RPC_Damage");
                yield return AccessTools.Method(typeof(MineRock), "RPC_Hit");
                yield return AccessTools.Method(typeof(MineRock5), "RPC_Damage");
            }
            private static void Prefix(HitData hit, out bool __state)
            {
                __state = _mine;
                _mine = LootFilter.NoDrop && Me(hit);
            }
            private static System.Exception Finalizer(System.Exception __exception, bool __state) { _mine = __state; return __exception; }
        }

        [HarmonyPatch(typeof(Pickable), "RPC_Pick")]
        public static class ByPickPatch
        {
            private static void Prefix(long sender, out bool __state)
            {
                __state = _mine;
                // A pick counts as the player's own only when the RPC sender equals this client's
                // session ID.
                _mine = LootFilter.NoDrop && ZDOMan.instance != null && sender == ZDOMan.GetSessionID();
            }
            private static System.Exception Finalizer(System.Exception __exception, bool __state) { _mine = __state; return __exception; }
        }

        [HarmonyPatch(typeof(Pickable), "Drop")]
        public static class PickDropPatch
        {
            /// <summary>
            /// Returning false skips the drop. That happens only inside the player's own pick and
            /// only for a non-null prefab whose name is blocked.
            /// </summary>
            private static bool Prefix(GameObject prefab) => !_mine || prefab == null || !LootFilter.Blocked(prefab.name);
        }

        /// <summary>
        /// The empty Type array selects the parameterless GetDropList overload.
        /// </summary>
        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new System.Type[] { })]
        public static class TablePatch
        {
            private static void Postfix(System.Collections.Generic.List<GameObject> __result)
            {
                if (_mine) __result?.RemoveAll(g => g != null && LootFilter.Blocked(g.name));
            }
        }

        [HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropListItems))]
        public static class TableItemsPatch
        {
            private static void Postfix(System.Collections.Generic.List<ItemDrop.ItemData> __result)
            {
                if (_mine) __result?.RemoveAll(i => i?.m_dropPrefab != null && LootFilter.Blocked(i.m_dropPrefab.name));
            }
        }

        private static bool _mine; // the pass is one of my own swings or picks

        /// <summary>
        /// Uses Unity's implicit bool check on the local player, so a destroyed player counts as
        /// absent.
        /// </summary>
        private static bool Me(HitData hit)
            => hit != null && Player.m_localPlayer && hit.GetAttacker() == Player.m_localPlayer;

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        public static class KillPatch
        {
            /// <summary>
            /// Kills never set _mine. This patch instead checks whether the character's last hit
            /// came from the local player. Priority.Last lets other postfixes add their drops
            /// first, so blocked entries they add are still removed.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(CharacterDrop __instance, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result)
            {
                if (__result == null || !LootFilter.NoDrop) return;
                var ch = __instance != null ? __instance.m_character : null;
                if (!ch || !Me(ch.m_lastHit)) return;
                __result.RemoveAll(kv => kv.Key != null && LootFilter.Blocked(kv.Key.name));
            }
        }
    }
}
