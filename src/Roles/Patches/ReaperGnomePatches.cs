/*
 * Keeps summoned Reaper gnomes, and enemies retaliating against them, out of vanilla enemy
 * behaviour. DetectSummon attaches ReaperGnome when an EnemyParent awakes. The later patches query
 * ReaperGnome.IsSummoned or ReaperGnomeRetaliation and either let the original method run or put
 * their own step in its place. Those steps skip gnome AI and director grouping, apply pickaxe
 * hits, remove summons, and redirect navigation, Floater smashes, Tricycle turning and Hunter
 * shots.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace SynoRio.Roles.Patches;

[HarmonyPatch]
internal static class ReaperGnomePatches
{
    /* Attach the Reaper gnome behaviour once a summoned enemy's parent wakes. */
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyParent), "Awake")]
    private static void DetectSummon(EnemyParent __instance) => ReaperGnome.AttachIfSummoned(__instance);

    /* Keep the special gnome out of the vanilla gnome director's group. */
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyGnomeDirector), "SetupSingle")]
    private static bool KeepOutOfVanillaGroup(EnemyGnome _gnome) =>
        _gnome == null || !ReaperGnome.IsSummoned(_gnome);

    /// <summary>
    /// Vanilla Update runs only for gnomes that are neither summoned nor retaliating. Vision and
    /// investigation reuse this rule, while spawning below is skipped only for summoned gnomes.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyGnome), "Update")]
    private static bool UseVanillaGnomeAi(EnemyGnome __instance) =>
        !ReaperGnome.IsSummoned(__instance) &&
        !ReaperGnomeRetaliation.TryGetTarget(__instance.enemy, out _);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyGnome), "OnSpawn")]
    private static bool UseVanillaGnomeSpawn(EnemyGnome __instance) =>
        !ReaperGnome.IsSummoned(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyGnome), "OnVision")]
    private static bool UseVanillaGnomeVision(EnemyGnome __instance) => UseVanillaGnomeAi(__instance);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyGnome), "OnInvestigate")]
    private static bool UseVanillaGnomeInvestigate(EnemyGnome __instance) => UseVanillaGnomeAi(__instance);

    /* After the Animator's pickaxe event, apply the Reaper gnome's or the retaliating gnome's own hit. */
    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyGnomeAnim), "PickaxeHit")]
    private static void ApplyPickaxeHit(EnemyGnomeAnim __instance)
    {
        // The summoned gnome's own hit is not gated here. A retaliating enemy's hit applies only
        // on the host or in singleplayer while play is active.
        if (__instance.enemyGnome.TryGetComponent(out ReaperGnome reaper))
            reaper.PickaxeHit();
        else if (SemiFunc.IsMasterClientOrSingleplayer() && RoleGameplayRelay.InPlay &&
                 __instance.enemy.TryGetComponent(out ReaperGnomeRetaliation counterattack))
            counterattack.PickaxeHit();
    }

    /* Summoned gnomes are removed instead of taking the ordinary despawn path. */
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyParent), "Despawn")]
    private static bool RemoveSummon(EnemyParent __instance)
    {
        // A null or ordinary enemy keeps the vanilla despawn. Returning false after Remove skips
        // it for summons.
        if (__instance.Enemy == null || !ReaperGnome.IsSummoned(__instance.Enemy))
            return true;
        ReaperGnome.Remove(__instance);
        return false;
    }

    /* Send a retaliating enemy toward its retaliation destination. */
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyNavMeshAgent), "SetDestination")]
    private static void RedirectProvokedEnemy(EnemyNavMeshAgent __instance, ref Vector3 position)
    {
        // position is passed by ref, so changing it before the original runs sends every
        // destination request to the retaliation destination while one is available.
        if (__instance.TryGetComponent(out ReaperGnomeRetaliation behaviour) && behaviour.TryGetDestination(out Vector3 destination))
            position = destination;
    }

    /* When a Floater's smash begins, damage living Reaper gnomes it has captured. */
    [HarmonyPrefix]
    [HarmonyPatch(typeof(FloaterAttackLogic), "StateSmash")]
    private static void SmashCapturedGnomes(FloaterAttackLogic __instance, bool ___stateStart,
        List<PhysGrabObject> ___capturedPhysGrabObjects)
    {
        // Damage is applied only when stateStart is set, on the host during active play, so it
        // follows the smash's start rather than every call. Null, non-gnome or dead captures are
        // ignored.
        if (!___stateStart || !SemiFunc.IsMasterClientOrSingleplayer() || !RoleGameplayRelay.InPlay)
            return;
        foreach (PhysGrabObject capture in ___capturedPhysGrabObjects)
            if (capture != null && capture.TryGetComponent(out EnemyRigidbody body) && body.enemy != null &&
                body.enemy.TryGetComponent(out ReaperGnome gnome) && gnome.Alive)
                gnome.AsEnemy.Health.Hurt(__instance.damage, Vector3.down);
    }

    /* Turn an attacking Tricycle toward its retaliation target. */
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyTricycle), "RotationFollowTargetOrVelocity")]
    private static bool AimTricycleCounterattack(EnemyTricycle __instance, Enemy ___enemy,
        Transform ___followTargetTransform)
    {
        // Only Attack and ChargeAttack states with a retaliation target are steered, and every
        // other case keeps vanilla rotation.
        bool attacking = __instance.currentState is EnemyTricycle.State.Attack or EnemyTricycle.State.ChargeAttack;
        if (!attacking || !ReaperGnomeRetaliation.TryGetTarget(___enemy, out ReaperGnome gnome))
            return true;

        Vector3 direction = ReaperGnome.NavPosition(gnome.AsEnemy) - ReaperGnome.NavPosition(___enemy);
        // 0.0025 is 0.05 units squared, which avoids LookRotation on a near-zero vector. Turning
        // is capped at 360 degrees per second, and vanilla rotation is skipped even when no turn
        // happens.
        if (direction.sqrMagnitude > 0.0025f)
            ___followTargetTransform.rotation = Quaternion.RotateTowards(___followTargetTransform.rotation,
                Quaternion.LookRotation(direction), 360f * Time.deltaTime);
        return false;
    }

    /* Pass the Hunter's computed shot position through HunterShotPosition before it is stored. */
    [HarmonyTranspiler]
    [HarmonyPatch(typeof(EnemyHunter), "StateShoot")]
    private static IEnumerable<CodeInstruction> AimHunterCounterattack(IEnumerable<CodeInstruction> instructions)
    {
        List<CodeInstruction> code = new(instructions);
        int shotIndex = code.FindIndex(instruction =>
            instruction.opcode == OpCodes.Ldstr && Equals(instruction.operand, "ShootRPC"));
        // FindLastIndex searches backward from the ShootRPC string for the last stloc.0 before it.
        // The stored value must come straight from a Vector3 subtraction, and localIndex < 1 also
        // rejects -1 when nothing matched.
        int localIndex = shotIndex < 0 ? -1 : code.FindLastIndex(shotIndex, instruction => instruction.opcode == OpCodes.Stloc_0);
        System.Reflection.MethodInfo subtract = AccessTools.Method(typeof(Vector3), "op_Subtraction",
            [typeof(Vector3), typeof(Vector3)]);

        if (localIndex < 1 || subtract == null || !Equals(code[localIndex - 1].operand, subtract))
        {
            SynoRioPlugin.Logger.LogWarning("Could not locate the Hunter's shot position for Reaper gnome retaliation.");
            return code;
        }

        // Moving the store's labels onto the new ldarg.0 makes jumps to the store pass through the
        // hook. The stack then holds the computed position and the hunter, in HunterShotPosition's
        // parameter order, and stloc.0 stores its result.
        CodeInstruction loadHunter = new(OpCodes.Ldarg_0);
        loadHunter.labels.AddRange(code[localIndex].labels);
        code[localIndex].labels.Clear();
        code.InsertRange(localIndex,
        [
            loadHunter,
            new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(ReaperGnomePatches),
                nameof(HunterShotPosition)))
        ]);
        return code;
    }

    private static Vector3 HunterShotPosition(Vector3 original, EnemyHunter hunter)
    {
        if (!ReaperGnomeRetaliation.TryGetTarget(hunter.enemy, out ReaperGnome gnome))
            return original;

        Vector3 muzzle = hunter.gunAimTransform.position;
        Vector3 direction = (ReaperGnome.CombatPoint(gnome.AsEnemy) - muzzle).normalized;
        // A dot product below 0.7 means the gun points more than about 46 degrees away from the
        // gnome, so the vanilla position is kept.
        if (Vector3.Dot(hunter.gunAimTransform.forward, direction) < 0.7f)
            return original;

        // Recreate the ordinary collision query, now against the targeted gnome.
        float distance = 50f;
        Vector3 target = muzzle + direction * distance;
        RaycastHit[] hits = Physics.RaycastAll(muzzle, direction, distance, (int)SemiFunc.LayerMaskGetShouldHits(),
            QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no set order, so the loop keeps the nearest hit outside the
        // hunter's own hierarchy. For example, hits at 30 and 12 units give the point at 12,
        // pulled back 0.1 toward the muzzle. With no hits the result is 49.9 units out.
        foreach (RaycastHit hit in hits)
            if (hit.distance < distance && !hit.transform.IsChildOf(hunter.enemy.EnemyParent.transform))
            {
                distance = hit.distance;
                target = hit.point;
            }
        return target - direction * 0.1f;
    }
}
