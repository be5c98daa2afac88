using HarmonyLib;
using Unity.VisualScripting;
using UnityEngine;

namespace SynoRio.Roles.Patches;

/// <summary>
/// Gives every player avatar its role components, drives the local player's role input and passives
/// each frame, and handles death and revive for the roles that act on them.
/// </summary>
[HarmonyPatch]
internal static class PlayerAvatarPatch
{
    /// <summary>
    /// Seconds the local Tank has been alive in play since its last passive heal.
    /// </summary>
    private static float tankRegenElapsed;

    /// <summary>
    /// The components carry RPCs, so every client adds them to every avatar, local or remote. They
    /// are added in Awake so they exist before anything looks them up or an RPC reaches them.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAvatar), "Awake")]
    private static void AddRoleComponents(PlayerAvatar __instance)
    {
        // Each component is added only when absent, so a repeated Awake never leaves duplicates.
        if (__instance.GetComponent<RoleGameplayRelay>() == null)
        {
            __instance.AddComponent<RoleGameplayRelay>();
        }
        if (__instance.GetComponent<ReaperManager>() == null)
        {
            __instance.AddComponent<ReaperManager>();
        }
        if (__instance.GetComponent<ScoutSenseRelay>() == null)
        {
            __instance.AddComponent<ScoutSenseRelay>();
        }
        if (__instance.GetComponent<MageGodzilla>() == null)
        {
            __instance.AddComponent<MageGodzilla>();
        }
        if (__instance.GetComponent<EngineerManager>() == null)
        {
            __instance.AddComponent<EngineerManager>();
        }
    }

    /// <summary>
    /// Runs after the local player's PlayerController.Update. Scout keys are read by ScoutMarker,
    /// the Mage's spells by guiManager and MageGodzilla, and the held-valuable keys by
    /// ValuableAbilityPatches.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.Update))]
    private static void UpdateLocalPlayer(PlayerController __instance)
    {
        PlayerAvatar player = PlayerAvatar.instance;
        if (__instance != PlayerController.instance || player == null)
        {
            return;
        }
        RoleGameplayRelay relay = player.GetComponent<RoleGameplayRelay>();
        if (relay == null)
        {
            return;
        }
        // Role keys are read as the Scout's are, with no chat or text field taking typing, and, as
        // for the Magnet's shot, not while the window is unfocused, a menu page is open or the map
        // is up.
        bool input = SemiFunc.NoTextInputsActive() && !RoleGameplayRelay.ShotBlockedByMenu();
        RoleId role = Sender.manager.LocalRole;
        switch (role)
        {
            // Runner, Athlete and Strongman read their own keys with their own input checks; the
            // Runner's call also applies its stats.
            case RoleId.Runner:
                RunnerPatches.UpdateLocalPlayer(__instance);
                break;
            case RoleId.Athlete:
                AthletePatches.UpdateLocalPlayer(__instance);
                break;
            case RoleId.Strongman:
                StrongmanPatches.UpdateLocalPlayer(__instance);
                break;
            case RoleId.Tank:
                // Called every frame, so releasing F, or dying, stops the shield.
                relay.UpdateTankShield(input && Input.GetKey(KeyCode.F), Time.deltaTime);
                break;
            case RoleId.Gambler:
                if (input && Input.GetKeyDown(KeyCode.F))
                {
                    relay.RequestGamblerRoll();
                }
                break;
            case RoleId.Reaper:
                UpdateReaperInput(player, input);
                break;
            case RoleId.Magnet:
                // Called every frame, so a pull stops once input is no longer allowed.
                relay.UpdateMagnetInput(input && RoleGameplayRelay.Alive(player));
                break;
        }

        // The Magnet's stats hold while the role is in play and are undone otherwise.
        if (role == RoleId.Magnet && RoleGameplayRelay.InPlay && player.physGrabber != null)
        {
            MagnetStats.Apply(__instance, player.physGrabber);
        }
        else
        {
            MagnetStats.Clear(__instance);
        }

        UpdateTankRegen(player);
    }

    /// <summary>
    /// Alive: C revives the ally whose head is held, F summons gnomes. Dead: F heals allies near the
    /// head, V revives the Reaper itself. ReaperManager checks souls and the rest.
    /// </summary>
    private static void UpdateReaperInput(PlayerAvatar player, bool input)
    {
        ReaperManager reaper = player.GetComponent<ReaperManager>();
        if (reaper == null || !input)
        {
            return;
        }
        if (player.deadSet)
        {
            if (Input.GetKeyDown(KeyCode.F))
            {
                reaper.RequestDeathSkill(false);
            }
            if (Input.GetKeyDown(KeyCode.V))
            {
                reaper.RequestDeathSkill(true);
            }
            return;
        }
        if (Input.GetKeyDown(KeyCode.C))
        {
            reaper.RequestHarvestRevive();
        }
        if (Input.GetKeyDown(KeyCode.F))
        {
            reaper.RequestGnomeSummon();
        }
    }

    /// <summary>
    /// The local Tank heals itself by the passive amount once per interval, capped at the missing
    /// health. The count starts over whenever the Tank is not alive in play.
    /// </summary>
    private static void UpdateTankRegen(PlayerAvatar player)
    {
        if (RoleGameplayRelay.ForRole(player, RoleId.Tank) == null)
        {
            tankRegenElapsed = 0f;
            return;
        }
        tankRegenElapsed += Time.deltaTime;
        if (tankRegenElapsed < LobbySettings.Read<int>(SynoRioPlugin.Settings.TankPassiveRegenIntervalSeconds))
        {
            return;
        }
        tankRegenElapsed = 0f;
        PlayerHealth health = player.playerHealth;
        int missing = health.maxHealth - health.health;
        int amount = LobbySettings.Read<int>(SynoRioPlugin.Settings.TankPassiveRegenAmount);
        if (missing > 0 && amount > 0)
        {
            health.Heal(Mathf.Min(missing, amount), true);
        }
    }

    /// <summary>
    /// The death reaches every client through this RPC; the host then spends a Gambler's extra life
    /// on the dead avatar. TryUseGamblerLife checks the host, the role, the lives and the death head.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeathRPC))]
    private static void UseGamblerLife(PlayerAvatar __instance)
    {
        RoleGameplayRelay relay = __instance.GetComponent<RoleGameplayRelay>();
        if (relay != null)
        {
            relay.TryUseGamblerLife();
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ReviveRPC))]
    private static void CaptureDeath(PlayerAvatar __instance, out bool __state)
    {
        __state = __instance.deadSet;
    }

    /// <summary>
    /// When the local player comes back from death and the lobby says so, the assignment is
    /// re-armed: the role is reset and LateJoinRoles assigns a new one on a later frame.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.ReviveRPC))]
    private static void AssignRoleAfterRevive(PlayerAvatar __instance, bool __state)
    {
        if (!__state || __instance.deadSet || __instance.isDisabled || !__instance.isLocal
            || __instance != PlayerAvatar.instance || !SynoRioPlugin.Settings.AfterDeathNewRole)
        {
            return;
        }
        Sender.ResetAssignment();
    }
}
