/*
 * Lets the local Athlete trigger the second wind with the C key, and removes the sprint stamina
 * cost while the Athlete carries a downed teammate. The transpiler routes the sprint energy
 * subtraction in PlayerController.FixedUpdate through SprintCost.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using SynoRio.Roles;

namespace SynoRio.Roles.Patches;

/// <summary>
/// Athlete input for the second wind, and free sprinting while carrying a downed teammate.
/// </summary>
[HarmonyPatch]
internal static class AthletePatches
{
    internal static void UpdateLocalPlayer(PlayerController controller)
    {
        // The key is ignored while input is disabled, while the game director is missing or
        // disabling input, or while chat or a text field is active.
        if (!Input.GetKeyDown(KeyCode.C) || controller == null || controller.InputDisableTimer > 0f
            || GameDirector.instance == null || GameDirector.instance.DisableInput
            || (ChatManager.instance != null && ChatManager.instance.chatActive)
            || (MenuManager.instance != null && MenuManager.instance.textInputActive)) return;
        var local = PlayerAvatar.instance;
        if (local != null) local.GetComponent<RoleGameplayRelay>()?.TrySecondWind();
    }

    // Carrying a downed teammate makes the local sprint cost no stamina.
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.FixedUpdate))]
    private static IEnumerable<CodeInstruction> SkipSprintCostWhileCarrying(IEnumerable<CodeInstruction> instructions)
    {
        var code = new List<CodeInstruction>(instructions);
        var sprintDrain = AccessTools.Field(typeof(PlayerController), nameof(PlayerController.EnergySprintDrain));
        var energy = AccessTools.Field(typeof(PlayerController), nameof(PlayerController.EnergyCurrent));
        var fixedDelta = AccessTools.PropertyGetter(typeof(Time), nameof(Time.fixedDeltaTime));
        // Expects the drain read to be followed by a store to EnergyCurrent that is directly
        // preceded by the fixedDeltaTime call, a mul and a sub. The check stored < 3 keeps those
        // indices in range, and any other shape logs a warning and leaves the method unchanged.
        int use = code.FindIndex(i => i.opcode == OpCodes.Ldfld && Equals(i.operand, sprintDrain));
        int stored = use < 0 ? -1 : code.FindIndex(use + 1, i => i.opcode == OpCodes.Stfld && Equals(i.operand, energy));
        if (stored < 3 || code[stored - 1].opcode != OpCodes.Sub || code[stored - 2].opcode != OpCodes.Mul
            || code[stored - 3].opcode != OpCodes.Call || !Equals(code[stored - 3].operand, fixedDelta))
        {
            SynoRioPlugin.Logger.LogWarning("Could not locate the Athlete's sprint stamina cost.");
            return code;
        }
        var method = AccessTools.Method(typeof(AthletePatches), nameof(SprintCost));
        // Inserted before the sub, so the product already on the stack and this controller become
        // SprintCost's arguments, and its float result is what gets subtracted.
        code.InsertRange(stored - 1, new[]
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, method)
        });
        return code;
    }

    private static float SprintCost(float cost, PlayerController controller)
    {
        // Returns zero only for a sprinting controller whose player is local, is an Athlete and is
        // carrying a dead ally; in every other case the cost passes through unchanged.
        if (!controller.sprinting || Sender.manager.LocalRole != RoleId.Athlete)
            return cost;
        var player = controller.playerAvatarScript;
        return player != null && player.isLocal
            && RoleGameplayRelay.HasAssignedRole(player, RoleId.Athlete)
            && RoleGameplayRelay.IsCarryingDeadAlly(player) ? 0f : cost;
    }
}
