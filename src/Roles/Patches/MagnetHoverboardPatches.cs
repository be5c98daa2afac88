/*
 * Adapts equippable, inventory and input handling for the MagnetHoverboard item. A dropped board
 * stays on the ground, and an inventory drop position is extended through MagnetHoverboardMotion.
 * Equip requests are refused while the board blocks inventory, and the level-only board is kept
 * out of inventory updates. Grab clicks on its control grip go to the board, and movement keys
 * read as unpressed while the local player rides. A LateUpdate postfix lets a ridden board pose
 * its rider.
 */
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SynoRio.Roles.Patches
{
    [HarmonyPatch]
    internal static class MagnetHoverboardPatches
    {
        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemEquippable), nameof(ItemEquippable.ForceGrab))]
        private static bool LeaveDroppedBoardOnGround(ItemEquippable __instance) =>
            !__instance.TryGetComponent(out MagnetHoverboard _);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemEquippable), "RayHitTestNew", typeof(Transform), typeof(float))]
        private static void ExtendInventoryDrop(ItemEquippable __instance, Transform _transform, ref Vector3 ___teleportPosition)
        {
            // ___teleportPosition is the private field the original just computed, and it is
            // replaced only when a transform was given.
            if (_transform != null && __instance.TryGetComponent(out MagnetHoverboard _))
            {
                ___teleportPosition = MagnetHoverboardMotion.ExtendDrop(
                    ___teleportPosition, _transform.forward, __instance.GetComponent<Rigidbody>(), PlayerAvatar.instance);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(ItemEquippable), "RPC_RequestEquip")]
        private static bool EquipParkedBoardOnly(ItemEquippable __instance) =>
            !__instance.TryGetComponent(out MagnetHoverboard board) || !board.BlocksInventory;
        [HarmonyPrefix]
        [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.PlayerInventoryUpdate))]
        private static bool ExcludeBoardFromSave(string itemName) =>
            itemName != "SyvoLor/MagnetHoverboard/LevelOnly";

        [HarmonyPrefix]
        [HarmonyPatch(typeof(PhysGrabber), "RayCheck")]
        private static bool ClickControlGrip(PhysGrabber __instance, bool _grab)
        {
            if (!__instance.isLocal || !_grab || __instance.grabbed)
            {
                return true;
            }
            MagnetHoverboard? board = MagnetHoverboard.AimedBoard(__instance, out bool onGrip);
            if (board == null)
            {
                return true;
            }
            if (!onGrip || !board.UsesControlGrip(__instance.playerAvatar))
            {
                return !board.BlocksInventory;
            }
            if (SemiFunc.InputDown(InputKey.Grab))
            {
                board.ClickGrip(__instance.playerAvatar);
            }
            return false;
        }

        /// <summary>
        /// Shared by the InputDown and InputHold prefixes. While the local player rides, the four
        /// movement keys report false and the original lookup is skipped; every other key runs
        /// normally.
        /// </summary>
        private static bool AllowFootInput(InputKey key, ref bool result)
        {
            bool footInput = key is InputKey.Forward or InputKey.Backward
                or InputKey.Left or InputKey.Right;
            if (!footInput || !MagnetHoverboard.LocalRiding)
            {
                return true;
            }
            result = false;
            return false;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputDown), typeof(InputKey))]
        private static bool SuppressFootPressWhileRiding(InputKey key, ref bool __result) =>
            AllowFootInput(key, ref __result);

        [HarmonyPrefix]
        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputHold), typeof(InputKey))]
        private static bool SuppressFootHoldWhileRiding(InputKey key, ref bool __result) =>
            AllowFootInput(key, ref __result);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(PlayerAvatarVisuals), "LateUpdate")]
        private static void ApplyRiderPose(PlayerAvatarVisuals __instance)
        {
            if (MagnetHoverboard.FindRidden(__instance.playerAvatar) is { } board)
            {
                board.ApplyRiderPose(__instance);
            }
        }
    }
}
