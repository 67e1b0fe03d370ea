/*
 * Decides which game items count as bulk resources and moves them between a player's inventory and
 * a CargoStore. RefreshResources builds a set of resource IDs from a fixed list, loaded
 * RogueLikeDatabaseSO assets and dig-profile clusters read by reflection. IsResource checks IDs
 * against that set before any transfer. The transfer methods work out how much actually moved by
 * comparing inventory counts before and after each game call, so the counts they return reflect
 * what the game applied. Until RefreshResources has run, the set is empty and nothing passes
 * IsResource.
 */
using BepInEx.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace NorlaLia {
    public sealed class GameBridge {
        /// <summary>
        /// Ordinal set of item IDs accepted as resources; entries are only added, and only Reset
        /// clears them.
        /// </summary>
        private readonly HashSet<string> resources =
            new HashSet<string>(StringComparer.Ordinal);
        private readonly RailPlugin plugin;
        /// <summary>
        /// Unscaled time before which RefreshResources does nothing; 0 lets the next call scan at
        /// once.
        /// </summary>
        private float nextScan;
        /// <summary>
        /// Private field read by reflection; if it is not found this is null and every dig profile
        /// is skipped.
        /// </summary>
        private static readonly FieldInfo clustersField =
            typeof(DigMatterProfileSO).GetField("resourceClusters",
                BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Private stack-size method; if it is not found, InventorySpace returns 0 and AddInventory
        /// therefore adds nothing.
        /// </summary>
        private static readonly MethodInfo stackSizeMethod =
            typeof(InventorySystem).GetMethod("GetMaxItemStackCount",
                BindingFlags.NonPublic | BindingFlags.Instance);

        public GameBridge(RailPlugin owner) => plugin = owner;

        /// <summary>
        /// Empties the resource set and clears the throttle, so the next RefreshResources call
        /// rebuilds from scratch.
        /// </summary>
        public void Reset() {
            resources.Clear();
            nextScan = 0;
        }

        // Collects resource IDs from a fixed list, the resource databases and dig clusters.
        public void RefreshResources() {
            // Throttles scans to one per 10 seconds of unscaled time, so changes to time scale or
            // pausing do not stretch the interval.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 10;

            foreach (var fixedId in
                new[] { "STONE", "WOODENPLANK", "IRON", "GOLD", "EMERALD", "DIAMOND" })
                resources.Add(fixedId);

            foreach (var database in
                Resources.FindObjectsOfTypeAll<RogueLikeDatabaseSO>()) {
                // A null ResourcesValues is treated as empty.
                foreach (var value in database.ResourcesValues
                    ?? new RogueLikeDatabaseSO.SResourcesValue[0]) {
                    if (value.item != null) resources.Add(value.item.itemID);
                }
            }

            foreach (var profile in Resources.FindObjectsOfTypeAll<DigMatterProfileSO>()) {
                if (!(clustersField?.GetValue(profile) is IEnumerable clusters)) continue;
                foreach (object cluster in clusters) {
                    // The field is looked up on each cluster's runtime type, as public or
                    // non-public, because the element type is only known at run time.
                    var itemField = cluster.GetType().GetField("resourceCluster",
                        BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    var resource = itemField?.GetValue(cluster) as ItemDataSO;
                    if (resource == null) continue;
                    resources.Add(resource.itemID);
                    // Scrap items also register the item they produce, so that product counts as a
                    // resource too.
                    if (resource.isScrapItem && resource.itemProduced != null)
                        resources.Add(resource.itemProduced.itemID);
                }
            }
        }

        public ItemDataSO Item(string id) =>
            ItemManager.Instance == null || string.IsNullOrEmpty(id)
                ? null
                : ItemManager.Instance.GetItemDataSoByID(id);

        /// <summary>
        /// All four checks must pass: the item is known, stackable, in the scanned set and has a
        /// pickable prefab.
        /// </summary>
        public bool IsResource(string id) {
            var item = Item(id);
            return item != null && item.isStackable &&
                   resources.Contains(id) && item.pickableItemPrefab != null;
        }

        /// <summary>
        /// Falls back to the raw ID when the item is unknown, localization throws or localization
        /// returns empty; "?" appears only for a null ID.
        /// </summary>
        public string Name(string id) {
            var item = Item(id);
            if (item == null) return id ?? "?";
            try {
                var value = item.GetLocalizedName();
                return string.IsNullOrEmpty(value) ? id : value;
            } catch { return id; }
        }

        /// <summary>
        /// Sums free room across the slots that accept the item: an empty slot adds a full stack,
        /// and a slot already holding this stackable item adds what is left of its stack. Example:
        /// stack 50, one empty slot and one slot holding 30 give 50 + 20 = 70. The sum uses a long
        /// and is capped at 10000.
        /// </summary>
        public int InventorySpace(InventorySystem inventory, ItemDataSO item) {
            if (inventory == null || item == null || stackSizeMethod == null) return 0;
            int stack = (int)stackSizeMethod.Invoke(inventory, new object[] { item });
            long room = 0;
            foreach (var slot in inventory.InventoryEntries) {
                if (!slot.slotParameters.CanReceiveItem(item.itemID)) continue;
                if (slot.IsEmpty) room += stack;
                else if (slot.itemID == item.itemID && item.isStackable)
                    room += Math.Max(0, stack - slot.count);
            }
            return (int)Math.Min(10000, room);
        }

        public int RemoveInventory(InventorySystem inventory, string id, int amount) {
            var item = Item(id);
            if (item == null || amount <= 0) return 0;
            // The request is clamped to what the inventory holds, and the result is the measured
            // drop in count, limited to [0, amount]. Example: owned 40, asked 100, afterwards 0
            // gives 40.
            int owned = inventory.GetItemCount(id);
            amount = Math.Min(owned, amount);
            try {
                int requested = amount;
                inventory.ServerRemoveItemQuantity(item, ref requested);
            } catch (Exception error) {
                plugin.LogError("Odbieranie surowca z ekwipunku", error);
                return 0;
            }
            int after = inventory.GetItemCount(id);
            return Math.Min(amount, Math.Max(0, owned - after));
        }

        public int AddInventory(InventorySystem inventory, string id, int amount) {
            var item = Item(id);
            if (item == null || amount <= 0) return 0;
            // Clamped to InventorySpace first. After a logged exception the count difference is
            // still measured, so any partial add is reported.
            int before = inventory.GetItemCount(id);
            amount = Math.Min(amount, InventorySpace(inventory, item));
            if (amount <= 0) return 0;
            try { inventory.ServerAddItem(item, amount); }
            catch (Exception error) {
                plugin.LogError("Dodawanie surowca do ekwipunku", error);
            }
            return Math.Min(amount, Math.Max(0, inventory.GetItemCount(id) - before));
        }

        public int Deposit(FirstPersonController player, CargoStore store, string onlyId,
                           int limit) {
            var inventory = player.InventorySystem;
            int moved = 0;
            // Distinct IDs are snapshotted with ToArray so removals during the loop do not disturb
            // enumeration; a null onlyId means every item.
            foreach (string id in inventory.InventoryEntries
                .Where(e => !e.IsEmpty).Select(e => e.itemID).Distinct().ToArray()) {
                if (onlyId != null && onlyId != id) continue;
                if (!IsResource(id)) continue;
                // Each ID is limited by both the remaining limit and the store's current room.
                int can = Math.Min(limit - moved, store.RoomFor(id));
                if (can <= 0) continue;
                int removed = RemoveInventory(inventory, id, Math.Min(can,
                    inventory.GetItemCount(id)));
                store.Add(id, removed);
                moved += removed;
            }
            return moved;
        }

        public int DepositSlot(FirstPersonController player, CargoStore store, int slot,
                               string id, int limit) {
            if (player == null || slot < 0 ||
                slot >= player.InventorySystem.InventoryEntries.Count ||
                string.IsNullOrEmpty(id)) return 0;
            var entry = player.InventorySystem.InventoryEntries[slot];
            if (entry.IsEmpty || entry.itemID != id || !IsResource(id)) return 0;
            // Takes the smallest of the limit, store room, the slot's count and 10000, and removes
            // from that exact slot only.
            int requested = Math.Min(Math.Min(limit, store.RoomFor(id)),
                                      Math.Min(entry.count, 10_000));
            if (requested <= 0) return 0;
            if (!player.InventorySystem.ServerRemoveItemFromSlot(slot, requested)) return 0;
            return store.Add(id, requested);
        }
        public int Withdraw(FirstPersonController player, CargoStore store, string onlyId,
                            int limit) {
            int moved = 0;
            // Keys are snapshotted because store.Remove deletes emptied keys. Only the amount the
            // inventory actually received is taken from the store.
            foreach (string id in store.Items.Keys.ToArray()) {
                if (onlyId != null && onlyId != id) continue;
                int sent = AddInventory(player.InventorySystem, id,
                    Math.Min(store.Count(id), limit - moved));
                store.Remove(id, sent);
                moved += sent;
                if (moved >= limit) break;
            }
            return moved;
        }
    }
}
