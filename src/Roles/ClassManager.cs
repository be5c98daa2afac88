using Photon.Pun;
using SynoRio.Roles.Patches;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles;

/// <summary>
/// The local player's role: which one it is, the base stats it brings and the overlay text that
/// describes it. One instance lives in Sender.manager.
/// </summary>
internal sealed class ClassManager
{
    private static readonly System.Random random = new System.Random();

    /// <summary>
    /// Kept after a level ends, so the shop still knows the last assigned role. Only
    /// ResetLocalRole clears it.
    /// </summary>
    internal RoleId LocalRole { get; private set; }

    internal static bool isTank => Sender.manager?.LocalRole == RoleId.Tank;
    internal static bool isScout => Sender.manager?.LocalRole == RoleId.Scout;

    // What this class changed on the player, so the change can be taken back. Only the controller
    // and avatar of the scene they were applied in are touched again.
    private PlayerController? statsController;
    private PlayerAvatar? statsAvatar;
    private Scene statsScene;
    private float speedFactor = 1f, staminaFactor = 1f, rechargeFactor = 1f;
    private float staminaBonus, jumpBonus, strengthBonus;
    private int healthBonus;

    internal static string DescribeRole(int roleId, SynoRioConfig config) => RoleDescriptions.Describe(roleId, config);

    /// <summary>
    /// The saved choice's id; Random and a disabled saved role roll an enabled one. -1 when no
    /// role is enabled.
    /// </summary>
    internal int RollSelectedRole() => SynoRioPlugin.Settings.GetSelectedRoleId(random);

    internal void assignRoleFromConfig(PlayerController controller, int? selectedRole)
    {
        SynoRioConfig settings = SynoRioPlugin.Settings;
        // A role picked earlier (late join) is kept while it is still enabled; otherwise the saved
        // choice decides. -1 means no role is enabled, which leaves the player without one.
        int roleId = selectedRole is int selected
            ? settings.ResolveEnabledRoleIdOrRandom(selected, random)
            : settings.GetSelectedRoleId(random);
        RoleId role = roleId > 0 ? (RoleId)roleId : RoleId.None;
        PlayerAvatar avatar = controller.playerAvatarScript;

        // A role given again in the same scene first takes back the stats of the one before.
        ClearStats(controller);
        LocalRole = role;
        avatar.GetComponent<RoleGameplayRelay>()?.SyncLocalRole();
        avatar.GetComponent<ReaperManager>()?.SetLocalRole(role == RoleId.Reaper);
        guiManager.isMage = role == RoleId.Mage;
        if (guiManager.isMage)
        {
            // A Mage starts each level with a full pool at the current regeneration level.
            guiManager.aviableMana = LobbySettings.Read(settings.MageMaxMana!);
            SynoRioPlugin.Update_ManaRegeneration();
        }
        ApplyStats(role, controller, avatar);

        RefreshRoleText();
        guiManager? gui = SynoRioPlugin.GUIinstance;
        if (gui != null)
        {
            gui.shown = settings.ShowGUIAtStart!.Value;
            gui.UpdateManaDisplay();
        }
        SynoRioPlugin.Logger.LogInfo($"Assigned role {role}.");
    }

    internal void ResetLocalRole()
    {
        PlayerController controller = PlayerController.instance;
        if (controller != null)
        {
            ClearStats(controller);
        }
        LocalRole = RoleId.None;
        guiManager.isMage = false;
        PlayerAvatar avatar = PlayerAvatar.instance;
        if (avatar != null)
        {
            avatar.GetComponent<RoleGameplayRelay>()?.SyncLocalRole();
            avatar.GetComponent<ReaperManager>()?.SetLocalRole(false);
        }
        RefreshRoleText();
        SynoRioPlugin.GUIinstance?.UpdateManaDisplay();
    }

