/*
 * Adjusts game physics for the Magnet role. Valuables can have their haul registration deferred by
 * the relay, and the stand-up blocked check ignores the local player's own stored top cargo. On
 * the host, a single Magnet player holding a usable object gets that hold stabilised after the
 * normal grab manipulation.
 */
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace SynoRio.Roles.Patches
{
    [HarmonyPatch]
    internal static class MagnetPhysicsPatches
    {
        /// <summary>
        /// Private fields are found once by reflection. If either is null, the stand check falls
        /// back to the original.
        /// </summary>
        private static readonly FieldInfo? StandColliderField =
            AccessTools.Field(typeof(PlayerCollisionStand), "Collider");
        private static readonly FieldInfo? StandBlockedTimerField =
            AccessTools.Field(typeof(PlayerCollisionStand), "setBlockedTimer");
        /// <summary>
        /// A shared buffer for the non-allocating overlap queries; filling all 64 slots is treated
        /// as overflow.
        /// </summary>
        private static readonly Collider[] StandOverlaps = new Collider[64];

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ValuableObject), nameof(ValuableObject.AddToDollarHaulList))]
        private static bool CountReleasedValuable(ValuableObject __instance) =>
            !RoleGameplayRelay.DeferMagnetHaul(__instance);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PlayerCollisionStand), "CheckBlocked")]
        private static bool CheckBlockedWithoutOwnMagnetCargo(PlayerCollisionStand __instance, ref bool __result)
        {
            if (StandColliderField == null || StandBlockedTimerField == null ||
                !RoleGameplayRelay.HasOwnStoredTopCargo)
            {
                return true;
            }

            try
            {
                if (StandBlockedTimerField.GetValue(__instance) is float timer && timer > 0f)
                {
                    __result = true;
                    return false;
                }
                if (StandColliderField.GetValue(__instance) is not CapsuleCollider collider)
                {
                    return true;
                }
                // The endpoints are inset by the radius, so the capsule spans the full height
                // above the stand position plus Offset. For example, a radius of .3 and a height
                // of 1.8 put the sphere centres .3 and 1.5 above it.
                Vector3 start = __instance.transform.position + __instance.Offset + Vector3.up * collider.radius;
                Vector3 end = __instance.transform.position + __instance.Offset + Vector3.up * collider.height - Vector3.up * collider.radius;
                int count = Physics.OverlapCapsuleNonAlloc(
                    start, end, collider.radius, StandOverlaps, __instance.LayerMask,
                    QueryTriggerInteraction.Ignore);
                // A full buffer may have dropped hits that can't be checked, so it counts as
                // blocked.
                if (count >= StandOverlaps.Length)
                {
                    __result = true;
                    return false;
                }
                for (int i = 0; i < count; i++)
                {
                    if (!RoleGameplayRelay.IsOwnStoredTopCollider(StandOverlaps[i]))
                    {
                        __result = true;
                        return false;
                    }
                }
                int wallMask = LayerMask.GetMask("HideTriggers");
                count = Physics.OverlapCapsuleNonAlloc(
                    start, end, collider.radius, StandOverlaps, wallMask, QueryTriggerInteraction.Collide);
                __result = count > 0;
                return false;
            }
            catch
            {
                return true;
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.PhysicsGrabbingManipulation))]
        private static void StabilizeHeld(PhysGrabObject __instance)
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || __instance.playerGrabbing.Count != 1 ||
                !MagnetTargeting.IsUsable(__instance) || __instance.isGrabForceZero)
            {
                return;
            }
            PhysGrabber grabber = __instance.playerGrabbing[0];
            if (grabber != null && grabber.physGrabForcesDisabledTimer <= 0f && MagnetTargeting.HeldBy(__instance, grabber))
            {
                RoleGameplayRelay.ForRole(grabber.playerAvatar, RoleId.Magnet)?.StabilizeMagnetHold(__instance, grabber);
            }
        }
    }
}
