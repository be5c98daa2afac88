/*
 * Keeps a two-sense scout ability in step between the player who owns an avatar and the host, and
 * the host decides every outcome. The owner advertises its protocol through Photon player
 * properties, asks the host to confirm its scout role, and sends numbered use requests. The host
 * checks the round token and its own state, activates the sense, and broadcasts cooldown state;
 * clients accept that state only from the master client with a matching token. A treasure use
 * reveals nearby valuables and cosmetics and shares their view IDs, while an active predator use
 * drives the red enemy dots that ScoutEnemyMap draws on the map. The host also recounts remaining
 * loot twice a second and broadcasts the count and value.
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using SynoRio.Roles;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Player = Photon.Realtime.Player;

#endregion

namespace SynoRio;

/// <summary>
/// Reads a PlayerAvatar and a PhotonView from the same object in Awake. RPCs go through that view,
/// so they reach this avatar's relay on the other clients.
/// </summary>
public sealed class ScoutSenseRelay : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Player custom property keys. HasMod requires the protocol key to equal ProtocolVersion
    /// exactly, and HasFrameSupport also needs the frame key to equal 1.
    /// </summary>
    private const string ProtocolKey = "SyvoLor.ScoutProtocol", FrameSupportKey = "SyvoLor.ScoutFrames";
    private const int ProtocolVersion = 3;
    /// <summary>
    /// Seconds a predator use stays active, passed to TryActivate by UseOnHost.
    /// </summary>
    internal const float PredatorDuration = 60f;
    /// <summary>
    /// Per-sense state, indexed by casting ScoutSense to int. ResetRound replaces both entries with
    /// fresh objects rather than clearing them.
    /// </summary>
    private readonly ScoutSenseState[] states = [new(), new()];
    /// <summary>
    /// Request number awaiting the host's acknowledgement for each sense, with 0 meaning none.
    /// pendingAt records when it was set so IsPending can let it lapse.
    /// </summary>
    private readonly int[] pending = new int[2];
    private readonly double[] pendingAt = new double[2];

    private PlayerAvatar avatar;
    private PhotonView view;
    /// <summary>
    /// Empty until the host creates a token or a client receives one in DortedorScoutRoleStateRPC.
    /// While empty, Ready is false.
    /// </summary>
    private string roundToken = string.Empty;
    /// <summary>
    /// Scout flag decided by the host. On clients it changes only through DortedorScoutRoleStateRPC
    /// or ResetRound.
    /// </summary>
    private bool authorityScout;
    /// <summary>
    /// Role last sent to the host. Null makes Update resend it, as after a host switch or a round
    /// reset.
    /// </summary>
    private bool? announcedRole;
    /// <summary>
    /// Incremented for each request so the host's acknowledgement can be matched against pending.
    /// The first request gets 1, and UseOnHost rejects non-positive numbers.
    /// </summary>
    private int requestNumber;
    /// <summary>
    /// Earliest time SyncLocalRole may be retried from Update, set one second after the last call.
    /// </summary>
    private double nextSync;
    private double nextUpgradeCheck;
    /// <summary>
    /// Loot totals as last computed by the host or received from it. lootSummarySet stays false
    /// until the first value arrives, and nextLootSync throttles the host's recount.
    /// </summary>
    private int lootCount;
    private int lootValue;
    private bool lootSummarySet;
    private double nextLootSync;

    /// <summary>
    /// Host-side part of a treasure use. Cosmetics that are unavailable, being extracted, in a cart
    /// or farther than radius from the avatar are skipped. Offline the objects themselves are kept;
    /// online each view ID goes into RevealedViews, and only IDs not seen before are broadcast.
    /// </summary>
    private void RevealNearbyCosmetics(float radius)
    {
        var director = RoundDirector.instance;
        if (director == null || director.cosmeticWorldObjects.Count == 0)
        {
            return;
        }

        var scan = ScoutCosmeticScan.GetOrAdd(director);
        var newViews = new List<int>();
        foreach (var cosmetic in director.cosmeticWorldObjects)
        {
            if (!ScoutCosmeticScan.IsAvailable(cosmetic) || cosmetic.inExtraction
                                                         || (cosmetic.physGrabObject.impactDetector != null
                                                             && cosmetic.physGrabObject.impactDetector.inCart)
                                                         || Vector3.Distance(cosmetic.transform.position, avatar.transform.position)
                                                         > radius)
            {
                continue;
            }

            if (!Multiplayer)
            {
                scan.OfflineReveals.Add(cosmetic);
                continue;
            }

            if (cosmetic.TryGetComponent<PhotonView>(out var cosmeticView) && cosmeticView.ViewID > 0
                                                                           && scan.RevealedViews.Add(cosmeticView.ViewID))
            {
                newViews.Add(cosmeticView.ViewID);
            }
        }

        // RevealedViews already holds these IDs on the host, so the host skips itself in the loop
        // below.
        if (newViews.Count == 0 || PhotonNetwork.CurrentRoom == null)
        {
            return;
        }

        var ids = newViews.ToArray();
        // Each recipient must pass HasMod, so players without the matching protocol version
        // receive nothing.
        foreach (var remote in PhotonNetwork.CurrentRoom.Players.Values)
        {
            if (remote != PhotonNetwork.LocalPlayer && HasMod(remote))
            {
                Send(nameof(DortedorScoutCosmeticsRPC), remote, roundToken, ids);
            }
        }
    }

    /// <summary>
    /// Resends the whole set of revealed cosmetic IDs to one player, for late joiners and for a
    /// remote scout after its role is confirmed. It does nothing when no scan exists yet or nothing
    /// has been revealed.
    /// </summary>
    private void SendCosmeticDiscoveries(Player player)
    {
        var scan = ScoutCosmeticScan.Current;
        if (scan == null || scan.RevealedViews.Count == 0)
        {
            return;
        }

        Send(nameof(DortedorScoutCosmeticsRPC), player, roundToken, scan.RevealedViews.ToArray());
    }

    /// <summary>
    /// Filters a valuable in range: it needs a live grab object that was never grabbed, must not be
    /// in a cart, and must not sit in an extraction point. A valuable that passes is marked
    /// discovered locally; offline the object is stored, and online its view ID is collected for
    /// PublishValuableDiscoveries.
    /// </summary>
    private void RevealValuable(ValuableObject? valuable, ScoutCosmeticScan scan, List<int> newViews)
    {
        var physGrabObject = valuable.physGrabObject;
        if (physGrabObject == null || physGrabObject.dead || !physGrabObject.hasNeverBeenGrabbed
            || scan.WasGrabbed(physGrabObject) || physGrabObject.impactDetector != null
            && physGrabObject.impactDetector.inCart || valuable.roomVolumeCheck != null
            && valuable.roomVolumeCheck.inExtractionPoint)
        {
            return;
        }

        if (!valuable!.discovered)
        {
            valuable.Discover(ValuableDiscoverGraphic.State.Normal);
        }

        if (!Multiplayer)
        {
            scan.OfflineValuables.Add(valuable);
            return;
        }

        if (valuable.TryGetComponent<PhotonView>(out var valuableView) && valuableView.ViewID > 0)
        {
            newViews.Add(valuableView.ViewID);
        }
    }

    /// <summary>
    /// The host hands the collected valuable IDs to the scout. If the host owns the avatar, the IDs
    /// go straight into the scan; otherwise they are sent to the owning player, provided that
    /// player advertises frame support.
    /// </summary>
    private void PublishValuableDiscoveries(ScoutCosmeticScan scan, List<int> newViews)
    {
        if (newViews.Count == 0 || !Multiplayer)
        {
            return;
        }

        var ids = newViews.ToArray();
        if (Owner)
        {
            scan.AddValuableViews(ids);
        }
        else if (view.Owner is { } owner && HasFrameSupport(owner))
        {
            Send(nameof(DortedorScoutValuablesRPC), owner, roundToken, ids);
        }
    }

    /// <summary>
    /// Receiving side for the owner of a scout avatar. The IDs are kept only if this client owns
    /// the view, the host granted the role, the local class is still scout, and the token matches
    /// the current round.
    /// </summary>
    [PunRPC]
    public void DortedorScoutValuablesRPC(string token, int[] ids, PhotonMessageInfo info)
    {
        var director = RoundDirector.instance;
        if (!Owner || !authorityScout || !ClassManager.isScout || !IsHostSender(info) || string.IsNullOrEmpty(token)
            || token != roundToken || director == null || ids == null || ids.Length == 0)
        {
            return;
        }

        ScoutCosmeticScan.GetOrAdd(director).AddValuableViews(ids);
    }

    /// <summary>
    /// Handled by any client, since the host sends cosmetic reveals to every player with the mod. A
    /// token from another round is dropped.
    /// </summary>
    [PunRPC]
    public void DortedorScoutCosmeticsRPC(string token, int[] ids, PhotonMessageInfo info)
    {
        var director = RoundDirector.instance;
        if (!IsHostSender(info) || string.IsNullOrEmpty(token) || token != roundToken || director == null
            || ids == null || ids.Length == 0)
        {
            return;
        }

        ScoutCosmeticScan.GetOrAdd(director).AddCosmeticViews(ids);
    }

    /// <summary>
    /// Offline, Host and Owner are both true, so one process plays both sides and the RPC paths are
    /// skipped.
    /// </summary>
    private static bool Multiplayer => SemiFunc.IsMultiplayer() && PhotonNetwork.InRoom;
    private static bool Host => !Multiplayer || PhotonNetwork.IsMasterClient;
    private bool Owner => !Multiplayer || view.IsMine;
    /// <summary>
    /// Online time uses PhotonNetwork.Time, so an ActivatedAt set on the host compares against the
    /// same clock on every client.
    /// </summary>
    public static double Now => !Multiplayer ? Time.time : PhotonNetwork.Time;
    /// <summary>
    /// Becomes true only after a round token has arrived, the host has granted the role, and the
    /// host runs the same protocol.
    /// </summary>
    public bool Ready => !string.IsNullOrEmpty(roundToken) && authorityScout && HostHasMod;
    internal float EffectiveCooldown => GetState(ScoutSense.Treasure).EffectiveCooldown;
    internal bool PredatorActive => Ready && GetState(ScoutSense.Predator).ActiveRemaining(Now) > 0d;
    private static bool HostHasMod => !Multiplayer || HasMod(PhotonNetwork.MasterClient);

    /// <summary>
    /// Returns true when the observer's own predator sense is active, or, online, when any other
    /// player's is. One active scout therefore makes the markers show for other observers as well.
    /// </summary>
    internal static bool ShouldShowPredatorMarkers(PlayerAvatar? observer)
    {
        if (observer == null)
        {
            return false;
        }

        if (observer.GetComponent<ScoutSenseRelay>()?.PredatorActive == true)
        {
            return true;
        }

        if (!Multiplayer || GameDirector.instance == null)
        {
            return false;
        }

        return SemiFunc.PlayerGetAll().Any(player =>
            player != null && player != observer
                           && player.GetComponent<ScoutSenseRelay>()?.PredatorActive == true);
    }

    /// <summary>
    /// A missing property, a non-int value or any other version all count as no mod.
    /// </summary>
    private static bool HasMod(Player player)
    {
        return player != null && player.CustomProperties.TryGetValue(ProtocolKey, out var value) &&
               value is int number && number == ProtocolVersion;
    }

    private static bool HasFrameSupport(Player player)
    {
        return HasMod(player) && player.CustomProperties.TryGetValue(FrameSupportKey, out var value) &&
               value is int number && number == 1;
    }

    /// <summary>
    /// Gate shared by requests, host activation and loot counts. The avatar must be alive and
    /// enabled with health above zero, and the run must be in a generated level that is neither the
    /// shop nor a menu.
    /// </summary>
    public static bool CanUse(PlayerAvatar player)
    {
        return player != null
               && !player.deadSet
               && !player.isDisabled
               && player.playerHealth != null
               && player.playerHealth.health > 0
               && RunManager.instance != null && !RunManager.instance.restarting
               && SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop() && !SemiFunc.MenuLevel()
               && LevelGenerator.Instance != null && LevelGenerator.Instance.Generated;
    }

    /// <summary>
    /// The host generates the first round token here. Clients start with an empty token and are not
    /// Ready until the host's role state arrives.
    /// </summary>
    private void Awake()
    {
        avatar = GetComponent<PlayerAvatar>();
        view = GetComponent<PhotonView>();
        if (Host)
        {
            roundToken = Guid.NewGuid().ToString("N");
        }

        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    /// <summary>
    /// The owner side runs first. It re-announces, then resyncs the role when the local class
    /// changed, or, at most once a second, while the token is missing or a local scout is not yet
    /// granted. Everything after the Host check runs only on the host.
    /// </summary>
    private void Update()
    {
        if (Owner)
        {
            Announce();
            if (announcedRole != ClassManager.isScout || (string.IsNullOrEmpty(roundToken) ||
                                                          ClassManager.isScout && !authorityScout) && Now >= nextSync)
            {
                SyncLocalRole();
            }
        }

        if (!Host)
        {
            return;
        }

        // Upgrade levels and lobby cooldowns are polled every half second; state is broadcast only
        // when something changed.
        if (Now >= nextUpgradeCheck)
        {
            nextUpgradeCheck = Now + .5d;
            RefreshUpgrade();
        }

        // A running predator sense is cut short once the scout loses the role or fails CanUse, for
        // example on death. EndActive's result decides whether the new state is broadcast.
        var predator = GetState(ScoutSense.Predator);
        if (predator.ActiveRemaining(Now) > 0d && (!authorityScout || !CanUse(avatar)) && predator.EndActive(Now))
        {
            SendState(ScoutSense.Predator);
        }

        RefreshLootSummary();
    }

    /// <summary>
    /// Sets the properties only while the local player does not already show frame support, so once
    /// they are in place, repeated calls from Update send nothing.
    /// </summary>
    private static void Announce()
    {
        if (Multiplayer && !HasFrameSupport(PhotonNetwork.LocalPlayer))
        {
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable
            {
                [ProtocolKey] = ProtocolVersion, [FrameSupportKey] = 1
            });
        }
    }

    /// <summary>
    /// Valuable discoveries are cleared when the player is not a scout, and nextSync is pushed,
    /// both before the HostHasMod check. As a result, a host without the mod is polled at most once
    /// a second. The role is then set directly on the host or requested from the master client.
    /// </summary>
    public void SyncLocalRole()
    {
        if (!Owner)
        {
            return;
        }

        if (!ClassManager.isScout)
        {
            ScoutCosmeticScan.Current?.ClearValuableDiscoveries();
        }

        Announce();
        nextSync = Now + 1d;
        if (!HostHasMod)
        {
            return;
        }

        announcedRole = ClassManager.isScout;
        if (Host)
        {
            SetHostRole(ClassManager.isScout);
        }
        else
        {
            view.RPC(nameof(DortedorScoutRoleRequestRPC), RpcTarget.MasterClient, ClassManager.isScout);
        }
    }

    /// <summary>
    /// The host accepts a role change only from the player that owns this avatar's view; requests
    /// from any other sender are ignored.
    /// </summary>
    [PunRPC]
    public void DortedorScoutRoleRequestRPC(bool scout, PhotonMessageInfo info)
    {
        if (Host && IsOwnerSender(info))
        {
            SetHostRole(scout);
        }
    }

    private bool IsOwnerSender(PhotonMessageInfo info)
    {
        return !Multiplayer || info.Sender != null && info.Sender == view.Owner;
    }

    private static bool IsHostSender(PhotonMessageInfo info)
    {
        return !Multiplayer || info.Sender != null && info.Sender == PhotonNetwork.MasterClient;
    }

    /// <summary>
    /// Host-side grant. A scout request from an avatar that fails CanUse is dropped without a
    /// reply, while giving up the role is applied at once; a grant also needs the lobby's
    /// EnableScout setting. The role, both states and a forced loot summary are then broadcast, and
    /// a remote owner with the mod also receives the cosmetic reveals made so far.
    /// </summary>
    private void SetHostRole(bool scout)
    {
        if (scout && !CanUse(avatar))
        {
            return;
        }

        authorityScout = scout && LobbySettings.Read(SynoRioPlugin.Settings.EnableScout);
        if (!authorityScout)
        {
            GetState(ScoutSense.Predator).EndActive(Now);
        }

        SendRole();
        RefreshUpgrade(false);
        SendState(ScoutSense.Treasure);
        SendState(ScoutSense.Predator);
        RefreshLootSummary(true);
        if (Multiplayer && !Owner && view.Owner is { } owner && HasMod(owner))
        {
            SendCosmeticDiscoveries(owner);
        }
    }

    /// <summary>
    /// A null target broadcasts to all players, this client included, through Send.
    /// </summary>
    private void SendRole(Player target = null)
    {
        if (Multiplayer)
        {
            Send(nameof(DortedorScoutRoleStateRPC), target, roundToken, authorityScout);
        }
    }

    /// <summary>
    /// A token that differs from the local one means the host started a new round, so local state
    /// is reset before the token is adopted. This is how clients first get a token after loading.
    /// </summary>
    [PunRPC]
    public void DortedorScoutRoleStateRPC(string token, bool scout, PhotonMessageInfo info)
    {
        if (!IsHostSender(info))
        {
            return;
        }

        if (roundToken != token)
        {
            ResetRound();
            roundToken = token;
        }

        authorityScout = scout;
    }

    public ScoutSenseState GetState(ScoutSense sense)
    {
        return states[(int)sense];
    }

    /// <summary>
    /// A pending request lapses after three seconds without acknowledgement, so a lost reply blocks
    /// the sense for at most that long.
    /// </summary>
    public bool IsPending(ScoutSense sense)
    {
        return pending[(int)sense] != 0 && Now - pendingAt[(int)sense] < 3d;
    }

    /// <summary>
    /// Owner-side entry point. If the role is not yet confirmed, it triggers a role sync instead of
    /// a use. Local checks reject a sense that is still pending, cooling down or active, and the
    /// host repeats its own checks in UseOnHost.
    /// </summary>
    public void Request(ScoutSense sense)
    {
        if (!Owner || !ClassManager.isScout || !CanUse(avatar) || !ValidSense((int)sense))
        {
            return;
        }

        if (!Ready)
        {
            SyncLocalRole();
            return;
        }

        var state = GetState(sense);
        if (IsPending(sense) || state.Remaining(Now) > 0d || state.ActiveRemaining(Now) > 0d)
        {
            return;
        }

        // Example: the first request gets 1. When DortedorScoutStateRPC returns with
        // acknowledgedRequest 1, pending for that sense goes back to 0.
        var request = ++requestNumber;
        pending[(int)sense] = request;
        pendingAt[(int)sense] = Now;
        if (Host)
        {
            UseOnHost((int)sense, request, roundToken);
        }
        else
        {
            view.RPC(nameof(DortedorScoutUseRequestRPC), RpcTarget.MasterClient, (int)sense, request, roundToken);
        }
    }

    [PunRPC]
    public void DortedorScoutUseRequestRPC(int sense, int request, string token, PhotonMessageInfo info)
    {
        if (Host && IsOwnerSender(info))
        {
            UseOnHost(sense, request, token);
        }
    }

    private static bool ValidSense(int sense)
    {
        return sense >= 0 && sense < 2;
    }

    /// <summary>
    /// Treasure and predator read separate lobby cooldown settings.
    /// </summary>
    private static float BaseCooldown(ScoutSense sense)
    {
        return sense == ScoutSense.Treasure ? LobbySettings.Read(SynoRioPlugin.Settings.ScoutSensorCooldownSeconds) : LobbySettings.Read(SynoRioPlugin.Settings.ScoutAbilityCooldownSeconds);
    }

    /// <summary>
    /// Host-side activation. A stale token, an out-of-range sense or a non-positive request number
    /// is ignored without a reply. Otherwise the state is sent back with the request number even
    /// when activation fails, so the owner's pending entry clears and its cooldown matches the
    /// host's.
    /// </summary>
    private void UseOnHost(int sense, int request, string token)
    {
        if (token != roundToken || !ValidSense(sense) || request <= 0)
        {
            return;
        }

        RefreshUpgrade();
        var state = states[sense];
        // Only the predator sense gets an active duration; the treasure sense acts at once.
        var predatorDuration = sense == (int)ScoutSense.Predator ? PredatorDuration : 0f;
        var ok = authorityScout && LobbySettings.Read(SynoRioPlugin.Settings.EnableScout)
                                && CanUse(avatar) && state.TryActivate(
                                    request, Now, BaseCooldown((ScoutSense)sense), state.UpgradeLevel,
                                    predatorDuration);
        SendState((ScoutSense)sense, request);
        if (!ok)
        {
            return;
        }

        // A predator use does nothing more here than play its cue; its effect comes from the
        // active window read by PredatorActive.
        var treasure = sense == (int)ScoutSense.Treasure;
        if (treasure)
        {
            RevealTreasure();
        }

        RoleGameplayRelay.PlayCueOnHost(avatar, treasure ? RoleCue.ScoutSensor : RoleCue.ScoutPredator);
    }

    public void RefreshUpgrade()
    {
        RefreshUpgrade(true);
    }

    /// <summary>
    /// Host only. Reads the ScoutCooldownReduction level, gain and maximum for this avatar and
    /// applies them, with the current base cooldown, to both senses; each setter reports whether it
    /// changed anything. SetHostRole passes false because it sends both states itself right
    /// afterwards.
    /// </summary>
    private void RefreshUpgrade(bool sendState)
    {
        if (!Host || avatar == null)
        {
            return;
        }

        var level = RoleUpgradeSettings.Level(avatar, "ScoutCooldownReduction");
        var secondsPerLevel = RoleUpgradeSettings.Gain("ScoutCooldownReduction");
        var maximum = RoleUpgradeSettings.Maximum("ScoutCooldownReduction");
        for (var i = 0; i < states.Length; i++)
        {
            var state = states[i];
            var upgradeChanged = state.SetUpgrade(level, secondsPerLevel, maximum);
            var baseChanged = state.SetBaseCooldown(BaseCooldown((ScoutSense)i));
            // Both setters have already run before this check, so neither update is skipped by
            // short-circuiting.
            if (sendState && (baseChanged || upgradeChanged)) {
                SendState((ScoutSense)i);
            }
        }
    }

    /// <summary>
    /// Offline there is no round trip, so the pending entry is cleared here directly. Online the
    /// full state goes to one player, or to everyone when there is no target.
    /// </summary>
    private void SendState(ScoutSense sense, int acknowledgedRequest = 0, Player target = null)
    {
        var state = GetState(sense);
        if (!Multiplayer)
        {
            pending[(int)sense] = 0;
            return;
        }

        Send(nameof(DortedorScoutStateRPC), target, roundToken, (int)sense, state.Used, state.ActivatedAt,
            state.BaseCooldown, state.UpgradeLevel, state.ActiveDuration, acknowledgedRequest,
            state.SecondsPerLevel, state.MaximumLevel);
    }

    /// <summary>
    /// Clients take state only from the master client and for the current round. Pending clears
    /// once the host has answered this request or a later one.
    /// </summary>
    [PunRPC]
    public void DortedorScoutStateRPC(string token, int sense, bool used, double activatedAt, float baseCooldown,
        int level, float duration, int acknowledgedRequest, float secondsPerLevel, int maximumLevel, PhotonMessageInfo info)
    {
        if (!IsHostSender(info) || token != roundToken || !ValidSense(sense))
        {
            return;
        }

        states[sense].Apply(used, activatedAt, baseCooldown, level, duration, secondsPerLevel, maximumLevel);
        states[sense].Acknowledge(acknowledgedRequest);
        if (acknowledgedRequest >= pending[sense])
        {
            pending[sense] = 0;
        }
    }

    /// <summary>
    /// Scans every ValuableObject in the scene and keeps those within the lobby radius of the
    /// avatar. It publishes the new IDs to the scout, then reveals cosmetics within the same
    /// radius.
    /// </summary>
    private void RevealTreasure()
    {
        var radius = LobbySettings.Read(SynoRioPlugin.Settings.ScoutTreasureRadius);
        var director = RoundDirector.instance;
        if (director == null)
        {
            return;
        }

        var scan = ScoutCosmeticScan.GetOrAdd(director);
        var newViews = new List<int>();
        foreach (var valuable in FindObjectsOfType<ValuableObject>())
        if (valuable != null && !(Vector3.Distance(
                      valuable.transform.position,
                      avatar.transform.position) > radius))
            {
                RevealValuable(valuable, scan, newViews);
            }

        PublishValuableDiscoveries(scan, newViews);
        RevealNearbyCosmetics(radius);
    }

    /// <summary>
    /// An enemy counts as living when its parent is spawned with an active enable object, the enemy
    /// object is active, and, if it has health, that health is not dead. Anything else yields null.
    /// </summary>
    internal static Enemy? LivingEnemy(EnemyParent? parent)
    {
        if (parent == null || !parent.Spawned || parent.EnableObject == null ||
            !parent.EnableObject.activeInHierarchy)
        {
            return null;
        }

        var enemy = parent.Enemy;
        return enemy == null || !enemy.gameObject.activeInHierarchy || enemy.HasHealth && enemy.Health != null &&
            enemy.Health.dead
            ? null
            : enemy;
    }

    /// <summary>
    /// A null target means RpcTarget.All, which also runs the method on this client.
    /// </summary>
    private void Send(string method, Player target, params object[] args)
    {
        if (target != null)
        {
            view.RPC(method, target, args);
        }
        else
        {
            view.RPC(method, RpcTarget.All, args);
        }
    }

    /// <summary>
    /// The host sends one mod-running player the full picture for this avatar: role, both states
    /// and loot summary, plus the cosmetic reveals when the host owns the avatar.
    /// </summary>
    private void SendSnapshot(Player player)
    {
        if (!Host || !HasMod(player))
        {
            return;
        }

        SendRole(player);
        SendState(ScoutSense.Treasure, 0, player);
        SendState(ScoutSense.Predator, 0, player);
        SendLootSummary(player);
        if (Owner)
        {
            SendCosmeticDiscoveries(player);
        }
    }

    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        SendSnapshot(newPlayer);
    }

    /// <summary>
    /// Announce sets both keys together, so this fires when a player first advertises the protocol,
    /// and the snapshot goes out once HasMod can pass for them.
    /// </summary>
    public override void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps)
    {
        if (changedProps.ContainsKey(ProtocolKey) || changedProps.ContainsKey(FrameSupportKey))
        {
            SendSnapshot(targetPlayer);
        }
    }

    /// <summary>
    /// Runs on every client. Clearing announcedRole makes the owner resend its role to the new host
    /// on its next Update. The loot flags are cleared so the new host recounts and resends, and the
    /// new host rebroadcasts the role and states it holds; the round token is kept.
    /// </summary>
    public override void OnMasterClientSwitched(Player newMasterClient)
    {
        announcedRole = null;
        lootSummarySet = false;
        nextLootSync = 0d;
        if (!Host)
        {
            return;
        }

        SendRole();
        SendState(ScoutSense.Treasure);
        SendState(ScoutSense.Predator);
    }

    /// <summary>
    /// Additive loads keep the round. A full load wipes state; the host then draws a fresh token,
    /// while clients stay without one until DortedorScoutRoleStateRPC delivers it.
    /// </summary>
    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (mode == LoadSceneMode.Additive)
        {
            return;
        }

        ResetRound();
        if (Host)
        {
            roundToken = Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// Returns every per-round field to its start state, including an empty token, which makes
    /// Ready false.
    /// </summary>
    private void ResetRound()
    {
        states[0] = new ScoutSenseState();
        states[1] = new ScoutSenseState();
        pending[0] = pending[1] = 0;
        roundToken = string.Empty;
        authorityScout = false;
        announcedRole = null;
        lootSummarySet = false;
        nextLootSync = 0d;
    }

    /// <summary>
    /// Removes the sceneLoaded subscription added in Awake.
    /// </summary>
    private void OnDestroy()
    {
        SceneManager.sceneLoaded -= OnSceneLoaded;
    }

    /// <summary>
    /// The out values are filled even when false is returned, so callers must check the result.
    /// </summary>
    internal bool TryGetLootSummary(out int count, out int value)
    {
        count = lootCount;
        value = lootValue;
        return lootSummarySet && Ready && CanUse(avatar);
    }

    /// <summary>
    /// Host recount, at most every half second unless forced. Each valuable that is active, has its
    /// value set, is not dead and has a finite value adds its floored value, with negatives
    /// counting as zero. Example: 120.7 and -5 give count 2 and value 120. The total is summed as a
    /// double and capped at int.MaxValue, and an unchanged result is not resent unless forced.
    /// </summary>
    private void RefreshLootSummary(bool force = false)
    {
        if (!Host || !authorityScout || !CanUse(avatar) || !force && Now < nextLootSync)
        {
            return;
        }

        nextLootSync = Now + .5d;
        var count = 0;
        var total = 0d;
        foreach (var valuable in FindObjectsOfType<ValuableObject>())
        if (valuable != null && valuable.gameObject.activeInHierarchy && valuable.dollarValueSet
                     && !(valuable.physGrabObject != null && valuable.physGrabObject.dead)
                     && !float.IsNaN(valuable.dollarValueCurrent)
                     && !float.IsInfinity(valuable.dollarValueCurrent))
            {
                count++;
                total += Math.Max(0d, Math.Floor(valuable.dollarValueCurrent));
            }

        var value = (int)Math.Min(int.MaxValue, total);
        if (!force && lootSummarySet && count == lootCount && value == lootValue)
        {
            return;
        }

        lootCount = count;
        lootValue = value;
        lootSummarySet = true;
        SendLootSummary();
    }

    /// <summary>
    /// Nothing is sent before the first count, so a late joiner gets no loot summary until one
    /// exists.
    /// </summary>
    private void SendLootSummary(Player? recipient = null)
    {
        if (Multiplayer && Host && lootSummarySet)
        {
            Send(nameof(DortedorScoutLootStateRPC), recipient, roundToken, lootCount, lootValue);
        }
    }

    /// <summary>
    /// Negative counts or values are rejected, along with messages from other senders or other
    /// rounds.
    /// </summary>
    [PunRPC]
    public void DortedorScoutLootStateRPC(string token, int count, int value, PhotonMessageInfo info)
    {
        if (!IsHostSender(info) || token != roundToken || count < 0 || value < 0)
        {
            return;
        }

        lootCount = count;
        lootValue = value;
        lootSummarySet = true;
    }
}

/// <summary>
/// Each frame, while the map is active, the game is in play and the local avatar should see
/// predator markers, keeps one red dot per living spawned enemy on the map overlay. Whenever any of
/// those conditions fails, every dot is removed.
/// </summary>
internal sealed class ScoutEnemyMap : MonoBehaviour
{
    /// <summary>
    /// Holds one marker per enemy parent. removed is a reusable buffer, because the dictionary
    /// cannot be changed while it is being enumerated.
    /// </summary>
    private readonly Dictionary<EnemyParent, MapCustom> markers = new();
    private readonly List<EnemyParent> removed = new();
    /// <summary>
    /// The map the markers were made for; a different Map instance clears them all.
    /// </summary>
    private Map? registeredMap;
    /// <summary>
    /// Created on first use and shared by all markers; it is destroyed, with its texture, in
    /// OnDestroy.
    /// </summary>
    private Sprite? dot;

    private void LateUpdate()
    {
        var map = Map.Instance;
        var director = EnemyDirector.instance;
        if (map == null || !map.Active || map.OverLayerParent == null || director == null
            || !RoleGameplayRelay.InPlay || !ScoutSenseRelay.ShouldShowPredatorMarkers(PlayerAvatar.instance))
        {
            Clear();
            return;
        }

        if (registeredMap != map)
        {
            Clear();
            registeredMap = map;
        }

        // Markers whose component or map entity is gone, or whose enemy is no longer living, are
        // collected first and removed afterwards.
        foreach (var marker in markers)
        if (marker.Value == null || marker.Value.mapCustomEntity == null ||
            ScoutSenseRelay.LivingEnemy(marker.Key) == null)
        {
            removed.Add(marker.Key);
        }

        foreach (var parent in removed)
        {
            DestroyMarker(markers[parent]);
            markers.Remove(parent);
        }

        removed.Clear();
        foreach (var parent in director.enemiesSpawned)
        {
            var enemy = ScoutSenseRelay.LivingEnemy(parent);
            if (enemy == null || markers.ContainsKey(parent))
            {
                continue;
            }

            // The marker is parented to the enemy's center transform when one exists, so the dot
            // follows the enemy. autoAdd is off, so Add runs only after the sprite and color are
            // set.
            var object_ = new GameObject("SyvoLor_PredatorSense");
            object_.transform.SetParent(enemy.CenterTransform == null ? enemy.transform : enemy.CenterTransform,
                false);
            var marker = object_.AddComponent<MapCustom>();
            marker.autoAdd = false;
            marker.sprite = dot ?? (dot = CreateDot());
            marker.color = Color.red;
            marker.Add();
            // If Add produced no map entity, the object is destroyed and the enemy is tried again
            // on the next frame.
            if (marker.mapCustomEntity != null)
            {
                marker.mapCustomEntity.spriteRenderer.sortingOrder = 100;
                markers.Add(parent, marker);
            }
            else
            {
                Destroy(object_);
            }
        }
    }

    /// <summary>
    /// Draws a white disc on a 40 by 40 texture. Alpha is 20 minus the distance from a pixel's
    /// center to the texture center, clamped to 0..1, which gives a soft one-pixel edge; for
    /// example, pixel (0,19) is about 19.5 away and gets alpha of about 0.5. At 600 pixels per
    /// unit, the sprite is about 0.067 units across.
    /// </summary>
    private static Sprite CreateDot()
    {
        var texture = new Texture2D(40, 40, TextureFormat.RGBA32, false) { name = "SyvoLor Predator Dot" };
        var center = new Vector2(20f, 20f);
        for (var y = 0; y < 40; y++)
        {
            for (var x = 0; x < 40; x++)
            {
                var distance = Vector2.Distance(new Vector2(x + .5f, y + .5f), center);
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(20f - distance)));
            }
        }

        // makeNoLongerReadable is true, so the pixels are uploaded and the CPU copy is released;
        // no further SetPixel calls follow.
        texture.Apply(false, true);
        return Sprite.Create(texture, new Rect(0f, 0f, 40f, 40f), new Vector2(.5f, .5f), 600f);
    }

    /// <summary>
    /// The entity's object and the marker's own object are destroyed separately.
    /// </summary>
    private static void DestroyMarker(MapCustom? marker)
    {
        if (marker == null)
        {
            return;
        }

        if (marker.mapCustomEntity != null)
        {
            Destroy(marker.mapCustomEntity.gameObject);
        }

        Destroy(marker.gameObject);
    }

    /// <summary>
    /// Also forgets the registered map, so the next valid frame starts afresh.
    /// </summary>
    private void Clear()
    {
        foreach (var marker in markers.Values)
        {
            DestroyMarker(marker);
        }

        markers.Clear();
        registeredMap = null;
    }

    /// <summary>
    /// Removes every dot when the component is disabled, so none linger while LateUpdate is not
    /// running.
    /// </summary>
    private void OnDisable()
    {
        Clear();
    }

    private void OnDestroy()
    {
        if (dot == null)
        {
            return;
        }

        Destroy(dot.texture);
        Destroy(dot);
    }
}
