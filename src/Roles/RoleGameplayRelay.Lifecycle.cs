/*
 * Tracks each player's role through a revisioned request and confirm exchange, and owns the frame
 * and network lifecycle for every role's state. The local owner sends its wanted role with a
 * revision; the host applies it in SetHostRole only if the revision is newer. The host then tears
 * down the other roles' state, broadcasts the result and brings a requester up to date with every
 * relay's state. Clients accept role broadcasts only from the master client. EnsureScene runs at
 * most entry points and wipes all role state when the active scene changes. Update, FixedUpdate
 * and LateUpdate fan out to each role's tick methods.
 */
using SynoRio.Roles.Patches;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles;

internal sealed partial class RoleGameplayRelay : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Play means a generated level that is neither the shop nor restarting.
    /// </summary>
    internal static bool InPlay=>RunManager.instance!=null&&!RunManager.instance.restarting&&
        LevelGenerator.Instance!=null&&LevelGenerator.Instance.Generated&&SemiFunc.RunIsLevel()&&!SemiFunc.RunIsShop();

    internal static bool InIntermission=>RunManager.instance!=null&&!RunManager.instance.restarting&&
        (SemiFunc.RunIsShop()||SemiFunc.RunIsLobby());

    private static bool Host=>SemiFunc.IsMasterClientOrSingleplayer();

    private static bool Networked=>SemiFunc.IsMultiplayer()&&PhotonNetwork.InRoom;

    internal static bool Alive(PlayerAvatar? player)=>player!=null&&!player.deadSet&&!player.isDisabled&&
        player.playerHealth!=null&&player.playerHealth.health>0;

    private void Awake()
    {
        avatar=GetComponent<PlayerAvatar>();
        scene=SceneManager.GetActiveScene();
    }

    internal static RoleGameplayRelay? ForRole(PlayerAvatar? player, RoleId expected)
    {
        if (!InPlay || !Alive(player)) return null;
        RoleGameplayRelay? relay = player!.GetComponent<RoleGameplayRelay>();
        if (relay == null) return null;
        relay.EnsureScene();
        // A non-host's own role field can lag behind the host, so its local choice decides for the
        // local player.
        if (!Host && player == PlayerAvatar.instance)
            return Sender.manager.LocalRole == expected ? relay : null;
        // The host also requires the role to still be enabled in settings.
        if (relay.role != expected || Host && !SynoRioPlugin.Settings.IsRoleEnabled((int)expected)) return null;
        return relay;
    }

    internal static bool HasAssignedRole(PlayerAvatar? player, RoleId expected)
    {
        // A local player whose local choice differs is refused even if relay.role matches, and so
        // is a relay still holding an earlier scene.
        if (player == null || !InPlay || player.isLocal && Sender.manager.LocalRole != expected) return false;
        RoleGameplayRelay? relay = player.GetComponent<RoleGameplayRelay>();
        return relay != null && relay.scene == SceneManager.GetActiveScene() && relay.role == expected;
    }

    internal void StageIntermissionRole(int roleId)
    {
        EnsureScene();
        // Ids of 0 or below are ignored; the same id is skipped only once the local role is
        // initialized.
        if (roleId <= 0 || (int)intermissionRole == roleId && localRoleInitialized) return;
        intermissionRole = (RoleId)roleId;
        SyncLocalRole();
    }

    internal void SyncLocalRole()
    {
        EnsureScene();
        // localRoleInitialized is set before the isLocal test, so Update keeps calling
        // SyncLocalRole for the local instance.
        if (avatar != PlayerAvatar.instance) return;
        localRoleInitialized = true;
        if (!avatar.isLocal) return;
        bool intermission=InIntermission&&intermissionRole!=RoleId.None;
        // A staged role is sent during intermission, the local choice during play, and None
        // otherwise.
        RoleId requested=intermission?intermissionRole:InPlay ? Sender.manager.LocalRole : RoleId.None;
        // Nothing is sent once the current role has been sent and the host has confirmed that
        // revision.
        if (localRoleSent && requested == sentRole && receivedRevision == sentRevision) return;
        if (SemiFunc.IsMultiplayer() && (!Networked || photonView.ViewID <= 0 || !photonView.IsMine)) return;

        // A changed role bumps sentRevision so the host's strict `revision <= receivedRevision`
        // test accepts it. An unconfirmed, unchanged role is resent with the same revision at most
        // every 0.5 unscaled seconds. Example: revision 3 is confirmed, the role changes, and 4 is
        // sent and resent until the host holds 4.
        bool changed = !localRoleSent || requested != sentRole;
        if (!changed && Time.unscaledTime < nextRoleSync) return;
        if (changed)
        {
            sentRole = requested;
            localRoleSent = true;
            sentRevision++;
        }
        nextRoleSync = Time.unscaledTime + 0.5f;

        // Offline, or when this client is the host, the role is applied directly with no RPC.
        if (!Networked || Host)
            SetHostRole(requested, sentRevision, null, intermission);
        else
            photonView.RPC(intermission ? nameof(DortedorIntermissionRoleRequestRPC) : "DortedorRoleRequestRPC",
                RpcTarget.MasterClient, (int)requested, sentRevision);
    }

    [PunRPC]
    public void DortedorRoleRequestRPC(int roleId, int revision, PhotonMessageInfo info)
    {
        if (Host && IsOwner(info)) SetHostRole((RoleId)roleId, revision, info.Sender);
    }

    [PunRPC]
    public void DortedorIntermissionRoleRequestRPC(int roleId, int revision, PhotonMessageInfo info)
    {
        if (Host && IsOwner(info)) SetHostRole((RoleId)roleId, revision, info.Sender,true);
    }

    private void SetHostRole(RoleId requested, int revision, Player? requester,bool staged=false)
    {
        EnsureScene();
        // Stale or repeated revisions and undefined role ids are dropped without side effects.
        if (revision <= receivedRevision || !System.Enum.IsDefined(typeof(RoleId), requested)) return;
        bool available=staged?InIntermission:InPlay;
        // A real role outside its phase is refused without using up the revision; None always
        // passes, and a disabled role or unavailable phase stores 0.
        if(requested != RoleId.None && !available) return;
        receivedRevision = revision;
        role = (RoleId)(available && SynoRioPlugin.Settings.IsRoleEnabled((int)requested) ? (int)requested : 0);
        RememberShopRole();
        // Each role the player no longer holds has its state torn down here and below.
        if (role != RoleId.Tank) ResetTankShield(true);
        if(role!=RoleId.Gambler)ClearGamblerRoll();
        if(role!=RoleId.Athlete)StopSecondWind();
        if(role!=RoleId.Mage)
        {
            ResetMageHealing(true);
            ResetMageShouts(false);
        }
        if (role != RoleId.Strongman) DropAllCargo();
        if (role != RoleId.Magnet)ResetMagnet();

        if(!Networked) return;
        photonView.RPC("SyvoLortateRPC", RpcTarget.Others, (int)role, revision);
        if (role==RoleId.Gambler)SendGamblerLivesState(null);
        // A requester in play with a real role gets this relay's snapshots. It also gets the role,
        // revision, gambler, magnet and active shield state of every other relay that has a valid
        // view.
        if (requester != null && InPlay && role != RoleId.None)
        {
            SendGamblerSnapshot(requester,true);
            SendMagnetSnapshot(requester);
            foreach(PlayerAvatar player in SemiFunc.PlayerGetAll())
            {
                RoleGameplayRelay? relay=player.GetComponent<RoleGameplayRelay>();
                if(relay!=null&&relay!=this&&relay.photonView.ViewID>0)
                {
                    relay.photonView.RPC("SyvoLortateRPC", requester, (int)relay.role, relay.receivedRevision);
                    relay.SendGamblerSnapshot(requester,false);
                    relay.SendMagnetSnapshot(requester);
                    if(relay.TankShieldActive) relay.SendTankShieldState(requester);
                }
            }
        }
    }

    [PunRPC]
    public void SyvoLortateRPC(int roleId, int revision, PhotonMessageInfo info)
    {
        if (!FromHost(info) || !System.Enum.IsDefined(typeof(RoleId), roleId)) return;
        EnsureScene();
        // Unlike the host's strict check, an equal revision is applied again, so a repeated
        // snapshot still sets the role.
        if (revision < receivedRevision) return;
        receivedRevision = revision;
        role = (RoleId)roleId;
        RememberShopRole();
        if (role != RoleId.Tank) ResetTankShield(false);
        if(role!=RoleId.Gambler)ClearGamblerRoll();
        if(role!=RoleId.Athlete)StopSecondWind();
        if(role!=RoleId.Magnet)ResetMagnet();
        if(role!=RoleId.Mage)
        {
            ResetMageHealing(false);
            ResetMageShouts(false);
        }
    }

    private bool IsOwner(PhotonMessageInfo info)=>Networked && info.Sender!=null && photonView.Owner!=null &&
        info.Sender.ActorNumber==photonView.Owner.ActorNumber;

    private static bool FromHost(PhotonMessageInfo info)=>
        Networked && info.Sender!=null && info.Sender.IsMasterClient;

    /// <summary>
    /// ResetMagnet runs before scene is updated, so it sees the old scene as inactive and only
    /// releases its pull owner instead of finishing the pull.
    /// </summary>
    private void EnsureScene()
    {
        Scene now=SceneManager.GetActiveScene();
        if(now==scene)return;
        ResetMagnet();
        scene=now;
        role=RoleId.None;intermissionRole=RoleId.None;localRoleSent=false;localRoleInitialized=false;
        ResetTankShield(false);ClearCargo();ClearTankProtection();ClearGamblerRoll();ClearGamblerValue();lastTankRequest=0;lastStrongmanRequest=0;
        inspirationUntil=0;inspirationCastUntil=0;inspirationReadyAt=0;CancelStaffCast();RefundPendingRepair();ClearRush();
        ResetMageHealing(false);ResetMageShouts(true);RoleAudio.StopAt(avatar);StopSecondWind();ClearAthleteMelee();
    }

    private void Update()
    {
        // EnsureScene runs first so every tick sees cleared state after a scene change.
        EnsureScene(); if (localRoleInitialized) SyncLocalRole(); TickCargo(); TickTankProtection();
        TickTankShield();TickGambler();TickMageHealing();TickMageShouts();TickSecondWind();UpdateAthleteMelee();TickMagnet();
        if(avatar!=null&&avatar.deadSet)inspirationUntil=0;if(Host)CheckStaffCastTimeout();
    }

    private void FixedUpdate(){
        // Rush ticks only on the host for this player's Athlete relay; TickMagnetPhysics runs
        // every step and checks for the host itself.
        if(Host&&ForRole(avatar,RoleId.Athlete)==this)TickRush();TickMagnetPhysics();
    }
    private void LateUpdate()=>LateUpdateMagnet();

    private void SendMagnetSnapshot(Player player)
    {
        SendMagnetSlotSnapshot(player);SendMagnetFlightSnapshot(player);
    }

    public override void OnPlayerEnteredRoom(Player newPlayer)
    {
        // A joining player gets this relay's role, revision and each role's current state; mage
        // healing is sent only while mageHealUntil is past MageHealTime.
        if(!Host || photonView.ViewID <= 0) return;
        photonView.RPC("SyvoLortateRPC", newPlayer, (int)role, receivedRevision);
        SendCargoSnapshot(newPlayer); SendInspirationSnapshot(newPlayer); SendTankProtectionSnapshot(newPlayer);
        if(TankShieldActive) SendTankShieldState(newPlayer);
        SendGamblerSnapshot(newPlayer, false);
        SendMagnetSnapshot(newPlayer);
        if(mageHealUntil>MageHealTime)SendMageHealState(newPlayer);
    }

    public override void OnMasterClientSwitched(Player newMasterClient)
    {
        // Host-side state is dropped, and receivedRevision and localRoleSent are reset. The next
        // SyncLocalRole therefore resends the role, and the new host accepts any revision above 0.
        ClearAthleteMelee();lastMeleePaymentRequest=0;
        ResetMagnet();
        ResetTankShield(false);ResetMageHealing(false);ResetMageShouts(false);CancelStaffCast();RefundPendingRepair();
        lastTankRequest=0;lastStrongmanRequest=0;lastRepairRequest=0;localRoleSent=false;receivedRevision=0;
        EnsureScene();
        if(localRoleInitialized)SyncLocalRole();
    }

    public override void OnLeftRoom()
    {
        ResetMagnet();
        ResetTankShield(false);ResetMageHealing(false);ResetMageShouts(true);RefundPendingRepair();ClearCargo();ClearTankProtection();
        ClearGamblerRoll();ClearGamblerValue();StopSecondWind();ClearAthleteMelee();lastTankRequest=0;inspirationUntil=0;
        inspirationCastUntil=0;inspirationReadyAt=0;
    }

    private void OnDestroy()
    {
        ClearAthleteMelee();ResetMagnet();ResetTankShield(false);ResetMageHealing(false);ResetMageShouts(true);RefundPendingRepair();
        // On the host in play, cargo is dropped and broadcast before ClearCargo restores whatever
        // is left.
        if(InPlay && Host)DropAllCargo();
        ClearCargo();ClearTankProtection();ClearGamblerRoll();ClearGamblerValue();
    }
}
