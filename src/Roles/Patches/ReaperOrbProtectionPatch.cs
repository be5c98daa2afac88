/*
 * Stops an enemy-valuable orb from breaking or being destroyed while a living Reaper grabs it,
 * only on the host during play. Break and DestroyObject are skipped outright.
 * EnemyValuable.Destroy is instead marked in a weak table and replayed from Update once no Reaper
 * holds the orb.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace SynoRio.Roles.Patches;

/* Keep a valuable-backed Reaper orb alive while a living Reaper is still grabbing it. */
[HarmonyPatch]
internal static class ReaperOrbProtectionPatch
{
    private static readonly object CleanupMarker = new();
    /// <summary>
    /// Used as a set, so the marker value does not matter, and weak keys let destroyed valuables
    /// drop out without explicit removal.
    /// </summary>
    private static readonly ConditionalWeakTable<EnemyValuable, object> DeferredCleanup = new();

    /// <summary>
    /// A true fourth argument (__3; __1, the second, in DestroyPrefix) always lets the original
    /// run.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    private static bool BreakPrefix(PhysGrabObjectImpactDetector __instance, PhysGrabObject ___physGrabObject, bool __3) =>
        __3 || !ProtectedOrb(__instance, ___physGrabObject);

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "DestroyObject")]
    private static bool DestroyPrefix(PhysGrabObjectImpactDetector __instance, PhysGrabObject ___physGrabObject, bool __1) =>
        __1 || !ProtectedOrb(__instance, ___physGrabObject);

    private static bool ProtectedOrb(PhysGrabObjectImpactDetector impact, PhysGrabObject orb) =>
        impact.GetComponentInParent<EnemyValuable>() != null && HeldByReaper(orb);

    /* While a living Reaper holds the orb, EnemyValuable.Destroy is deferred and completed
       from Update once the orb is released. */
    [HarmonyPrefix]
    [HarmonyPatch(typeof(EnemyValuable), nameof(EnemyValuable.Destroy))]
    private static bool DeferOrbCleanup(EnemyValuable __instance, PhysGrabObjectImpactDetector ___impactDetector)
    {
        if (___impactDetector == null || !HeldByReaper(___impactDetector.GetComponent<PhysGrabObject>()))
            return true;

        // GetValue adds the key only once, so repeated Destroy calls leave one pending entry.
        DeferredCleanup.GetValue(__instance, _ => CleanupMarker);
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(EnemyValuable), nameof(EnemyValuable.Update))]
    private static void FinishOrbCleanup(EnemyValuable __instance, PhysGrabObjectImpactDetector ___impactDetector)
    {
        if (!DeferredCleanup.TryGetValue(__instance, out _) || ___impactDetector == null ||
            ___impactDetector.destroyDisable || !SemiFunc.IsMasterClientOrSingleplayer() ||
            HeldByReaper(___impactDetector.GetComponent<PhysGrabObject>()))
            return;

        // Removing first stops the entry from firing again. The replayed Destroy passes through
        // DeferOrbCleanup, which now lets it run because the orb is no longer held.
        DeferredCleanup.Remove(__instance);
        __instance.Destroy();
    }

    private static bool HeldByReaper(PhysGrabObject orb)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || !RoleGameplayRelay.InPlay || orb == null)
            return false;

        // A grabber counts only while its grabbedPhysGrabObject is still this orb and its avatar
        // is a living Reaper.
        foreach (PhysGrabber grabber in orb.playerGrabbing)
            if (grabber != null && grabber.grabbedPhysGrabObject == orb && ReaperManager.IsLivingReaper(grabber.playerAvatar))
                return true;
        return false;
    }
}
