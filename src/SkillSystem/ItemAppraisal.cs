using System.Collections.Generic;
using System.Linq;
using RagnarokJobs.Items;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.SkillSystem
{
    // Turns items — mats, food, loot — into coins. One Appraisal level adds 5% to every price,
    // starting from half at level 0.
    public static class ItemAppraisal
    {
        // Coins per unit for each biome tier; a trophy is ×10.
        private static readonly int[] TierCoins = { 0, 2, 4, 6, 8, 12, 16, 20 };
        /// <summary>
        /// A trophy listed by tier sells for ten times its tier's coins: a tier 3 trophy is 6 × 10
        /// = 60 before the level factor.
        /// </summary>
        public const int TrophyFactor = 10;
        /// <summary>
        /// Crafted items are worth half the summed worth of their ingredients.
        /// </summary>
        public const float CraftedShare = 0.5f;

        // Flat coin prices for bulk building materials.
        private static readonly Dictionary<string, int> Endless = new Dictionary<string, int>
        {
            { "Wood", 1 }, { "Stone", 1 }, { "Flint", 1 }, { "FineWood", 2 },
            { "RoundLog", 2 }, { "Coal", 2 }, { "ElderBark", 3 }, { "YggdrasilWood", 6 },
            { "BlackMarble", 6 }, { "Blackwood", 7 }, { "Grausten", 7 },
        };

        public const int FishFactor = 5;
        public const int GearFactor = 10;
        public const float AmmoShare = 0.25f;

        /// <summary>
        /// Filled once by the static constructor; later assignments to the same name overwrite, so
        /// a name listed in two biomes takes the later tier.
        /// </summary>
        private static readonly Dictionary<string, int> Tier = new Dictionary<string, int>();
        /// <summary>
        /// Holds base prices per prefab name for the life of the process, including zeros, so an
        /// item priced before ObjectDB was ready keeps that price.
        /// </summary>
        private static readonly Dictionary<string, float> Cache = new Dictionary<string, float>();

        // Price multiplier by Appraisal level: half at level 0, +5% per level.
        public static float LevelFactor(int lv)
        {
            // Level 0 gives 0.5, level 10 gives 1.0 and level 20 gives 1.5; no upper clamp is
            // applied.
            return 0.5f + 0.05f * lv;
        }

        private static void Biome(int tier, params string[] names)
        {
            foreach (var name in names)
                Tier[name] = tier;
        }

        // The biome tier of each named item. A biome only has to be named here to price.
        static ItemAppraisal()
        {
            Biome(1,
                "Resin", "LeatherScraps", "DeerHide", "Feathers", "Honey",
                "Raspberry", "Mushroom", "Dandelion", "RawMeat", "NeckTail", "HardAntler", "FishRaw",
                "TrophyBoar", "TrophyDeer", "TrophyNeck", "TrophyEikthyr");
            Biome(2,
                "CopperOre", "TinOre", "Copper", "Tin", "Bronze", "BoneFragments", "GreydwarfEye",
                "SurtlingCore", "TrollHide", "AncientSeed", "Blueberries", "MushroomYellow",
                "Carrot", "CarrotSeeds", "Thistle", "CryptKey",
                "TrophyGreydwarf", "TrophyGreydwarfBrute", "TrophyGreydwarfShaman",
                "TrophySkeleton", "TrophySkeletonPoison",
                "TrophyFrostTroll", "TrophyForestTroll", "TrophyGhost", "TrophyTheElder", "TrophySkeletonHildir");
            Biome(3,
                "IronScrap", "IronOre", "Iron", "Bloodbag", "Chitin", "Guck", "Entrails", "Ooze",
                "WitheredBone", "Turnip", "TurnipSeeds", "Root", "Wishbone", "SerpentScale", "SerpentMeat", "Pukeberries",
                "TrophyDraugr", "TrophyDraugrElite", "TrophyDraugrFem", "TrophyBlob", "TrophyLeech",
                "TrophySurtling", "TrophyWraith", "TrophyAbomination", "TrophyBonemass", "TrophySerpent",
                "TrophyBjornUndead");
            Biome(4,
                "SilverOre", "Silver", "Obsidian", "WolfPelt", "WolfFang", "FreezeGland", "Crystal",
                "DragonEgg", "DragonTear", "Onion", "OnionSeeds", "WolfMeat",
                "TrophyWolf", "TrophyHatchling", "TrophyFenring", "TrophyCultist", "TrophyCultist_Hildir",
                "TrophySGolem", "TrophyUlv", "TrophyDragonQueen", "TrophyBjorn",
                "TrophyBlob_Frost");
            Biome(5,
                "BlackMetalScrap", "BlackMetal", "Barley", "Flax", "LinenThread", "BarleyFlour",
                "Cloudberry", "LoxPelt", "LoxMeat", "Needle", "Tar", "GoblinTotem", "YagluthDrop",
                "TrophyDeathsquito", "TrophyGoblin", "TrophyGoblinBrute", "TrophyGoblinShaman", "TrophyLox",
                "TrophyGrowth", "TrophyGoblinKing",
                "TrophyGoblinBruteBrosBrute", "TrophyGoblinBruteBrosShaman", "TrophyBarka");
            Biome(6,
                "Eitr", "Sap", "BlackCore", "Carapace", "Mandible", "Softtissue", "RoyalJelly",
                "GiantBloodSack", "Bilebag", "ScaleHide",
                "Wisp", "MushroomJotunPuffs", "MushroomMagecap", "CopperScrap", "HareMeat", "BugMeat", "QueenDrop",
                "TrophySeeker", "TrophySeekerBrute", "TrophyTick", "TrophyGjall", "TrophyDvergr",
                "TrophyHare", "TrophySeekerQueen", "TrophyJotunWarrior", "TrophyJotunWitch", "TrophyMole",
                "TrophyMoose", "TrophyWrithan");
            Biome(7,
                "FlametalOre", "FlametalOreNew", "Flametal", "FlametalNew", "CharcoalResin", "MoltenCore",
                "AskHide", "AskBladder", "BonemawSerpentTooth", "CelestialFeather", "Vineberry",
                "Fiddleheadfern", "MorgenSinew",
                "MorgenHeart", "CharredBone", "CharredCogwheel", "AsksvinMeat", "VoltureMeat", "VoltureEgg",
                "SulfurStone", "ProustitePowder",
                "Bell", "Larva", "FaderDrop", "TrophyAsksvin", "TrophyCharredArcher", "TrophyCharredMage",
                "TrophyCharredMelee", "TrophyFallenValkyrie", "TrophyMorgen", "TrophyBonemawSerpent",
                "TrophyVolture", "TrophyFader", "TrophyBlob_Lava");
        }

        // Worth of one of the item: its own value, else its flat or tier price, else half its
        // recipe cost, else a price by kind from its tier. Memoised.
        private static float BaseUnit(string prefab, int depth = 0)
        {
            // Coins price at zero so they can never be sold for more coins.
            if (string.IsNullOrEmpty(prefab) || prefab == "Coins")
                return 0f;
            if (Cache.TryGetValue(prefab, out var cached))
                return cached;
            var go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var data = go ? go.GetComponent<ItemDrop>()?.m_itemData : null;
            float unit;
            // A positive game value wins over every table, so valuables always sell at their
            // listed worth.
            if (data?.m_shared.m_value > 0)
                unit = data.m_shared.m_value;
            else if (Endless.TryGetValue(prefab, out var flat))
                unit = flat;
            else if (Tier.TryGetValue(prefab, out var tier))
                unit = TierCoins[tier] * (prefab.StartsWith("Trophy") ? TrophyFactor : 1);
            else if (data == null)
                unit = 0f;
            else
            {
                // Depth caps recursion through recipe chains at 6, so a cyclic recipe ends at zero
                // rather than looping.
                unit = depth < 6 ? Crafted(data, 1, depth) : 0f;
                // An uncraftable or zero-cost item falls back to a price by kind from its tier.
                if (unit <= 0f) unit = ByType(data, ItemTier(prefab, depth));
            }
            // Written only after the recursive calls return, so ingredients are cached before the
            // item made from them.
            Cache[prefab] = unit;
            return unit;
        }

        // The biome tier of an item: its own tier, the flat price of a bulk material, else the
        // highest tier anywhere in its recipe chain, and 1 for an untiered raw drop.
        public static int ItemTier(string prefab, int depth = 0)
        {
            if (Tier.TryGetValue(prefab, out var mat)) return mat;
            // A bulk material's flat coin price doubles as its tier here, so Blackwood reads as
            // tier 7.
            if (Endless.TryGetValue(prefab, out var flat)) return flat;
            var go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            var data = go ? go.GetComponent<ItemDrop>()?.m_itemData : null;
            var recipe = data != null && depth < 6 ? ObjectDB.instance.GetRecipe(data) : null;
            // An untiered item with no recipe, or beyond depth 6, counts as tier 1.
            int best = 1;
            if (recipe != null)
                foreach (var r in recipe.m_resources)
                    if (r.m_resItem)
                        best = Mathf.Max(best, ItemTier(r.m_resItem.name, depth + 1));
            return best;
        }

        // By kind from the tier's coins: trophies and gear ×10, fish ×5, ammo a quarter, the rest ×1.
        private static float ByType(ItemDrop.ItemData data, int tier)
        {
            // The clamp keeps tier 0 and out-of-range tiers from indexing past the table; tier 0
            // prices as tier 1.
            int coins = TierCoins[Mathf.Clamp(tier, 1, TierCoins.Length - 1)];
            switch (data.m_shared.m_itemType)
            {
                // A Trophy-typed item reaches here only when it is not in the tier table; listed
                // trophies are priced in BaseUnit.
                case ItemDrop.ItemData.ItemType.Trophy: return coins * TrophyFactor;
                case ItemDrop.ItemData.ItemType.Fish: return coins * FishFactor;
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    return coins * AmmoShare;
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Trinket:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                    return coins * GearFactor;
                default: return coins;
            }
        }

        // Ingredients summed over every quality up to this one — the cheapest one where the recipe
        // takes only one of them — at half their worth, per unit the recipe yields at quality 1.
        static float Crafted(ItemDrop.ItemData data, int quality, int depth)
        {
            var recipe = ObjectDB.instance.GetRecipe(data);
            if (recipe == null) return 0f;

            float spent = 0f;
            // Summing every quality up to the target means an upgraded item counts the cost of
            // each upgrade step too; quality 0 or below is treated as 1.
            for (int q = 1; q <= Mathf.Max(1, quality); q++)
            {
                float all = 0f, cheapest = float.MaxValue;
                foreach (var r in recipe.m_resources)
                    if (r.m_resItem)
                    {
                        // Each ingredient is priced recursively at one level deeper, which also
                        // fills the cache for it.
                        float c = r.GetAmount(q) * BaseUnit(r.m_resItem.name, depth + 1);
                        all += c;
                        cheapest = Mathf.Min(cheapest, c);
                    }
                // When nothing resolves, cheapest stays at MaxValue and the sum of zeros is used
                // instead.
                spent += recipe.m_requireOnlyOneIngredient && cheapest < float.MaxValue ? cheapest : all;
            }
            // Only at quality 1 is the total divided by the yield: a recipe making 20 arrows from
            // 8 coins of materials gives 0.5 × 8 / 20 = 0.2 each.
            return CraftedShare * spent / Mathf.Max(1, quality <= 1 ? recipe.m_amount : 1);
        }

        private static bool IsValuable(ItemDrop.ItemData item) => item.m_shared.m_value > 0;

        // The price of one at this Appraisal level. An item with its own value sells for exactly
        // that; an upgraded crafted item prices on its recipe up to its quality.
        public static float UnitPrice(ItemDrop.ItemData item, int lv)
        {
            if (item?.m_dropPrefab == null) return 0f;
            var prefab = item.m_dropPrefab.name;
            if (IsValuable(item)) return item.m_shared.m_value;
            // Tiered items skip the upgrade path, so a listed item keeps its tier price at any
            // quality.
            float u = item.m_quality > 1 && !Tier.ContainsKey(prefab)
                ? Crafted(item, item.m_quality, 0) : 0f;
            if (u <= 0f) u = BaseUnit(prefab, 0);
            // The level factor scales every price except an item's own game value.
            return u * LevelFactor(lv);
        }

        // Coins for count units, floored.
        public static int SalePrice(ItemDrop.ItemData item, int count, int lv)
        {
            // The 0.001 epsilon absorbs float error, so 0.2 × 5 that comes out as 0.99999 still
            // floors to 1 coin.
            return Mathf.FloorToInt(UnitPrice(item, lv) * count + 0.001f);
        }

        // How many units it takes to make one coin.
        public static int Bundle(ItemDrop.ItemData item, int lv)
        {
            float u = UnitPrice(item, lv);
            // At 0.3 a unit, 1 / 0.3 = 3.33 rounds up to 4 units per coin; the epsilon stops an
            // exact 1 / 0.25 = 4 from rounding to 5.
            return u >= 1f ? 1 : Mathf.CeilToInt(1f / u - 0.001f);
        }

        // Why this stack can't be sold, or null if it can.
        public static string Blocker(Player p, ItemDrop.ItemData item, int lv)
        {
            if (item.m_equipped) return "equipped";
            if (JobWeapons.IsJobWeapon(item)) return "a job weapon";
            if (item.m_dropPrefab != null && item.m_dropPrefab.name == "Coins")
                return "coins";
            if (UnitPrice(item, lv) <= 0f) return "worth nothing";
            // The whole stack is tested here, so a stack worth at least a coin is sellable even
            // when a smaller count passed to Sell is not.
            if (SalePrice(item, item.m_stack, lv) >= 1) return null;
            return string.Format("worth less than a coin (sells {0} at a time)", Bundle(item, lv));
        }

        // Count (clamped to the stack) sold, coins back into the inventory. Returns the take, 0 if
        // blocked or nothing covers even one coin.
        public static int Sell(Player p, ItemDrop.ItemData item, int count, int lv)
        {
            if (Blocker(p, item, lv) != null) return 0;
            var inv = p.GetInventory();
            // Checked before removal, so a stale item reference taken from another container pays
            // nothing.
            if (!inv.ContainsItem(item)) return 0;

            // A count of zero or less sells one unit, and a count above the stack sells the whole
            // stack.
            count = Mathf.Clamp(count, 1, item.m_stack);
            int coins = SalePrice(item, count, lv);
            if (coins < 1) return 0;

            // The item is removed before the coins are given; the coins are never lost, since what
            // does not fit is dropped.
            inv.RemoveItem(item, count);
            GiveCoins(p, coins);
            return coins;
        }

        // Stack into the inventory where there's room, drop the rest, and stamp the world level
        // on every stack either way.
        private static void GiveCoins(Player p, int coins)
        {
            var proto = ObjectDB.instance.GetItemPrefab("Coins");
            if (!proto || coins <= 0) return;
            var inv = p.GetInventory();
            // Payments are split into stacks no larger than the coin prefab's maximum stack size.
            int max = proto.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize;
            while (coins > 0)
            {
                int amount = Mathf.Min(coins, max);
                coins -= amount;
                // Each stack clones a fresh item so that no two stacks share data.
                var data = proto.GetComponent<ItemDrop>().m_itemData.Clone();
                data.m_dropPrefab = proto;
                data.m_stack = amount;
                data.m_worldLevel = (byte)Game.m_worldLevel;
                // Stacks that don't fit are dropped a metre in front of the player and one up.
                if (!inv.AddItem(data))
                    ItemDrop.DropItem(data, data.m_stack,
                        p.transform.position + p.transform.forward + Vector3.up, p.transform.rotation);
            }
        }

        public static bool Open(SkillContext c)
        {
            AppraisalWindow.Open(c.Level);
            return true;
        }
    }
}
