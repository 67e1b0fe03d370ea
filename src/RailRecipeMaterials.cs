/*
 * On MAP_002 only, the iron and emerald ingredients are swapped for the items that the game's
 * per-world tables assign to that map; every other map or item is looked up directly. Ingredient
 * tables from the game's own recipes are searched first, and every loaded per-world table is tried
 * only if that finds neither a match nor a conflict. A table counts only if it also maps MAP_001
 * to the base id. Successful results are cached until the item or craft manager instance changes.
 * Failures return null, warn once per id and are retried on the next call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace NorlaLia
{
    /// <summary>
    /// Resolves the snow map's replacement for the iron and emerald rail ingredients
    /// from the game's own per-world item tables, instead of the MAP_001 material.
    /// </summary>
    internal static class RailRecipeMaterials
    {
        private const string SnowMap = "MAP_002";
        /// <summary>
        /// Reads the private row list by reflection; if the field is not found, Consider ignores
        /// every table.
        /// </summary>
        private static readonly FieldInfo RowsField = typeof(ItemPerWorldDataSO).GetField("_itemPerWorld", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Only successful mappings are cached, so unresolved ids are searched again on every call.
        /// </summary>
        private static readonly Dictionary<string, ItemDataSO> resolved = new Dictionary<string, ItemDataSO>();
        private static readonly HashSet<string> warned = new HashSet<string>();
        private static ItemManager cachedManager;
        private static CraftManager cachedCrafter;

        public static ItemDataSO Resolve(ItemManager manager, string itemId, string mapId)
        {
            if (manager == null) return null;
            if (mapId != SnowMap || !IsRemapped(itemId)) return manager.GetItemDataSoByID(itemId);

            // A different manager instance, such as after a scene change, invalidates both the
            // cache and the warned-once set.
            if (cachedManager != manager || cachedCrafter != CraftManager.Instance)
            {
                cachedManager = manager;
                cachedCrafter = CraftManager.Instance;
                resolved.Clear();
                warned.Clear();
            }
            if (resolved.TryGetValue(itemId, out var cached)) return cached;

            ItemDataSO best = null;
            bool ambiguous = false;
            var database = CraftManager.Instance == null ? null : CraftManager.Instance.CraftRecipeDatabase;
            if (database != null && database.Recipes != null)
            {
                foreach (var recipe in database.Recipes)
                {
                    if (recipe == null || recipe.itemsRequired == null || recipe.itemCrafted == null) continue;
                    string crafted = recipe.itemCrafted.itemID;
                    // Recipes for this mod's own STONERAIL_ items are skipped, so its ingredients
                    // cannot feed back into the lookup.
                    if (crafted != null && crafted.StartsWith("STONERAIL_", StringComparison.Ordinal)) continue;
                    foreach (var requirement in recipe.itemsRequired)
                        Consider(requirement.itemPerWorld, itemId, mapId, ref best, ref ambiguous);
                }
            }
            if (best == null && !ambiguous)
            {
                foreach (var table in Resources.FindObjectsOfTypeAll<ItemPerWorldDataSO>())
                    Consider(table, itemId, mapId, ref best, ref ambiguous);
            }

            // A mapping that resolves to the base id itself is treated as unavailable.
            if (best != null && !ambiguous && best.itemID != itemId)
            {
                resolved[itemId] = best;
                warned.Remove(itemId);
                Debug.Log("[SYRIVIO Kolejka] Surowiec kolejki " + itemId + " -> " + best.itemID + " na " + mapId + " (oryginalna receptura gry).");
                return best;
            }
            if (!warned.Contains(itemId))
            {
                warned.Add(itemId);
                Debug.LogWarning("[SYRIVIO Kolejka] " + (ambiguous ? "Niejednoznaczne" : "Niedostępne") + " mapowanie " + itemId + " -> " + mapId + " w recepturach gry. Ponowię odczyt przy następnej kontroli receptury.");
            }
            return null;
        }

        private static bool IsRemapped(string itemId)
        {
            return itemId == RailCrafting.IronItem || itemId == RailCrafting.EmeraldItem;
        }

        /// <summary>
        /// Accepts a table only if one row maps MAP_001 to baseId and a row for mapId names a
        /// different, non-empty item; a later row for mapId overrides an earlier one. Tables that
        /// agree on the same item keep the selection, and a table naming a different item marks a
        /// conflict.
        /// </summary>
        private static void Consider(ItemPerWorldDataSO table, string baseId, string mapId, ref ItemDataSO selected, ref bool conflict)
        {
            // Tables whose names start with SYRIVIOIngredient_ are ignored.
            if (table == null || RowsField == null || table.name.StartsWith("SYRIVIOIngredient_", StringComparison.Ordinal)) return;
            if (!(RowsField.GetValue(table) is IList rows) || rows.Count == 0) return;

            bool sharedByGame = false;
            ItemDataSO snow = null;
            foreach (var row in rows)
            {
                if (row == null) continue;
                var type = row.GetType();
                // Row fields are found by name on each row's runtime type; rows without both
                // fields are skipped.
                var mapField = type.GetField("MapSO", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                var itemField = type.GetField("ItemDataSO", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (mapField == null || itemField == null) continue;
                var map = mapField.GetValue(row) as MapSO;
                var item = itemField.GetValue(row) as ItemDataSO;
                if (map == null || item == null) continue;
                if (map.ID == "MAP_001" && item.itemID == baseId) sharedByGame = true;
                if (map.ID == mapId) snow = item;
            }
            if (!sharedByGame || snow == null || string.IsNullOrEmpty(snow.itemID) || snow.itemID == baseId) return;

            if (selected != null && selected.itemID != snow.itemID) { conflict = true; return; }
            selected = snow;
        }
    }
}
