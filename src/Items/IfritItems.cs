using System.Collections;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.SkillSystem;
using UnityEngine;

namespace RagnarokJobs.Items
{
    // The Ring of Flamelord: each hit the wearer lands has a 10% chance to call
    // three Fire, three Cold and three Lightning Bolts on the target. The bolt
    // damage is a share of the hit, or of the wearer's matk when a staff is in
    // hand, whichever is more. The wearer also takes 10% less fire damage.
    //
    // The shard is forged whole again into the ring at the black forge.
    public static class IfritItems
    {
        public const string Shard = "RO_FlamelordShard";
        public const string Ring = "RO_RingOfFlamelord";
        public const string EffectName = "RO_Flamelord";

        public const float ProcChance = 0.10f;
        public const int BoltsEach = 3;               // one of every element per proc
        public const float BoltShareOfHit = 0.15f;    // each bolt's share of the swing
        public const float BoltShareOfMatk = 0.25f;   // Staffs build these
        public const float FireCut = 0.10f;

        // the proc's own bolts complete swings, so they may not proc again
        static float _busyUntil;

        public static void Register() => VanillaPrefabs.WhenReady(AddItems);

        const string TrinketTemplate = "TrinketFlametalEitr";

        static void AddItems()
        {
            // The shard and the ring are checked apart, so the shard is still added when only the
            // ring already exists.
            if (!VanillaPrefabs.Existing(Shard))
            {
                var shard = new CustomItem(Shard, "Resin", new ItemConfig
                {
                    Name = "Ring of Flamelord Shard",
                    Description = "A broken piece of a great gold ring, a fire ruby still in its claws. It is hot enough to hurt and never cools. " +
                                  "A smith at the black forge could make the ring whole again."
                });
                var s = shard.ItemDrop.m_itemData.m_shared;
                s.m_maxStackSize = 10;
                s.m_weight = 1f;
                s.m_teleportable = true;
                JobWeapons.SetIcon(shard);
                EddgaItems.ShowModel(shard.ItemPrefab, Shard);
                ItemManager.Instance.AddItem(shard);
            }

            // The status effect is created only with the ring, so a ring already present never
            // gets a second effect.
            if (VanillaPrefabs.Existing(Ring)) return;

            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = EffectName;
            effect.m_name = "Ring of Flamelord";
            effect.m_tooltip = $"{ProcChance:P0} chance on every hit you land: {BoltsEach} Fire, {BoltsEach} Cold and " +
                               $"{BoltsEach} Lightning Bolts fall on the target. {FireCut:P0} less fire damage taken.";
            effect.m_icon = Ui.ModIcons.Item(Ring);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

            // A trinket
            var ring = new CustomItem(Ring, TrinketTemplate, new ItemConfig
            {
                Name = "Ring of Flamelord",
                Description = "The Flamelord's ring, forged whole again round its fire ruby. Fire answers whoever wears it: " +
                              $"each hit you land has a {ProcChance:P0} chance to call down {BoltsEach} Fire, {BoltsEach} Cold " +
                              $"and {BoltsEach} Lightning Bolts on your foe. {FireCut:P0} less fire damage taken. A trinket.",
                CraftingStation = "blackforge",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig(Shard, 1),
                    new RequirementConfig("FlametalNew", 10),
                    new RequirementConfig("MoltenCore", 2)
                }
            });

            var ringShared = ring.ItemDrop.m_itemData.m_shared;
            Neutralise(ringShared);
            // The effect applies only while the ring is equipped, and that is what Worn-based
            // checks rely on.
            ringShared.m_equipStatusEffect = effect;

            JobWeapons.SetIcon(ring);
            EddgaItems.ShowModel(ring.ItemPrefab, Ring);

            // the ruby skin the flametal set wears; the ring wears the fire ruby itself
            var skin = ring.ItemPrefab.transform.Find("attach_skin");
            // The skin child is removed only if the template has one.
            if (skin) Object.DestroyImmediate(skin.gameObject);

            ItemManager.Instance.AddItem(ring);
        }

        // inherited from the template: every boost, slot and durability cost,
        // derived so new vanilla fields ride along instead of going missing
        internal static void Neutralise(ItemDrop.ItemData.SharedData s)
        {
            s.m_fullAdrenalineSE = null;
            s.m_maxAdrenaline = 0f;
            // Every float field whose name ends in Modifier is zeroed by reflection, so fields of
            // that kind added later are cleared too.
            foreach (var f in typeof(ItemDrop.ItemData.SharedData).GetFields())
                if (f.FieldType == typeof(float) && f.Name.EndsWith("Modifier"))
                    f.SetValue(s, 0f);
            s.m_armor = 0f;
            s.m_armorPerLevel = 0f;
            // A template with no modifier list is skipped instead of throwing.
            s.m_damageModifiers?.Clear();
            s.m_setName = "";
            s.m_setSize = 0;
            s.m_setStatusEffect = null;
            s.m_maxQuality = 1;
            s.m_useDurability = false;
            s.m_weight = 0.3f;
            s.m_teleportable = true;
        }

