/*
 * On the host, a prefix on HurtCollider.EnemyHurt triples enemyDamage on a vehicle's impact
 * colliders when an Engineer is fully mounted as driver and AI control is off. The prefix keeps
 * the original value in __state, and a finalizer writes it back after the call.
 */
using System;
using HarmonyLib;

namespace SynoRio.Roles.Patches;

/// <summary>Triples the enemy impact damage of a vehicle driven by an Engineer.</summary>
[HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.EnemyHurt))]
internal static class EngineerVehicleImpactPatch
{
    /// <summary>
    /// Builds an open-instance delegate to the property getter; it is null if the property or its
    /// getter is missing, and any null getter disables the prefix.
    /// </summary>
    private static Func<ItemVehicle, T> Getter<T>(string name)
        => AccessTools.PropertyGetter(typeof(ItemVehicle), name)?.CreateDelegate(typeof(Func<ItemVehicle, T>)) as Func<ItemVehicle, T>;
    private static readonly Func<ItemVehicle, PlayerAvatar> Driver = Getter<PlayerAvatar>(nameof(ItemVehicle.Driver));
    private static readonly Func<ItemVehicle, bool> DriverFullyMounted = Getter<bool>(nameof(ItemVehicle.DriverFullyMounted));
    private static readonly Func<ItemVehicle, bool> AIControlActive = Getter<bool>(nameof(ItemVehicle.AIControlActive));

    [HarmonyPrefix]
    private static void IncreaseEnemyImpactDamage(HurtCollider __instance, out int? __state)
    {
        __state = null;
        // Only scale the vehicle's own small, medium and big impact colliders.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || __instance.enemyDamage <= 0
            || Driver == null || DriverFullyMounted == null || AIControlActive == null)
            return;
        var vehicle = __instance.GetComponentInParent<ItemVehicle>();
        if (vehicle == null || (__instance != vehicle.hurtColliderSmall && __instance != vehicle.hurtColliderMedium
            && __instance != vehicle.hurtColliderBig) || AIControlActive(vehicle)
            || !DriverFullyMounted(vehicle) || RoleGameplayRelay.ForRole(Driver(vehicle), RoleId.Engineer) == null)
            return;
        __state = __instance.enemyDamage;
        // Example: 40 becomes 120, and the long product is capped at int.MaxValue.
        __instance.enemyDamage = (int)Math.Min((long)__instance.enemyDamage * 3, int.MaxValue);
    }

    /// <summary>
    /// A finalizer runs even when EnemyHurt throws, so the tripled value is never left on the
    /// collider.
    /// </summary>
    [HarmonyFinalizer]
    private static void RestoreEnemyImpactDamage(HurtCollider __instance, int? __state)
    {
        if (__state is { } original) __instance.enemyDamage = original;
    }
}
