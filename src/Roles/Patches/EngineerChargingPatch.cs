/*
 * While in play, the host charges the battery of any chargeable, not-full item that an Engineer
 * has equipped, every frame. The rate is twenty percent per second scaled by the Engineer's
 * upgrade total, and a cue plays when the battery fills.
 */
using System;
using System.Reflection;
using HarmonyLib;
using SynoRio.Roles;
using UnityEngine;

namespace SynoRio.Roles.Patches;

/// <summary>Recharges the battery of an item an Engineer has equipped, scaled by the Engineer's charging upgrade.</summary>
[HarmonyPatch(typeof(ItemBattery), nameof(ItemBattery.Update))]
internal static class EngineerChargingPatch
{
    /// <summary>
    /// An open-instance delegate that is null when ItemBattery has no public ReceiveCharge(float);
    /// the method's return value is ignored.
    /// </summary>
    private static readonly Func<ItemBattery, float, float> ReceiveCharge =
        typeof(ItemBattery).GetMethod("ReceiveCharge", new[] { typeof(float) })
            ?.CreateDelegate(typeof(Func<ItemBattery, float, float>)) as Func<ItemBattery, float, float>;
    private const float StationPercentPerSecond = 20f;

    [HarmonyPostfix]
    private static void ChargeEquippedBattery(ItemBattery __instance)
    {
        if (!RoleGameplayRelay.InPlay || !SemiFunc.IsMasterClientOrSingleplayer()
            || __instance.isUnchargable || __instance.batteryLife >= 100f) return;
        var equipped = __instance.GetComponentInParent<ItemEquippable>();
        if (equipped == null || !equipped.IsEquipped()) return;
        var owner = equipped.GetOwnerPlayerAvatar();
        if (owner == null || RoleGameplayRelay.ForRole(owner, RoleId.Engineer) == null) return;
        float multiplier = RoleUpgradeSettings.Total(owner, "SyvoLorEngineerCharging") / 100f;
        // An upgrade total of 100 gives a multiplier of 1, so at a deltaTime of 0.02 this adds 0.4
        // per frame, or 20 per second.
        float charge = StationPercentPerSecond * multiplier * Time.deltaTime;
        // Use the game's own charging when present; otherwise clamp directly.
        if (ReceiveCharge != null) ReceiveCharge(__instance, charge);
        else __instance.batteryLife = Mathf.Min(100f, __instance.batteryLife + charge);
        // A full battery returns early on the next frame, so the cue plays on the frame the
        // battery fills.
        if (__instance.batteryLife >= 100f)
            RoleGameplayRelay.PlayCueOnHost(owner, RoleCue.EngineerChargeDone);
    }
}
