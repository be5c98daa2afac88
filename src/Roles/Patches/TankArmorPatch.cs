/*
 * A prefix on PlayerHealth.Hurt changes damage for the local player during a level but not in the
 * shop. A tank has the damage reduced through the tank armor progression. For a runner with dodge
 * chance, a successful roll cancels the hit, restores 20 energy and plays a cue. The HurtCollider
 * prefix and finalizer record which health is taking death-pit damage, so the dodge is never
 * offered there.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace SynoRio.Roles.Patches;

[HarmonyPatch]
internal static class TankArmorPatch
{
    /// <summary>
    /// Per-thread slot holding the health being hurt by a death pit. The prefix saves the previous
    /// value in __state and the finalizer puts it back, so nested calls restore the outer value.
    /// </summary>
    [ThreadStatic] private static PlayerHealth deathPitHealth;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.PlayerHurt), typeof(PlayerAvatar))]
    internal static void EnterHurtCollider(HurtCollider __instance, PlayerAvatar __0, out PlayerHealth __state)
    {
        __state = deathPitHealth;
        deathPitHealth = __instance.deathPit ? __0.playerHealth : null;
    }

    [HarmonyFinalizer]
    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.PlayerHurt), typeof(PlayerAvatar))]
    internal static void ExitHurtCollider(PlayerHealth __state) => deathPitHealth = __state;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt), typeof(int), typeof(bool), typeof(int), typeof(bool))]
    internal static bool ApplyArmor(PlayerHealth __instance, ref int __0, bool __3)
    {
        var local = PlayerAvatar.instance;
        // Other players' health, or any scene that is not a level, falls through to the unmodified
        // Hurt.
        if (local == null || local.playerHealth != __instance || !local.isLocal || !SemiFunc.RunIsLevel() || SemiFunc.RunIsShop()) return true;
        if (ClassManager.isTank)
        {
            int armorLevel = RoleUpgradeSettings.Level(local, "SyvoLorTankArmor");
            __0 = RoleUpgradeProgression.DamageAfterArmor(
                __0,
                armorLevel,
                __3,
                RoleUpgradeSettings.Gain("SyvoLorTankArmor"),
                RoleUpgradeSettings.Maximum("SyvoLorTankArmor"),
                RoleUpgradeSettings.BaseAmount("SyvoLorTankArmor"));
        }
        // The dodge is rolled only for positive damage and never for death-pit damage.
        if (Sender.manager.LocalRole == RoleId.Runner && __0 > 0 && __instance != deathPitHealth)
        {
            float chance = RoleUpgradeSettings.Total(local, "SyvoLorRunnerDodge");
            if (chance > 0f && RoleMechanics.Dodges(chance, UnityEngine.Random.value))
            {
                PlayerController controller = PlayerController.instance;
                if (controller != null)
                    controller.EnergyCurrent = Mathf.Min(controller.EnergyStart, controller.EnergyCurrent + 20f);
                RoleGameplayRelay.PlayCueFromOwner(local, RoleCue.RunnerDodge);
                // Returning false skips the original Hurt, so a dodged hit deals no damage.
                return false;
            }
        }
        return true;
    }
}
