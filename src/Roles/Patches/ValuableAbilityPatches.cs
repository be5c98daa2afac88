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
    /// The keys are ignored while input is disabled, the game director is missing, or chat or a
    /// text field is taking typing. Each request checks the rest itself; the repair is only asked
    /// for when the relay says it can be done, because it reserves stamina before the host
    /// answers.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PhysGrabber), "Update")]
    private static void ReadHeldItemKeys(PhysGrabber __instance)
    {
        if (!__instance.isLocal) return;
        var role = Sender.manager?.LocalRole ?? RoleId.None;
        KeyCode key = role == RoleId.Engineer ? SynoRioPlugin.Settings.ChargeItemKey.Value : KeyCode.C;
        if (role is not (RoleId.Tank or RoleId.Gambler or RoleId.Engineer) || !Input.GetKeyDown(key)) return;
        var controller = PlayerController.instance;
        if (controller == null || controller.InputDisableTimer > 0f
            || GameDirector.instance == null || GameDirector.instance.DisableInput
            || (ChatManager.instance != null && ChatManager.instance.chatActive)
            || (MenuManager.instance != null && MenuManager.instance.textInputActive)) return;
        var relay = __instance.playerAvatar != null ? __instance.playerAvatar.GetComponent<RoleGameplayRelay>() : null;
        if (relay == null) return;
        PhysGrabObject held = __instance.grabbed ? __instance.grabbedPhysGrabObject : null;
        switch (role)
        {
            case RoleId.Tank:
                relay.RequestTankProtection(held);
                break;
            case RoleId.Gambler:
                relay.RequestGamblerValue();
                break;
            case RoleId.Engineer:
                if (relay.CanRepairHeldValuable) relay.TryRepair(held.GetComponent<ValuableObject>());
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