    /// <summary>
    /// Writes the role's name and description, in the current language and with the current
    /// settings, into the overlay. No role leaves the overlay empty.
    /// </summary>
    internal void RefreshRoleText()
    {
        guiManager? gui = SynoRioPlugin.GUIinstance;
        if (gui == null)
        {
            return;
        }
        if (LocalRole == RoleId.None)
        {
            gui.text = "";
            return;
        }
        SynoRioConfig settings = SynoRioPlugin.Settings;
        int id = (int)LocalRole;
        gui.text = "<b>" + settings.RoleDisplayName(id) + "</b>\n\n" +
            RoleInfoFormatting.Format(DescribeRole(id, settings));
        if (ColorUtility.TryParseHtmlString(RoleInfoFormatting.RoleColor(id), out Color roleColor))
        {
            gui.color = roleColor;
        }
    }

    private void ApplyStats(RoleId role, PlayerController controller, PlayerAvatar avatar)
    {
        SynoRioConfig settings = SynoRioPlugin.Settings;
        statsController = controller;
        statsAvatar = avatar;
        statsScene = SceneManager.GetActiveScene();
        switch (role)
        {
            case RoleId.Tank:
                ScaleHealth(avatar, LobbySettings.Read(settings.TankHealthMultiplier!));
                speedFactor = LobbySettings.Read(settings.TankSpeedMultiplier!);
                break;
            case RoleId.Strongman:
                ChangeStrength(avatar, avatar.physGrabber.grabStrength * LobbySettings.Read(settings.StrongmanStrengthMultiplier!)
                    + LobbySettings.Read(settings.StrongmanStrengthBonus!));
                staminaBonus = LobbySettings.Read(settings.StrongmanStaminaBonus!);
                jumpBonus = LobbySettings.Read(settings.StrongmanJumpForceBonus!);
                break;
            case RoleId.Athlete:
                ChangeStrength(avatar, avatar.physGrabber.grabStrength * LobbySettings.Read(settings.AthleticStrengthMultiplier!));
                staminaBonus = LobbySettings.Read(settings.AthleticStaminaBonus!);
                jumpBonus = LobbySettings.Read(settings.AthleticJumpForceBonus!);
                break;
            case RoleId.Scout:
                staminaFactor = LobbySettings.Read(settings.ScoutStaminaMultiplier!);
                rechargeFactor = LobbySettings.Read(settings.ScoutSprintRechargeMultiplier!);
                break;
            case RoleId.Reaper:
                ScaleHealth(avatar, LobbySettings.Read(settings.ReaperHealthMultiplier!));
                break;
            case RoleId.Mage:
                PlayerHealth health = avatar.playerHealth;
                float percent = RoleTuning.MageHealthPercent.Value;
                int maximum = RoleHealthMath.MageMaximum(health.maxHealth, percent);
                ChangeHealth(avatar, maximum, RoleHealthMath.MageCurrent(health.health, maximum, percent));
                MageStaminaPatches.ApplyStats(controller);
                break;
        }
        ScaleController(controller, speedFactor, staminaFactor, rechargeFactor, staminaBonus, jumpBonus);
    }

    /// <summary>
    /// Takes back every stat a role gave: the Runner's, Mage's and Magnet's own trackers, then
    /// what ApplyStats changed. Stats from an earlier scene belong to objects that no longer
    /// carry them, so they are only forgotten.
    /// </summary>
    private void ClearStats(PlayerController controller)
    {
        RunnerPatches.ClearStats(controller);
        MageStaminaPatches.ClearStats(controller);
        MagnetStats.Clear(controller);
        if (statsController != null && statsController == controller && statsScene == SceneManager.GetActiveScene())
        {
            // No role gives one stat both a factor and a bonus, so dividing and subtracting in
            // one step is the exact inverse.
            ScaleController(statsController, 1f / speedFactor, 1f / staminaFactor, 1f / rechargeFactor,
                -staminaBonus, -jumpBonus);
            if (statsAvatar != null)
            {
                if (healthBonus != 0)
                {
                    PlayerHealth health = statsAvatar.playerHealth;
                    int maximum = Mathf.Max(1, health.maxHealth - healthBonus);
                    SendHealth(statsAvatar, maximum,
                        RoleHealthMath.RescaleCurrentHealth(health.health, health.maxHealth, maximum));
                }
                if (strengthBonus != 0f)
                {
                    SendStrength(statsAvatar, statsAvatar.physGrabber.grabStrength - strengthBonus);
                }
            }
        }
        statsController = null;
        statsAvatar = null;
        speedFactor = staminaFactor = rechargeFactor = 1f;
        staminaBonus = jumpBonus = strengthBonus = 0f;
        healthBonus = 0;
    }

