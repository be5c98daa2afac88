/*
 * Harmony patches that scale weapon battery drain for players with the Gambler role. A prefix on
 * RemoveFullBar multiplies whole-bar removals. Transpilers on the gun and melee hit RPCs replace
 * direct stores to ItemBattery.batteryLife with calls to SetWeaponBattery, or to SetMeleeBattery,
 * which first offers the hit to AthleteMeleePatches. Multipliers are rolled only on the master
 * client or in singleplayer. Gambler drains are then published through ItemBattery's private bar
 * methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SynoRio.Roles.Patches;

[HarmonyPatch]
internal static class GamblerWeaponPatches
{
    /// <summary>
    /// Looked up once through reflection; SyncBattery invokes them.
    /// </summary>
    private static readonly MethodInfo BatteryBars =
        AccessTools.Method(typeof(ItemBattery), "BatteryBarsGet")!;

    private static readonly MethodInfo PublishBattery =
        AccessTools.Method(typeof(ItemBattery), "BatteryFullPercentChange")!;

    /// <summary>
    /// Returns the user only while the item is held and that user is among its grabbers. In
    /// multiplayer it prefers the toggle's Photon ID; otherwise it takes the first grabber.
    /// </summary>
    internal static PlayerAvatar? UserForWeapon(Component weapon)
    {
        PhysGrabObject? item = weapon.GetComponent<PhysGrabObject>();
        if (item == null || item.dead || item.playerGrabbing.Count == 0)
        {
            return null;
        }

        ItemToggle? toggle = weapon.GetComponent<ItemToggle>();
        PlayerAvatar? user = SemiFunc.IsMultiplayer() && toggle != null &&
            toggle.playerTogglePhotonID > 0
            ? SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID)
            : item.playerGrabbing[0]?.playerAvatar;
        return user != null && item.playerGrabbing.Contains(user.physGrabber) ? user : null;
    }

    /// <summary>
    /// Returns 1 for clients, outside play, for batteries without one of the listed weapon
    /// components, or for users without the Gambler role. Otherwise it rolls GamblerAmmoCost from a
    /// random value and the user's luck. A result of 0 makes the use free.
    /// </summary>
    private static int AmmoMultiplier(ItemBattery battery)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !RoleGameplayRelay.InPlay ||
            (battery.GetComponent<ItemGun>() == null &&
            battery.GetComponent<ItemMelee>() == null &&
            battery.GetComponent<ItemStaffTorque>() == null &&
            battery.GetComponent<ItemStaffZeroGravity>() == null &&
            battery.GetComponent<ItemStaffVoid>() == null))
        {
            return 1;
        }

        PlayerAvatar? user = UserForWeapon(battery);
        return RoleGameplayRelay.ForRole(user, RoleId.Gambler) == null
            ? 1
            : RoleMechanics.GamblerAmmoCost(
                UnityEngine.Random.value,
                RoleGameplayRelay.GamblerLuck(user));
    }

    [HarmonyPatch(typeof(ItemBattery), nameof(ItemBattery.RemoveFullBar))]
    [HarmonyPrefix]
    private static bool RollFullBars(ItemBattery __instance, ref int __0)
    {
        // Nothing to scale when removing no bars or when the battery is empty, so the original
        // runs unchanged.
        if (__0 <= 0 || __instance.batteryLifeInt <= 0)
        {
            return true;
        }

        int multiplier = AmmoMultiplier(__instance);
        if (multiplier == 0)
        {
            // Returning false skips the original, so no bar is removed.
            return false;
        }

        // Multiplied in long and clamped, e.g. 2 bars at ×3 removes 6.
        __0 = (int)Math.Min(int.MaxValue, (long)__0 * multiplier);
        return true;
    }

    [HarmonyPatch(typeof(ItemGun), nameof(ItemGun.ShootRPC))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> GunCharge(IEnumerable<CodeInstruction> instructions)
    {
        return RollPartialCharge(instructions);
    }

    [HarmonyPatch(typeof(ItemMelee), nameof(ItemMelee.SwingHitRPC))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> MeleeCharge(IEnumerable<CodeInstruction> instructions)
    {
        return RouteMeleeCharge(instructions);
    }

    [HarmonyPatch(typeof(ItemMelee), nameof(ItemMelee.EnemyOrPVPSwingHitRPC))]
    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> MeleeEnemyCharge(
        IEnumerable<CodeInstruction> instructions)
    {
        return RouteMeleeCharge(instructions);
    }

    private static IEnumerable<CodeInstruction> RouteMeleeCharge(
        IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new(instructions);
        FieldInfo life = AccessTools.Field(typeof(ItemBattery), nameof(ItemBattery.batteryLife))!;
        FieldInfo itemBattery = AccessTools.Field(typeof(ItemMelee), "itemBattery")!;
        MethodInfo effect = AccessTools.Method(
            typeof(ItemBattery),
            nameof(ItemBattery.TriggerSmallBatteryDeduction))!;
        MethodInfo applyMelee = AccessTools.Method(
            typeof(GamblerWeaponPatches),
            nameof(SetMeleeBattery))!;
        MethodInfo applyGambler = AccessTools.Method(
            typeof(GamblerWeaponPatches),
            nameof(SetWeaponBattery))!;
        for (int i = 0; i < code.Count; i++)
        {
            CodeInstruction instruction = code[i];
            if (instruction.opcode != OpCodes.Stfld || !Equals(instruction.operand, life))
            {
                yield return instruction;
                continue;
            }

            // Matches stfld batteryLife followed by ldarg.0, ldfld itemBattery, ldc.r4 time,
            // callvirt TriggerSmallBatteryDeduction. The four trailing instructions must carry no
            // labels or blocks, so dropping them leaves no jump target behind.
            if (i + 4 < code.Count &&
                code[i + 1].opcode == OpCodes.Ldarg_0 &&
                code[i + 2].opcode == OpCodes.Ldfld &&
                Equals(code[i + 2].operand, itemBattery) &&
                code[i + 3].opcode == OpCodes.Ldc_R4 &&
                code[i + 4].opcode == OpCodes.Callvirt &&
                Equals(code[i + 4].operand, effect) &&
                code.GetRange(i + 1, 4).TrueForAll(
                    op => op.labels.Count == 0 && op.blocks.Count == 0))
            {
                // The stack already holds the battery and new value. This pushes the weapon and
                // the effect time, then calls SetMeleeBattery in place of both the store and the
                // effect call. Labels and blocks move onto the first emitted instruction.
                yield return new CodeInstruction(OpCodes.Ldarg_0).MoveLabelsFrom(instruction)
                    .MoveBlocksFrom(instruction);
                yield return code[i + 3];
                yield return new CodeInstruction(OpCodes.Call, applyMelee);
                i += 4;
                continue;
            }

            // Fallback: the store still becomes SetWeaponBattery, which takes the same stack, and
            // the original effect call stays in place.
            SynoRioPlugin.Logger.LogWarning(
                "Could not locate the melee battery deduction effect for Athlete.");
            instruction.opcode = OpCodes.Call;
            instruction.operand = applyGambler;
            yield return instruction;
        }
    }

    internal static void SetMeleeBattery(
        ItemBattery battery,
        float newValue,
        ItemMelee weapon,
        float effectTime)
    {
        // Athlete routing receives the amount consumed (current minus new); if it handles the hit,
        // nothing else happens here.
        if (AthleteMeleePatches.RouteHitCharge(
            weapon,
            battery,
            battery.batteryLife - newValue,
            effectTime))
        {
            return;
        }

        SetWeaponBattery(battery, newValue);
        battery.TriggerSmallBatteryDeduction(effectTime);
    }

    /// <summary>
    /// Master client or singleplayer only: subtracts the amount, clamped at 0, plays the effect and
    /// syncs in multiplayer.
    /// </summary>
    internal static void ApplyMeleeBatteryCost(
        ItemBattery? battery,
        float amount,
        float effectTime)
    {
        if (battery == null || !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        battery.batteryLife = Mathf.Max(0f, battery.batteryLife - amount);
        battery.TriggerSmallBatteryDeduction(effectTime);
        if (SemiFunc.IsMultiplayer())
        {
            SyncBattery(battery);
        }
    }

    /// <summary>
    /// Every stfld batteryLife becomes a static call taking (battery, value), which matches what
    /// the store left on the stack, so no other instruction changes.
    /// </summary>
    private static IEnumerable<CodeInstruction> RollPartialCharge(
        IEnumerable<CodeInstruction> instructions)
    {
        FieldInfo life = AccessTools.Field(typeof(ItemBattery), nameof(ItemBattery.batteryLife))!;
        MethodInfo apply = AccessTools.Method(
            typeof(GamblerWeaponPatches),
            nameof(SetWeaponBattery))!;
        foreach (CodeInstruction instruction in instructions)
        {
            if (instruction.opcode == OpCodes.Stfld && Equals(instruction.operand, life))
            {
                instruction.opcode = OpCodes.Call;
                instruction.operand = apply;
            }

            yield return instruction;
        }
    }

    private static void SetWeaponBattery(ItemBattery battery, float newValue)
    {
        // E.g. life 100 and new value 90 consume 10; with multiplier 2 the stored life becomes 80.
        float consumed = battery.batteryLife - newValue;
        bool gambler = RoleGameplayRelay.HasAssignedRole(UserForWeapon(battery), RoleId.Gambler);
        // Clients leave a Gambler's drain alone and wait for the host's sync, since only the host
        // rolls the multiplier.
        if (gambler && consumed > 0f && !SemiFunc.IsMasterClientOrSingleplayer())
        {
            return;
        }

        // Non-positive consumption, such as recharging, stores newValue directly; non-Gamblers get
        // multiplier 1.
        battery.batteryLife = consumed > 0f
            ? Mathf.Max(0f, battery.batteryLife - consumed * AmmoMultiplier(battery))
            : newValue;
        if (gambler && consumed > 0f)
        {
            SyncBattery(battery);
        }
    }

    private static void SyncBattery(ItemBattery battery)
    {
        // Reads the current bar count and publishes it through BatteryFullPercentChange with both
        // flags false.
        int bars = (int)BatteryBars.Invoke(battery, null)!;
        PublishBattery.Invoke(battery, new object[] { bars, false, false });
    }
}
