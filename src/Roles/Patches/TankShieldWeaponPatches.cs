/*
 * Swaps Physics ray casts inside weapon and beam methods for wrappers. The wrappers drop hits that
 * TankShieldVisual.PassesOutward accepts, and for single casts they can return a shield hit from
 * TryHitIncomingShield instead. TargetMethods names ItemGun.ShootRPC directly and looks up the
 * rest by name, skipping any that are absent. The transpiler changes only the operand of calls to
 * three exact overloads, because each wrapper keeps that overload's parameters. The wrappers' own
 * Physics calls are not rewritten, since only the target methods are transpiled.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace SynoRio.Roles.Patches;

/// <summary>Challenge role Tank's directional ranged immunity.</summary>
[HarmonyPatch]
internal static class TankShieldWeaponPatches
{
	/// <summary>
	/// Must match the exact overload the game calls; calls to any other overload are left
	/// untouched.
	/// </summary>
	private static readonly MethodInfo NativeRaycast =
		AccessTools.Method(
			typeof( Physics ),
			nameof( Physics.Raycast ),
			new[]
			{
				typeof( Vector3 ),
				typeof( Vector3 ),
				typeof( RaycastHit ).MakeByRefType(),
				typeof( float ),
				typeof( int )
			} );

	private static readonly MethodInfo NativeAll =
		AccessTools.Method(
			typeof( Physics ),
			nameof( Physics.RaycastAll ),
			new[]
			{
				typeof( Vector3 ),
				typeof( Vector3 ),
				typeof( float ),
				typeof( int ),
				typeof( QueryTriggerInteraction )
			} );

	private static readonly MethodInfo NativeNonAlloc =
		AccessTools.Method(
			typeof( Physics ),
			nameof( Physics.RaycastNonAlloc ),
			new[]
			{
				typeof( Vector3 ),
				typeof( Vector3 ),
				typeof( RaycastHit[] ),
				typeof( float ),
				typeof( int ),
				typeof( QueryTriggerInteraction )
			} );

	private static readonly MethodInfo ShieldRaycast =
		AccessTools.Method(
			typeof( TankShieldWeaponPatches ),
			nameof( Raycast ) );

	private static readonly MethodInfo ShieldAll =
		AccessTools.Method(
			typeof( TankShieldWeaponPatches ),
			nameof( RaycastAll ) );

	private static readonly MethodInfo ShieldNonAlloc =
		AccessTools.Method(
			typeof( TankShieldWeaponPatches ),
			nameof( RaycastNonAlloc ) );

	private static IEnumerable<MethodBase> TargetMethods()
	{
		yield return AccessTools.Method(
			typeof( ItemGun ),
			nameof( ItemGun.ShootRPC ) );
		foreach ( var method in new[]
		{
			("ItemGun", "AimPositionGet"),
			("ItemGunLaser", "LaserShooting"),
			("ValuableWizardStaff", "Update"),
			("ItemCartLaser", "StateShooting"),
			("EnemyBeamer", "LaserLogic")
		} )
		{
			var type = AccessTools.TypeByName( method.Item1 );
			// A missing type or method is skipped, and patching goes on with the remaining
			// targets.
			var target = type != null
				? AccessTools.Method( type, method.Item2 )
				: null;
			if ( target != null )
			{
				yield return target;
			}
		}
	}

	[HarmonyTranspiler]
	private static IEnumerable<CodeInstruction> TranspileWeaponRays(
		IEnumerable<CodeInstruction> instructions )
	{
		foreach ( var instruction in instructions )
		{
			if ( instruction.Calls( NativeRaycast ) )
			{
				instruction.operand = ShieldRaycast;
			}
			else if ( instruction.Calls( NativeAll ) )
			{
				instruction.operand = ShieldAll;
			}
			else if ( instruction.Calls( NativeNonAlloc ) )
			{
				instruction.operand = ShieldNonAlloc;
			}
			yield return instruction;
		}
	}

	internal static bool Raycast(
		Vector3 origin,
		Vector3 direction,
		out RaycastHit hit,
		float range,
		int layerMask )
	{
		bool hitWorld = Physics.Raycast(
			origin,
			direction,
			out hit,
			range,
			layerMask );
		if ( !TankShieldVisual.AnyActive )
		{
			return hitWorld;
		}

		// When the nearest hit passes outward, the cast is redone with RaycastAll to find the
		// nearest hit that does not.
		if ( hitWorld && TankShieldVisual.PassesOutward(
			hit.collider,
			origin,
			direction ) )
		{
			hitWorld = false;
			foreach ( var candidate in Physics.RaycastAll(
				origin,
				direction,
				range,
				layerMask ) )
			{
				// RaycastAll order is not sorted by distance; keep the nearest.
				if ( hitWorld && candidate.distance >= hit.distance )
				{
					continue;
				}
				if ( !TankShieldVisual.PassesOutward(
					candidate.collider,
					origin,
					direction ) )
				{
					hit = candidate;
					hitWorld = true;
				}
			}
		}

		// The shield check reaches only as far as the world hit, or the full range when there is
		// none. On a shield hit, hit is overwritten with it, and since a struct always matches "is
		// RaycastHit", the method returns true.
		return TankShieldVisual.TryHitIncomingShield(
				origin,
				direction,
				hitWorld ? hit.distance : range,
				out var shieldHit )
			? ( hit = shieldHit ) is RaycastHit
			: hitWorld;
	}

	private static RaycastHit[] RaycastAll(
		Vector3 origin,
		Vector3 direction,
		float range,
		int mask,
		QueryTriggerInteraction query )
	{
		var hits = Physics.RaycastAll( origin, direction, range, mask, query );
		// Example: 5 hits with 2 passing outward leave 3, and the array is shrunk to 3.
		int count = FilterOutwardHits( hits, hits.Length, origin, direction );
		if ( count != hits.Length )
		{
			Array.Resize( ref hits, count );
		}
		return hits;
	}

	private static int RaycastNonAlloc(
		Vector3 origin,
		Vector3 direction,
		RaycastHit[] hits,
		float range,
		int mask,
		QueryTriggerInteraction query )
	{
		int found = Physics.RaycastNonAlloc(
			origin,
			direction,
			hits,
			range,
			mask,
			query );
		// A buffer filled to its length is returned as found, without filtering.
		return found == hits.Length
			? found
			: FilterOutwardHits( hits, found, origin, direction );
	}

	private static int FilterOutwardHits(
		RaycastHit[] hits,
		int count,
		Vector3 origin,
		Vector3 direction )
	{
		if ( !TankShieldVisual.AnyActive )
		{
			return count;
		}

		// Kept hits are moved to the front in their original order. Entries past the returned
		// count are left stale.
		int kept = 0;
		for ( int i = 0; i < count; i++ )
		{
			if ( !TankShieldVisual.PassesOutward( hits[i].collider, origin, direction ) )
			{
				hits[kept++] = hits[i];
			}
		}
		return kept;
	}
}
