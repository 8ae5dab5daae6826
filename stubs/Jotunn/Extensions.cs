// Stand-in for Jotunn.Extensions: the name-to-prefab look-ups the managers use when they register recipes, pieces and conversions.
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;

namespace Jotunn.Extensions
{
    internal static class PrefabNames
    {
        internal static ItemDrop Item(this string name)
        {
            var item = string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name)?.GetComponent<ItemDrop>();
            if (!item) PrefabManager.Log.LogWarning($"Item {name} not found");
            return item;
        }

        internal static CraftingStation Station(this string name) =>
            string.IsNullOrEmpty(name) ? null : PrefabManager.Instance.GetPrefab(name)?.GetComponent<CraftingStation>();

        internal static Piece.Requirement[] Requirements(this RequirementConfig[] requirements) =>
            (requirements ?? new RequirementConfig[0])
                .Select(r => new Piece.Requirement { m_resItem = r.Item.Item(), m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover })
                .Where(r => r.m_resItem)
                .ToArray();
    }
}
