/*
 * Adds Nine Tails, a plain stackable crafting material cloned from Resin, with its own icon and
 * shown model, once vanilla prefabs are ready.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace RagnarokJobs.Items
{
    /// <summary>Nine Tails' loot: a fox tail, kept as a material.</summary>
    public static class NineTailItems
    {
        public const string Fur = "RO_NineTails";

        public static void Register() => VanillaPrefabs.WhenReady(AddItems);

        private static void AddItems()
        {
            // Returns when a prefab of this name already exists, so a repeat call adds no
            // duplicate.
            if (VanillaPrefabs.Existing(Fur))
            {
                return;
            }

            var fox = new CustomItem(Fur, "Resin", new ItemConfig
            {
                Name = "Nine Tails",
                Description = "A soft golden tail, warm to the touch, its cream tip faintly singed." +
                    " The fox that lost it had eight more.",
            });

            var shared = fox.ItemDrop.m_itemData.m_shared;
            shared.m_maxStackSize = 50;
            shared.m_weight = 0.3f;
            shared.m_teleportable = true;
            JobWeapons.SetIcon(fox);
            EddgaItems.ShowModel(fox.ItemPrefab, Fur);
            ItemManager.Instance.AddItem(fox);
        }
    }
}
