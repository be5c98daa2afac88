/*
 * Applies the Magnet role's percentage tuning as factors on the local controller's speeds and
 * stamina and on one grabber's range. It remembers the scaled objects and the factors used so they
 * can be divided back out. Harmony prefix and postfix pairs around PlayerController.Update and
 * PlayerAvatar.CrouchRestUpgrade record energy before each call and rescale any gain after it.
 * Postfixes on three PunManager upgrade calls give upgrade increments the same factors, and every
 * patch acts only while Active holds.
 */
using HarmonyLib;
using UnityEngine;

namespace SynoRio.Roles.Patches
{
    [HarmonyPatch]
    internal static class MagnetStats
    {
        /// <summary>
        /// These are the controller and grabber now carrying the factors, and the factors
        /// themselves, kept so they can be undone.
        /// </summary>
        private static PlayerController applied;
        private static PhysGrabber grabber;
        private static float speed, stamina, range;

        /// <summary>
        /// Returns early when this exact pair is already scaled. Tuning is read again on each
        /// reapplication: MagnetSpeed 120 gives 1.2, so a MoveSpeed of 5 becomes 6.
        /// </summary>
        internal static void Apply(PlayerController controller, PhysGrabber currentGrabber)
        {
            if (applied == controller && grabber == currentGrabber)
            {
                return;
            }
            if (applied == controller)
            {
                // Undo the factors already on this controller (and on the old grabber if it still exists).
                Scale(controller, grabber != null ? grabber : currentGrabber, 1f / speed, 1f / stamina, grabber != null ? 1f / range : 1f);
            }
            applied = controller;
            grabber = currentGrabber;
            speed = RoleTuning.MagnetSpeed.Value / 100f;
            stamina = RoleTuning.MagnetStamina.Value / 100f;
            range = RoleTuning.MagnetGrabRange.Value / 100f;
            Scale(controller, currentGrabber, speed, stamina, range);
        }

        internal static void Clear(PlayerController controller)
        {
            if (applied == controller && grabber != null)
            {
                Scale(controller, grabber, 1f / speed, 1f / stamina, 1f / range);
            }
            applied = null;
            grabber = null;
        }

        /// <summary>
        /// The tracked grabber already carries the factor in grabRange. Any other grabber gets it
        /// here: an effective range of 4 at 150 gives 6.
        /// </summary>
        internal static float GrabRange(PhysGrabber target)
            => RoleGameplayRelay.EffectiveGrabRange(target)
                * (target == grabber ? 1f : RoleTuning.MagnetGrabRange.Value / 100f);

        /// <summary>
        /// Original speeds are scaled too, so values restored from them keep the factor. Energy is
        /// clamped to the new maximum: a start of 40 and current of 30 at 1.5 become 60 and 45.
        /// </summary>
        private static void Scale(PlayerController controller, PhysGrabber target, float speedFactor, float staminaFactor, float rangeFactor)
        {
            controller.MoveSpeed *= speedFactor;
            controller.CrouchSpeed *= speedFactor;
            controller.SprintSpeed *= speedFactor;
            controller.playerOriginalMoveSpeed *= speedFactor;
            controller.playerOriginalCrouchSpeed *= speedFactor;
            controller.playerOriginalSprintSpeed *= speedFactor;
            controller.EnergyStart *= staminaFactor;
            controller.EnergyCurrent = Mathf.Clamp(controller.EnergyCurrent * staminaFactor, 0f, controller.EnergyStart);
            target.grabRange *= rangeFactor;
        }

        /// <summary>
        /// Requires the tracked controller, the Magnet local role, InPlay and a live local avatar.
        /// </summary>
        private static bool Active(PlayerController controller)
            => controller != null && applied == controller && Sender.manager.LocalRole == RoleId.Magnet
                && RoleGameplayRelay.InPlay && RoleGameplayRelay.Alive(PlayerAvatar.instance);

        private static float Capture(PlayerController controller)
        {
            // A result of -1 tells ScaleRecovery to skip.
            return Active(controller) ? controller.EnergyCurrent : -1f;
        }

