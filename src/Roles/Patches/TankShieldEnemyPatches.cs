/*
 * Shields players from enemy effects that grab, pull, drain or lift them rather than deal damage.
 * Most patches ask Blocks, which needs an active shield, a known enemy and a BlocksAttack result
 * that uses the enemy's center as the source. Blocked grabs push the enemy into Despawn, Leave or
 * Idle instead of just skipping one frame. Per-frame force and pull methods are skipped, or
 * shielded players are filtered out of their target lists. Snatcher tongue methods are looked up
 * by name and are patched only when PatchOptionalEnemies is called with a Harmony instance.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;
using Photon.Realtime;
using System.Reflection.Emit;
using UnityEngine;

namespace SynoRio.Roles.Patches;

/// <summary>Challenge role Tank's non-HP attack immunity.</summary>
[HarmonyPatch]
internal static class TankShieldEnemyPatches
{
	[HarmonyTranspiler]
	[HarmonyPatch( typeof( SlowWalkerAttack ), nameof( SlowWalkerAttack.SuckInListPlayerUpdate ) )]
	private static IEnumerable<CodeInstruction> FilterKnightTargets(
		IEnumerable<CodeInstruction> instructions )
	{
		var find = AccessTools.Method(
			typeof( SemiFunc ),
			nameof( SemiFunc.PlayerGetAllPlayerAvatarWithinRange ),
			new[] { typeof( float ), typeof( Vector3 ), typeof( bool ), typeof( LayerMask ) } );
		var filter = AccessTools.Method(
			typeof( TankShieldEnemyPatches ),
			nameof( FindUnshieldedPlayers ) );
		foreach ( var instruction in instructions )
		{
			// Only the call operand changes. FindUnshieldedPlayers has the same parameters and
			// return type, so the arguments already on the stack stay valid.
			if ( instruction.Calls( find ) )
			{
				instruction.operand = filter;
			}
			yield return instruction;
		}
	}

	private static List<PlayerAvatar> FindUnshieldedPlayers(
		float range,
		Vector3 position,
		bool raycast,
		LayerMask mask )
	{
		var players = SemiFunc.PlayerGetAllPlayerAvatarWithinRange(
			range,
			position,
			raycast,
			mask );
		if ( TankShieldVisual.AnyActive )
		{
			// The source sits 2 units below the query point; for example, a query at (0, 5, 0) is
			// judged from (0, 3, 0).
			var source = position - Vector3.up * 2f;
			players.RemoveAll( player => TankShieldVisual.BlocksAttack( player, source ) );
		}
		return players;
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( SlowWalkerAttack ),
		nameof( SlowWalkerAttack.StateImplosion ) )]
	private static void BlockOngoingPull(
		SlowWalkerAttack __instance,
		bool ___stateFixed,
		ref List<PlayerTumble> ___playerTumbles,
		out List<PlayerTumble> __state )
	{
		__state = null;
		// Only the fixed-step part of the implosion state is filtered.
		if ( !___stateFixed || !TankShieldVisual.AnyActive )
		{
			return;
		}

		var source = __instance.vacuumSphere.position;
		int count = ___playerTumbles.Count;
		// The loop only looks for a first blocked player. If none is found, __state stays null and
		// the list is left alone.
		for ( int i = 0; i < count; i++ )
		{
			var tumble = ___playerTumbles[i];
			if ( tumble == null || !TankShieldVisual.BlocksAttack( tumble.playerAvatar, source ) )
			{
				continue;
			}

			__state = ___playerTumbles;
			// The filtered copy replaces the field for this call only. The original list is never
			// changed, so the finalizer can put it back.
			___playerTumbles = new List<PlayerTumble>( __state );
			___playerTumbles.RemoveAll(
				tumble => tumble != null
					&& TankShieldVisual.BlocksAttack( tumble.playerAvatar, source ) );
			return;
		}
	}

	[HarmonyFinalizer]
	[HarmonyPatch(
		typeof( SlowWalkerAttack ),
		nameof( SlowWalkerAttack.StateImplosion ) )]
	private static void RestorePullTargets(
		ref List<PlayerTumble> ___playerTumbles,
		List<PlayerTumble> __state )
	{
		// Null means no swap happened, so the field is left as the original method wrote it.
		if ( __state != null )
		{
			___playerTumbles = __state;
		}
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( EnemyThinMan ),
		nameof( EnemyThinMan.StateDamage ) )]
	private static bool BlockTentacleGrab(
		EnemyThinMan __instance,
		Enemy ___enemy,
		bool ___stateImpulse )
	{
		// Acts only on the state's first frame (stateImpulse). Switching to Despawn ends the grab
		// instead of retrying it every frame.
		if ( !___stateImpulse || !Blocks( __instance.playerTarget, ___enemy ) )
		{
			return true;
		}

		__instance.UpdateState( EnemyThinMan.State.Despawn );
		return false;
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( EnemyThinMan ),
		nameof( EnemyThinMan.StateDamageFixed ) )]
	private static bool BlockTentaclePull(
		EnemyThinMan __instance,
		Enemy ___enemy )
	{
		// Skips the pull physics while the enemy is still in Damage against a shielded target.
		return __instance.currentState != EnemyThinMan.State.Damage
			|| !Blocks( __instance.playerTarget, ___enemy );
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( EnemyHidden ),
		nameof( EnemyHidden.StatePlayerPickup ) )]
	private static bool BlockHiddenPickup(
		EnemyHidden __instance,
		PlayerAvatar ___playerTarget,
		bool ___stateImpulse )
	{
		if ( !___stateImpulse || !Blocks( ___playerTarget, __instance.enemy ) )
		{
			return true;
		}

		// Switching to Leave makes the enemy give up the pickup rather than retry it.
		__instance.UpdateState( EnemyHidden.State.Leave );
		return false;
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( EnemySpinny ),
		nameof( EnemySpinny.LockInPlayer ) )]
	private static bool BlockRoulettePull(
		EnemySpinny __instance,
		Enemy ___enemy )
	{
		return !Blocks( __instance.playerTarget, ___enemy );
	}

	[HarmonyPrefix]
	[HarmonyPatch( typeof( EnemyTick ), "Suck" )]
	private static bool BlockTickDrain( PlayerAvatar ___playerTarget, Enemy ___enemy )
	{
		return !Blocks( ___playerTarget, ___enemy );
	}

	[HarmonyPrefix]
	[HarmonyPatch( typeof( EnemySlowMouth ), "AttachToPlayer" )]
	private static bool BlockMouthGrab( PlayerAvatar ___playerTarget, Enemy ___enemy )
	{
		return !Blocks( ___playerTarget, ___enemy );
	}

	[HarmonyPostfix]
	[HarmonyPatch( typeof( EnemySlowMouth ), nameof( EnemySlowMouth.VisionBlocked ) )]
	private static void BlockMouthApproach(
		PlayerAvatar ___playerTarget,
		Enemy ___enemy,
		ref bool __result )
	{
		// Reporting vision as blocked keeps the mouth from approaching a shielded target; a true
		// result from the original is kept.
		__result = __result || Blocks( ___playerTarget, ___enemy );
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( LevitationSphere ),
		nameof( LevitationSphere.StateLevitateFixed ) )]
	private static void BlockLevitation(
		LevitationSphere __instance,
		List<PlayerAvatar> ___capturedPlayerAvatars,
		List<PhysGrabObject> ___capturedPhysGrabObjects )
	{
		if ( !TankShieldVisual.AnyActive )
		{
			return;
		}

		var source = __instance.transform.position;
		___capturedPlayerAvatars.RemoveAll(
			player => TankShieldVisual.BlocksAttack( player, source ) );
		// Players caught as physics objects are mapped to their avatar through PlayerTumble before
		// the check.
		___capturedPhysGrabObjects.RemoveAll( item =>
			item != null
			&& item.isPlayer
			&& TankShieldVisual.BlocksAttack( item.GetComponent<PlayerTumble>()?.playerAvatar, source ) );
	}

	[HarmonyPostfix]
	[HarmonyPatch(
		typeof( LevitationSphere ),
		nameof( LevitationSphere.GetAllWithinRange ) )]
	private static void FilterLevitationTargets(
		LevitationSphere __instance,
		List<PlayerAvatar> ___capturedPlayerAvatars,
		List<PhysGrabObject> ___capturedPhysGrabObjects )
	{
		// Runs the same filter after GetAllWithinRange fills the lists, so shielded players are
		// dropped when captured as well as on each fixed step.
		BlockLevitation( __instance, ___capturedPlayerAvatars, ___capturedPhysGrabObjects );
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( EnemyOogly ),
		nameof( EnemyOogly.StateWrestlePlayer ) )]
	private static bool BlockWrestle(
		EnemyOogly __instance,
		bool ___stateStart,
		PlayerAvatar ___targetPlayer,
		PlayerAvatar ___grabbedPlayer )
	{
		// At the state start the target is judged, and afterwards the player already grabbed. Only
		// the host or a single player ends the wrestle, by returning to Idle.
		var player = ___stateStart ? ___targetPlayer : ___grabbedPlayer;
		if ( !SemiFunc.IsMasterClientOrSingleplayer()
			|| !Blocks( player, __instance.enemy ) )
		{
			return true;
		}

		__instance.StateSet( EnemyOogly.State.Idle );
		return false;
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( EnemyOogly ),
		nameof( EnemyOogly.WrestlePlayerPhysics ) )]
	private static bool BlockWrestleForce(
		EnemyOogly __instance,
		PlayerAvatar ___grabbedPlayer )
	{
		// Skipping the physics stops the wrestle force on a grabbed shielded player.
		return !Blocks( ___grabbedPlayer, __instance.enemy );
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( EnemyHeartHugger ),
		nameof( EnemyHeartHugger.PlayerIsOnCooldown ) )]
	private static bool BlockGasCapture(
		EnemyHeartHugger __instance,
		PlayerAvatar __0,
		ref bool __result )
	{
		if ( !Blocks( __0, __instance.enemy ) )
		{
			return true;
		}

		// Treat every shielded player as already on cooldown.
		__result = true;
		return false;
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( EnemyHeartHuggerGasGuider ),
		nameof( EnemyHeartHuggerGasGuider.Update ) )]
	private static bool StopGasPull( EnemyHeartHuggerGasGuider __instance )
	{
		var heartHugger = __instance.enemyHeartHugger;
		// Without a heart hugger, or when not the host, the guider runs unchanged.
		if ( heartHugger == null
			|| !SemiFunc.IsMasterClientOrSingleplayer()
			|| !Blocks( __instance.player, heartHugger.enemy ) )
		{
			return true;
		}

		// The host removes the player from the gas and destroys the guider, so the pull stops for
		// good rather than for one frame.
		heartHugger.RemovePlayerFromGas( __instance.player );
		UnityEngine.Object.Destroy( __instance.gameObject );
		return false;
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( EnemyHeartHuggerGasGuider ),
		nameof( EnemyHeartHuggerGasGuider.FixedUpdate ) )]
	private static bool BlockGasForce( EnemyHeartHuggerGasGuider __instance )
	{
		// With no heart hugger there is no enemy to judge, so the force runs.
		return __instance.enemyHeartHugger == null
			|| !Blocks( __instance.player, __instance.enemyHeartHugger.enemy );
	}

	internal static void PatchOptionalEnemies( Harmony harmony )
	{
		var prefix = new HarmonyMethod(
			typeof( TankShieldEnemyPatches ),
			nameof( BlockTongue ) );
		// Each entry is "Type:Method" for AccessTools.Method. Names that don't resolve are
		// skipped, so patching goes on without them.
		foreach ( string target in new[]
		{
			"EnemySnatcher:TongueCommandPlayer",
			"EnemySnatcher:TonguePlayerContact"
		} )
		{
			var method = AccessTools.Method( target );
			if ( method != null )
			{
				harmony.Patch( method, prefix: prefix );
			}
		}
	}

	/// <summary>
	/// __instance is typed as Component, so this prefix fits whatever type the name resolved to;
	/// the enemy is found with GetComponent.
	/// </summary>
	private static bool BlockTongue( Component __instance, PlayerAvatar __0 )
	{
		return !TankShieldVisual.AnyActive
			|| !Blocks( __0, __instance.GetComponent<Enemy>() );
	}

	private static bool Blocks( PlayerAvatar player, Enemy enemy )
	{
		// BlocksAttack is only asked when a shield is active and the enemy is known; a null enemy
		// never blocks.
		return TankShieldVisual.AnyActive
			&& enemy != null
			&& TankShieldVisual.BlocksAttack(
				player,
				TankShieldDamagePatches.EnemyOrigin( enemy ) );
	}
}
