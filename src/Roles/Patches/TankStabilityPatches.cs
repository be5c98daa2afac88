/*
 * Keeps a Tank player steady. Forced tumbles, tumble stuns and impact freezes are skipped for that
 * role, and when the local Tank lands from a fall without tumbling, tiered fall damage is applied
 * directly.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SynoRio.Roles.Patches;

/// <summary>Challenge role Tank's stability protection.</summary>
[HarmonyPatch]
internal static class TankStabilityPatches
{
	[HarmonyPrefix]
	[HarmonyPatch( typeof( PlayerTumble ), nameof( PlayerTumble.TumbleSet ) )]
	private static bool PreventForcedTumble(
		PlayerTumble __instance,
		bool _isTumbling,
		bool _playerInput,
		bool _reset )
	{
		// Tumbles are still allowed when ending, when started by the player, on reset, or for
		// anyone who isn't a Tank.
		return !_isTumbling
			|| _playerInput
			|| _reset
			|| RoleGameplayRelay.ForRole( __instance.playerAvatar, RoleId.Tank ) == null;
	}

	[HarmonyPrefix]
	[HarmonyPatch( typeof( PlayerTumble ), nameof( PlayerTumble.TumbleStunTimeRPC ) )]
	private static bool PreventTumbleStun( PlayerTumble __instance )
	{
		return RoleGameplayRelay.ForRole( __instance.playerAvatar, RoleId.Tank ) == null;
	}

	[HarmonyPrefix]
	[HarmonyPatch( typeof( PlayerHealth ), nameof( PlayerHealth.HurtFreezeOverride ) )]
	private static bool PreventImpactStun( PlayerHealth __instance )
	{
		return RoleGameplayRelay.ForRole(
			__instance.GetComponent<PlayerAvatar>(),
			RoleId.Tank ) == null;
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( PlayerCollisionController ),
		nameof( PlayerCollisionController.Update ) )]
	private static void PreserveFallDamage( PlayerCollisionController __instance )
	{
		// Uses the local player's avatar, so only the local Tank's falls are handled here.
		var localPlayer = PlayerController.instance;
		var avatar = localPlayer != null ? localPlayer.playerAvatarScript : null;
		// Only a landed, untumbling local Tank with a fall of at least 8, in a generated non-menu
		// level, takes this damage.
		if ( !__instance.Grounded
			|| __instance.fallDistance < 8f
			|| avatar == null
			|| avatar.fallDamageResetState
			|| avatar.tumble == null
			|| avatar.tumble.isTumbling
			|| RoleGameplayRelay.ForRole( avatar, RoleId.Tank ) == null
			|| LevelGenerator.Instance == null
			|| !LevelGenerator.Instance.Generated
			|| SemiFunc.MenuLevel() )
		{
			return;
		}

		float fall = __instance.fallDistance;
		// Example: a fall of 15 is over 13 but not over 17, so it deals 25 damage; a fall from 8
		// to 9 deals 5.
		int damage = fall > 21f ? 100
			: fall > 17f ? 50
			: fall > 13f ? 25
			: fall > 9f ? 15
			: 5;
		// Pending impact damage on the tumble is cleared, so it does not add to this hit.
		avatar.tumble.impactHurtTimer = 0f;
		avatar.tumble.impactHurtDamage = 0;
		avatar.playerHealth.Hurt( damage, true, -1, false );
	}
}
