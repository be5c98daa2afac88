/*
 * Lets a client that joins after the run has started pick a role before one is assigned. The
 * master client publishes a room property saying whether the run is in lobby, shop or level. A
 * joining non-master reads it in OnJoinedRoom to decide whether to wait for a choice. LateUpdate
 * keeps the picker open only while choosing is possible and stages the queued role during
 * intermission. It then hands the role to Sender for assignment once play begins.
 */
namespace SynoRio;

using Photon.Pun;
using Photon.Realtime;
using SynoRio.Roles;
using UnityEngine;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;

internal sealed class LateJoinRoles : MonoBehaviourPunCallbacks
{
    private const string RunStartedProperty = "SyvoLor.RunStarted";
    private MenuLib.MonoBehaviors.REPOPopupPage choicePage;
    private Scene choiceScene;
    private bool awaitingChoice;
    private int? queuedRole;
    private float nextPhasePublish;

    public override void OnJoinedRoom()
    {
        // Clears any picker, queued role and assignment left from a previous room before reading
        // the new room's state.
        Reset();
        // The master never waits. A missing or non-bool property also means no wait.
        awaitingChoice = !PhotonNetwork.IsMasterClient &&
            PhotonNetwork.CurrentRoom.CustomProperties.TryGetValue(RunStartedProperty, out object started) &&
            started is bool startedRun && startedRun;
    }

    public override void OnLeftRoom()
    {
        Reset();
    }

    private void Reset()
    {
        CloseChoicePage();
        awaitingChoice = false;
        queuedRole = null;
        nextPhasePublish = 0f;
        Sender.ResetAssignment();
    }

    private void LateUpdate()
    {
        RunManager run = RunManager.instance;
        if (run == null || run.levelCurrent == null)
        {
            return;
        }

        bool intermission = RoleGameplayRelay.InIntermission;
        bool phasePlay = RoleGameplayRelay.InPlay;
        bool started = SemiFunc.RunIsLobby() || SemiFunc.RunIsShop() || SemiFunc.RunIsLevel();
        PublishRunPhase(started);

        if (awaitingChoice)
        {
            // A scene change or a lost arrival state closes the picker. It reopens on a later
            // frame once CanChooseRole and the menu and chat checks pass again.
            if (choicePage != null && (choiceScene != SceneManager.GetActiveScene() || !Sender.ArrivalReady))
            {
                CloseChoicePage();
            }
            if (choicePage == null && CanChooseRole() && MenuManager.instance.currentMenuPage == null &&
                (ChatManager.instance == null || !ChatManager.instance.chatActive))
            {
                OpenChoicePage();
            }
            return;
        }

        CloseChoicePage();

        // While intermission and spawn readiness hold, the role is staged on the relay every frame
        // until play starts.
        if (queuedRole is int role && intermission && Sender.SpawnReady &&
            LobbySettings.Ready && Sender.TryGetSpawnedPlayer(out PlayerAvatar playerAvatar, out PlayerController _))
        {
            playerAvatar.GetComponent<RoleGameplayRelay>()?.StageIntermissionRole(role);
        }

        // queuedRole is cleared only when the Sender call reports success, so a failed attempt is
        // retried on the next frame.
        if (phasePlay && Sender.AssignRoleOncePerScene(queuedRole))
        {
            queuedRole = null;
        }
    }

    private void PublishRunPhase(bool started)
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient || Time.unscaledTime < nextPhasePublish)
        {
            return;
        }

        Room room = PhotonNetwork.CurrentRoom;
        // No write happens when the room already holds the same value. The quarter-second throttle
        // is set only when a write is actually sent.
        if (room.CustomProperties.TryGetValue(RunStartedProperty, out object value) &&
            Equals(value, started))
        {
            return;
        }

        nextPhasePublish = Time.unscaledTime + 0.25f;
        room.SetCustomProperties(new Hashtable { [RunStartedProperty] = started });
    }

    private static bool CanChooseRole()
    {
        return PhotonNetwork.InRoom && LobbySettings.Ready && Sender.ArrivalReady &&
            (RoleGameplayRelay.InPlay || RoleGameplayRelay.InIntermission) &&
            MenuManager.instance != null && !MenuManager.instance.textInputActive &&
            Sender.TryGetSpawnedPlayer(out PlayerAvatar _, out PlayerController _);
    }

    private void OpenChoicePage()
    {
        // With one choice or none there is nothing to pick, so a role is rolled at once.
        if (SynoRioPlugin.Settings.GetAvailableRoleChoices().Length <= 1)
        {
            UseChosenRole();
            return;
        }
        choiceScene = SceneManager.GetActiveScene();
        try
        {
            choicePage = new LobbyRolePicker(SynoRioPlugin.Settings)
                .CreateLateJoinPage(UseChosenRole, CanChooseRole);
        }
        catch (System.Exception exception)
        {
            SynoRioPlugin.Logger.LogError($"Could not open the late-join role picker: {exception}");
            UseChosenRole();
        }
    }

    private void UseChosenRole()
    {
        // The picker callback can fire after waiting has ended. This guard keeps the role from
        // being rolled twice.
        if (!awaitingChoice)
        {
            return;
        }
        queuedRole = Sender.manager.RollSelectedRole();
        awaitingChoice = false;
    }

    private void CloseChoicePage()
    {
        if (choicePage != null)
        {
            LobbyRolePicker.CloseLateJoinPage(choicePage);
        }
        choicePage = null;
    }
}
