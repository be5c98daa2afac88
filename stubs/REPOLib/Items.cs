// Stand-in for REPOLib's item and network prefab registries.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public static partial class NetworkPrefabs
    {
        // The prefab is found under its id through Resources, where Photon and PrefabRef look for prefabs.
        public static PrefabRef RegisterNetworkPrefab(string prefabId, GameObject prefab)
        {
            if (string.IsNullOrEmpty(prefabId) || prefab == null)
            {
                Log.LogError($"Cannot register network prefab \"{prefabId}\": no id or no prefab.");
                return null;
            }
            if (Resources.Load<GameObject>(prefabId) != null)
            {
                Log.LogWarning($"Network prefab \"{prefabId}\" is already registered.");
                return null;
            }
            Resources.Register(prefabId, prefab);
            return new PrefabRef { ResourcePath = prefabId, Prefab = prefab };
        }
    }

    public static partial class Items
    {
        private static readonly List<Item> registeredItems = new List<Item>();

        // Registers the item's prefab as a network prefab and lists the item in the game's item dictionary.
        public static PrefabRef RegisterItem(ItemAttributes itemAttributes)
        {
            var item = itemAttributes != null ? itemAttributes.item : null;
            if (item == null)
            {
                Log.LogError("Cannot register an item without ItemAttributes.item.");
                return null;
            }
            Hooks.Install();
            var prefab = NetworkPrefabs.RegisterNetworkPrefab("Items/" + item.name, itemAttributes.gameObject);
            if (prefab == null) return null;
            item.prefab = prefab;
            // An earlier item of the same name whose prefab is gone is replaced.
            registeredItems.RemoveAll(old => old == null || old.name == item.name);
            registeredItems.Add(item);
            if (StatsManager.instance != null) AddTo(StatsManager.instance);
            Log.LogInfo($"Registered item \"{item.name}\".");
            return prefab;
        }

        internal static void AddTo(StatsManager stats)
        {
            foreach (var item in registeredItems)
            {
                if (item != null && item.prefab.Prefab != null) stats.itemDictionary[item.name] = item;
            }
        }
    }
}
