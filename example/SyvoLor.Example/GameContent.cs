// Stand-in for the game's own content that the plug-in borrows (items, prefabs at resource paths): plain objects with the parts the plug-in reads.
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
        /// <summary>The marker the level's ValuableDiscover draws over a discovered valuable.</summary>
        public static GameObject DiscoverGraphic { get; private set; }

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
            RegisterDiscoverGraphic();
            RegisterGambler();
            RegisterReaper();
            RegisterMage();
            RegisterExplosion();
        }

        // The blast that explosives make; the Magnet's large ball takes its reach from it.
        private static void RegisterExplosion()
        {
            GameObject explosion = Prefab("Effects/Part Prefab Explosion");
            HurtCollider blast = HurtArea(explosion, 4f);
            blast.playerLogic = true;
            blast.enemyLogic = true;
            blast.physLogic = true;
            explosion.AddComponent<ParticlePrefabExplosion>().HurtCollider = blast;
        }

        // A discovered valuable's marker: an icon in the middle of its corners. It is kept with the
        // prefabs, out of the scenes.
        private static void RegisterDiscoverGraphic()
        {
            DiscoverGraphic = Prefab("UI/Valuable Discover Graphic");
            var graphic = DiscoverGraphic.AddComponent<ValuableDiscoverGraphic>();
            Child(DiscoverGraphic, "Corners").AddComponent<UnityEngine.UI.Image>();
            graphic.middle = Child(DiscoverGraphic, "Middle");
            graphic.middle.AddComponent<UnityEngine.UI.Image>();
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

        // One of the game's own upgrades, sold in the shop beside the plug-in's role upgrades: a
        // box to grab and switch on.
        private static void RegisterShop(StatsManager stats)
        {
            GameObject upgrade = Prefab("Items/Item Upgrade Player Health");
            upgrade.layer = LayerMask.NameToLayer("PhysGrabObject");
            upgrade.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
            upgrade.AddComponent<PhotonView>();
            upgrade.AddComponent<Rigidbody>();
            upgrade.AddComponent<PhysGrabObject>();
            upgrade.AddComponent<PhysGrabObjectImpactDetector>();
            var attributes = upgrade.AddComponent<ItemAttributes>();
            upgrade.AddComponent<ItemToggle>();
            upgrade.AddComponent<ItemUpgrade>().isPlayerUpgrade = true;
            upgrade.AddComponent<ItemUpgradePlayerHealth>();
            attributes.item = AddItem(stats, "Item Upgrade Player Health", SemiFunc.itemType.item_upgrade, upgrade);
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
            var center = Child(enemy, "Center");
            center.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            enemy.AddComponent<Enemy>().CenterTransform = center.transform;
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

            // A charged gnome's aura is the love potion's pink sparkle, turned white.
            GameObject potion = Prefab("Valuables/02 Small/Valuable Wizard Love Potion");
            ParticleSystem.MainModule sparkle = Child(potion, "Particles").AddComponent<ParticleSystem>().main;
            sparkle.startColor = new Color(1f, 0.4f, 0.8f);
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        // The Mage's spells borrow the healing aura of the Tick enemy, the zero gravity staff's
        // effect, the shockwave gun's bullet and the wizard staff's laser.
        private static void RegisterMage()
        {
            Prefab("Enemies/Enemy - Tick Heal Aura").AddComponent<EnemyTickHealAura>();

            GameObject projectile = Prefab("Effects/Slow Projectile - Zero Gravity Staff");
            GameObject affect = Child(projectile, "Semi Affect Zero Gravity");
            affect.AddComponent<SemiAffect>();
            projectile.AddComponent<SemiAreaOfEffect>().semiAffectPrefab = affect;

            GameObject gun = Prefab("Items/Item Gun Shockwave");
            GameObject bullet = Child(gun, "Item Gun Shockwave Bullet");
            bullet.SetActive(false);
            HurtCollider shockwave = HurtArea(bullet, 2f);
            shockwave.enemyLogic = true;
            shockwave.enemyStun = true;
            shockwave.enemyStunTime = 2f;
            shockwave.enemyStunType = EnemyType.Heavy;
            shockwave.enemyImpact = true;
            shockwave.enemyHitForce = 20f;
            shockwave.enemyDamage = 20;
            gun.AddComponent<ItemGun>().bulletPrefab = bullet;

            GameObject staff = Prefab("Valuables/06 Tall/Valuable Wizard Dumgolfs Staff");
            GameObject laser = Child(staff, "Semi Laser");
            laser.SetActive(false);
            HurtCollider burn = HurtArea(laser, 0.5f, true);
            burn.playerLogic = true;
            burn.enemyLogic = true;
            burn.physLogic = true;
            staff.AddComponent<ValuableWizardStaff>().semiLaser = laser.AddComponent<SemiLaser>();
        }

        // A hurt collider's trigger sphere, or a capsule along a beam's forward axis, on a layer that
        // sight lines pass through.
        private static HurtCollider HurtArea(GameObject parent, float radius, bool beam = false)
        {
            GameObject area = Child(parent, "Hurt Collider");
            area.layer = LayerMask.NameToLayer("Ignore Raycast");
            if (beam)
            {
                var capsule = area.AddComponent<CapsuleCollider>();
                capsule.radius = radius;
                capsule.direction = 2;
                capsule.isTrigger = true;
            }
            else
            {
                var sphere = area.AddComponent<SphereCollider>();
                sphere.radius = radius;
                sphere.isTrigger = true;
            }
            return area.AddComponent<HurtCollider>();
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
