/*
 * Builds a tab-separated table with one row per creature prefab and writes it to a file under the
 * BepInEx root. Run first needs the scene's prefab list, then writes a header and one row per
 * distinct prefab name that has a Character component. Each row reads the Character and, when
 * present, its MonsterAI, CapsuleCollider, first skinned renderer and CharacterDrop. Attacks and F
 * turn the carried items and the numbers into text. The row count is reported to the console and
 * to the plug-in log.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using Jotunn.Entities;
using UnityEngine;

namespace RagnarokJobs.Commands
{
    /// <summary>
    /// Writes, for every creature prefab, the fields the mod's creature code reads from its
    /// templates (body, speeds, AI, collider, skinned body, carried attacks, drops) to
    /// &lt;BepInEx&gt;/RagnarokJobs_creatures.tsv. Read-only: changes nothing in the game.
    /// </summary>
    public class DumpCreaturesCommand : ConsoleCommand
    {
        public override string Name => "ro_dumpcreatures";
        public override string Help => "Write every creature prefab's template fields to BepInEx/RagnarokJobs_creatures.tsv";

        public override void Run(string[] args)
        {
            // Before a world loads there is no prefab list, so the command prints a hint and
            // writes no file.
            if (ZNetScene.instance == null)
            {
                Console.instance.Print("Load into a world first.");
                return;
            }

            StringBuilder sb = new StringBuilder();
            // The header's 20 columns must stay in the same order as the cells built for each row
            // below; a new field needs a cell in both places.
            sb.AppendLine(string.Join("\t", new[]
            {
                "prefab", "name", "faction", "boss", "health", "walk", "speed", "run", "flying", "stagger",
                "view", "hear", "attackGap", "circulate", "radius", "height", "body", "bones", "attacks", "drops"
            }));

            int rows = 0;
            // Each name is written once, in name order, so the file is stable between runs.
            HashSet<string> seen = new HashSet<string>();
            // The first test skips destroyed or null entries in the prefab list.
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs.Where(p => p && p.GetComponent<Character>()).OrderBy(p => p.name))
            {
                // HashSet.Add returns false for a name already seen, so later prefabs with that
                // name are dropped.
                if (!seen.Add(prefab.name)) continue;
                Character body = prefab.GetComponent<Character>();
                MonsterAI ai = prefab.GetComponent<MonsterAI>();
                CapsuleCollider capsule = prefab.GetComponent<CapsuleCollider>();
                SkinnedMeshRenderer skin = prefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
                CharacterDrop drop = prefab.GetComponent<CharacterDrop>();
                // A missing component gives empty cells, not a shorter row, so every row keeps 20
                // columns. Drops read as prefab:chance:min-max, for example X:0.5:1-3.
                sb.AppendLine(string.Join("\t", new[]
                {
                    prefab.name, body.m_name, body.m_faction.ToString(), body.m_boss ? "1" : "0",
                    F(body.m_health), F(body.m_walkSpeed), F(body.m_speed), F(body.m_runSpeed),
                    body.m_flying ? "1" : "0", F(body.m_staggerDamageFactor),
                    ai ? F(ai.m_viewRange) : "", ai ? F(ai.m_hearRange) : "", ai ? F(ai.m_minAttackInterval) : "",
                    ai ? (ai.m_circulateWhileCharging ? "1" : "0") : "",
                    capsule ? F(capsule.radius) : "", capsule ? F(capsule.height) : "",
                    skin && skin.sharedMesh ? skin.sharedMesh.name : "", skin ? (skin.bones?.Length ?? 0).ToString(CultureInfo.InvariantCulture) : "",
                    string.Join(" ", Attacks(body as Humanoid)),
                    drop ? string.Join(" ", drop.m_drops.Where(d => d.m_prefab).Select(d => $"{d.m_prefab.name}:{F(d.m_chance)}:{d.m_amountMin}-{d.m_amountMax}")) : ""
                }));
                // Counts only written rows; skipped duplicates are not included.
                rows++;
            }

            string path = Path.Combine(Paths.BepInExRootPath, "RagnarokJobs_creatures.tsv");
            // The file is overwritten on every run.
            File.WriteAllText(path, sb.ToString());
            Console.instance.Print($"Wrote {rows} creatures to {path}");
            Plugin.Log.LogInfo($"ro_dumpcreatures: {rows} rows -> {path}");
        }

        /// <summary>
        /// The items a humanoid carries, where the mob builder looks for a template attack:
        /// default items, random weapons and random sets, as name:animation:range.
        /// </summary>
        private static IEnumerable<string> Attacks(Humanoid humanoid)
        {
            // A non-humanoid reaches here as null through the "as" cast and gives an empty attacks
            // cell.
            if (!humanoid) return Enumerable.Empty<string>();
            // Null arrays stand in as empty ones, and entries without an ItemDrop are skipped.
            return (humanoid.m_defaultItems ?? new GameObject[0]).Concat(humanoid.m_randomWeapon ?? new GameObject[0])
                .Concat((humanoid.m_randomSets ?? new Humanoid.ItemSet[0]).SelectMany(s => s.m_items ?? new GameObject[0]))
                .Where(i => i && i.GetComponent<ItemDrop>())
                .Select(i =>
                {
                    Attack attack = i.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
                    // An item whose shared data has no attack is listed by its name alone.
                    return attack == null ? i.name : $"{i.name}:{attack.m_attackAnimation}:{F(attack.m_attackRange)}";
                });
        }

        /// <summary>
        /// Keeps at most two decimals and drops trailing zeros, with a culture-independent point:
        /// 3.14159 gives "3.14" and 20 gives "20".
        /// </summary>
        private static string F(float v) => v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
