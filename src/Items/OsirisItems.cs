/*
 * Adds two Osiris drops, a broken ankh and rotten bandages, and forges them into the Restless Ankh
 * trinket cloned from TrinketFlametalEitr. Register waits for vanilla prefabs, and AddItems builds
 * each item only if its prefab is not already there. The ankh's equip effect carries only a name,
 * tooltip and icon. The armour cut comes from the GetBodyArmor postfix, and the speed bonus is
 * read through AttackSpeed; both depend on Worn.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using RagnarokJobs.Ui;
using UnityEngine;

namespace RagnarokJobs.Items
{
    /// <summary>Osiris' loot: a broken ankh and rotten bandages, forged into the Restless Ankh, a
    /// trinket that gives attack speed and takes armour.</summary>
    public static class OsirisItems
    {
        public const string Piece = "RO_BrokenAnkh";
        public const string Ankh = "RO_RestlessAnkh";
        public const string Bandage = "RO_RottenBandage";
        public const string EffectName = "RO_RestlessAnkhEffect";

        /// <summary>
        /// This is the attack speed fraction AttackSpeed returns while the ankh is worn. The value
        /// 0.5 shows as 50% in the texts below.
        /// </summary>
        public const float Speed = 0.5f;
        /// <summary>
        /// This is the fraction of body armour the postfix removes; 0.2 leaves 80%.
        /// </summary>
        public const float ArmourCut = 0.2f;

        public static void Register() => VanillaPrefabs.WhenReady(AddItems);

        private static void AddItems()
        {
            // Each drop is built on its own check, and both come before the ankh's early return,
            // so the drops register even when the ankh already exists.
            if (VanillaPrefabs.Existing(Piece) == null)
            {
                var piece = new CustomItem(Piece, "Resin", new ItemConfig
                {
                    Name = "Broken Ankh",
                    Description = "The loop of a gold ankh, snapped from its stem and still wound in" +
                        " black linen. It shivers in the hand as if it wanted to be elsewhere. A smith" +
                        " at the forge could make it whole.",
                });
                var shared = piece.ItemDrop.m_itemData.m_shared;
                shared.m_maxStackSize = 10;
                shared.m_weight = 1f;
                shared.m_teleportable = true;
                JobWeapons.SetIcon(piece);
                EddgaItems.ShowModel(piece.ItemPrefab, Piece);
                ItemManager.Instance.AddItem(piece);
            }

            if (VanillaPrefabs.Existing(Bandage) == null)
            {
                var strip = new CustomItem(Bandage, "Resin", new ItemConfig
                {
                    Name = "Rotten Bandage",
                    Description = "A roll of old grave linen, brown with resin and worse. It has held" +
                        " something together for a very long time, and it still holds.",
                });
                var shared = strip.ItemDrop.m_itemData.m_shared;
                // The high stack size fits the recipe below, which takes 100 bandages.
                shared.m_maxStackSize = 100;
                shared.m_weight = 0.2f;
                shared.m_teleportable = true;
                JobWeapons.SetIcon(strip);
                EddgaItems.ShowModel(strip.ItemPrefab, Bandage);
                ItemManager.Instance.AddItem(strip);
            }

            if (VanillaPrefabs.Existing(Ankh) != null)
            {
                return;
            }

            var effect = ScriptableObject.CreateInstance<SE_Stats>();
            effect.name = EffectName;
            effect.m_name = "Restless Ankh";
            effect.m_tooltip = $"+{Speed:P0} attack speed, -{ArmourCut:P0} armour.";
            effect.m_icon = ModIcons.Item(Ankh);
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(effect, false));

            var item = new CustomItem(Ankh, "TrinketFlametalEitr", new ItemConfig
            {
                Name = "Restless Ankh",
                Description = "A gold ankh forged whole, that will not let its wearer be still. The hand" +
                    $" moves before the thought, and the guard comes down. +{Speed:P0} attack speed," +
                    $" -{ArmourCut:P0} armour. A trinket.",
                CraftingStation = "forge",
                MinStationLevel = 1,
                Requirements = new[]
                {
                    new RequirementConfig(Piece, 1),
                    new RequirementConfig("BlackMetal", 10),
                    new RequirementConfig("LinenThread", 5),
                    new RequirementConfig(Bandage, 100),
                    new RequirementConfig("TrophyGoblinShaman", 1),
                },
            });
            var shared2 = item.ItemDrop.m_itemData.m_shared;
            IfritItems.Neutralise(shared2);
            shared2.m_equipStatusEffect = effect;
            JobWeapons.SetIcon(item);
            EddgaItems.ShowModel(item.ItemPrefab, Ankh);

            // No template model to sit on the player.
            var attach = item.ItemPrefab.transform.Find("attach_skin");
            // The template's attach_skin child is removed, so nothing of the cloned trinket's
            // model appears on the player.
            if (attach)
            {
                Object.DestroyImmediate(attach.gameObject);
            }

            ItemManager.Instance.AddItem(item);
        }

        /// <summary>
        /// True when TrinketSlots reports the ankh worn. Both the armour cut and AttackSpeed depend
        /// on this check.
        /// </summary>
        public static bool Worn(Player p) => TrinketSlots.Wears(p, Ankh);

        /// <summary>The bonus the attack side asks for: how much faster a swing comes out, as a fraction,
        /// zero when nothing of ours is worn.</summary>
        public static float AttackSpeed(Player p) => Worn(p) ? Speed : 0f;
    }

    /// <summary>The ankh's armour cut on the wearer's body armour.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
    public static class RestlessAnkhArmourPatch
    {
        /// <summary>
        /// Last priority runs this after other GetBodyArmor postfixes, so the cut applies to their
        /// final total.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Player __instance, ref float __result)
        {
            if (!OsirisItems.Worn(__instance))
            {
                return;
            }

            // The cut multiplies rather than subtracts: 50 armour becomes 50 × (1 − 0.2) = 40, and
            // zero stays zero.
            __result *= 1f - OsirisItems.ArmourCut;
        }
    }
}
