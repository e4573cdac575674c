using System.Collections.Generic;
using UnityEngine;

namespace NorsaVia.Furniture
{
    /// <summary>
    /// Singleton managing the player's inventory of purchased furniture items.
    /// Starter items are assigned if the player has no saved inventory.
    /// </summary>
    public class InventoryManager : MonoBehaviour
    {
        private static InventoryManager instance;
        public static InventoryManager Instance => instance;

        private Dictionary<string, int> inventory = new Dictionary<string, int>();

        /// Fires after anything that changes what the player owns — gifts,
        /// placement, pickup. The menu reacts to this instead of polling.
        public static event System.Action InventoryChanged;

        private void NotifyChanged() => InventoryChanged?.Invoke();

        void Awake()
        {
            instance = this;

            // Always wipe any saved inventory so each session starts from the starter set.
            PlayerPrefs.DeleteKey("midnight_inventory");

            LoadInventory();
        }

        /// <summary>Dev/test reset: forget the saved bag and hand out the starter set again.</summary>
        public void ResetInventory()
        {
            inventory.Clear();
            PlayerPrefs.DeleteKey("midnight_inventory");
            GiveStarterItems();
            NotifyChanged();
        }

        /// <summary>How many of this item are in the inventory.</summary>
        public int GetCount(string itemId)
        {
            return inventory.TryGetValue(itemId, out int count) ? count : 0;
        }

        /// <summary>Add items to inventory.</summary>
        public void AddItem(string itemId, int amount = 1)
        {
            if (!inventory.ContainsKey(itemId))
                inventory[itemId] = 0;
            inventory[itemId] += amount;
            SaveInventory();
            NotifyChanged();
        }

        /// <summary>Use one of an item (e.g., placing it). Returns false if none left.</summary>
        public bool UseItem(string itemId)
        {
            if (GetCount(itemId) <= 0) return false;
            inventory[itemId]--;
            if (inventory[itemId] <= 0)
                inventory.Remove(itemId);
            SaveInventory();
            NotifyChanged();
            return true;
        }

        /// <summary>Return an item back to inventory (e.g., picking up furniture).</summary>
        public void ReturnItem(string itemId)
        {
            AddItem(itemId, 1);
        }

        /// <summary>All item IDs the player owns (count > 0).</summary>
        public List<string> GetOwnedItemIds()
        {
            return new List<string>(inventory.Keys);
        }

        /// True once an account's own bag has replaced the PlayerPrefs one.
        public bool FromServer { get; private set; }

        /// Replace the whole bag with an account's stored one (sync on
        /// sign-in); PlayerPrefs follows.
        public void AdoptCounts(Dictionary<string, int> counts)
        {
            FromServer = true;
            inventory = counts != null
                ? new Dictionary<string, int>(counts)
                : new Dictionary<string, int>();
            SaveInventory();
            NotifyChanged();
        }

        /// Get all owned furniture data grouped by category.
        public Dictionary<FurnitureCategory, List<FurnitureData>> GetOwnedByCategory()
        {
            var result = new Dictionary<FurnitureCategory, List<FurnitureData>>();
            foreach (var kvp in inventory)
            {
                if (kvp.Value <= 0) continue;
                var data = FurnitureCatalog.Get(kvp.Key);
                if (data == null) continue;
                if (!result.ContainsKey(data.category))
                    result[data.category] = new List<FurnitureData>();
                result[data.category].Add(data);
            }
            return result;
        }

        /// The toy gift every bag holds one of: a teleporter and a box of fortune cookies.
        public static readonly string[] ToyGiftIds = { "cafe_teleporter", "cafe_fortune_cookies" };

        /// Makes sure the bag holds one of each toy gift.
        private void GiveToyGift()
        {
            foreach (var id in ToyGiftIds)
                if (GetCount(id) == 0)
                    AddItem(id, 1);
        }

        [System.Serializable]
        private class InventorySave
        {
            public string[] ids;
            public int[] counts;
        }

        private void LoadInventory()
        {
            LoadSavedOrStarter();
            GiveToyGift();
        }

        private void LoadSavedOrStarter()
        {
            string json = PlayerPrefs.GetString("midnight_inventory", "");
            if (!string.IsNullOrEmpty(json))
            {
                var data = JsonUtility.FromJson<InventorySave>(json);
                if (data != null && data.ids != null && data.ids.Length > 0)
                {
                    int kept = 0;
                    for (int i = 0; i < data.ids.Length; i++)
                    {
                        int count = i < (data.counts?.Length ?? 0) ? data.counts[i] : 0;
                        if (count > 0)
                        {
                            inventory[data.ids[i]] = count;
                            kept += count;
                        }
                    }
                    if (kept > 0) return;
                    // A save with nothing left in it starts over with the starter set.
                    inventory.Clear();
                }
            }

            GiveStarterItems();
            Debug.Log($"[InventoryManager] Gave starter items. Total types: {inventory.Count}");
        }

        /// The starter furniture every new bag starts with, and how many of each.
        public static readonly (string id, int count)[] StarterItems =
        {
            ("cafe_chair", 2), ("cafe_table_round", 1), ("cafe_armchair", 1),
            ("cafe_floor_lamp", 1), ("ccc_plant_small", 1), ("ccc_carpet_cream", 1),
        };

        private void GiveStarterItems()
        {
            foreach (var (id, count) in StarterItems)
                AddItem(id, count);
            // Every bag starts with the starter records.
            foreach (var id in Audio.RecordCatalog.StarterRecordIds)
                AddItem(id, 1);
        }

        private void SaveInventory()
        {
            var ids = new List<string>();
            var counts = new List<int>();
            foreach (var kvp in inventory)
            {
                ids.Add(kvp.Key);
                counts.Add(kvp.Value);
            }
            var data = new InventorySave { ids = ids.ToArray(), counts = counts.ToArray() };
            PlayerPrefs.SetString("midnight_inventory", JsonUtility.ToJson(data));
        }
    }
}
