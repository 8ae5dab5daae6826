/*
 * Writes a tab-separated table of every item's primary and secondary attack settings to a file
 * under the BepInEx root, without changing game state. Run builds the header, walks the ObjectDB
 * items once per prefab name and asks AppendAttack for each attack slot. AppendAttack returns 1
 * when it wrote a row and 0 otherwise, and those returns add up to the count reported.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using UnityEngine;

namespace RagnarokJobs.Commands
{
    /// <summary>
    /// Writes the engine field names + values of every item's primary/secondary attack to
    /// &lt;BepInEx&gt;/RagnarokJobs_attacks.tsv. Read-only: changes nothing in the game.
    /// </summary>
    public class DumpAttacksCommand : ConsoleCommand
    {
        public override string Name => "ro_dumpattacks";
        public override string Help => "Write all vanilla item attacks to BepInEx/RagnarokJobs_attacks.tsv";

        public override void Run(string[] args)
        {
            // An empty item list means the object database isn't populated yet, so nothing is
            // written.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
            {
                Console.instance.Print("ObjectDB not ready. Load into a world first.");
                return;
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(string.Join("\t", new[]
            {
                "prefab", "slot", "itemType", "skill", "attackType", "animation", "chainLevels", "randomAnims",
                "projectile", "projectiles", "bursts", "burstInterval",
                "stamina", "eitr", "dmgMult", "range", "slash", "pierce", "blunt", "fire", "frost", "lightning", "poison", "spirit",
                "drawMin", "drawStaminaPerSec", "looping", "reload", "reloadTime", "reloadEitr", "speedFactor"
            }));

            int rows = 0;
            HashSet<string> seen = new HashSet<string>();
            // Rows follow ObjectDB's item order.
            foreach (GameObject prefab in ObjectDB.instance.m_items)
            {
                // Null entries and prefabs without an ItemDrop are skipped before the name reaches
                // the set, so they never block a later entry.
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null || !seen.Add(prefab.name)) continue;   // count each name once

                var shared = drop.m_itemData.m_shared;
                rows += AppendAttack(sb, prefab.name, "primary", shared, shared.m_attack);
                rows += AppendAttack(sb, prefab.name, "secondary", shared, shared.m_secondaryAttack);
            }

            // File.WriteAllText replaces any earlier dump at the same path.
            string path = Path.Combine(Paths.BepInExRootPath, "RagnarokJobs_attacks.tsv");
            File.WriteAllText(path, sb.ToString());
            Console.instance.Print($"Wrote {rows} attacks to {path}");
            Plugin.Log.LogInfo($"ro_dumpattacks: {rows} rows -> {path}");
        }

        private static int AppendAttack(StringBuilder sb, string prefab, string slot, ItemDrop.ItemData.SharedData shared, Attack attack)
        {
            if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return 0;   // no secondary, or an animation-less one

            var dmg = shared.m_damages;
            // The fields must stay in the header's order, 31 columns. The eight damage values come
            // from the item's shared damages, so the primary and secondary rows of one item show
            // the same damage.
            sb.AppendLine(string.Join("\t", new[]
            {
                prefab, slot,
                shared.m_itemType.ToString(), shared.m_skillType.ToString(), attack.m_attackType.ToString(), attack.m_attackAnimation,
                I(attack.m_attackChainLevels), I(attack.m_attackRandomAnimations),
                attack.m_attackProjectile ? attack.m_attackProjectile.name : "", I(attack.m_projectiles), I(attack.m_projectileBursts), F(attack.m_burstInterval),
                F(attack.m_attackStamina), F(attack.m_attackEitr), F(attack.m_damageMultiplier), F(attack.m_attackRange),
                F(dmg.m_slash), F(dmg.m_pierce), F(dmg.m_blunt), F(dmg.m_fire), F(dmg.m_frost), F(dmg.m_lightning), F(dmg.m_poison), F(dmg.m_spirit),
                F(attack.m_drawDurationMin), F(attack.m_drawStaminaDrain),
                attack.m_loopingAttack ? "1" : "0", attack.m_requiresReload ? "1" : "0", F(attack.m_reloadTime), F(attack.m_reloadEitrDrain), F(attack.m_speedFactor)
            }));
            return 1;
        }

        // Invariant culture so "0.5" stays "0.5" regardless of the player's locale.
        private static string I(int v) => v.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// Two decimals at most with trailing zeros dropped: 0.333 becomes "0.33", 1.5 stays "1.5"
        /// and 12 becomes "12".
        /// </summary>
        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