    private static void ScaleController(PlayerController controller, float speed, float stamina, float recharge,
        float staminaAdded, float jumpAdded)
    {
        // Speeds and their original copies keep the same ratio, as the Runner's and Magnet's do.
        controller.CrouchSpeed *= speed; controller.MoveSpeed *= speed; controller.SprintSpeed *= speed;
        controller.playerOriginalCrouchSpeed *= speed; controller.playerOriginalMoveSpeed *= speed;
        controller.playerOriginalSprintSpeed *= speed;
        // Maximum and current stamina change together; current never leaves 0..maximum.
        controller.EnergyStart = controller.EnergyStart * stamina + staminaAdded;
        controller.EnergyCurrent = Mathf.Clamp(controller.EnergyCurrent * stamina + staminaAdded, 0f, controller.EnergyStart);
        controller.sprintRechargeAmount *= recharge;
        controller.JumpForce += jumpAdded;
    }

    /// <summary>
    /// For example, 100 of 100 at ×2 gives 200 of 200, and 30 of 60 at ×1.5 gives 45 of 90.
    /// </summary>
    private void ScaleHealth(PlayerAvatar avatar, float multiplier)
    {
        PlayerHealth health = avatar.playerHealth;
        int maximum = Mathf.Max(1, Mathf.RoundToInt(health.maxHealth * multiplier));
        ChangeHealth(avatar, maximum, RoleHealthMath.RescaleCurrentHealth(health.health, health.maxHealth, maximum));
    }

    private void ChangeHealth(PlayerAvatar avatar, int maximum, int current)
    {
        // Only the change of the maximum is kept, so health upgrades bought meanwhile survive the
        // undo.
        healthBonus += maximum - avatar.playerHealth.maxHealth;
        SendHealth(avatar, maximum, current);
    }

    private void ChangeStrength(PlayerAvatar avatar, float strength)
    {
        strengthBonus += strength - avatar.physGrabber.grabStrength;
        SendStrength(avatar, strength);
    }

    /// <summary>
    /// Every client keeps the same health for this player, so in multiplayer it goes to all of
    /// them through PunManager's HealthManager. Offline the RPC method runs here directly.
    /// </summary>
    private static void SendHealth(PlayerAvatar avatar, int maximum, int current)
    {
        HealthManager manager = PunManager.instance.GetComponent<HealthManager>();
        if (SemiFunc.IsMultiplayer())
        {
            manager.photonView.RPC(nameof(HealthManager.setHealthRPC), RpcTarget.All, avatar.steamID, maximum, current);
        }
        else
        {
            manager.setHealthRPC(avatar.steamID, maximum, current);
        }
    }

    /// <summary>
    /// Grab strength is the base without Regular and Gambler bonuses; StrengthManager adds those
    /// back on every client.
    /// </summary>
    private static void SendStrength(PlayerAvatar avatar, float strength)
    {
        StrengthManager manager = PunManager.instance.GetComponent<StrengthManager>();
        if (SemiFunc.IsMultiplayer())
        {
            manager.photonView.RPC(nameof(StrengthManager.setStrengthRPC), RpcTarget.All, avatar.steamID, strength);
        }
        else
        {
            manager.setStrengthRPC(avatar.steamID, strength);
        }
    }
}
