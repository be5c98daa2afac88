/*
 * Zeroes the upgrade stand's reroll count on the host or a single player when the shop role pool
 * includes the Gambler. Reroll picks go through FilterRerollItems, which drops disabled upgrades
 * and, when the lobby setting asks for it, upgrades outside the team's roles.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;

namespace SynoRio.Roles.Patches;

/// <summary>Gambler removes reroll availability; shop settings filter reroll candidates.</summary>
[HarmonyPatch( typeof( UpgradeStand ) )]
internal static class UpgradeStandPatch
{
	[HarmonyPatch( "SyncMaxRerollCount" )]
	[HarmonyPrefix]
	private static void SyncMaxRerollCountPrefix( ref int ___maxRerollCount )
	{
		if ( SemiFunc.IsMasterClientOrSingleplayer()
			&& RoleGameplayRelay.GetShopRolePool().Contains( RoleId.Gambler ) )
		{
			___maxRerollCount = 0;
		}
	}

	[HarmonyPatch( "GetWeightedUpgradeExcluding" )]
	[HarmonyTranspiler]
	private static IEnumerable<CodeInstruction> FilterUpgradeCandidates(
		IEnumerable<CodeInstruction> instructions )
	{
		var values = typeof( Dictionary<string, Item> ).GetProperty( "Values" ).GetMethod;
		var filter = AccessTools.Method(
			typeof( UpgradeStandPatch ),
			nameof( FilterRerollItems ) );
		foreach ( var instruction in instructions )
		{
			yield return instruction;
			// The call is placed right after each read of Dictionary<string, Item>.Values. It
			// takes that collection off the stack and leaves the filtered sequence in its place.
			if ( Equals( instruction.operand, values ) )
			{
				yield return new CodeInstruction( OpCodes.Call, filter );
			}
		}
	}

	internal static IEnumerable<Item> FilterRerollItems( IEnumerable<Item> items )
	{
		var roles = LobbySettings.Read<bool>( SynoRioPlugin.Settings.OnlyTeamRoleUpgradesInShop )
			? RoleGameplayRelay.GetShopRolePool()
			: null;
		return items.Where( item => !ShopManagerPatch.IsDisabledUpgrade( item )
			&& ( roles == null || !ShopManagerPatch.OutsideTeam( item, roles ) ) );
	}
}
