/*
 * Applies a one-off enemy push from the Mage by borrowing the hurt settings of the shockwave gun's
 * bullet. Available finds the bullet's hurt collider through reflection and caches it once found.
 * Hit builds a fresh collider with the copied reaction fields, calls the private EnemyHurt on it
 * directly for the given enemy, and always destroys it afterwards.
 */
using System.Reflection;
using HarmonyLib;
using SynoRio;
using SynoRio.Roles;
using UnityEngine;

namespace SynoRio.Roles
{
    // Pushes an enemy with the shockwave gun's enemy reaction through a temporary hurt collider that deals
    // a small fixed damage, never kills, and ignores players and physics objects. The collider is destroyed
    // right after the single host-side hit.
    internal static class MageShoutImpact
    {
        static readonly MethodInfo EnemyHurt = AccessTools.Method(typeof(HurtCollider), "EnemyHurt", new[] { typeof(Enemy) });
        static readonly FieldInfo ForceAxes = AccessTools.Field(typeof(HurtCollider), "horizontalVerticalHitForce");
        static HurtCollider template;

        internal static bool Available
        {
            get
            {
                if (template != null) return true;
                GameObject prefab = Resources.Load<GameObject>("Items/Item Gun Shockwave");
                ItemGun gun = prefab != null ? prefab.GetComponentInChildren<ItemGun>(true) : null;
                // The bullet field may hold a GameObject directly or an object exposing a Prefab
                // property; both are accepted.
                object bullet = gun != null ? AccessTools.Field(typeof(ItemGun), "bulletPrefab")?.GetValue(gun) : null;
                GameObject prefabObject = bullet as GameObject;
                if (prefabObject == null && bullet != null)
                    prefabObject = AccessTools.Property(bullet.GetType(), "Prefab")?.GetValue(bullet) as GameObject;
                template = prefabObject != null ? prefabObject.GetComponentInChildren<HurtCollider>(true) : null;
                // A failed lookup is not cached, so the prefab is searched again on the next call;
                // a missing EnemyHurt method also reports the impact as unavailable.
                return template != null && EnemyHurt != null;
            }
        }

        internal static bool Hit(PlayerAvatar mage, Enemy enemy, Vector3 origin, Vector3 direction)
        {
            if (!Available) return false;
            GameObject host = new("SyvoLor Mage repulsion");
            // The object stays inactive and the component disabled while it is configured, so
            // nothing runs with default settings.
            host.SetActive(false);
            host.AddComponent<SphereCollider>();
            HurtCollider hurt = host.AddComponent<HurtCollider>();
            hurt.enabled = false;
            host.transform.position = origin;
            host.transform.rotation = Quaternion.LookRotation(direction);

            // Copy the shockwave's enemy reaction fields; the death pit stays off.
            CopyFields(typeof(HurtCollider), template, hurt,
                "enemyStun", "enemyStunTime", "enemyFreezeTime", "enemyImpact",
                "enemyHitForce", "enemyHitTorque");
            if (ForceAxes != null) ForceAxes.SetValue(hurt, ForceAxes.GetValue(template));

            hurt.enemyLogic = true;
            hurt.enemyKill = false; hurt.deathPit = false; hurt.enemyDamage = 10;
            hurt.enemyStunType = (EnemyType)int.MaxValue;
            hurt.hitSpread = 0f; hurt.playerLogic = false; hurt.physLogic = false;
            hurt.playerCausingHurt = mage;
            host.SetActive(true);
            try
            {
                // The hit is applied by calling EnemyHurt with the enemy itself rather than
                // waiting for a physics overlap, and its bool result is returned.
                return (bool)EnemyHurt.Invoke(hurt, new object[] { enemy });
            }
            catch (System.Exception e)
            {
                SynoRioPlugin.Logger.LogError($"Mage repulsion failed: {e}");
                return false;
            }
            finally
            {
                // Runs on both success and failure, so no collider object outlives the call.
                host.SetActive(false);
                Object.Destroy(host);
            }
        }

        static void CopyFields(System.Type type, object source, object destination, params string[] names)
        {
            foreach (string name in names)
            {
                FieldInfo field = AccessTools.Field(type, name);
                // Names not found on the type are skipped.
                if (field != null) field.SetValue(destination, field.GetValue(source));
            }
        }
    }
}
