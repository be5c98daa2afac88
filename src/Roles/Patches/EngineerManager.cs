using UnityEngine;

namespace SynoRio.Roles.Patches;

/// <summary>
/// The Engineer pays for a repair with maximum stamina. The cost is reserved when the repair is
/// asked for, then committed or refunded once the outcome is known. Committed stamina comes back
/// by EngineerStaminaRestoreAmount every EngineerStaminaRestoreIntervalSeconds. Only the local
/// player's copy is ever charged, and it acts on the local PlayerController.
/// </summary>
public class EngineerManager : MonoBehaviour
{
    // Maximum stamina held for the repair in flight, and the current stamina cut off with it.
    private int reserved;
    private float reservedCurrent;
    // Maximum stamina given up by finished repairs and not yet restored.
    private int sacrificed;
    private float restoreTimer;

    /// <summary>
    /// Fails when the maximum is below the cost. Current stamina above the lowered maximum is
    /// cut down to it.
    /// </summary>
    internal bool ReserveStamina(int amount)
    {
        PlayerController controller = PlayerController.instance;
        if (controller == null || controller.EnergyStart < amount) return false;
        controller.EnergyStart -= amount;
        reserved += amount;
        if (controller.EnergyCurrent > controller.EnergyStart)
        {
            reservedCurrent += controller.EnergyCurrent - controller.EnergyStart;
            controller.EnergyCurrent = controller.EnergyStart;
        }
        return true;
    }

    internal void CommitStamina()
    {
        sacrificed += reserved;
        reserved = 0;
        reservedCurrent = 0f;
    }

    /// <summary>
    /// Gives back both the maximum and the current stamina the reservation took.
    /// </summary>
    internal void RefundStamina()
    {
        PlayerController controller = PlayerController.instance;
        if (controller != null)
        {
            controller.EnergyStart += reserved;
            controller.EnergyCurrent += reservedCurrent;
        }
        reserved = 0;
        reservedCurrent = 0f;
    }

    private void Update()
    {
        // The interval counts from the first sacrifice and runs while anything is left to
        // restore. For example, 10 sacrificed with 5 every 15 s is back after 30 s.
        if (sacrificed <= 0)
        {
            restoreTimer = 0f;
            return;
        }
        PlayerController controller = PlayerController.instance;
        if (controller == null) return;
        restoreTimer += Time.deltaTime;
        int interval = LobbySettings.Read<int>(SynoRioPlugin.Settings.EngineerStaminaRestoreIntervalSeconds!);
        if (restoreTimer < interval) return;
        restoreTimer -= interval;
        int amount = Mathf.Min(sacrificed, LobbySettings.Read<int>(SynoRioPlugin.Settings.EngineerStaminaRestoreAmount!));
        controller.EnergyStart += amount;
        sacrificed -= amount;
    }
}
