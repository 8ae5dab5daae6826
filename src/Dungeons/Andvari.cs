/*
 * Builds a dungeon trader with a limited, saved stock and patches the game's Trader so that stock
 * is enforced. Template makes one object per dungeon location and caches it: a copy of the dvergr
 * mage's visual with its scripts removed, hair skinned onto its bones, a pouch that follows the
 * right hand, a collider, and a Trader filled from the dungeon's wares. At runtime Start stands
 * him on his level's Andvari point. The Harmony patches skip Trader.Update for him, cut
 * GetAvailableItems down to what Remaining reports, and record each purchase through Sold on the
 * ZDO of the nearest ZNetView above him.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using RagnarokJobs.Items;
using UnityEngine;

namespace RagnarokJobs.Dungeons
{
    /**
     * Andvari, the Lost Dvergr: a trader standing in each world dungeon. He is built once per
     * dungeon from the dvergr mage's body with a male dvergr's hair and a treasure pouch in his
     * right hand. His stock is limited; what is left of each ware is kept on the dungeon's ZDO.
     */
    public class Andvari : MonoBehaviour
    {
        public const string Name = "Andvari, the Lost Dvergr";
        public string m_location;
        /// <summary>
        /// Returned by RareChance for dead-branch prefabs; because it is below 1, Remaining gives
        /// those wares a starting stock of zero.
        /// </summary>
        public const float BranchChance = 0.03f;
        /// <summary>
        /// Price of the single dead branch that BranchWare adds for the dungeon's biome.
        /// </summary>
        public const int BranchPrice = 2000;

        /// <summary>
        /// Keyed by dungeon Location; each entry is the root object built by Template.
        /// </summary>
        private static readonly Dictionary<string, GameObject> _templates = new Dictionary<string, GameObject>();

        /// <summary>
        /// Looked up again on every access, so it depends on m_location, which Template sets right
        /// after adding this component and before Start runs.
        /// </summary>
        private DungeonDef Def => DungeonDefs.Find(m_location);

        // wares: prefab, stack, price, stock
        internal static readonly (string, int, int, int)[] AlwaysWares =
        {
            ("RO_PotionRed", 1, 10, 50),
            ("RO_PotionGreen", 1, 30, 50),
            ("RO_PotionWhite", 1, 80, 50),
            ("RO_GrapeJuice", 1, 10, 50),
            ("RO_Strawberry", 1, 30, 50),
            ("RO_PotionBlue", 1, 80, 50),
            ("RO_MeadMending", 1, 150, 5),
            ("RO_MeadWarding", 1, 250, 5),
            ("RO_MeadProtection", 1, 200, 5)
        };

        internal static readonly (string, int, int, int)[] PayonWares =
        {
            ("RawMeat", 5, 25, 50),
            ("DeerMeat", 5, 25, 50),
            ("BjornMeat", 5, 40, 25),
            ("TrophyBjorn", 1, 180, 1),
            ("TrophyGreydwarfBrute", 1, 60, 1),
            ("TrophyGreydwarfShaman", 1, 60, 1),
            ("Copper", 5, 90, 30),
            ("MeadPoisonResist", 1, 40, 25),
            ("QueensJam", 1, 25, 10),
            ("RO_LureMeadows", 1, 20, 10),
            ("FeastBlackforest", 1, 150, 1),
            ("FeastMeadows", 1, 100, 1)
        };

        // Builds (once per dungeon) the trader object under the holder.
        internal static GameObject Template(DungeonDef dungeon, Transform holder, Material template)
        {
            // The second test catches a cached object that Unity has destroyed: the dictionary
            // still holds it but it compares as false, so the trader is rebuilt.
            if (_templates.TryGetValue(dungeon.Location, out GameObject cached) && cached)
                return cached;

            GameObject mage = PrefabManager.Instance.GetPrefab("DvergerMage");
            Transform visual = mage ? mage.transform.Find("Visual") : null;
            // Nothing is cached on this path, so a later call tries the build again.
            if (!visual)
            {
                Plugin.Log.LogWarning("Andvari: no DvergerMage body found, he is left out");
                return null;
            }

            var root = new GameObject("RO_Andvari");
            root.transform.SetParent(holder, false);
            root.layer = LayerMask.NameToLayer("character");
            // worldPositionStays false puts the copied body at the root's origin, so the collider
            // and floor placement below line up with its feet.
            GameObject body = Instantiate(visual.gameObject, root.transform, false);
            body.name = "Visual";
            // Strips every script from the copied body, including inactive children, so none of
            // the mage's game logic runs; an Animator is not a MonoBehaviour and stays.
            foreach (MonoBehaviour behaviour in body.GetComponentsInChildren<MonoBehaviour>(true))
                DestroyImmediate(behaviour);

            // hair skinned onto the body's own bones
            SkinnedMeshRenderer skin = body.GetComponentInChildren<SkinnedMeshRenderer>(true);
            GameObject hairPrefab = PrefabManager.Instance.GetPrefab("DvergerHairMale");
            Transform hairSource = hairPrefab ? hairPrefab.transform.Find("attach_skin") : null;
            // Hair is added only if both the hair prefab's attach_skin child and a body skin
            // exist; otherwise he goes without hair.
            if (hairSource && skin)
            {
                GameObject hair = Instantiate(hairSource.gameObject, body.transform, false);
                hair.name = "Hair";
                hair.SetActive(true);
                // Leaves the capsule added below as his only collider.
                foreach (Collider collider in hair.GetComponentsInChildren<Collider>(true))
                    DestroyImmediate(collider);
                foreach (SkinnedMeshRenderer hairSkin in hair.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Handing the hair the body's root bone and bone array makes it follow the
                    // body's animation; its bone indices must line up with that array.
                    hairSkin.rootBone = skin.rootBone;
                    hairSkin.bones = skin.bones;
                }
            }

            WeaponModels.Model pouchModel = WeaponModels.Load("RO_AndvariPouch");
            Transform hand = Find(body.transform, "r.hand");
            // A pouch needs the model, the r.hand bone and the material template; when the model
            // loaded but the bone or the material is missing, nothing is logged.
            if (pouchModel != null && hand && template)
            {
                var pouch = new GameObject("Pouch");
                // Parented to the root rather than the hand bone; AndvariPouch moves it to the
                // hand each frame.
                pouch.transform.SetParent(root.transform, false);
                pouch.AddComponent<MeshFilter>().sharedMesh = WeaponModels.MakeMesh(pouchModel, "RO_AndvariPouch");
                pouch.AddComponent<MeshRenderer>().sharedMaterials = WeaponModels.Materials(pouchModel, template, "RO_AndvariPouch");
                AndvariPouch follow = pouch.AddComponent<AndvariPouch>();
                follow.m_hand = hand;
                // May be null, in which case the pouch sits on the hand position alone.
                follow.m_fingers = Find(body.transform, "r.middle1");
            }
            else if (pouchModel == null)
            {
                Plugin.Log.LogWarning("Andvari: RO_AndvariPouch.rjm missing, his hand is empty");
            }

            // Centre 0.75 and height 1.5 make the capsule run from the root's origin at his feet
            // up to 1.5 m.
            CapsuleCollider capsule = root.AddComponent<CapsuleCollider>();
            capsule.center = Vector3.up * 0.75f;
            capsule.height = 1.5f;
            capsule.radius = 0.35f;

            Trader trader = root.AddComponent<Trader>();
            trader.m_name = Name;
            trader.m_standRange = 0f;
            trader.m_dialogHeight = 1.9f;
            trader.m_randomTalkInterval = 40f;
            trader.m_randomTalk = new List<string>
            {
                "Lost? So am I. Have been for... a while.",
                "Every coin finds its way back to me.",
                "These caves go on and on..."
            };
            trader.m_randomGreets = new List<string> { "A living face! Come, trade!" };
            trader.m_randomGoodbye = new List<string> { "Mind the dark." };
            trader.m_randomStartTrade = new List<string>
            {
                "Coins for things, things for coins.",
                "What'll it be?",
                "Everything has a price."
            };
            trader.m_randomBuy = new List<string> { "A fine choice.", "Hah! Sold." };
            trader.m_randomSell = new List<string> { "Mine now.", "Into the pouch it goes." };
            trader.m_randomGiveItemNo = new List<string> { "I've no use for that." };
            trader.m_randomUseItemAlreadyRecieved = new List<string> { "You gave me that already." };
            // Wares whose prefab has no ItemDrop are skipped; the stock counts are not set here
            // but applied through the GetAvailableItems patch.
            trader.m_items = Stock(dungeon.Wares);

            // Must come after the Trader so GetComponent<Andvari> in the patches finds it on the
            // same object.
            root.AddComponent<Andvari>().m_location = dungeon.Location;
            // Cached only once the build has gone through.
            _templates[dungeon.Location] = root;
            return root;
        }

        // the dead branch of the dungeon's biome, if it has one
        internal static (string, int, int, int)[] BranchWare(Heightmap.Biome biome)
        {
            // Biomes outside the switch, such as Meadows, get an empty array, so DungeonDef.Wares
            // adds no branch for them.
            string branch = Branch(biome);
            if (branch != null)
                return new[] { (branch, 1, BranchPrice, 1) };
            return new (string, int, int, int)[0];
        }

        private static string Branch(Heightmap.Biome biome)
        {
            switch (biome)
            {
                case Heightmap.Biome.BlackForest:
                    return "RO_DeadBranchBlackForest";
                case Heightmap.Biome.Swamp:
                    return "RO_DeadBranchSwamp";
                case Heightmap.Biome.Mountain:
                    return "RO_DeadBranchMountain";
                case Heightmap.Biome.Plains:
                    return "RO_DeadBranchPlains";
                case Heightmap.Biome.Mistlands:
                    return "RO_DeadBranchMistlands";
                case Heightmap.Biome.AshLands:
                    return "RO_DeadBranchAshlands";
                case Heightmap.Biome.DeepNorth:
                    return "RO_DeadBranchDeepNorth";
                default:
                    return null;
            }
        }

        internal static float RareChance(string prefab)
        {
            // Null and every prefab that is not a dead branch count as always stocked (1).
            if (prefab == null || !prefab.StartsWith("RO_DeadBranch"))
                return 1f;
            return BranchChance;
        }

        private static List<Trader.TradeItem> Stock((string, int, int, int)[] wares)
        {
            var items = new List<Trader.TradeItem>();
            // The stock count is dropped here; limits come from Remaining and the ZDO.
            foreach ((string prefab, int stack, int price, _) in wares)
            {
                ItemDrop drop = PrefabManager.Instance.GetPrefab(prefab)?.GetComponent<ItemDrop>();
                if (drop)
                    items.Add(new Trader.TradeItem
                    { m_prefab = drop, m_stack = stack, m_price = price, m_requiredGlobalKey = RoMeads.RequiredKey(prefab) });
                else
                    Plugin.Log.LogWarning("Andvari: no item " + prefab);
            }
            return items;
        }

        /// <summary>
        /// For example "RO_PotionRed" gives the ZDO key "ro_andvari_RO_PotionRed".
        /// </summary>
        internal static string StockKey(string prefab) => "ro_andvari_" + prefab;

        internal ZDO Record()
        {
            // Searches this object and its parents, so the stock is kept on the ZDO of the
            // networked object that holds him.
            ZNetView nview = GetComponentInParent<ZNetView>();
            if (!nview || !nview.IsValid())
                return null;
            return nview.GetZDO();
        }

        // what is left of a ware; rare wares start with none
        internal int Remaining(string prefab)
        {
            // Stays 0 for a prefab not among the wares; with duplicates the last match wins. For
            // example RO_PotionRed starts at 50, while RO_DeadBranchSwamp starts at 0 because
            // RareChance gives 0.03, so it is listed only once the ZDO holds a positive count
            // under its key.
            int stock = 0;
            foreach ((string, int, int, int) ware in Def.Wares)
                if (ware.Item1 == prefab)
                    stock = RareChance(prefab) < 1f ? 0 : ware.Item4;

            ZDO record = Record();
            // Without a valid view the starting stock is returned and nothing is saved.
            if (record == null)
                return stock;
            return record.GetInt(StockKey(prefab), stock);
        }

        internal void Sold(string prefab, int count)
        {
            ZNetView nview = GetComponentInParent<ZNetView>();
            if (!nview || !nview.IsValid())
                return;
            // Ownership is claimed first so that this client is the one setting the ZDO value.
            if (!nview.IsOwner())
                nview.ClaimOwnership();
            // Reads the current count before writing and never goes below 0: 50 left and 1 sold
            // stores 49; 3 left and 5 sold stores 0.
            nview.GetZDO().Set(StockKey(prefab), Mathf.Max(0, Remaining(prefab) - count));
        }

        /// <summary>
        /// Depth-first and pre-order: returns the first transform with that exact name, or null
        /// when none matches.
        /// </summary>
        private static Transform Find(Transform t, string name)
        {
            if (t.name == name)
                return t;
            foreach (Transform child in t)
            {
                Transform found = Find(child, name);
                if (found)
                    return found;
            }
            return null;
        }

        // stands him on his level's Andvari point, settled onto the floor beneath it
        private void Start()
        {
            // Levels is indexed directly by AndvariLevel, and only the first point of kind
            // "Andvari" is used; with no such point he stays where he is.
            foreach (PointDef point in Def.Levels[Def.AndvariLevel].Points)
            {
                if (point.Kind != "Andvari")
                    continue;

                transform.localPosition = point.Position;
                transform.localRotation = Quaternion.Euler(0f, point.Yaw, 0f);
                // The ray starts 1.2 m above him and reaches 3 m down, so floors from 1.2 m above
                // to 1.8 m below his point can be found.
                Vector3 from = transform.position + Vector3.up * 1.2f;
                float floor = float.NegativeInfinity;
                foreach (RaycastHit hit in Physics.RaycastAll(from, Vector3.down, 3f, -1, QueryTriggerInteraction.Ignore))
                {
                    // His own colliders are skipped, and the highest remaining hit is kept.
                    if (!hit.collider.transform.IsChildOf(transform) && hit.point.y > floor)
                        floor = hit.point.y;
                }
                // When nothing is hit the floor stays at negative infinity and he keeps the
                // point's height. With the point at y 10, a floor at 9.5 moves him down to 9.5 and
                // one at 10.8 lifts him, but one at 8.8 is more than 1 m below and is ignored.
                if (floor > transform.position.y - 1f)
                    transform.position = new Vector3(transform.position.x, floor, transform.position.z);
                return;
            }
        }
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.Update))]
    internal static class AndvariTraderUpdate
    {
        /// <summary>
        /// Returning false skips the original Update only for Andvari; other traders run it as
        /// usual.
        /// </summary>
        private static bool Prefix(Trader __instance)
        {
            return !__instance.GetComponent<Andvari>();
        }
    }

    // Andvari lists only what is left of each ware.
    [HarmonyPatch(typeof(Trader), nameof(Trader.GetAvailableItems))]
    internal static class AndvariStockList
    {
        private static void Postfix(Trader __instance, ref List<Trader.TradeItem> __result)
        {
            Andvari andvari = __instance.GetComponent<Andvari>();
            if (!andvari)
                return;

            var stock = new List<Trader.TradeItem>();
            foreach (Trader.TradeItem item in __result)
            {
                // A ware without a prefab counts as 0 left and is dropped from the list.
                int left = item.m_prefab ? andvari.Remaining(item.m_prefab.name) : 0;
                if (left <= 0)
                    continue;

                // The stack is capped at what is left: a 5-stack with 3 remaining is offered as 3.
                stock.Add(new Trader.TradeItem
                { m_prefab = item.m_prefab, m_stack = Mathf.Min(item.m_stack, left), m_price = item.m_price });
            }
            __result = stock;
        }
    }

    [HarmonyPatch(typeof(Trader), nameof(Trader.OnBought))]
    internal static class AndvariStockBought
    {
        /// <summary>
        /// The count deducted is the bought item's m_stack, which the listing patch has already
        /// capped at what was left.
        /// </summary>
        private static void Postfix(Trader __instance, Trader.TradeItem item)
        {
            Andvari andvari = __instance.GetComponent<Andvari>();
            if (andvari && item?.m_prefab)
                andvari.Sold(item.m_prefab.name, item.m_stack);
        }
    }

    // Andvari speaks without setting an animator trigger.
    [HarmonyPatch(typeof(Trader), nameof(Trader.Say), new[] { typeof(string), typeof(string) })]
    internal static class AndvariTraderSay
    {
        private static void Prefix(Trader __instance, ref string trigger)
        {
            // Other traders keep their trigger.
            if (__instance.GetComponent<Andvari>())
                trigger = "";
        }
    }
}
