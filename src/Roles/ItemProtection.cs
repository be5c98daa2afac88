using System.Collections.Generic;
using SynoRio.Roles.Patches;
using UnityEngine;

namespace SynoRio.Roles;

/// <summary>
/// The Tank's protection on a valuable. The relays keep their own slots; this component only
/// records which of them protect the item and shows the shell while any does. A protected item
/// does not break (ValuableAbilityPatches), but pits still destroy it.
/// </summary>
internal sealed class ItemProtection : MonoBehaviour
{
    private readonly HashSet<RoleGameplayRelay> tanks = new();
    private TankItemShellVisual? shell;

    internal bool HasTankProtection => tanks.Count > 0;

    /// <summary>
    /// Null, or an item that never had protection, counts as unprotected.
    /// </summary>
    internal static bool IsProtected(PhysGrabObject? item) =>
        item != null && item.TryGetComponent(out ItemProtection protection) && protection.HasTankProtection;

    /// <summary>
    /// The item is still in the level: not destroyed, not dead and active.
    /// </summary>
    internal static bool TankItemExists(PhysGrabObject? item) =>
        item != null && !item.dead && item.gameObject.activeInHierarchy;

    internal bool IsTankProtectedBy(RoleGameplayRelay relay) => tanks.Contains(relay);

    internal void ProtectForTank(RoleGameplayRelay relay)
    {
        if (tanks.Add(relay)) ShowShell();
    }

    internal void ClearTankProtection(RoleGameplayRelay relay)
    {
        if (tanks.Remove(relay)) ShowShell();
    }

    private void ShowShell()
    {
        // The shell is added with the first protection and then only switched on and off.
        if (shell == null)
            shell = GetComponent<TankItemShellVisual>() ?? gameObject.AddComponent<TankItemShellVisual>();
        shell.SetProtected(HasTankProtection);
    }
}
