/*
 * Defines the fixed list of role ids and publishes the local player's choice as a Photon player
 * property. LobbyRoleNetwork reads the selection from an optional resolver, falling back to the
 * bound config entry. It writes the property when the setting changes, on joining a room with
 * force, and at most once a second from Update. Non-forced writes are skipped when the property
 * already holds the value.
 */
namespace SynoRio;

using System;
using BepInEx.Configuration;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

internal static class LobbyRoleChoice
{
    internal static readonly string[] Names =
    {
        "Random", "Runner", "Tank", "Gambler", "Strongman", string.Empty, "Athletic",
        "Mage", "Reaper", "Scout", "Regular", "Engineer", "Magnet"
    };

    /// <summary>
    /// Null or empty input is rejected; otherwise the match is exact and case-sensitive.
    /// </summary>
    internal static bool IsKnown(string choice)
    {
        return !string.IsNullOrEmpty(choice) && Array.IndexOf(Names, choice) >= 0;
    }
}

internal sealed class LobbyRoleNetwork : MonoBehaviourPunCallbacks
{
    internal const string PropertyKey = "SyvoLor.RoleChoice";
    private ConfigEntry<string> savedRole;
    private Func<string> selectedRole;
    private float nextCheck;

    /// <summary>
    /// Unhooks the previously bound entry first, so rebinding never leaves two change handlers. The
    /// resolver may be null.
    /// </summary>
    internal void Bind(ConfigEntry<string> role, Func<string> resolveSelection = null)
    {
        if (savedRole != null)
        {
            savedRole.SettingChanged -= SelectionChanged;
        }
        savedRole = role;
        selectedRole = resolveSelection;
        savedRole.SettingChanged += SelectionChanged;
        Publish();
    }

    private void SelectionChanged(object sender, EventArgs args)
    {
        Publish();
    }

    private void Publish(bool force = false)
    {
        Player local = PhotonNetwork.LocalPlayer;
        // The resolver wins; if it is absent or returns null, the saved config value is used.
        string value = selectedRole?.Invoke() ?? savedRole?.Value;
        if (local == null || !LobbyRoleChoice.IsKnown(value))
        {
            return;
        }

        if (!force && TryGetRole(local, out string current) && current == value)
        {
            return;
        }

        local.SetCustomProperties(new Hashtable { [PropertyKey] = value });
    }

    internal static bool TryGetRole(Player player, out string choice)
    {
        choice = string.Empty;
        // Missing, non-string or unknown property values all return false and leave choice empty.
        if (player == null || !player.CustomProperties.TryGetValue(PropertyKey, out object value) ||
            !(value is string text) || !LobbyRoleChoice.IsKnown(text))
        {
            return false;
        }
        choice = text;
        return true;
    }

    public override void OnJoinedRoom()
    {
        Publish(true);
    }

    private void Update()
    {
        if (UnityEngine.Time.unscaledTime < nextCheck)
        {
            return;
        }

        // The next check time is set before publishing, so a publish that does nothing still waits
        // a full second.
        nextCheck = UnityEngine.Time.unscaledTime + 1f;
        Publish();
    }

    private void OnDestroy()
    {
        if (savedRole != null)
        {
            savedRole.SettingChanged -= SelectionChanged;
        }
    }
}
