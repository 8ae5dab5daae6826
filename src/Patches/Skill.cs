/*
 * Harmony patches for discovery tracking, the Adventurer's Pack, the fallen state and several job
 * skills. Resource-destruction methods are wrapped by DiscoveryScope, which puts the attacker in
 * Merchant.Breaker for the duration of the call. Every parameterless drop list is passed to
 * Merchant.AddDiscovery, and discovery levels and the pack are published about once per second.
 * Pack inventories get weight checks on every add path. A fallen player is kept from dying, taking
 * damage, acting or being targeted. Further patches apply Kyrie, Lex Divina, Aspersio, mace
 * mastery, Provoke and the no-food-degradation option.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using RagnarokJobs.Jobs;
using RagnarokJobs.SkillSystem;
using UnityEngine;
using Jotunn.Managers;

namespace RagnarokJobs.Patches
{
    public static class DiscoveryScope
    {
        /// <summary>
        /// Enter saves the current Merchant.Breaker in __state and sets it to the hit's attacker,
        /// or ZDOID.None when the hit is null. Exit restores the saved value. Each patch below runs
        /// Enter as a Prefix and Exit as a Finalizer, so nested destructions unwind in order. A
        /// finalizer runs even when the original throws, so Breaker never stays set after the call.
        /// </summary>
        public static void Enter(HitData hit, out ZDOID __state)
        {
            __state = Merchant.Breaker;
            Merchant.Breaker = hit != null ? hit.m_attacker : ZDOID.None;
        }
        public static void Exit(ZDOID __state) => Merchant.Breaker = __state;
    }

    [HarmonyLib.HarmonyPatch(typeof(TreeLog), "Destroy")]
    public static class TreeLogDiscoveryPatch
    {
        private static void Prefix(HitData hitData, out ZDOID __state) => DiscoveryScope.Enter(hitData, out __state);
        private static void Finalizer(ZDOID __state) => DiscoveryScope.Exit(__state);
    }
    [HarmonyLib.HarmonyPatch(typeof(TreeBase), nameof(TreeBase.RPC_Damage))]
    public static class TreeBaseDiscoveryPatch
    {
        private static void Prefix(HitData hit, out ZDOID __state) => DiscoveryScope.Enter(hit, out __state);
        private static void Finalizer(ZDOID __state) => DiscoveryScope.Exit(__state);
    }
    [HarmonyLib.HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
    public static class MineRockDiscoveryPatch
    {
        private static void Prefix(HitData hit, out ZDOID __state) => DiscoveryScope.Enter(hit, out __state);
        private static void Finalizer(ZDOID __state) => DiscoveryScope.Exit(__state);
    }
    /// <summary>
    /// Unlike the other rock and tree wrappers, this one targets MineRock5.DamageArea rather than
    /// the RPC.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(MineRock5), "DamageArea")]
    public static class MineRock5DiscoveryPatch
    {
        private static void Prefix(HitData hit, out ZDOID __state) => DiscoveryScope.Enter(hit, out __state);
        private static void Finalizer(ZDOID __state) => DiscoveryScope.Exit(__state);
    }
    [HarmonyLib.HarmonyPatch(typeof(Destructible), "Destroy")]
    public static class DestructibleDiscoveryPatch
    {
        private static void Prefix(HitData hit, out ZDOID __state) => DiscoveryScope.Enter(hit, out __state);
        private static void Finalizer(ZDOID __state) => DiscoveryScope.Exit(__state);
    }

    [HarmonyLib.HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new Type[0])]
    public static class DiscoveryDropPatch
    {
        /// <summary>
        /// Every call to the parameterless GetDropList reaches AddDiscovery, not only calls made
        /// inside a discovery scope, with Merchant.Breaker holding whatever the current scope set.
        /// </summary>
        private static void Postfix(List<GameObject> __result) => Merchant.AddDiscovery(__result);
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.Update))]
    public static class DiscoveryPublishPatch
    {
        /// <summary>
        /// The Time.time of the next allowed publish, which limits publishing to at most once per
        /// second.
        /// </summary>
        private static float _next;
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < _next) return;
            _next = Time.time + 1f;
            Merchant.PublishLevels(__instance);
            AdventurersPack.Publish(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
    public static class PackAddAtPatch
    {
        // Partial adds are allowed here. The amount is lowered one unit at a time until Fits
        // accepts it. Example: amount 10 where only 7 fit gives amount 7, and the original adds 7.
        // If not even one unit fits, TooHeavy runs, __result is false and the original is skipped.
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref int amount, ref bool __result)
        {
            if (!AdventurersPack.IsPack(__instance) || item == null) return true;
            int fit = amount;
            while (fit > 0 && !AdventurersPack.Fits(item, fit)) fit--;
            if (fit > 0) { amount = fit; return true; } // near-full: take what still fits, return the rest
            AdventurersPack.TooHeavy(); __result = false; return false;
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
    public static class PackAddPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!AdventurersPack.IsPack(__instance) || item == null) return true;
            // These overloads take no amount, so the whole stack must fit or the add is refused.
            if (AdventurersPack.Fits(item, item.m_stack)) return true;
            AdventurersPack.TooHeavy(); __result = false; return false;
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
    public static class PackAddPosPatch
    {
        private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
        {
            if (!AdventurersPack.IsPack(__instance) || item == null) return true;
            if (AdventurersPack.Fits(item, item.m_stack)) return true;
            AdventurersPack.TooHeavy(); __result = false; return false;
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) })]
    public static class PackCanAddPatch
    {
        private static void Postfix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
        {
            // Can only turn true into false. A stack of zero or less is checked as the item's full
            // stack.
            if (__result && AdventurersPack.IsPack(__instance) && item != null)
                __result = AdventurersPack.Fits(item, stack <= 0 ? item.m_stack : stack);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Container), "SetInUse")]
    public static class PackInUsePatch
    {
        /// <summary>
        /// Returning false skips SetInUse for pack containers.
        /// </summary>
        private static bool Prefix(Container __instance) => !AdventurersPack.IsPack(__instance); // no nview, no animation
    }

    [HarmonyLib.HarmonyPatch(typeof(Container), nameof(Container.StackAll))]
    public static class PackStackAllPatch
    {
        /// <summary>
        /// StackAll is skipped entirely for pack containers.
        /// </summary>
        private static bool Prefix(Container __instance) => !AdventurersPack.IsPack(__instance);
    }

    [HarmonyLib.HarmonyPatch(typeof(Humanoid), nameof(Humanoid.IsTeleportable))]
    public static class PackTeleportPatch
    {
        private static void Postfix(Humanoid __instance, bool allowAllItems, ref bool __result)
        {
            // Only narrows a true result for the local player. A call with allowAllItems bypasses
            // the pack check.
            if (!__result || allowAllItems || __instance is not Player pl || pl != Player.m_localPlayer) return;
            if (!AdventurersPack.Teleportable(pl)) __result = false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
    public static class PackTombStonePatch
    {
        private static void Prefix(Player __instance)
        {
            // A Prefix, so ToGrave runs before the tombstone is created. It is skipped when
            // Items.RoMeads.Wards returns true.
            if (__instance != Player.m_localPlayer || Items.RoMeads.Wards(__instance)) return;
            AdventurersPack.ToGrave(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.UpdateGui))]
    public static class PackGridRebuildPatch
    {
        private static void Prefix(InventoryGrid __instance)
        {
            if (!AdventurersPack.IsPack(__instance.m_inventory)) return;
            __instance.m_elements.RemoveAll(e => e == null); // drop destroyed elements
            // When the pack's size changes, the grid no longer has one element per slot. Example:
            // 8 elements left from a 4×2 grid against a 4×3 size gives 12 ≠ 8, so every element is
            // destroyed.
            if (__instance.m_elements.Count != __instance.m_width * __instance.m_height)
            {
                foreach (var e in __instance.m_elements) if (e != null) UnityEngine.Object.Destroy(e.gameObject);
                __instance.m_elements.Clear();
                __instance.m_width = __instance.m_height = -1; // force a full rebuild
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    public static class FallInsteadOfDeathPatch
    {
        /// <summary>
        /// Priority First makes this the earliest OnDeath prefix. When TryFall succeeds, the
        /// original OnDeath is skipped. The Postfix clears Fallen.AllowDeath after every OnDeath
        /// call, whether or not the original ran.
        /// </summary>
        [HarmonyLib.HarmonyPriority(Priority.First)]
        private static bool Prefix(Player __instance) => !Fallen.TryFall(__instance);
        private static void Postfix() => Fallen.AllowDeath = false;
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    public static class FallenAndKyriePatch
    {
        [HarmonyLib.HarmonyPriority(Priority.First)]
        private static bool Prefix(Character __instance, HitData hit)
        {
            // Only the owner of the player's network view changes damage. Other clients, and hits
            // that are null or have no damage, pass through unchanged.
            if (__instance is not Player pl || hit == null || pl.m_nview == null || !pl.m_nview.IsOwner()) return true;
            if (Fallen.IsFallen(pl)) return false; // the fallen take no damage

            // Checking for a positive total also keeps the division below from dividing by zero.
            var total = hit.GetTotalDamage(); if (total <= 0f) return true;
            if (hit.m_hitType is HitData.HitType.Drowning or HitData.HitType.Burning or HitData.HitType.Freezing
                              or HitData.HitType.Poisoned or HitData.HitType.Water or HitData.HitType.Smoke)
                return true; // environmental damage: not the mob's, nothing to wrap
            var kyrie = AcolyteBuffs.Get(pl, "kyrie_eleison");
            if (kyrie == null) return true;

            var soaked = kyrie.Soak(pl, total); // the shield catches it
            // Every damage type is scaled by Soak's result over the total. Example: total 100 with
            // Soak returning 40 scales the hit by 0.4. The original still runs, since true is
            // returned.
            hit.m_damage.Modify(soaked / total);
            return true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
    public static class FallenNotEnemyPatch
    {
        private static void Postfix(Character a, Character b, ref bool __result)
        {
            // If either side is fallen, the pair is not treated as enemies, whichever side is the
            // attacker.
            if (__result && (Fallen.IsFallen(a) || Fallen.IsFallen(b))) __result = false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.TakeInput))]
    public static class FallenNoInputPatch
    {
        private static void Postfix(Player __instance, ref bool __result)
        {
            if (__result && Fallen.IsFallen(__instance)) __result = false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
    public static class FallenNoControlsPatch
    {
        /// <summary>
        /// While fallen, all movement and action flags are cleared before SetControls uses them.
        /// </summary>
        private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold,
            ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold,
            ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
        {
            if (!Fallen.IsFallen(__instance)) return; // nothing gets through: no movement, no attack
            movedir = Vector3.zero;
            attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Humanoid), "StartAttack")]
    public static class LexDivinaNoAttackPatch
    {
        private static bool Prefix(Humanoid __instance, ref bool __result)
        {
            // Only non-player humanoids are silenced. A silenced one cannot start an attack, the
            // original is skipped and false is returned.
            if (__instance is Player || !AcolyteBuffs.IsSilenced(__instance)) return true;
            __result = false;
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class AspersioPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            var me = Player.m_localPlayer;
            // Applies only to the local player's hits on non-players, and not to ElementalMagic or
            // BloodMagic hits.
            if (me == null || hit == null || __instance is Player || hit.GetAttacker() != me) return;
            if (hit.m_skill == Skills.SkillType.ElementalMagic || hit.m_skill == Skills.SkillType.BloodMagic) return; // a spell is not a sprinkling
            if (AcolyteBuffs.Level(me, "aspersio") <= 0 || hit.GetTotalDamage() <= 0f) return;

            // Example: a holy multiplier of 1.5 against a target with 0.2 element resist gives 1.5
            // × 0.8 = 1.2. The hit is left alone when the result is exactly 1.
            var mult = SkillDamage.Multiplier(Element.Holy, SkillDamage.BaseElementOf(__instance))
                       * (1f - SkillDamage.ElementResist(__instance));
            if (mult != 1f) hit.m_damage.Modify(mult);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    public static class MaceMasteryStaminaPatch
    {
        private static void Postfix(Attack __instance, ref float __result)
        {
            if (__result <= 0f || __instance.m_character is not Player pl || pl != Player.m_localPlayer || !Acolyte.IsMace(__instance.m_weapon)) return;
            // The cut follows the effective mace_mastery level and is clamped so stamina cost
            // never goes below zero. A zero or negative cost is left as it is.
            __result *= Mathf.Max(0f, 1f - Priest.MaceMasteryStaminaCut(SkillData.EffectiveLevel(pl, "mace_mastery")));
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    public static class PriestAwakePatch
    {
        private static void Postfix(Character __instance)
        {
            // Every Player gets the view and the buff rings, not only the local one.
            if (__instance is not Player pl) return;
            pl.gameObject.AddComponent<FallenView>();
            BuffRings.Attach(pl); // the buff rings, at the feet

            var nview = pl.m_nview;
            // The RPCs are registered only when the view has a ZDO. The handlers capture this
            // player instance.
            if (nview == null || nview.GetZDO() == null) return;
            nview.Register<float>("RO_Resurrect", (sender, share) => Fallen.RPC_Raise(pl, sender, share));
            nview.Register("RO_PriestRecover", (long sender) => AcolyteBuffs.RPC_Recover(pl, sender));
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.Update))]
    public static class PriestUpdatePatch
    {
        /// <summary>
        /// A countdown in seconds, lowered by deltaTime each frame.
        /// </summary>
        private static float _sync;
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            // Fallen.Tick runs every frame. SyncLevel runs only when the countdown reaches zero,
            // which is about once per second.
            Fallen.Tick(__instance);
            if ((_sync -= Time.deltaTime) > 0f) return;
            _sync = 1f;
            Fallen.SyncLevel(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
    public static class ProvokeTargetPatch
    {
        private static void Postfix(MonsterAI __instance, ref bool canHearTarget, ref bool canSeeTarget)
        {
            // Runs after the AI picks its own target and overrides it with the provoker. The
            // static target is cleared, the sensed-target timer is reset and canHearTarget is set,
            // so the creature keeps chasing.
            var provoker = Provoke.Provoker(__instance.m_character);
            if (provoker == null || Thief.IsHidden(provoker)) return; // a hidden provoker draws no one
            __instance.m_targetCreature = provoker;
            __instance.m_targetStatic = null;
            __instance.m_timeSinceSensedTargetCreature = 0f;
            canHearTarget = true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    public static class ProvokeDamageTakenPatch
    {
        [HarmonyLib.HarmonyPriority(Priority.High)]
        private static void Prefix(Character __instance, HitData hit)
        {
            // A provoked creature takes extra damage only from players. Example: DamageTaken 0.2
            // scales the hit by 1.2. High priority places this before normal-priority RPC_Damage
            // prefixes.
            var level = Provoke.Level(__instance);
            if (level <= 0 || hit == null || hit.GetAttacker() is not Player) return;
            hit.m_damage.Modify(1f + Provoke.DamageTaken(level));
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Attack), nameof(Attack.ModifyDamage))]
    public static class ProvokeDamageDealtPatch
    {
        private static void Postfix(Attack __instance, HitData hitData)
        {
            // Only non-player attackers are checked, so a provoked creature's own attacks are
            // scaled up by DamageDealt.
            var level = __instance.m_character != null && !__instance.m_character.IsPlayer() ? Provoke.Level(__instance.m_character) : 0;
            if (level > 0) hitData.m_damage.Modify(1f + Provoke.DamageDealt(level));
        }
    }

    // food values stay at full while the option is on
    [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    public static class NoFoodDegradationPatch
    {
        /// <summary>
        /// Before each total is computed, every eaten food's health, stamina and eitr are reset to
        /// its item's shared values. When the option is off, the stored values are left alone.
        /// </summary>
        private static void Prefix(Player __instance)
        {
            if (!ModConfig.NoFoodDegradation.Value) return;
            foreach (var food in __instance.m_foods)
            {
                var shared = food.m_item.m_shared;
                food.m_health = shared.m_food;
                food.m_stamina = shared.m_foodStamina;
                food.m_eitr = shared.m_foodEitr;
            }
        }
    }
}
