/*
 * Turns some of a gambler's gun shots into heals. On the master-side ShootRPC, RollShot decides
 * per gun whether the coming shot heals, drawing from a seed that every client shares in
 * multiplayer. MarkBullet then tags that gun's hurt collider after ShootBulletRPC, so RollShot
 * must have run first for the same gun. HealFriendlyHit looks for tagged colliders in CanHit and
 * heals the player hit instead of letting the hit land.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SynoRio.Roles.Patches;

[HarmonyPatch]
internal static class GamblerGunPatch
{
    /// <summary>
    /// Weak tables attach state without keeping the gun or collider alive; HealingBullets uses one
    /// shared object as a tag.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemGun, Shot> Shots = new();
    private static readonly ConditionalWeakTable<HurtCollider, object> HealingBullets = new();
    private static readonly object Healing = new();

    private sealed class Shot { internal bool Heals; }

    [HarmonyPatch(typeof(ItemGun), nameof(ItemGun.ShootRPC)), HarmonyPrefix]
    private static void RollShot(ItemGun __instance, PhotonMessageInfo __0)
    {
        if (!RoleGameplayRelay.InPlay || !SemiFunc.MasterOnlyRPC(__0)) return;
        var shot = Shots.GetValue(__instance, _ => new Shot());
        var owner = GamblerWeaponPatches.UserForWeapon(__instance);
        if (!RoleGameplayRelay.HasAssignedRole(owner, RoleId.Gambler))
        {
            // Clears any earlier result so a non-gambler's shot never heals.
            shot.Heals = false;
            return;
        }

        var chance = RoleMechanics.GoodChance(RoleTuning.GamblerHealChance.Value,
            RoleGameplayRelay.GamblerLuck(owner));
        if (SemiFunc.IsMultiplayer())
        {
            // Every client resolves the same prediction from the server stamp.
            // * binds before ^, so the seed is (timestamp * 397) XOR view ID. Int overflow wraps
            // in the default unchecked context, so every client derives the same seed.
            var seed = __0.SentServerTimestamp * 397 ^ __instance.photonView.ViewID;
            shot.Heals = RoleMechanics.Dodges(chance, (float)new System.Random(seed).NextDouble());
        }
        else
        {
            shot.Heals = RoleMechanics.Dodges(chance, UnityEngine.Random.value);
        }
    }

    [HarmonyPatch(typeof(ItemGun), nameof(ItemGun.ShootBulletRPC)),
     HarmonyPostfix]
    private static void MarkBullet(ItemGun __instance, object[] __args)
    {
        // The PhotonMessageInfo is the RPC's last argument.
        if (!RoleGameplayRelay.InPlay ||
            !Shots.TryGetValue(__instance, out var shot) || !shot.Heals ||
            !(__args[^1] is PhotonMessageInfo info) || !SemiFunc.MasterOnlyRPC(info)) return;
        var hurt = __instance.hurtCollider;
        if (hurt != null && RoleGameplayRelay.HasAssignedRole(hurt.playerCausingHurt, RoleId.Gambler))
            HealingBullets.GetValue(hurt, _ => Healing);
    }

    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.CanHit)),
     HarmonyPostfix]
    private static void HealFriendlyHit(HurtCollider __instance, GameObject __0,
        HurtCollider.HitType __4, ref bool __result)
    {
        // Only hits the game already allowed, on players, with positive damage from a tagged
        // collider.
        if (!__result || __4 != HurtCollider.HitType.Player ||
            __instance.detectionOnly || __instance.playerDamage <= 0 ||
            !RoleGameplayRelay.InPlay ||
            !HealingBullets.TryGetValue(__instance, out _)) return;
        // A healing bullet restores the player it hits instead of hurting them.
        var target = __0.GetComponent<PlayerAvatar>();
        // In multiplayer only the client that owns the hit player applies the heal.
        if (!RoleGameplayRelay.Alive(target) ||
            SemiFunc.IsMultiplayer() && !target.photonView.IsMine) return;
        var before = target.playerHealth.health;
        target.playerHealth.Heal(__instance.playerDamage, true);
        // The cue goes out only for the local player and only when health actually rose.
        if (target == PlayerAvatar.instance && target.isLocal &&
            target.playerHealth.health > before &&
            target.GetComponent<RoleGameplayRelay>() is { } report)
            report.ReportGamblerHealCue(__instance.playerCausingHurt);
        // Returning false stops the hit, so the player is healed rather than damaged.
        __result = false;
    }
}
