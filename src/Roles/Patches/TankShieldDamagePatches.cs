/*
 * Stops hits on shielded players according to where each hit comes from. The PlayerHurt prefix
 * works out a source point for the hitbox and skips the hit when TankShieldVisual.BlocksAttack
 * rejects it. It also sets a thread-static flag, so any PlayerHealth.Hurt call made inside that
 * hit skips a second check. Hurt and HurtOther prefixes instead take the attacker from their enemy
 * index argument, or from the EnemySpinny whose Update is running. Thrown objects are filtered by
 * clearing the player an impact reports.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using UnityEngine;

namespace SynoRio.Roles.Patches;

/// <summary>Challenge role Tank's directional combat immunity.</summary>
[HarmonyPatch]
internal static class TankShieldDamagePatches
{
	/// <summary>
	/// Reads the private startPosition of a SemiLaser, which is used as the beam's source point.
	/// </summary>
	private static readonly AccessTools.FieldRef<SemiLaser, Vector3> LaserOrigin =
		AccessTools.FieldRefAccess<SemiLaser, Vector3>("startPosition");

	/// <summary>
	/// True while a HurtCollider.PlayerHurt call runs on this thread. The prefix saves the previous
	/// value and the finalizer restores it, so nested calls unwind in order and an exception in the
	/// original cannot leave the flag set.
	/// </summary>
	[ThreadStatic]
	private static bool insideHurtCollider;

	/// <summary>
	/// Enemy whose EnemySpinny.Update is running on this thread, used when Hurt gets a negative
	/// enemy index.
	/// </summary>
	[ThreadStatic]
	private static Enemy directAttacker;

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( HurtCollider ),
		nameof( HurtCollider.PlayerHurt ),
		new[] { typeof( PlayerAvatar ) } )]
	private static bool BlockHitbox(
		HurtCollider __instance,
		PlayerAvatar __0,
		Collider ___Collider,
		out bool __state )
	{
		__state = insideHurtCollider;
		// Set before the early returns, so hits passed through unchanged still mark the context
		// for BlockDirectHit.
		insideHurtCollider = true;
		if ( __instance.deathPit
			|| __instance.detectionOnly
			|| !TankShieldVisual.AnyActive )
		{
			return true;
		}

		// Source points are tried in order: laser start, bullet, explosion, museum laser ball,
		// owning enemy, custom raycast point, then the collider's bounds center or the hitbox
		// transform.
		return !TankShieldVisual.BlocksAttack( __0, HitboxOrigin( __instance, ___Collider ) );
	}

	[HarmonyFinalizer]
	[HarmonyPatch(
		typeof( HurtCollider ),
		nameof( HurtCollider.PlayerHurt ),
		new[] { typeof( PlayerAvatar ) } )]
	private static void RestoreHitboxContext( bool __state )
	{
		insideHurtCollider = __state;
	}

	internal static Vector3 EnemyOrigin( Enemy enemy )
	{
		return enemy.CenterTransform != null
			? enemy.CenterTransform.position
			: enemy.transform.position;
	}

	private static Vector3 HitboxOrigin( HurtCollider hit, Collider collider )
	{
		SemiLaser laser = hit.GetComponentInParent<SemiLaser>();
		if ( laser != null )
		{
			return LaserOrigin( laser );
		}

		ItemGunBullet bullet = hit.GetComponentInParent<ItemGunBullet>();
		if ( bullet != null )
		{
			return bullet.transform.position;
		}

		ParticlePrefabExplosion explosion =
			hit.GetComponentInParent<ParticlePrefabExplosion>();
		if ( explosion != null )
		{
			return explosion.transform.position;
		}

		MuseumLaserLogic museumLaser = hit.GetComponentInParent<MuseumLaserLogic>();
		if ( museumLaser != null && museumLaser.laserBall1Transform != null )
		{
			return museumLaser.laserBall1Transform.position;
		}

		// The hitbox's enemyHost comes first; otherwise the parents are searched for an Enemy, an
		// EnemyRigidbody or an EnemyParent.
		Enemy enemy = hit.enemyHost != null
			? hit.enemyHost
			: hit.GetComponentInParent<Enemy>()
				?? hit.GetComponentInParent<EnemyRigidbody>()?.enemy
				?? hit.GetComponentInParent<EnemyParent>()?.Enemy;
		if ( enemy != null )
		{
			return EnemyOrigin( enemy );
		}
		if ( hit.hasCustomRaycastPosition )
		{
			return hit.transform.TransformPoint( hit.customRaycastPosition );
		}

		return collider != null ? collider.bounds.center : hit.transform.position;
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( PlayerHealth ),
		nameof( PlayerHealth.Hurt ),
		new[] { typeof( int ), typeof( bool ), typeof( int ), typeof( bool ) } )]
	private static bool BlockDirectHit( PlayerHealth __instance, int __2 )
	{
		// __2 is the third argument, the enemy index. Hits inside a hurt collider were already
		// judged by BlockHitbox, so they run unchanged.
		return !TankShieldVisual.AnyActive
			|| insideHurtCollider
			|| !BlockedByEnemy( __instance, __2 );
	}

	[HarmonyPrefix]
	[HarmonyPatch(
		typeof( PlayerHealth ),
		nameof( PlayerHealth.HurtOther ),
		new[] { typeof( int ), typeof( Vector3 ), typeof( bool ), typeof( int ), typeof( bool ) } )]
	private static bool BlockHostHit( PlayerHealth __instance, int __3 )
	{
		// __3 is the fourth argument, the enemy index; only the host or a single player filters
		// here.
		return !TankShieldVisual.AnyActive
			|| !SemiFunc.IsMasterClientOrSingleplayer()
			|| !BlockedByEnemy( __instance, __3 );
	}

	private static bool BlockedByEnemy( PlayerHealth health, int enemyIndex )
	{
		// A negative index falls back to directAttacker; with neither an indexed enemy nor a
		// direct attacker, nothing is blocked.
		Enemy enemy = enemyIndex >= 0
			? SemiFunc.EnemyGetFromIndex( enemyIndex )
			: directAttacker;
		return enemy != null && TankShieldVisual.BlocksAttack(
			health.GetComponent<PlayerAvatar>(),
			EnemyOrigin( enemy ) );
	}

	[HarmonyPrefix]
	[HarmonyPatch( typeof( EnemySpinny ), nameof( EnemySpinny.Update ) )]
	private static void SetRouletteSource( Enemy ___enemy, out Enemy __state )
	{
		__state = directAttacker;
		directAttacker = ___enemy;
	}

	[HarmonyFinalizer]
	[HarmonyPatch( typeof( EnemySpinny ), nameof( EnemySpinny.Update ) )]
	private static void RestoreRouletteSource( Enemy __state )
	{
		directAttacker = __state;
	}

	[HarmonyPostfix]
	[HarmonyPatch(
		typeof( PhysGrabObjectImpactDetector ),
		nameof( PhysGrabObjectImpactDetector.ImpactGetPlayer ) )]
	private static void BlockThrownObject(
		PhysGrabObjectImpactDetector __instance,
		ref PlayerAvatar __result )
	{
		if ( __result != null
			&& TankShieldVisual.BlocksAttack( __result, __instance.physGrabObject.centerPoint ) )
		{
			// A null result leaves the impact without a player, so the thrown object does not hurt
			// the shielded player; the object's center serves as the attack origin.
			__result = null;
		}
	}
}
