/*
 * Scales the local player controller's stamina by the configured Mage stamina percentage and can
 * undo that scaling. It tracks which controller and scene were scaled, and keeps a stamina upgrade
 * received mid-level consistent with the scaling.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles.Patches
{
    using HarmonyLib;
    [HarmonyPatch]
    internal static class MageStaminaPatches
    {
        private static float multiplier = 1f;
        private static PlayerController? appliedController;
        private static Scene scene;

        internal static void ApplyStats(PlayerController controller)
        {
            // Repeat calls for the same controller in the same scene do nothing. A new scene
            // counts as fresh, so the scaling is applied again there.
            if (appliedController == controller && scene == SceneManager.GetActiveScene()) return;
            multiplier = RoleTuning.MageStaminaPercent.Value / 100f;
            controller.EnergyStart *= multiplier;
            controller.EnergyCurrent *= multiplier;
            appliedController = controller;
            scene = SceneManager.GetActiveScene();
        }

        internal static void ClearStats(PlayerController controller)
        {
            if (appliedController == controller && scene == SceneManager.GetActiveScene())
            {
                controller.EnergyStart /= multiplier;
                // Dividing by the stored multiplier restores the maximum, and current energy is
                // clamped to it. If the scene changed, nothing is divided and tracking is simply
                // dropped.
                controller.EnergyCurrent = Mathf.Clamp(controller.EnergyCurrent / multiplier, 0f, controller.EnergyStart);
            }
            appliedController = null;
        }

        [HarmonyPatch(typeof(PunManager), nameof(PunManager.UpdateEnergyRightAway), [typeof(string), typeof(int)])]
        [HarmonyPostfix]
        private static void ScaleStaminaUpgrade(string __0, int __1)
        {
            // Acts only on the scaled local controller in the current scene, while play is running
            // and the local role is Mage, and only when the upgraded Steam ID is the local
            // player's.
            if (appliedController == null || appliedController != PlayerController.instance ||
                scene != SceneManager.GetActiveScene() || !RoleGameplayRelay.InPlay ||
                Sender.manager.LocalRole != RoleId.Mage || PlayerAvatar.instance is not { } local ||
                local.steamID != __0) return;
            // With a multiplier of .5 and __1 of 2, EnergyStart changes by 10*2*(.5-1), which is
            // -10, and current energy is then refilled to the new maximum.
            appliedController.EnergyStart += 10f * __1 * (multiplier - 1f);
            appliedController.EnergyCurrent = appliedController.EnergyStart;
        }
    }
}
