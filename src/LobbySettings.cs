/*
 * Keeps lobby rule settings in step with the Photon room's master client, whose values are the
 * authority. A non-host client in a room requests a snapshot until a valid one arrives, reads
 * those values through Read, and gets defaults meanwhile. The host broadcasts whenever a lobby
 * rule changes, answers each request directly, and publishes again on becoming master. Values are
 * matched by position, so every player must hold and sort the same entries. The change callback
 * only runs from Update, wrapped against exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SynoRio;

internal sealed class LobbySettings : MonoBehaviourPunCallbacks, IOnEventCallback
{
    private const byte EventCode = 190;
    /// <summary>
    /// This tag is the first element of every payload, and events with any other first element are
    /// ignored.
    /// </summary>
    private const string Protocol = "SyvoLor.LobbySettings.1";
    private static LobbySettings instance;
    private ConfigEntryBase[] entries = Array.Empty<ConfigEntryBase>();
    private readonly Dictionary<ConfigEntryBase, int> indices = new();
    private ConfigFile config;
    private Action changed;
    private object[] hostValues;
    private int snapshotActor;
    private bool dirty;
    private bool refreshPending;
    private float nextRequest;

    internal static bool UsesHost => PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient;
    internal static bool Ready => !UsesHost || instance?.HasSnapshot == true;
    /// <summary>
    /// A snapshot counts only if it came from the current master.
    /// </summary>
    private bool HasSnapshot => hostValues != null
        && snapshotActor == PhotonNetwork.MasterClient?.ActorNumber;

    /// <summary>
    /// Returns the local value when this player is not a client in a room or the entry is not a
    /// synced rule. A client still waiting for a snapshot gets the entry's default rather than its
    /// own local value.
    /// </summary>
    internal static T Read<T>(ConfigEntry<T> entry)
    {
        if (!UsesHost || instance == null || !instance.indices.TryGetValue(entry, out var index))
        {
            return entry.Value;
        }
        return instance.HasSnapshot ? (T)instance.hostValues[index] : (T)entry.DefaultValue;
    }

    /// <summary>
    /// Sorting ordinally by section and then key gives each entry the same index on every player,
    /// which is what lets OnEvent match values by position. A duplicate entry makes Dictionary.Add
    /// throw.
    /// </summary>
    internal void Bind(ConfigFile file, IEnumerable<ConfigEntryBase> baseEntries, Action onChanged)
    {
        entries = baseEntries.Where(IsLobbyRule)
            .OrderBy(entry => entry.Definition.Section, StringComparer.Ordinal)
            .ThenBy(entry => entry.Definition.Key, StringComparer.Ordinal).ToArray();
        for (var index = 0; index < entries.Length; index++)
        {
            indices.Add(entries[index], index);
        }
        instance = this;
        changed = onChanged;
        config = file;
        config.SettingChanged += SettingChanged;
    }

    internal static bool IsLobbyRule(ConfigEntryBase entry)
    {
        var definition = entry.Definition;
        return entry.SettingType != typeof(KeyCode)
            && definition.Section != "Internal"
            && !(definition.Section switch
            {
                // The settings listed here stay local to each player and are
                // never taken from the host.
                "General" => definition.Key == "Language",
                "GUI" => definition.Key is "Show GUI when being assigned a role"
                    or "Ability HUD Font Size Percent",
                "Role" => definition.Key is "Your selected role" or "Place where mana is shown",
                _ => false,
            });
    }

    /// <summary>
    /// Only the host or a player outside a room marks a change. A client's local edits are not
    /// sent, and the host's values mask them.
    /// </summary>
    private void SettingChanged(object sender, SettingChangedEventArgs args)
    {
        if (!UsesHost && IsLobbyRule(args.ChangedSetting))
        {
            dirty = true;
        }
    }

    private void Update()
    {
        // Queued refreshes fire on the next Update, outside the Photon and config callbacks that
        // queued them.
        if (refreshPending)
        {
            refreshPending = false;
            InvokeChangedSafe();
        }
        if (dirty)
        {
            dirty = false;
            if (!UsesHost)
            {
                if (PhotonNetwork.InRoom)
                {
                    Publish();
                }
                QueueChanged();
            }
        }
        // A request is a payload holding only the tag, sent to the master client. The request
        // timer spaces repeats two seconds apart.
        if (UsesHost && !HasSnapshot && Time.unscaledTime >= nextRequest
            && PhotonNetwork.MasterClient != null)
        {
            nextRequest = Time.unscaledTime + 2f;
            PhotonNetwork.RaiseEvent(EventCode, new object[] { Protocol },
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient },
                SendOptions.SendReliable);
        }
    }

    /// <summary>
    /// Recipient 0 broadcasts to all other players, while a positive actor number sends only to
    /// that player, as when answering a request. The payload is the tag, the values in entry order,
    /// then the upgrade snapshot.
    /// </summary>
    private void Publish(int recipient = 0)
    {
        var values = entries.Select(entry => entry.BoxedValue).ToArray();
        var options = recipient > 0
            ? new RaiseEventOptions { TargetActors = new[] { recipient } }
            : new RaiseEventOptions { Receivers = ReceiverGroup.Others };
        PhotonNetwork.RaiseEvent(EventCode,
            new object[] { Protocol, values, RoleUpgradeSettings.Snapshot() },
            options, SendOptions.SendReliable);
    }

    public void OnEvent(EventData message)
    {
        if (!PhotonNetwork.InRoom || message.Code != EventCode || message.CustomData is not object[] payload
            || payload.Length == 0 || !Equals(payload[0], Protocol))
        {
            return;
        }
        if (PhotonNetwork.IsMasterClient)
        {
            // A payload holding only the protocol is a snapshot request.
            if (payload.Length == 1 && message.Sender > 0
                && PhotonNetwork.CurrentRoom.Players.ContainsKey(message.Sender))
            {
                Publish(message.Sender);
            }
            return;
        }
        // Accepts only a three-element payload from the current master whose value count matches
        // the local entries and whose upgrade snapshot validates.
        if (message.Sender != PhotonNetwork.MasterClient?.ActorNumber || payload.Length != 3
            || payload[1] is not object[] values || payload[2] is not float[] upgradeSnapshot
            || values.Length != entries.Length
            || !RoleUpgradeSettings.ValidateSnapshot(upgradeSnapshot))
        {
            return;
        }
        // Each value must be non-null, of exactly the entry's type, finite if it is a float, and
        // within the entry's acceptable values. One bad value rejects the whole snapshot and keeps
        // the previous one.
        for (var index = 0; index < entries.Length; index++)
        {
            var entry = entries[index];
            if (values[index] == null || values[index].GetType() != entry.SettingType
                || values[index] is float floating
                && (float.IsNaN(floating) || float.IsInfinity(floating))
                || entry.Description.AcceptableValues?.IsValid(values[index]) == false)
            {
                return;
            }
        }
        hostValues = values;
        snapshotActor = message.Sender;
        // The rule values are stored before the upgrade snapshot is applied, so a failure there is
        // only logged and the change is still queued.
        try
        {
            RoleUpgradeSettings.ReceiveSnapshot(upgradeSnapshot);
        }
        catch (Exception error)
        {
            SynoRioPlugin.Logger.LogWarning($"Lobby upgrade snapshot apply failed: {error.Message}");
        }
        QueueChanged();
    }

    private void QueueChanged() => refreshPending = true;

    private void InvokeChangedSafe()
    {
        try
        {
            changed?.Invoke();
        }
        catch (Exception error)
        {
            SynoRioPlugin.Logger.LogWarning($"Lobby settings refresh skipped: {error.Message}");
        }
    }
    public override void OnJoinedRoom() => Reset();
    public override void OnLeftRoom() => Reset();
    /// <summary>
    /// The old snapshot is dropped. The new master broadcasts at once, and clients request again on
    /// their next Update because Reset zeroes the request timer.
    /// </summary>
    public override void OnMasterClientSwitched(Player newMasterClient)
    {
        Reset();
        if (PhotonNetwork.IsMasterClient)
        {
            Publish();
        }
    }
    private void Reset()
    {
        hostValues = null;
        snapshotActor = 0;
        nextRequest = 0f;
        try
        {
            RoleUpgradeSettings.ResetSnapshot();
        }
        catch (Exception error)
        {
            SynoRioPlugin.Logger.LogWarning($"Lobby upgrade snapshot reset failed: {error.Message}");
        }
        QueueChanged();
    }

    /// <summary>
    /// Clears the static instance only if it is this one, so a newer instance stays bound.
    /// </summary>
    private void OnDestroy()
    {
        if (config != null)
        {
            config.SettingChanged -= SettingChanged;
        }
        if (instance == this)
        {
            instance = null;
        }
    }
}
