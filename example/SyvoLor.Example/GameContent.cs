using UnityEngine;

namespace SyvoLor.Example
{
    /// <summary>
    /// The game's own content that the plug-in borrows: items in the shop's item list and prefabs
    /// loaded from the game's resources, each a plain object with the parts the plug-in reads.
    /// </summary>
    public static class GameContent
    {
        public static void Register(StatsManager stats)
        {
            // The Tank's shield is built from the ladder item's bridge.
            GameObject ladder = Prefab("Item Ladder");
            var bridge = GameObject.CreatePrimitive(PrimitiveType.Cube);
            bridge.name = "Bridge";
            bridge.transform.SetParent(ladder.transform, false);
            var pivot = new GameObject("Collider Pivot");
            pivot.transform.SetParent(ladder.transform, false);
            pivot.AddComponent<BoxCollider>();
            var parts = ladder.AddComponent<ItemLadder>();
            parts.bridge = bridge.GetComponent<MeshRenderer>();
            parts.colliderPivot = pivot.transform;
            AddItem(stats, "Item Ladder", SemiFunc.itemType.cart_laser, ladder);
            RegisterShop(stats);
            RegisterGambler();
        }

        // The Gambler's money bag prize is the game's small surplus valuable.
        private static void RegisterGambler()
        {
            GameObject bag = Prefab("Valuables/Surplus Valuable (Small)");
            bag.layer = LayerMask.NameToLayer("PhysGrabObject");
            bag.AddComponent<BoxCollider>();
            bag.AddComponent<Photon.Pun.PhotonView>();
            bag.AddComponent<Rigidbody>();
            bag.AddComponent<PhysGrabObject>();
            bag.AddComponent<PhysGrabObjectImpactDetector>();
            bag.AddComponent<ValuableObject>();
            bag.AddComponent<SurplusValuable>();
            AssetManager.instance.surplusValuableSmall = bag;
        }

        // One of the game's own upgrades, sold in the shop beside the plug-in's role upgrades.
        private static void RegisterShop(StatsManager stats)
        {
            AddItem(stats, "Item Upgrade Player Health", SemiFunc.itemType.item_upgrade, Prefab("Items/Item Upgrade Player Health"));
        }

        private static GameObject Prefab(string path)
        {
            var prefab = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
            Resources.Register(path, prefab);
            return prefab;
        }

        private static Item AddItem(StatsManager stats, string name, SemiFunc.itemType type, GameObject prefab)
        {
            var item = ScriptableObject.CreateInstance<Item>();
            item.name = name;
            item.itemName = name;
            item.itemType = type;
            item.prefab = new PrefabRef { Prefab = prefab, ResourcePath = "Items/" + name };
            stats.itemDictionary[name] = item;
            return item;
        }
    }
}
