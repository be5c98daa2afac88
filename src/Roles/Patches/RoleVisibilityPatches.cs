/*
 * Transpiles the MoveNext of the EnemyVision.Vision coroutine so that the per-player vision
 * counter increment goes through Advance. For Tank or Strongman players, Advance hands the count
 * to a per-player VisionProgress with the role's tuning multiplier. BeginPass, placed at the start
 * of MoveNext, counts coroutine steps per enemy and clears player state when the iterator or scene
 * changes. Per-enemy state lives in a ConditionalWeakTable, and per-player state is keyed by
 * Photon view ID. If the IL does not match exactly once, the method is left unchanged.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles.Patches;

internal static class RoleVisibilityPatches
{
    internal static void Install(Harmony harmony)
    {
        var vision = AccessTools.Method(typeof(EnemyVision), nameof(EnemyVision.Vision));
        // A coroutine's body lives in its compiler-generated state machine, so the patch goes on
        // that type's MoveNext rather than on Vision itself.
        var iteratorAttribute = vision?.GetCustomAttribute<System.Runtime.CompilerServices.IteratorStateMachineAttribute>();
        var iterator = iteratorAttribute?.StateMachineType is { } stateMachine ? AccessTools.Method(stateMachine, "MoveNext") : null;
        if (iterator == null)
        {
            SynoRioPlugin.Logger.LogWarning("Role visibility: EnemyVision coroutine was not found; vanilla detection retained.");
            return;
        }
        harmony.Patch(iterator, transpiler: new HarmonyMethod(typeof(RoleVisibilityPatches), nameof(Transpile)));
    }

    /// <summary>
    /// The state machine must have exactly one EnemyVision field; none or more than one leaves
    /// visionField null, and the IL is returned unchanged.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase original)
    {
        var code = new List<CodeInstruction>(instructions);
        var triggered = AccessTools.Field(typeof(EnemyVision), "VisionsTriggered");
        var visionTrigger = AccessTools.Method(typeof(EnemyVision), nameof(EnemyVision.VisionTrigger));
        FieldInfo? visionField = null;
        foreach (var field in original.DeclaringType!.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (field.FieldType != typeof(EnemyVision)) continue;
            if (visionField != null)
            {
                visionField = null;
                break;
            }
            visionField = field;
        }

        var target = -1;
        var playerLocal = -1;
        var matches = 0;
        // Looks for the 13-instruction form of VisionsTriggered[key]++: load vision, load field,
        // load key, store key, dup, get_Item, store value, reload key and value, add 1, set_Item.
        // The loop starts at 1 and stops while index + 11 is still inside the list, so the whole
        // window fits.
        for (var index = 1; index + 11 < code.Count; index++)
        {
            if (code[index].opcode != OpCodes.Ldfld || !Equals(code[index].operand, triggered) || !IsLoadLocal(code[index - 1]) || !IsLoadLocal(code[index + 1]) || !IsStoreLocal(code[index + 2]) || code[index + 3].opcode != OpCodes.Dup || !IsLoadLocal(code[index + 4]) || !IsDictionaryCall(code[index + 5], "get_Item") || !IsStoreLocal(code[index + 6]) || !IsLoadLocal(code[index + 7]) || !IsLoadLocal(code[index + 8]) || code[index + 9].opcode != OpCodes.Ldc_I4_1 || code[index + 10].opcode != OpCodes.Add || !IsDictionaryCall(code[index + 11], "set_Item"))
                continue;
            var authoritative = -1;
            // Takes the last VisionTrigger call within 30 instructions before the match. The local
            // loaded 3 instructions before that call must be a PlayerAvatar, and the one 4 before
            // must be the same local the increment uses as its key.
            for (var method = System.Math.Max(4, index - 30); method < index; method++)
                if ((code[method].opcode == OpCodes.Call || code[method].opcode == OpCodes.Callvirt) && Equals(code[method].operand, visionTrigger))
                    authoritative = method;
            if (authoritative < 4 || !IsLoadLocal(code[authoritative - 3])) continue;
            var visionLocal = LocalIndex(code[index - 1]);
            var foundPlayerLocal = LocalIndex(code[authoritative - 3]);
            var locals = original.GetMethodBody()?.LocalVariables;
            // Every local index must resolve and have the expected type, and the store/load pairs
            // must use the same locals, or the candidate is dropped.
            if (locals == null || visionLocal < 0 || foundPlayerLocal < 0 || visionLocal >= locals.Count || foundPlayerLocal >= locals.Count || locals[visionLocal].LocalType != typeof(EnemyVision) || locals[foundPlayerLocal].LocalType != typeof(PlayerAvatar) || LocalIndex(code[index + 2]) < 0 || LocalIndex(code[index + 6]) < 0 || LocalIndex(code[index + 1]) < 0 || LocalIndex(code[index + 2]) != LocalIndex(code[index + 4]) || LocalIndex(code[index + 2]) != LocalIndex(code[index + 7]) || LocalIndex(code[index + 6]) != LocalIndex(code[index + 8]) || !IsLoadLocal(code[authoritative - 4]) || LocalIndex(code[index + 1]) != LocalIndex(code[authoritative - 4]))
                continue;
            target = index;
            playerLocal = authoritative - 3;
            matches++;
        }
        if (visionField == null || matches != 1)
        {
            SynoRioPlugin.Logger.LogWarning("Role visibility: EnemyVision IL did not match uniquely; vanilla detection retained.");
            return code;
        }

        // Inserted just before set_Item, where the stack holds dictionary, key and count + 1.
        // Loading the vision and player locals and calling Advance replaces count + 1 with
        // Advance's result. Labels are moved so branches that targeted set_Item now also run
        // Advance.
        var targetCopy = new CodeInstruction(code[target - 1].opcode, code[target - 1].operand)
            .MoveLabelsFrom(code[target + 11]).MoveBlocksFrom(code[target + 11]);
        code.InsertRange(target + 11,
        [
            targetCopy,
            new CodeInstruction(code[playerLocal].opcode, code[playerLocal].operand),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RoleVisibilityPatches), nameof(Advance)))
        ]);

        // ldarg.0 is the state machine instance; its EnemyVision field and the instance itself
        // become BeginPass's arguments, ahead of the original first instruction's labels.
        var prefix = new CodeInstruction(OpCodes.Ldarg_0)
            .MoveLabelsFrom(code[0]).MoveBlocksFrom(code[0]);
        code.InsertRange(0,
        [
            prefix,
            new CodeInstruction(OpCodes.Ldfld, visionField),
            new CodeInstruction(OpCodes.Ldarg_0),
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(RoleVisibilityPatches), nameof(BeginPass)))
        ]);
        return code;
    }

    private static bool IsLoadLocal(CodeInstruction instruction) => instruction.opcode == OpCodes.Ldloc || instruction.opcode == OpCodes.Ldloc_S || instruction.opcode == OpCodes.Ldloc_0 || instruction.opcode == OpCodes.Ldloc_1 || instruction.opcode == OpCodes.Ldloc_2 || instruction.opcode == OpCodes.Ldloc_3;

    private static bool IsStoreLocal(CodeInstruction instruction) => instruction.opcode == OpCodes.Stloc || instruction.opcode == OpCodes.Stloc_S || instruction.opcode == OpCodes.Stloc_0 || instruction.opcode == OpCodes.Stloc_1 || instruction.opcode == OpCodes.Stloc_2 || instruction.opcode == OpCodes.Stloc_3;

    /// <summary>
    /// Handles short forms 0–3 and operand forms; any other form yields -1, which makes the match
    /// fail.
    /// </summary>
    private static int LocalIndex(CodeInstruction instruction) => instruction.opcode == OpCodes.Ldloc_0 || instruction.opcode == OpCodes.Stloc_0 ? 0 : instruction.opcode == OpCodes.Ldloc_1 || instruction.opcode == OpCodes.Stloc_1 ? 1 :
        instruction.opcode == OpCodes.Ldloc_2 || instruction.opcode == OpCodes.Stloc_2 ? 2 : instruction.opcode == OpCodes.Ldloc_3 || instruction.opcode == OpCodes.Stloc_3 ? 3 : instruction.operand is LocalBuilder builder ? builder.LocalIndex : instruction.operand is LocalVariableInfo info ? info.LocalIndex : instruction.operand is int index ? index : instruction.operand is byte byteIndex ? byteIndex : instruction.operand is ushort shortIndex ? shortIndex : -1;

    /// <summary>
    /// Only Dictionary&lt;int, int&gt; accessors count, which is the type the VisionsTriggered
    /// pattern expects.
    /// </summary>
    private static bool IsDictionaryCall(CodeInstruction instruction, string name) => (instruction.opcode == OpCodes.Callvirt || instruction.opcode == OpCodes.Call) && instruction.operand is MethodInfo method && method.Name == name && method.DeclaringType == typeof(Dictionary<int, int>);

    /// <summary>
    /// A new coroutine object or a scene change discards per-player progress. Pass rises once per
    /// MoveNext call.
    /// </summary>
    private static void BeginPass(EnemyVision vision, object iterator)
    {
        if (vision == null) return;
        var progress = Progress.GetValue(vision, _ => new EnemyProgress());
        var scene = SceneManager.GetActiveScene();
        if (progress.Iterator != iterator || progress.Scene != scene)
        {
            progress.Players.Clear();
            progress.Iterator = iterator;
            progress.Scene = scene;
        }
        progress.Pass++;
    }

    /// <summary>
    /// Tank is checked before Strongman, so a player holding both uses the Tank multiplier. Players
    /// with neither role get the vanilla count, and any stored progress for them is dropped.
    /// </summary>
    private static int Advance(int vanillaCount, EnemyVision vision, PlayerAvatar player)
    {
        if (vision == null || player == null || player.photonView == null) return vanillaCount;

        var roleId = RoleId.None;
        var multiplier = 1d;
        if (RoleGameplayRelay.ForRole(player, RoleId.Tank) != null)
        {
            roleId = RoleId.Tank;
            multiplier = RoleTuning.TankVisibilityMultiplier.Value;
        }
        else if (RoleGameplayRelay.ForRole(player, RoleId.Strongman) != null)
        {
            roleId = RoleId.Strongman;
            multiplier = RoleTuning.StrongmanVisibilityMultiplier.Value;
        }

        var progress = Progress.GetValue(vision, _ => new EnemyProgress());
        var viewId = player.photonView.ViewID;
        if (roleId == RoleId.None)
        {
            progress.Players.Remove(viewId);
            return vanillaCount;
        }
        // A view ID reused by a different avatar gets fresh progress rather than the old player's
        // state.
        if (!progress.Players.TryGetValue(viewId, out var state) || state.Player != player)
            progress.Players[viewId] = state = new PlayerProgress(player);
        return state.Progress.Advance(vanillaCount, multiplier, progress.Pass, (int)roleId);
    }

    /// <summary>
    /// ConditionalWeakTable does not keep an EnemyVision alive, so its progress goes away with it.
    /// </summary>
    private static readonly ConditionalWeakTable<EnemyVision, EnemyProgress> Progress = new();

    private sealed class EnemyProgress
    {
        internal long Pass;
        internal object? Iterator;
        internal Scene Scene;
        internal readonly Dictionary<int, PlayerProgress> Players = [];
    }

    private sealed class PlayerProgress
    {
        /// <summary>
        /// Kept so that reuse of a view ID by another avatar can be detected.
        /// </summary>
        internal readonly PlayerAvatar Player;
        internal readonly VisionProgress Progress = new();
        internal PlayerProgress(PlayerAvatar player) => Player = player;
    }
}
