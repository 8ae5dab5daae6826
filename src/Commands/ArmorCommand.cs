/*
 * Gives the local player one armour set and equips each piece, with one command instance per entry
 * of Sets. Run reads an optional quality and looks up each item prefab in ObjectDB. It caps the
 * quality at that item's max, adds the item to the inventory and equips it. Successes and failures
 * go into two lists that are printed at the end, so a missing or unplaceable piece is reported
 * while the rest of the set is still worn.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace RagnarokJobs.Commands
{
    // ro_armor_<set> [quality]: give and wear a vanilla armour set - chest, legs, helmet and cape.
    // Quality is clamped to each piece's max.
    public class ArmorCommand : ConsoleCommand //<prefab>, display name, pieces
    {
        private const int DefaultQuality = 3;
        /// <summary>
        /// The set this instance hands out; Name and Help are built from it, so each entry of Sets
        /// needs its own instance.
        /// </summary>
        private readonly (string prefab, string display, string[] items) _set;

        /// <summary>
        /// Each tuple is (name suffix, display name, item prefab names); the suffix makes the
        /// console name, e.g. "swamp" gives ro_armor_swamp. Items are looked up one by one in Run,
        /// so a name that does not exist only lands in the missed list.
        /// </summary>
        public static readonly (string prefab, string display, string[] items)[] Sets =
        {
            ("meadow", "Leather", new[] { "ArmorLeatherChest", "ArmorLeatherLegs", "HelmetLeather", "CapeDeerHide" }),
            ("black", "Bronze", new[] { "ArmorBronzeChest", "ArmorBronzeLegs", "HelmetBronze", "CapeTrollHide" }),
            ("swamp", "Iron", new[] { "ArmorIronChest", "ArmorIronLegs", "HelmetIron", "CapeTrollHide" }),
            ("mountain", "Wolf", new[] { "ArmorWolfChest", "ArmorWolfLegs", "HelmetDrake", "CapeWolf" }),
            ("plains", "Padded", new[] { "ArmorPaddedCuirass", "ArmorPaddedGreaves", "HelmetPadded", "CapeLox" }),
            ("mist", "Carapace", new[] { "ArmorCarapaceChest", "ArmorCarapaceLegs", "HelmetCarapace", "CapeFeather" }),
            ("ash", "Flametal", new[] { "ArmorFlametalChest", "ArmorFlametalLegs", "HelmetFlametal", "CapeAsh" })
        };

        public override string Name => "ro_armor_" + _set.prefab;

        public override string Help => $"[dev] [quality] Give and wear the {_set.display} set (chest, legs, helmet, cape) at quality {DefaultQuality} (or the one given)";
        public override bool IsCheat => true;

        public ArmorCommand((string prefab, string display, string[] items) set)
        {
            _set = set;
        }

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null || ObjectDB.instance == null) return;

            // A parsed number is raised to at least 1 but not capped yet; e.g. "0" gives 1, while
            // "abc" or no argument gives 3. The cap is applied per piece below.
            int quality = args.Length > 0 && int.TryParse(args[0], out int q) ? Mathf.Max(1, q) : DefaultQuality;
            List<string> done = new List<string>();
            List<string> missed = new List<string>();

            foreach (string item in _set.items)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
                ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (!drop)
                {
                    missed.Add(item + ": no such item");
                    continue;
                }

                // e.g. quality 5 on a piece whose max is 4 gives 4, so pieces of one set can end
                // up at different qualities.
                int useQuality = Mathf.Min(quality, drop.m_itemData.m_shared.m_maxQuality);
                // A null result is read as no room for the item.
                ItemDrop.ItemData gave = player.GetInventory().AddItem(item, 1, useQuality, 0, 0L, "", true, false);
                if (gave == null)
                {
                    missed.Add(item + ": inventory full");
                    continue;
                }

                // Equips the instance just added, so the name and armour printed next come from
                // the worn item.
                player.EquipItem(gave, true);
                done.Add($"{Localization.instance.Localize(gave.m_shared.m_name)} q{useQuality} ({gave.GetArmor():0} armour)");
            }

            // The body armour total is only printed when at least one piece was given.
            string body = done.Count > 0 ? $"\n  Body armour now {player.GetBodyArmor():0}" : "";
            Console.instance.Print($"{_set.display} set ({_set.prefab}):\n  "
                                   + string.Join("\n  ", done) + body);
            if (missed.Count > 0)
                Console.instance.Print("Not given: " + string.Join(", ", missed));
        }

        /// <summary>
        /// Tab completion offers qualities 1 to 4 only; higher typed values still parse and are
        /// capped by each piece's max.
        /// </summary>
        public override List<string> CommandOptionList() => Enumerable.Range(1, 4).Select(i => i.ToString()).ToList();
    }
}
