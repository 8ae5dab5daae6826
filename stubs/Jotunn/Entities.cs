// Stand-in for Jotunn.Entities: console commands and the custom prefabs, items, pieces, effects and locations the managers register.
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using SoftReferenceableAssets;
using UnityEngine;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => new List<string>();
    }

    public class CustomPrefab
    {
        /// <summary>
        /// fixReference is ignored here and in the other entity constructors; in Jotunn, true makes
        /// it resolve mock references in the prefab.
        /// </summary>
        public CustomPrefab(GameObject prefab, bool fixReference)
        {
            Prefab = prefab;
        }

        internal GameObject Prefab { get; }
    }

    public class CustomItem
    {
        public CustomItem(GameObject itemPrefab, bool fixReference)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab ? itemPrefab.GetComponent<ItemDrop>() : null;
        }

        public CustomItem(string name, string basePrefabName) : this(name, basePrefabName, new ItemConfig())
        {
        }

        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
            : this(PrefabManager.Instance.CreateClonedPrefab(name, basePrefabName), false)
        {
            if (!ItemDrop) return;
            var shared = ItemDrop.m_itemData.m_shared;
            if (itemConfig.Name != null) shared.m_name = itemConfig.Name;
            if (itemConfig.Description != null) shared.m_description = itemConfig.Description;
            if (itemConfig.Requirements != null && itemConfig.Requirements.Length > 0)
            {
                Recipe = new CustomRecipe(new RecipeConfig
                {
                    Item = name,
                    CraftingStation = itemConfig.CraftingStation,
                    MinStationLevel = itemConfig.MinStationLevel,
                    Amount = itemConfig.Amount,
                    Requirements = itemConfig.Requirements
                });
            }
        }

        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }
        internal CustomRecipe Recipe { get; }
    }

    public class CustomRecipe
    {
        public CustomRecipe(RecipeConfig recipeConfig)
        {
            Config = recipeConfig;
            Recipe = ScriptableObject.CreateInstance<Recipe>();
            Recipe.name = "Recipe_" + recipeConfig.Item;
            Recipe.m_amount = recipeConfig.Amount;
            Recipe.m_minStationLevel = recipeConfig.MinStationLevel;
        }

        internal RecipeConfig Config { get; }
        internal Recipe Recipe { get; }
    }

    public class CustomStatusEffect
    {
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference)
        {
            StatusEffect = statusEffect;
        }

        internal StatusEffect StatusEffect { get; }
    }

    public class CustomItemConversion
    {
        public CustomItemConversion(FermenterConversionConfig config)
        {
            Config = config;
        }

        internal FermenterConversionConfig Config { get; }
        internal Fermenter.ItemConversion Conversion { get; set; }
    }

    public class CustomPiece
    {
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
            if (pieceConfig.Name != null) Piece.m_name = pieceConfig.Name;
            if (pieceConfig.Description != null) Piece.m_description = pieceConfig.Description;
            if (pieceConfig.Icon) Piece.m_icon = pieceConfig.Icon;
            // A category that isn't a Piece.PieceCategory name leaves the category unchanged here,
            // while Jotunn creates a custom category for it.
            if (System.Enum.TryParse(pieceConfig.Category, true, out Piece.PieceCategory category)) Piece.m_category = category;
        }

        internal GameObject PiecePrefab { get; }
        internal Piece Piece { get; }
        internal PieceConfig Config { get; }
    }

    public class CustomLocation
    {
        public CustomLocation(GameObject exteriorPrefab, bool fixReference, LocationConfig locationConfig)
        {
            Prefab = exteriorPrefab;
            Name = exteriorPrefab.name;
            var location = exteriorPrefab.GetComponent<Location>() ?? exteriorPrefab.AddComponent<Location>();
            location.m_hasInterior = locationConfig.HasInterior;
            location.m_interiorRadius = locationConfig.InteriorRadius;
            location.m_exteriorRadius = locationConfig.ExteriorRadius;
            location.m_clearArea = locationConfig.ClearArea;
            location.m_interiorEnvironment = locationConfig.InteriorEnvironment;
            ZoneLocation = new ZoneSystem.ZoneLocation
            {
                m_enable = true,
                m_prefabName = Name,
                m_prefab = new SoftReference<GameObject>(Runtime.AddAsset("Jotunn/" + Name, exteriorPrefab)),
                m_biome = locationConfig.Biome,
                m_quantity = locationConfig.Quantity,
                m_exteriorRadius = locationConfig.ExteriorRadius,
                m_interiorRadius = locationConfig.InteriorRadius
            };
        }

        internal GameObject Prefab { get; }
        internal string Name { get; }
        internal ZoneSystem.ZoneLocation ZoneLocation { get; }
    }
}
