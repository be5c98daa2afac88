/*
 * Adds an Athlete wall jump and an Athlete extra-jump bonus to PlayerController.Update through two
 * transpilers. AddWallJump inserts a call to TryWallJump just before the native grounded-jump
 * check and branches past the native jump when the call succeeds. ReadRoleJumps routes every
 * JumpExtra read through ExtraJumps. TryWallJump consumes the jump press through ref arguments
 * that point at the controller's own fields.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace SynoRio.Roles.Patches;

[HarmonyPatch(typeof(PlayerController), nameof(PlayerController.Update))]
internal static class RoleJumpPatches
{
    private const float WallJumpStamina = 5f, WallReach = 0.12f, MaxWallNormalY = 0.3f;
    /// <summary>
    /// This is the reciprocal of the square root of 2, so the four diagonal directions have unit
    /// length like the axis ones.
    /// </summary>
    private const float Diagonal = 0.70710677f;
    private static readonly int WallLayers = LayerMask.GetMask("Default", "StaticGrabObject");
    private static readonly Vector3[] WallDirections =
    {
        new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f),
        new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f),
        new Vector3(Diagonal, 0f, Diagonal), new Vector3(-Diagonal, 0f, Diagonal),
        new Vector3(Diagonal, 0f, -Diagonal), new Vector3(-Diagonal, 0f, -Diagonal) };

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> AddWallJump(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new List<CodeInstruction>(instructions);
        FieldInfo input = AccessTools.Field(typeof(PlayerController), "JumpInputBuffer");
        FieldInfo grounded = AccessTools.Field(typeof(PlayerController), "JumpGroundedBuffer");
        FieldInfo firstJump = AccessTools.Field(typeof(PlayerController), "JumpFirst");
        FieldInfo cooldown = AccessTools.Field(typeof(PlayerController), "JumpCooldown");
        MethodInfo jump = AccessTools.Method(typeof(PlayerAvatar), nameof(PlayerAvatar.Jump));
        MethodInfo attempt = AccessTools.Method(typeof(RoleJumpPatches), nameof(TryWallJump));

        // The last JumpInputBuffer read must be followed by ldc.r4 0 and a conditional branch,
        // then ldarg_0 and ldfld JumpGroundedBuffer where the native jump test begins. After the
        // native Jump call there must be an unconditional branch with a label. If any part
        // differs, the method is returned unmodified with a warning.
        int inputLoad = code.FindLastIndex(op =>
            op.opcode == OpCodes.Ldfld && Equals(op.operand, input));
        int nativeStart = inputLoad + 3;
        int jumpCall = inputLoad < 0 || nativeStart + 1 >= code.Count ? -1 :
            code.FindIndex(nativeStart, op => op.opcode == OpCodes.Callvirt && Equals(op.operand, jump));
        if (inputLoad < 0 || jumpCall <= nativeStart || jumpCall + 1 >= code.Count ||
            firstJump == null || cooldown == null || code[inputLoad + 1].opcode != OpCodes.Ldc_R4 ||
            !Equals(code[inputLoad + 1].operand, 0f) || code[inputLoad + 2].opcode.FlowControl != FlowControl.Cond_Branch ||
            code[nativeStart].opcode != OpCodes.Ldarg_0 || code[nativeStart + 1].opcode != OpCodes.Ldfld ||
            !Equals(code[nativeStart + 1].operand, grounded) || code[jumpCall + 1].opcode.FlowControl != FlowControl.Branch ||
            !(code[jumpCall + 1].operand is Label notGrounded))
        {
            SynoRioPlugin.Logger.LogWarning("Could not locate the native jump branch for Athlete wall jumps.");
            return code;
        }

        // The original instruction's labels move onto the inserted block, so branches into the
        // native check now try the wall jump first. Arguments are pushed in TryWallJump's order,
        // with ldflda supplying the ref parameters, and brtrue jumps to the label the native
        // jump's branch uses.
        code.InsertRange(nativeStart, new CodeInstruction[]
        {
            new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(code[nativeStart]),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldfld, grounded),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldfld, cooldown),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldflda, firstJump),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Ldflda, input),
            new CodeInstruction(OpCodes.Call, attempt),
            new CodeInstruction(OpCodes.Brtrue, notGrounded),
        });
        return code;
    }

    internal static bool TryWallJump(PlayerController controller, float groundedBuffer,
        float cooldown, ref bool firstJump, ref float inputBuffer)
    {
        PlayerAvatar player = controller.playerAvatarScript;
        Collider collider = controller.col;
        // The wall jump requires no grounded buffer, which leaves ground jumps to the native code.
        // It also needs no cooldown, at least 5 energy, the local controller, and a live,
        // non-tumbling Athlete with an enabled collider.
        if (groundedBuffer > 0f || cooldown > 0f || controller.EnergyCurrent < WallJumpStamina ||
            controller != PlayerController.instance || player == null || !player.isLocal ||
            player.isTumbling || !RoleGameplayRelay.Alive(player) ||
            !RoleGameplayRelay.HasAssignedRole(player, RoleId.Athlete) || collider == null || !collider.enabled)
        {
            return false;
        }

        Bounds bounds = collider.bounds;
        // Rays start at the collider centre and reach just past its wider horizontal half-extent,
        // so extents of 0.3 and 0.4 give 0.52.
        float distance = Mathf.Max(bounds.extents.x, bounds.extents.z) + WallReach;
        for (int i = 0; i < WallDirections.Length; i++)
        {
            if (!Physics.Raycast(bounds.center, WallDirections[i], out RaycastHit hit, distance,
                    WallLayers, QueryTriggerInteraction.Ignore) ||
                Mathf.Abs(hit.normal.y) > MaxWallNormalY)
            {
                continue;
            }
            controller.EnergyCurrent -= WallJumpStamina;
            // Written through the refs into the controller's JumpFirst and JumpInputBuffer fields:
            // the press is used up, as the native jump uses it.
            firstJump = false;
            inputBuffer = 0f;
            player.Jump(true);
            RoleGameplayRelay.PlayCueFromOwner(player, RoleCue.AthleteWallJump);
            return true;
        }
        return false;
    }

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> ReadRoleJumps(IEnumerable<CodeInstruction> instructions)
    {
        // Every JumpExtra load in Update becomes a call on the same controller reference.
        // ExtraJumps' own read is not rewritten because only Update is patched.
        FieldInfo field = AccessTools.Field(typeof(PlayerController), nameof(PlayerController.JumpExtra));
        MethodInfo read = AccessTools.Method(typeof(RoleJumpPatches), nameof(ExtraJumps));
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, field))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = read;
            }
            yield return instruction;
        }
    }

    internal static int ExtraJumps(PlayerController controller)
    {
        // The Athlete bonus applies only to the local controller while in play. It adds to
        // JumpExtra, which already includes any Regular bonus written into that field.
        int bonus = RoleGameplayRelay.InPlay && controller == PlayerController.instance &&
            Sender.manager.LocalRole == RoleId.Athlete
                ? LobbySettings.Read<int>(SynoRioPlugin.Settings.AthleticExtraJumps) : 0;
        return controller.JumpExtra + bonus;
    }
}
