using HarmonyLib;
using UnityEngine;

namespace SynoRio.Roles.Patches;

/// <summary>
/// The abilities that act on the object the local player holds, read after the grab beam's own
/// update: Tank C protects it, Gambler C gambles its value, the Engineer's key repairs it. A
/// Tank-protected item is also kept from breaking here.
/// </summary>
[HarmonyPatch]
internal static class ValuableAbilityPatches
{
    /// <summary>
    /// The keys are read as the other role keys are: not while chat or a text field takes typing,
    /// the window is unfocused, a menu page is open or the map is up. Each request checks the rest
    /// itself; the repair is only asked for when the relay says it can be done, because it
    /// reserves stamina before the host answers.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PhysGrabber), "Update")]
    private static void ReadHeldItemKeys(PhysGrabber __instance)
    {
        if (!__instance.isLocal || __instance.playerAvatar == null) return;
        var relay = __instance.playerAvatar.GetComponent<RoleGameplayRelay>();
        if (relay == null || !SemiFunc.NoTextInputsActive() || RoleGameplayRelay.ShotBlockedByMenu()) return;
        PhysGrabObject? held = __instance.grabbed ? __instance.grabbedPhysGrabObject : null;
        switch (Sender.manager.LocalRole)
        {
            case RoleId.Tank:
                if (Input.GetKeyDown(KeyCode.C)) relay.RequestTankProtection(held);
                break;
            case RoleId.Gambler:
                if (Input.GetKeyDown(KeyCode.C)) relay.RequestGamblerValue();
                break;
            case RoleId.Engineer:
                if (Input.GetKeyDown(SynoRioPlugin.Settings.ChargeItemKey.Value) && relay.CanRepairHeldValuable)
                    relay.TryRepair(held!.GetComponent<ValuableObject>());
                break;
        }
    }

    /// <summary>
    /// A protected item skips Break, so it loses no value and is not destroyed by damage. As with
    /// the Reaper's orb, a forced break (argument 3) still runs, and destruction that does not go
    /// through Break, such as a pit, is left alone.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "Break")]
    private static bool KeepProtectedWhole(PhysGrabObject ___physGrabObject, bool __3) =>
        __3 || !ItemProtection.IsProtected(___physGrabObject);
}
