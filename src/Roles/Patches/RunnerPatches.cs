/*
 * Scales the local player's movement speeds and stamina by lobby-set multipliers while play is
 * active. It also forwards the C and V keys to the avatar's relay and patches several game methods
 * so runner upgrades and recovery follow those multipliers. appliedController, speedMultiplier and
 * staminaMultiplier are shared by all members. ApplyStats records the multipliers it used, so
 * ClearStats can undo exactly that scaling even if the lobby setting changes in between. The
 * Update and CrouchRestUpgrade hooks come in prefix/postfix pairs that pass the energy reading
 * through Harmony's __state.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Commands;
using UnityEngine;

namespace SynoRio.Roles.Patches;

[HarmonyPatch]
internal static class RunnerPatches
{
    private static PlayerController appliedController;
    private static float speedMultiplier;
    private static float staminaMultiplier;

    /// <summary>
    /// Stats are applied before any input gating, so scaling still happens while input is blocked.
    /// </summary>
    internal static void UpdateLocalPlayer(PlayerController controller)
    {
        if (controller == null || !RoleGameplayRelay.InPlay) return;
        ApplyStats(controller);
        // Key presses are ignored while input is disabled, the game director is missing, or chat
        // or a menu text field has focus.
        if (controller.InputDisableTimer > 0f || GameDirector.instance == null || GameDirector.instance.DisableInput
            || ChatManager.instance != null && ChatManager.instance.chatActive
            || MenuManager.instance != null && MenuManager.instance.textInputActive) return;
        // Both keys are read in the same frame, so pressing C and V together sends both requests.
        bool next = Input.GetKeyDown(KeyCode.C), buy = Input.GetKeyDown(KeyCode.V);
        if (!next && !buy) return;
        PlayerAvatar local = PlayerAvatar.instance;
        if (local == null) return;
        RoleGameplayRelay relay = local.GetComponent<RoleGameplayRelay>();
        if (next) relay?.RequestRunnerTransfer(toSpeed: true);
        if (buy) relay?.RequestRunnerTransfer(toSpeed: false);
    }

    internal static void ApplyStats(PlayerController controller)
    {
        // ApplyStats runs every frame from UpdateLocalPlayer, and this check makes it scale a
        // controller only once. It also waits while the original sprint speed is not positive and
        // tries again on a later call.
        if (controller == appliedController || controller.playerOriginalSprintSpeed <= 0f) return;
        speedMultiplier = LobbySettings.Read<float>(SynoRioPlugin.Settings.RunnerSpeedMultiplier);
        staminaMultiplier = LobbySettings.Read<float>(SynoRioPlugin.Settings.RunnerStaminaMultiplier);
        ScaleStats(controller, speedMultiplier, staminaMultiplier);
        appliedController = controller;
    }

    internal static void ClearStats(PlayerController controller)
    {
        // Multiplying by the reciprocal of the stored multipliers restores the values. For
        // example, MoveSpeed 4 with multiplier 1.5 became 6, and 6 × (1/1.5) gives 4 again. A
        // controller that was never scaled is left as it is, but the record is still cleared.
        if (appliedController == controller) ScaleStats(controller, 1f / speedMultiplier, 1f / staminaMultiplier);
        appliedController = null;
    }

    private static void ScaleStats(PlayerController controller, float speed, float stamina)
    {
        // The playerOriginal fields are scaled along with the live ones, so values that are
        // rebuilt from the originals keep the multiplier and ClearStats can reverse both.
        controller.CrouchSpeed *= speed; controller.MoveSpeed *= speed; controller.SprintSpeed *= speed;
        controller.playerOriginalCrouchSpeed *= speed; controller.playerOriginalMoveSpeed *= speed; controller.playerOriginalSprintSpeed *= speed;
        // EnergyCurrent is scaled together with EnergyStart, so the current fraction of stamina
        // stays the same.
        controller.EnergyStart *= stamina; controller.EnergyCurrent *= stamina;
    }

    /// <summary>
    /// The upgrade bonus applies only when the scaled controller is the current local one, the
    /// local role is Runner, and the upgrade's Steam ID is the local avatar's.
    /// </summary>
    private static bool IsLocalRunnerUpgrade(string steamId)
        => appliedController != null && appliedController == PlayerController.instance && RoleGameplayRelay.InPlay
        && Sender.manager.LocalRole == RoleId.Runner && PlayerAvatar.instance != null && PlayerAvatar.instance.steamID == steamId;

    private static bool IsCrouchingRunner(PlayerController controller)
        => controller != null && controller == PlayerController.instance && controller.Crouching && RoleGameplayRelay.InPlay
        && Sender.manager.LocalRole == RoleId.Runner;

    /// <summary>
    /// -1 marks "not tracked", and DoubleRecovery ignores it.
    /// </summary>
    private static float CaptureRecovery(PlayerController controller)
        => IsCrouchingRunner(controller) ? controller.EnergyCurrent : -1f;

    private static void DoubleRecovery(PlayerController controller, float before)
    {
        if (before < 0f || !IsCrouchingRunner(controller)) return;
        // Gain is clamped at zero, so energy spent during the frame is never doubled. For example,
        // with before 30 and after 32, the gain is 2 and energy becomes 34, capped at EnergyStart.
        float gained = Mathf.Max(0f, controller.EnergyCurrent - before);
        controller.EnergyCurrent = Mathf.Min(controller.EnergyStart, controller.EnergyCurrent + gained);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.Update))]
    private static void CaptureNormalRecovery(PlayerController __instance, out float __state)
    {
        __state = CaptureRecovery(__instance);
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.Update))]
    private static void DoubleNormalRecovery(PlayerController __instance, float __state)
    {
        DoubleRecovery(__instance, __state);
    }
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.UpdateSprintSpeedRightAway), typeof(string), typeof(int))]
    private static void ScaleSpeedUpgrade(string __0, int __1)
    {
        // Adds __1 × (speedMultiplier − 1) on top of whatever the original method set. For
        // example, __1 = 2 with a multiplier of 1.5 adds 1.0 to both the live and the original
        // sprint speed.
        if (IsLocalRunnerUpgrade(__0)) { float bonus = __1 * (speedMultiplier - 1f); PlayerController.instance.SprintSpeed += bonus; PlayerController.instance.playerOriginalSprintSpeed += bonus; }
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(PunManager), nameof(PunManager.UpdateEnergyRightAway), typeof(string), typeof(int))]
    private static void ScaleStaminaUpgrade(string __0, int __1)
    {
        // EnergyStart grows by 10 × __1 × (multiplier − 1), so __1 = 1 with a multiplier of 2 adds
        // 10. Current energy is then refilled to the new maximum.
        if (IsLocalRunnerUpgrade(__0)) { PlayerController.instance.EnergyStart += 10f * __1 * (staminaMultiplier - 1f); PlayerController.instance.EnergyCurrent = PlayerController.instance.EnergyStart; }
    }

    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.CrouchRestUpgrade))]
    [HarmonyPrefix]
    private static void CaptureCrouchRecovery(PlayerAvatar __instance, out float __state)
    {
        // Only the local avatar's call is tracked, because recovery is always measured on
        // PlayerController.instance.
        __state = __instance.isLocal ? CaptureRecovery(PlayerController.instance) : -1f;
    }

    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.CrouchRestUpgrade))]
    [HarmonyPostfix]
    private static void DoubleCrouchRecovery(float __state)
    {
        DoubleRecovery(PlayerController.instance, __state);
    }

    [HarmonyPatch(typeof(SpectateCamera), nameof(SpectateCamera.HeadEnergyLogic))]
    [HarmonyPostfix]
    private static void RefillDeathHeadBattery(SpectateCamera __instance)
    {
        var local = PlayerAvatar.instance;
        // This runs only for a local runner who is dead and still has a death head.
        if (!RoleGameplayRelay.InPlay || Sender.manager.LocalRole != RoleId.Runner || local == null || !local.isLocal || !local.deadSet || local.playerDeathHead == null) return;
        // Runs after HeadEnergyLogic, so whatever that method did to the head's energy is
        // overwritten with full energy every time.
        __instance.headEnergy = 1f;
        __instance.headEnergyEnough = true;
    }
}
