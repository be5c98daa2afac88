using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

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
            RegisterReaper();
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

        // The Reaper summons the game's gnome enemy and swaps its head for a pumpkin.
        private static void RegisterReaper()
        {
            GameObject gnome = Prefab("enemies/enemy - gnome");
            gnome.AddComponent<PhotonView>();
            var enemy = Child(gnome, "Enemy");
            enemy.AddComponent<NavMeshAgent>();
            enemy.AddComponent<EnemyNavMeshAgent>();
            enemy.AddComponent<EnemyHealth>();
            enemy.AddComponent<EnemyJump>();
            enemy.AddComponent<EnemyStateStunned>();
            enemy.AddComponent<Enemy>();
            enemy.AddComponent<EnemyGnome>();
            var body = Child(enemy, "Rigidbody");
            body.AddComponent<BoxCollider>();
            body.AddComponent<Rigidbody>();
            body.AddComponent<PhysGrabObject>();
            body.AddComponent<EnemyRigidbody>().followTarget = enemy.transform;
            var visuals = Child(enemy, "Visuals");
            visuals.AddComponent<Animator>();
            visuals.AddComponent<EnemyGnomeAnim>();
            var head = Child(visuals, "Head");
            Child(head, "mesh_head");
            Child(head, "Pumpkin").SetActive(false);
            gnome.AddComponent<EnemyParent>();
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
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
