// Replacement for the Jotunn modding library: the configs of custom items and pieces, and the game's names for tables and stations.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Jotunn.Configs
{
    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; }
        public int Amount { get; }
        public int AmountPerLevel { get; }
        public bool Recover { get; }

        internal static Piece.Requirement[] Resolve(RequirementConfig[] configs)
        {
            var result = new List<Piece.Requirement>();
            foreach (RequirementConfig config in configs ?? new RequirementConfig[0])
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(config.Item);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null) { Main.Log.LogWarning($"Requirement item {config.Item} not found"); continue; }
                result.Add(new Piece.Requirement { m_resItem = drop, m_amount = config.Amount, m_amountPerLevel = config.AmountPerLevel, m_recover = config.Recover });
            }
            return result.ToArray();
        }

        internal static CraftingStation Station(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab(name);
            CraftingStation station = prefab != null ? prefab.GetComponent<CraftingStation>() : null;
            if (station == null) Main.Log.LogWarning($"Crafting station {name} not found");
            return station;
        }
    }

    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string CraftingStation { get; set; }
        public string RepairStation { get; set; }
        public int MinStationLevel { get; set; } = 1;
        public float Weight { get; set; } = -1f;
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; }

        internal void Apply(ItemDrop item)
        {
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Weight >= 0f) shared.m_weight = Weight;
            if (Icon != null) shared.m_icons = new[] { Icon };
        }

        internal Recipe BuildRecipe(ItemDrop item)
        {
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            // The crafted amount is always 1 here, while Jotunn's ItemConfig has an Amount setting
            // for how many items one craft yields.
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = RequirementConfig.Station(CraftingStation);
            recipe.m_repairStation = RequirementConfig.Station(RepairStation);
            recipe.m_minStationLevel = MinStationLevel;
            recipe.m_resources = RequirementConfig.Resolve(Requirements);
            return recipe;
        }
    }

    public class PieceConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string PieceTable { get; set; }
        public string Category { get; set; }
        public string CraftingStation { get; set; }
        public Sprite Icon { get; set; }
        public RequirementConfig[] Requirements { get; set; }

        internal void Apply(Piece piece)
        {
            if (Name != null) piece.m_name = Name;
            if (Description != null) piece.m_description = Description;
            if (Icon != null) piece.m_icon = Icon;
            // A name that is no vanilla PieceCategory, null included, leaves m_category as it was;
            // Jotunn instead creates a new build tab for such a custom category.
            if (Enum.TryParse(Category, true, out Piece.PieceCategory category)) piece.m_category = category;
        }

        // Stations and requirement items are looked up in the live databases at registration.
        internal void ApplyRequirements(Piece piece)
        {
            piece.m_craftingStation = RequirementConfig.Station(CraftingStation);
            piece.m_resources = RequirementConfig.Resolve(Requirements);
        }
    }

    // The game's names, as Jotunn provides them.
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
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
