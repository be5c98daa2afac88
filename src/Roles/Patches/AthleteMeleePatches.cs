/*
 * Records melee swings made by an Athlete so that their hits deal double damage and their battery
 * cost can be paid with stamina. When the host confirms a weapon has switched into the impact
 * state, the weapon's old record is replaced, and a new record is added when the weapon's first
 * grabber is an Athlete. Transpiled HurtCollider damage reads check that record. RouteHitCharge
 * pools the charges from one hit over a short window and settles them once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using SynoRio.Roles;

namespace SynoRio.Roles.Patches;

/// <summary>
/// Tracks an Athlete's melee swing so its hits deal double damage and its battery cost can be paid with stamina.
/// </summary>
[HarmonyPatch]
internal static class AthleteMeleePatches
{
    private static readonly ConditionalWeakTable<ItemMelee, Swing> Swings = new();
    private static readonly Type WhipType = typeof(ItemMelee).Assembly.GetType("ItemMeleeWhip");

    [HarmonyPrefix]
    [HarmonyPatch(typeof(ItemMelee), nameof(ItemMelee.StateSetRPC))]
    internal static void ObserveSwing(ItemMelee __instance, int __0, PhotonMessageInfo __1)
    {
        // Only a real change into Impact that passes the master-only check counts, so a repeated
        // Impact message keeps the existing record.
        if (__0 != (int)ItemMelee.State.Impact || __instance.currentState == ItemMelee.State.Impact
            || !SemiFunc.MasterOnlyRPC(__1)) return;
        // The record is cleared even when the new swing does not qualify, so a swing by a
        // non-Athlete is never doubled.
        Swings.Remove(__instance);
        if (__instance.swingLogicOnly || (WhipType != null
            && __instance.GetComponent(WhipType) != null)) return;
        var physObject = __instance.GetComponent<PhysGrabObject>();
        // Only the first grabber counts, and a dead object or one nobody holds yields no holder.
        var holder = physObject != null && !physObject.dead && physObject.playerGrabbing.Count > 0
            ? physObject.playerGrabbing[0]?.playerAvatar : null;
        if (holder != null && RoleGameplayRelay.HasAssignedRole(holder, RoleId.Athlete))
            Swings.Add(__instance, new Swing(holder));
    }

    internal static bool SwungBy(ItemMelee weapon, PlayerAvatar player)
        => Swings.TryGetValue(weapon, out var swing) && swing.Player == player;

    private sealed class Swing
    {
        internal readonly PlayerAvatar Player;
        internal HitCharge LastCharge;
        internal Swing(PlayerAvatar player) => Player = player;
    }

    private sealed class HitCharge
    {
        internal readonly float Expires = UnityEngine.Time.time + 0.1f;
        internal Payment PaidWith;
        internal float PendingCharge;
    }

    private enum Payment
    {
        Unpaid,
        Pending,
        Stamina,
        Battery
    }

    /// <summary>
    /// Returns false for weapons without an Athlete swing, which leaves the charge to the caller.
    /// Example: charges of 10 at 5.00 and 5.05 share a window expiring at 5.10, so one battery
    /// settlement pays 20, and a charge at 5.12 opens a new window.
    /// </summary>
    internal static bool RouteHitCharge(ItemMelee weapon, ItemBattery battery, float amount, float effectTime)
    {
        if (!Swings.TryGetValue(weapon, out var swing)) return false;
        // On clients, and for amounts of zero or less, the charge is consumed without any cost.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || amount <= 0f) return true;
        var charge = swing.LastCharge;
        if (charge is null || UnityEngine.Time.time >= charge.Expires)
            swing.LastCharge = charge = new HitCharge();
        if (charge.PaidWith == Payment.Stamina) return true;
        if (charge.PaidWith == Payment.Battery)
        {
            GamblerWeaponPatches.ApplyMeleeBatteryCost(battery, amount, effectTime);
            return true;
        }
        charge.PendingCharge += amount;
        if (charge.PaidWith == Payment.Pending) return true;
        // Pending is set before the relay is asked, so charges that arrive before its answer are
        // pooled instead of asking again.
        charge.PaidWith = Payment.Pending;
        // Bills the pooled amount to the battery only when stamina was not spent, then zeroes it
        // so nothing is billed twice.
        void Settle(bool spentStamina)
        {
            charge.PaidWith = spentStamina ? Payment.Stamina : Payment.Battery;
            if (!spentStamina) GamblerWeaponPatches.ApplyMeleeBatteryCost(battery, charge.PendingCharge, effectTime);
            charge.PendingCharge = 0f;
        }
        var relay = swing.Player == null ? null : swing.Player.GetComponent<RoleGameplayRelay>();
        if (relay == null)
            Settle(false);
        else
            relay.PayAthleteMeleeAfterHit(weapon, Settle);
        return true;
    }

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.EnemyHurt))]
    private static IEnumerable<CodeInstruction> ScaleEnemyDamage(IEnumerable<CodeInstruction> instructions)
        => ReplaceDamageRead(instructions, nameof(HurtCollider.enemyDamage), nameof(EnemyDamage));

    [HarmonyTranspiler]
    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.PlayerHurt))]
    private static IEnumerable<CodeInstruction> ScalePlayerDamage(IEnumerable<CodeInstruction> instructions)
        => ReplaceDamageRead(instructions, nameof(HurtCollider.playerDamage), nameof(PlayerDamage));

    internal static int EnemyDamage(HurtCollider hit) => Damage(hit, hit.enemyDamage);
    private static int PlayerDamage(HurtCollider hit) => Damage(hit, hit.playerDamage);

    /// <summary>
    /// Doubles only while in play, only for positive damage, and only from a recorded weapon whose
    /// causing player is unset or is the swinging Athlete. The product is computed as a long and
    /// capped, so 1,500,000,000 gives 2,147,483,647 instead of wrapping.
    /// </summary>
    private static int Damage(HurtCollider hit, int damage)
    {
        if (damage <= 0 || !RoleGameplayRelay.InPlay) return damage;
        var melee = hit.GetComponentInParent<ItemMelee>();
        return melee is not null && Swings.TryGetValue(melee, out var swing)
            && (hit.playerCausingHurt == null || hit.playerCausingHurt == swing.Player)
            ? (int)Math.Min(int.MaxValue, 2L * damage) : damage;
    }

    /// <summary>
    /// The HurtCollider already on the stack for ldfld becomes the static helper's argument, so
    /// every read of the field is replaced without unbalancing the stack.
    /// </summary>
    private static IEnumerable<CodeInstruction> ReplaceDamageRead(
        IEnumerable<CodeInstruction> instructions, string field, string helper)
    {
        var target = AccessTools.Field(typeof(HurtCollider), field);
        var read = AccessTools.Method(typeof(AthleteMeleePatches), helper);
        foreach (var op in instructions)
        {
            if (op.opcode == OpCodes.Ldfld && Equals(op.operand, target))
            {
                op.opcode = OpCodes.Call;
                op.operand = read;
            }
            yield return op;
        }
    }
}