        public static bool Worn(Player p) => TrinketSlots.Wears(p, Ring);

        // hook point: any hit the wearer lands; skill hits are filtered where the patch lives
        internal static void OnHit(Player p, Character target, HitData hit)
        {
            // Hits landed while a shower is still running cannot start another.
            if (Time.time < _busyUntil || !Worn(p) || target.IsDead() || !BaseAI.IsEnemy(p, target)) return;
            // Random.value lies in 0 to 1, so returning at 0.10 or above leaves a 10% chance to
            // proc.
            if (Random.value >= ProcChance) return;

            // For example, a 100-damage hit gives 15 per bolt. With a staff and a matk of 80, 80
            // times 0.25 gives 20, and the larger value wins. Nine bolts of 20 then total 180.
            float perBolt = hit.GetTotalDamage() * BoltShareOfHit;
            if (Staffs.IsStaff(p.GetCurrentWeapon()))
                perBolt = Mathf.Max(perBolt, SkillAttacks.Matk(p) * BoltShareOfMatk);
            // A zero-damage hit with no staff would only produce empty bolts, so it is dropped.
            if (perBolt <= 0f) return;

            // the bolts land a beat after the swing that set them off; block the wave's own chain
            _busyUntil = Time.time + 1.35f + 0.2f;

            // Three elements times BoltsEach gives nine bolts.
            Plugin.Log.LogInfo($"Ring of Flamelord: {BoltsEach * 3} bolts of {perBolt:0.#} on {target.m_name}");
            DamageText.instance.ShowText(DamageText.TextType.Bonus,
                p.GetTopPoint() + Vector3.up * 0.3f, "Flamelord");
            p.StartCoroutine(Shower(p, target, perBolt));
        }

        static IEnumerator Shower(Player p, Character target, float each)
        {
            (GameObject fx, HitData.DamageTypes damage)[] waves =
            {
                (BoltVisuals.Fire, new HitData.DamageTypes { m_fire = each }),
                (BoltVisuals.Cold, new HitData.DamageTypes { m_frost = each }),
                (BoltVisuals.Lightning, new HitData.DamageTypes { m_lightning = each })
            };
            foreach (var wave in waves)
                for (int i = 0; i < BoltsEach; i++)
                {
                    // Checked before each bolt, so the shower stops once the target dies or either
                    // side is gone.
                    if (!target || target.IsDead() || !p) yield break;
                    // A missing effect skips that bolt but still waits, which keeps the timing the
                    // busy window assumes.
                    if (wave.fx) p.StartCoroutine(Bolt(p, target, wave.fx, wave.damage));
                    yield return new WaitForSeconds(0.15f);
                }
        }

        static IEnumerator Bolt(Player p, Character target, GameObject fx, HitData.DamageTypes damage)
        {
            FxBuilder.Spawn(fx, target.transform.position);
            yield return new WaitForSeconds(0.2f);
            // The target can die or vanish during the delay, so this is checked again before
            // sending the hit.
            if (!target || target.IsDead() || !p) yield break;

            // The marker tags the hit as a skill hit, and the autocast patch ignores those.
            SkillAttacks.SendHit(p, target, damage, Skills.SkillType.ElementalMagic, SkillDamage.Marker);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    public static class FlamelordAutocastPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            var p = Player.m_localPlayer;
            // Only hits the local player deals to non-players count, and skill hits, including the
            // ring's own bolts, are excluded.
            if (p == null || hit == null || __instance == p || __instance.IsPlayer() ||
                SkillDamage.IsSkillHit(hit) || hit.GetAttacker() != p) return;
            IfritItems.OnHit(p, __instance, hit);
        }
    }

    // the wearer resists fire
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    public static class FlamelordFireResistPatch
    {
        /// <summary>
        /// Running ahead of lower-priority prefixes means they see the fire damage after the cut.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        static void Prefix(Character __instance, HitData hit)
        {
            // The cut applies only on the local player's own client, and only while the ring is
            // worn.
            if (hit == null || !(__instance is Player p) || p != Player.m_localPlayer || !IfritItems.Worn(p)) return;
            // 50 fire damage becomes 45.
            hit.m_damage.m_fire *= 1f - IfritItems.FireCut;
        }
    }
}