        /// <summary>
        /// Compares energy around the patched call. A gain is reverted while the relay's
        /// MagnetStaminaHoldActive is set; otherwise it is scaled by MagnetRecovery, so before 20
        /// and after 22 at 50 give 21. Losses are left untouched.
        /// </summary>
        private static void ScaleRecovery(PlayerController controller, float before)
        {
            if (before < 0f || !Active(controller))
            {
                return;
            }
            float after = controller.EnergyCurrent;
            if (after > before && MagnetRecoverySuppressed())
            {
                controller.EnergyCurrent = before;
                return;
            }
            float fullRecovery = after - before;
            if (fullRecovery > 0f)
            {
                controller.EnergyCurrent = Mathf.Min(controller.EnergyStart, before + fullRecovery * RoleTuning.MagnetRecovery.Value / 100f);
            }
        }

        private static bool MagnetRecoverySuppressed()
        {
            PlayerAvatar avatar = PlayerAvatar.instance;
            if (avatar == null)
            {
                return false;
            }
            RoleGameplayRelay relay = avatar.GetComponent<RoleGameplayRelay>();
            return relay != null && relay.MagnetStaminaHoldActive;
        }

        /// <summary>
        /// Harmony passes this prefix's out __state to the postfix on the same method.
        /// </summary>
        [HarmonyPatch(typeof(PlayerController), "Update")]
        [HarmonyPrefix]
        private static void CaptureNormal(PlayerController __instance, out float __state)
            => __state = Capture(__instance);

        [HarmonyPatch(typeof(PlayerController), "Update")]
        [HarmonyPostfix]
        private static void RecoverNormal(PlayerController __instance, float __state)
            => ScaleRecovery(__instance, __state);

        /// <summary>
        /// Only the local avatar's crouch rest is measured; other avatars get -1.
        /// </summary>
        [HarmonyPatch(typeof(PlayerAvatar), "CrouchRestUpgrade")]
        [HarmonyPrefix]
        private static void CaptureCrouch(PlayerAvatar __instance, out float __state)
            => __state = __instance.isLocal ? Capture(PlayerController.instance) : -1f;

        [HarmonyPatch(typeof(PlayerAvatar), "CrouchRestUpgrade")]
        [HarmonyPostfix]
        private static void RecoverCrouch(float __state)
            => ScaleRecovery(PlayerController.instance, __state);

        /// <summary>
        /// Adds __1 × (speed − 1) to both current and original sprint speed; speed 1.2 with __1 = 2
        /// gives +0.4.
        /// </summary>
        [HarmonyPatch(typeof(PunManager), "UpdateSprintSpeedRightAway", new System.Type[] { typeof(string), typeof(int) })]
        [HarmonyPostfix]
        private static void ScaleSprintUpgrade(string __0, int __1)
        {
            PlayerController controller = PlayerController.instance;
            if (!Active(controller) || controller.playerSteamID != __0)
            {
                return;
            }
            float delta = __1 * (speed - 1f);
            controller.SprintSpeed += delta;
            controller.playerOriginalSprintSpeed += delta;
        }

        /// <summary>
        /// Adds 10 × __1 × (stamina − 1) to maximum energy, which is +5 at 1.5 with __1 = 1, then
        /// refills energy to that maximum.
        /// </summary>
        [HarmonyPatch(typeof(PunManager), "UpdateEnergyRightAway", new System.Type[] { typeof(string), typeof(int) })]
        [HarmonyPostfix]
        private static void ScaleStaminaUpgrade(string __0, int __1)
        {
            PlayerController controller = PlayerController.instance;
            if (!Active(controller) || controller.playerSteamID != __0)
            {
                return;
            }
            controller.EnergyStart += 10f * __1 * (stamina - 1f);
            controller.EnergyCurrent = controller.EnergyStart;
        }

        /// <summary>
        /// Only the tracked grabber, which already carries the factor, gets __1 × (range − 1)
        /// added.
        /// </summary>
        [HarmonyPatch(typeof(PunManager), "UpdateGrabRangeRightAway", new System.Type[] { typeof(string), typeof(int) })]
        [HarmonyPostfix]
        private static void ScaleRangeUpgrade(string __0, int __1)
        {
            PlayerController controller = PlayerController.instance;
            if (Active(controller) && controller.playerSteamID == __0 && grabber != null)
            {
                grabber.grabRange += __1 * (range - 1f);
            }
        }
    }
}
