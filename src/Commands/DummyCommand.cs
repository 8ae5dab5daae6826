/*
 * Handles the ro_dummy console command, which either spawns a creature set up as a passive test
 * target in front of the local player or destroys such targets. Run parses the arguments and hands
 * off to Spawn, which turns free text into a creature prefab through Resolve, places and
 * instantiates it, stores flags on its network data and lets Dev.TrainingDummy configure it.
 * Resolve, Spawn, CreatureNames, Clear and the Tanks table are internal so the other dummy
 * commands reuse them. Resolve, Spawn, Clear and DefaultPrefabName read ZNetScene.instance without
 * a null check, so callers test it first as Run does.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace RagnarokJobs.Commands
{
    /// <summary>
    /// Spawns a passive test target.
    /// usage: ro_dummy [prefab] [stars 0..2]   (prefab defaults to TrainingDummy, else Greydwarf)
    ///        ro_dummy clear
    /// </summary>
    public class DummyCommand : ConsoleCommand
    {
        public override string Name => "ro_dummy";
        public override string Help => "[dev] Spawn a passive, immortal damage dummy: ro_dummy [prefab] [stars 0-2] | ro_dummy clear (also removes ro_dummy_live ones, MVPs and their minions)";
        public override bool IsCheat => true;

        private const string FallbackPrefab = "Greydwarf";

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) return;

            if (args.Length != 0 && args[0].ToLowerInvariant() == "clear")
            {
                Clear();
                return;
            }

            // Stars come from the second argument and are clamped: 5 becomes 2, -1 becomes 0, and
            // a missing or non-numeric value gives 0.
            int stars = args.Length > 1 && int.TryParse(args[1], out int lvl) ? Mathf.Clamp(lvl, 0, 2) : 0;
            Spawn(player, args.Length != 0 ? args[0] : DefaultPrefabName(), stars, false, 0f);
        }

        /// <summary>
        /// side shifts the spawn point along the player's right vector in metres, negative values
        /// to the left, while mortal and dps choose the configuration and the stored flags.
        /// </summary>
        internal static void Spawn(Player player, string prefabName, int stars, bool mortal, float side, bool dps = false)
        {
            GameObject prefab = Resolve(prefabName, out List<string> suggestions);
            if (prefab == null)
            {
                // An empty suggestion list means nothing matched at all, and a non-empty one means
                // the text was ambiguous.
                Console.instance.Print(suggestions.Count == 0
                    ? $"'{prefabName}' is not a creature (prefab or in-game name)"
                    : $"'{prefabName}' matches several creatures: " + string.Join(", ", suggestions));
                return;
            }

            prefabName = prefab.name;   // the input may have been an in-game name or a substring

            Vector3 forward = player.transform.forward;
            float ahead = mortal ? 6f : 3f;   // dying targets stand a little further out
            // For an immortal target with side 0 this is 3 m straight ahead and 0.5 m above the
            // player's feet, and flying creatures are raised further by their hover height.
            Vector3 pos = player.transform.position + forward * ahead + player.transform.right * side + Vector3.up * 0.5f;
            Character prefabChar = prefab.GetComponent<Character>();
            bool flying = Dev.TrainingDummy.CanFly(prefabChar);
            if (flying)
            {
                pos.y += Dev.TrainingDummy.HoverHeight(prefabChar);
            }
            GameObject go = Object.Instantiate(prefab, pos, Quaternion.LookRotation(-forward));
            Character dummy = go.GetComponent<Character>();
            if (flying) dummy.m_nview.GetZDO().Set("RO_DummyFly", true);
            if (dps) dummy.m_nview.GetZDO().Set("RO_DpsDummy", true);
            Dev.TrainingDummy.MarkAndConfigure(dummy, mortal);
            if (flying) dummy.TakeOff();
            dummy.SetLevel(stars + 1);                             // level 1 is no stars, so 1..3
            // Health is filled after the level is set, so it starts at the max health reported for
            // that level.
            dummy.SetHealth(dummy.GetMaxHealth());

            Console.instance.Print($"Spawned {(mortal ? "mortal" : "immortal")} {(dps ? "DPS " : "")}dummy '{prefabName}' ({stars}★, {dummy.GetMaxHealth():0} hp" +
                                   (flying ? $", flying {Dev.TrainingDummy.HoverHeight(prefabChar):0.#} m up)" : ")"));
        }

        public override List<string> CommandOptionList() => CreatureNames("clear");

        /// <summary>Every spawnable Character prefab, except players.</summary>
        private static IEnumerable<GameObject> Creatures() =>
            ZNetScene.instance.m_prefabs.Where(p => p && p.GetComponent<Character>() && !p.GetComponent<Player>());

        private static string Shown(GameObject p) => Localization.instance.Localize(p.GetComponent<Character>().m_name);

        /// <summary>Exact prefab first, then an exact (case-insensitive) match on name or in-game
        /// name, then a unique substring. Ambiguous text yields no prefab and the candidates to
        /// suggest, so "cave" can't silently spawn two creatures.</summary>
        internal static GameObject Resolve(string text, out List<string> suggestions)
        {
            suggestions = new List<string>();
            GameObject prefab = ZNetScene.instance.GetPrefab(text);
            if (prefab && prefab.GetComponent<Character>() && !prefab.GetComponent<Player>()) return prefab;

            List<GameObject> creatures = Creatures().ToList();
            // Matching from here on ignores case and surrounding spaces, while the direct
            // GetPrefab lookup above uses the raw text.
            string key = text.Trim().ToLowerInvariant();
            List<GameObject> exact = creatures.Where(p => p.name.ToLowerInvariant() == key || Shown(p).ToLowerInvariant() == key).ToList();
            if (exact.Count == 1) return exact[0];

            // Several exact matches are offered back as they are, and otherwise every creature
            // whose prefab or shown name contains the text is a candidate, so text contained in
            // two names gives a pool of two and spawns nothing.
            List<GameObject> pool = exact.Count > 1 ? exact : creatures.Where(p => p.name.ToLowerInvariant().Contains(key) || Shown(p).ToLowerInvariant().Contains(key)).ToList();
            if (pool.Count == 1) return pool[0];

            // At most 15 candidates are listed, each as its prefab name with the shown name, and
            // an empty pool yields an empty list.
            suggestions = pool.Take(15).Select(p => $"{p.name} ({Shown(p)})").ToList();
            return null;
        }

        internal static List<string> CreatureNames(params string[] extra)
        {
            List<string> options = new List<string>(extra);
            if (ZNetScene.instance != null)
            {
                options.AddRange(Creatures().Select(p => p.name));
            }

            return options;
        }

        /// <summary>The default by name: TrainingDummy when that build has it, else some ordinary creature.</summary>
        internal static string DefaultPrefabName()
        {
            // Takes the first prefab whose Character is recognised as the stock dummy or is named
            // TrainingDummy, and returns the fallback name when none exists.
            GameObject dummy = ZNetScene.instance.m_prefabs
                .FirstOrDefault(p => p && p.GetComponent<Character>() is { } c && (Dev.TrainingDummy.IsVanillaDummy(c) || p.name == "TrainingDummy"));
            return dummy ? dummy.name : FallbackPrefab;
        }

        private static bool IsSlave(Character c)
        {
            var nview = c.m_nview;
            // The validity check comes before GetZDO, so characters without live network data
            // count as not being minions.
            return nview && nview.IsValid() && nview.GetZDO().GetBool("ro_mvp_slave", false);
        }

        internal static void Clear()
        {
            int cleared = 0, mvps = 0;
            // Loops over a copy of the character list, so the set being walked stays fixed while
            // characters are destroyed.
            foreach (Character c in Character.GetAllCharacters().ToList())
            {
                // MVPs and their minions are removed along with dummies, and a dummy that is also
                // an MVP part is counted under MVPs.
                bool mvpPart = RagnarokJobs.Creatures.RoMvps.Of(c) != null || IsSlave(c);
                if (!Dev.TrainingDummy.IsDummy(c) && !mvpPart) continue;
                c.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
                if (mvpPart) mvps++; else cleared++;
            }

            Console.instance.Print($"Removed {cleared} dummies" + (mvps > 0 ? $" and {mvps} MVP(s) and minions" : ""));
        }

        // The four tanks ro_dummy_live spawns for combat testing.
        internal static readonly (string key, string prefab)[] Tanks =
        {
            ("troll",       "Troll"),
            ("abomination", "Abomination"),
            ("golem",       "StoneGolem"),
            ("lox",         "Lox"),
        };
    }
}
