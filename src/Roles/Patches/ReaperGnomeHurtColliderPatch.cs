/*
 * Lets hitboxes set up to hurt players also hit summoned Reaper gnome bodies, and sends any hit on
 * a Reaper gnome's body through custom damage. The transpiler widens the monster-hit test in the
 * collision coroutine through CanHitEnemyBody. The EnemyHurtRigidbody prefix then decides, for
 * each hit, whether vanilla handling runs or the gnome takes damage here. Both rely on
 * ResolveAttacker, so hits from a hitbox with no owning enemy keep vanilla handling.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SynoRio.Roles.Patches;

[HarmonyPatch]
internal static class ReaperGnomeHurtColliderPatch
{
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.ColliderCheck), MethodType.Enumerator)]
    private static IEnumerable<CodeInstruction> IncludeSummonsInMonsterHits(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new(instructions);
        System.Reflection.FieldInfo enemyLogicField = AccessTools.Field(typeof(HurtCollider), nameof(HurtCollider.enemyLogic));
        System.Reflection.MethodInfo getBody = AccessTools.Method(typeof(GameObject), nameof(GameObject.GetComponentInParent),
            Type.EmptyTypes, [typeof(EnemyRigidbody)]);
        int bodyIndex = code.FindIndex(instruction => instruction.Calls(getBody));

        // Verify this build's exact monster-hit predicate before changing it.
        int enemyLogicIndex = bodyIndex - 6;
        // The call must sit six instructions after the enemyLogic load, with a local load two
        // before it that is taken as the collider. A missing call gives bodyIndex -1, so
        // enemyLogicIndex goes negative and the guard rejects it.
        if (enemyLogicIndex < 0 || !code[enemyLogicIndex].LoadsField(enemyLogicField) || !code[bodyIndex - 2].IsLdloc())
        {
            SynoRioPlugin.Logger.LogWarning("Could not extend the HurtCollider physics-object check to Reaper gnomes.");
            return code;
        }

        // Replace "hitbox.enemyLogic" with "CanHitEnemyBody(hitbox, collider)".
        code[enemyLogicIndex].opcode = code[bodyIndex - 2].opcode;
        // Editing the field load in place keeps its labels. The hitbox it read from stays on the
        // stack as the first argument, the collider becomes the second, and the call's bool
        // replaces enemyLogic.
        code[enemyLogicIndex].operand = code[bodyIndex - 2].operand;
        code.Insert(enemyLogicIndex + 1, new CodeInstruction(OpCodes.Call,
            AccessTools.Method(typeof(ReaperGnomeHurtColliderPatch), nameof(CanHitEnemyBody))));

        return code;
    }

    private static bool CanHitEnemyBody(HurtCollider hitbox, Collider collider)
    {
        if (hitbox.enemyLogic)
            return true;
        // Outside enemy mode, only a hitbox with player damage, a positive cooldown and no
        // detection-only flag may reach a body. That body must belong to a summoned Reaper gnome,
        // and the hitbox must have an attacker.
        if (!hitbox.playerLogic || hitbox.playerDamage <= 0 || hitbox.playerDamageCooldown <= 0f || hitbox.detectionOnly)
            return false;
        Enemy body = collider.GetComponentInParent<EnemyRigidbody>()?.enemy;
        return ReaperGnome.IsSummoned(body) && ResolveAttacker(hitbox) != null;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(HurtCollider), nameof(HurtCollider.EnemyHurtRigidbody))]
    private static bool ApplyMonsterHit(HurtCollider __instance, EnemyRigidbody _enemyRigidbody,
        PhysGrabObject _physGrabObject)
    {
        // Preserve ordinary behavior unless this is our special gnome's body.
        if (_enemyRigidbody == null || !_enemyRigidbody.enemy.TryGetComponent(out ReaperGnome gnome) || __instance.deathPit)
            return true;

        Enemy attacker = ResolveAttacker(__instance);
        if (attacker == null)
            return true; // anonymous attacks belong to vanilla behavior

        // From here the hit is consumed either way. Off the host, outside play, on a dead gnome,
        // for detection-only hitboxes or with a summoned attacker, nothing is damaged and vanilla
        // is skipped.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !RoleGameplayRelay.InPlay || !gnome.Alive || __instance.detectionOnly || ReaperGnome.IsSummoned(attacker))
            return false;

        // A gnome retaliating against this Reaper gnome never damages it here.
        if (attacker.TryGetComponent(out EnemyGnome _) && ReaperGnomeRetaliation.TryGetTarget(attacker, out ReaperGnome retaliator) && retaliator == gnome)
            return false;

        // Complete player settings win. For example, playerDamage 50 with cooldown 0.5 gives 50
        // damage and a 0.5 cooldown even when enemyLogic is set. Enemy hitboxes without enemyKill
        // stay vanilla, and with neither mode the hit is dropped.
        bool usePlayerMode = __instance.playerLogic && __instance.playerDamage > 0 && __instance.playerDamageCooldown > 0f;
        if (!usePlayerMode && __instance.enemyLogic && !__instance.enemyKill)
            return true;

        int damage = usePlayerMode ? __instance.playerDamage : __instance.enemyDamage;
        float cooldown = usePlayerMode ? __instance.playerDamageCooldown : __instance.enemyDamageCooldown;
        bool rayCast = usePlayerMode ? __instance.playerRayCast : __instance.enemyRayCast;
        if (usePlayerMode || __instance.enemyLogic)
        {
            // Events fire only when damage lands, with onImpactEnemyEnemy set to the gnome before
            // onImpactEnemy is invoked.
            if (damage > 0 && cooldown > 0f && __instance.CanHit(_physGrabObject.gameObject, cooldown, rayCast,
                    _physGrabObject.centerPoint, HurtCollider.HitType.Enemy))
            {
                Enemy target = gnome.AsEnemy;
                target.Health.Hurt(damage, (ReaperGnome.CombatPoint(target) - __instance.transform.position).normalized);
                __instance.onImpactAny?.Invoke();
                __instance.onImpactEnemyEnemy = target;
                __instance.onImpactEnemy?.Invoke();
            }
        }

        return false;
    }

    /// <summary>
    /// enemyHost wins over the nearest EnemyParent above the hitbox, and null means no owning
    /// enemy.
    /// </summary>
    private static Enemy ResolveAttacker(HurtCollider hitbox) =>
        hitbox.enemyHost != null
            ? hitbox.enemyHost
            : hitbox.GetComponentInParent<EnemyParent>()?.Enemy;
}
