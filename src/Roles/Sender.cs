/*
 * Decides when the local player gets a role and makes sure it happens once per scene and avatar.
 * AssignRoleOncePerScene checks lobby, game-state and spawn readiness, then records the active
 * scene and avatar and asks the shared ClassManager to assign. AssignedInCurrentScene compares
 * against that record, and ResetAssignment wipes the record together with the local role.
 */
using System;
using SynoRio.ModManager;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace SynoRio.Roles;

internal static class Sender
{
    /// <summary>
    /// Shared role manager; RoleItemOutline reads LocalRole from it.
    /// </summary>
    public static ClassManager manager = new ClassManager();
    private static Scene? lastAssignmentScene;
    private static PlayerAvatar lastAssignmentAvatar;

    /// <summary>
    /// True only while both the active scene and the current PlayerAvatar instance match the last
    /// assignment, so a new scene or a new avatar object allows another assignment.
    /// </summary>
    internal static bool AssignedInCurrentScene
    {
        get
        {
            var activeScene = SceneManager.GetActiveScene();
            return lastAssignmentScene.HasValue
                && lastAssignmentScene.Value == activeScene
                && lastAssignmentAvatar != null
                && lastAssignmentAvatar == PlayerAvatar.instance;
        }
    }

    /// <summary>
    /// Main game state with no loading screen showing.
    /// </summary>
    internal static bool SpawnReady
        => GameDirector.instance != null
            && GameDirector.instance.currentState == GameDirector.gameState.Main
            && (LoadingUI.instance == null || !LoadingUI.instance.gameObject.activeInHierarchy);

    /// <summary>
    /// Spawn-ready, and the moon UI, if present, is in its normal state with no object shown.
    /// </summary>
    internal static bool ArrivalReady
        => SpawnReady
            && (MoonUI.instance == null
                || (MoonUI.instance.state == MoonUI.State.Normal
                    && (MoonUI.instance.objectActive == null
                        || !MoonUI.instance.objectActive.activeInHierarchy)));

    internal static void ResetAssignment()
    {
        lastAssignmentScene = null;
        lastAssignmentAvatar = null;
        manager.ResetLocalRole();
    }

    internal static bool TryGetSpawnedPlayer(out PlayerAvatar avatar,
        out PlayerController controller)
    {
        avatar = PlayerAvatar.instance;
        controller = PlayerController.instance;
        // In multiplayer, the avatar must also be the locally owned networked view, with a valid
        // view ID and a Steam ID matching the controller's.
        return avatar != null
            && controller != null
            && controller.playerAvatarScript == avatar
            && avatar.spawned
            && avatar.physGrabber != null
            && avatar.playerHealth != null
            && (!SemiFunc.IsMultiplayer()
                || (PhotonNetwork.InRoom
                    && avatar.isLocal
                    && avatar.photonView != null
                    && avatar.photonView.IsMine
                    && avatar.photonView.ViewID > 0
                    && !string.IsNullOrEmpty(avatar.steamID)
                    && avatar.steamID == controller.playerSteamID));
    }

    internal static bool AssignRoleOncePerScene(int? selectedRole = null)
    {
        // Any unmet condition returns false without recording anything, so callers can simply try
        // again later.
        if (AssignedInCurrentScene || !LobbySettings.Ready
            || !RoleGameplayRelay.InPlay
            || !SpawnReady
            || SynoRioPlugin.GUIinstance == null
            || StatsManager.instance == null
            || (SemiFunc.IsMultiplayer() && PunManager.instance == null)
            || !TryGetSpawnedPlayer(out var avatar, out var controller)
            || !RoleGameplayRelay.Alive(avatar))
            return false;

        // The scene and avatar are recorded before assigning, so an assignment that throws is
        // logged and still counts; the method returns true and is not retried in this scene.
        var activeScene = SceneManager.GetActiveScene();
        lastAssignmentScene = activeScene;
        lastAssignmentAvatar = avatar;
        try
        {
            manager.assignRoleFromConfig(controller, selectedRole);
        }
        catch (Exception exception)
        {
            SynoRioPlugin.Logger.LogError(
                $"Could not assign a role for scene '{activeScene.name}': {exception}");
        }
        return true;
    }
}
