// Stand-in for Jotunn.Configs: plain config holders read by the Jotunn stand-in's managers.
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount = 1, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }
        public int Amount { get; set; }
        public int AmountPerLevel { get; set; }
        public bool Recover { get; set; }
    }

    /// <summary>
    /// ItemConfig in Jotunn has many more settings; this stub keeps only the ones its CustomItem
    /// applies.
    /// </summary>
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class RecipeConfig
    {
        public string Item { get; set; }
        public string CraftingStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public int Amount { get; set; } = 1;
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }

    public class FermenterConversionConfig
    {
        public string Station { get; set; } = "fermenter";
        public string FromItem { get; set; }
        public string ToItem { get; set; }
        public int ProducedItems { get; set; } = 4;
    }

    public class LocationConfig
    {
        public Heightmap.Biome Biome { get; set; }
        public int Quantity { get; set; }
        public bool Priotized { get; set; }
        public bool CenterFirst { get; set; }
        public string Group { get; set; } = "";
        public float MinDistanceFromSimilar { get; set; }
        public bool RandomRotation { get; set; } = true;
        public float MaxTerrainDelta { get; set; } = 2f;
        public float MinAltitude { get; set; } = -1000f;
        public float MaxDistance { get; set; } = 10000f;
        public float ExteriorRadius { get; set; } = 10f;
        public float InteriorRadius { get; set; }
        public bool HasInterior { get; set; }
        public string InteriorEnvironment { get; set; } = "";
        public bool ClearArea { get; set; }
    }

    public static class PieceTables
    {
        public const string Hammer = "_HammerPieceTable";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }

    public static class CraftingStations
    {
        public const string Workbench = "piece_workbench";
        public const string Forge = "forge";
    }
}
