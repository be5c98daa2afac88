/*
 * Skips PlayerAvatar.CrouchRestUpgrade for the local Tank player while that player's relay reports
 * the shield as sustaining. Remote avatars and other roles run it as usual.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SynoRio.Roles.Patches;

/// <summary>Challenge role Tank stability-movement suppression.</summary>
[HarmonyPatch( typeof( PlayerAvatar ), nameof( PlayerAvatar.CrouchRestUpgrade ) )]
internal static class TankShieldPatches
{
	[HarmonyPrefix]
	internal static bool AllowCrouchRecovery( PlayerAvatar __instance )
	{
		return !__instance.isLocal
			|| !RoleGameplayRelay.HasAssignedRole( __instance, RoleId.Tank )
			|| __instance.GetComponent<RoleGameplayRelay>()?.TankShieldSustaining != true;
	}
}
