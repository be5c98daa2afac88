/*
 * Runs per-avatar role abilities over Photon, with the host deciding outcomes and owners handling
 * their own stamina and health. Athlete second wind spends health locally for a timed sprint
 * boost. Athlete melee swings by remote players go through a ticketed round trip: the host asks
 * the owner to reserve stamina, the owner replies, and the host confirms or lets the reservation
 * lapse so the owner refunds it. Role sound cues are broadcast either by the host or by the owning
 * client, and receivers check the sender and the role revision. The strongman loader moves a held
 * object into one of three cargo slots on the host and hides it there.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using SynoRio.Roles.Patches;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles
{
    internal sealed partial class RoleGameplayRelay : MonoBehaviourPunCallbacks
    {
        // Second wind consumes 10 HP; the speed state lasts 10 seconds.
        private const int SecondWindHealthCost = 10;
        private const double SecondWindDuration = 10.0;
        /// <summary>
        /// SprintSpeedFor multiplies the team sprint speed by this while second wind lasts, e.g. 6
        /// becomes 9.
        /// </summary>
        private const float SecondWindSpeedMultiplier = 1.5f;
        /// <summary>
        /// Reflection handle on a private PlayerHealth field, read and rewritten around the second
        /// wind self-damage.
        /// </summary>
        private static readonly FieldInfo InvincibilityTimer = AccessTools.Field(typeof(PlayerHealth), "playerInvincibleTimer");
        /// <summary>
        /// Absolute Time.timeAsDouble deadline; zero or any past value means second wind is
        /// inactive.
        /// </summary>
        private double secondWindActiveUntil;

        // Melee swings cost ten stamina, reserved on the owner and refunded if the host does not confirm.
        private const float MeleeStaminaCost = 10f;
        /// <summary>
        /// Unscaled seconds the host waits for the owner's reservation reply before treating the
        /// swing as unpaid.
        /// </summary>
        private const float MeleePaymentTimeout = 2f;
        /// <summary>
        /// Host-side ticket counter, bumped for each remote swing and used to match the owner's
        /// decision.
        /// </summary>
        private int meleePaymentSequence;
        /// <summary>
        /// Owner-side highest ticket handled; equal or lower tickets are dropped, so repeated or
        /// reordered requests cannot reserve stamina twice.
        /// </summary>
        private int lastMeleePaymentRequest;

        private PlayerAvatar avatar;
        private RoleId role;
        private Scene scene;
        private bool localRoleSent;
        private bool localRoleInitialized;
        private int sentRevision;
        /// <summary>
        /// The owner stamps its requests and cues with sentRevision, and the other side compares
        /// them with receivedRevision, so messages from an older role assignment are ignored.
        /// </summary>
        private int receivedRevision;
        private RoleId sentRole;
        private RoleId intermissionRole;
        private float nextRoleSync;

        internal const float GamblerRollAnimation = 0.75f;
        private const float GamblerResultDisplay = 7f;
        private const double GamblerRetryResultDisplay = 1.5;
        private const double GamblerRerollAckTimeout = 2.0;
        private int gamblerFace;
        private GamblerRoll gamblerRoll;
        private GamblerRoll gamblerStatRoll;
        private int gamblerRolls;
        private int gamblerShowId;
        private int gamblerAppliedLiveShowId;
        private bool gamblerRerollPending;
        private int gamblerRerollShowId;
        private bool gamblerRerollPaid;
        private double gamblerRerollAt;
        private double gamblerRerollDeadline;
        private bool gamblerShatterNegative;
        private bool gamblerDoubleValueCooldown;
        private double gamblerRevealAt;
        private double gamblerRestartAt;
        private int gamblerReward;
        private bool gamblerResolved;
        private float gamblerHudStartedAt;
        private float gamblerHudRevealedAt;
        private bool gamblerOutcomeCuePending;
        private GamblerStatEffect gamblerStats;
        internal const string GamblerLifeStatKey = "syvoLorGamblerExtraLives";
        private const double NoGamblerValueEffect = -1.0;
        private int gamblerValueSequence;
        private int lastGamblerValueRequest;
        private double gamblerValueReadyAt;

        internal const double MageHealInterval = 0.4;
        internal const float MageHealRadius = 3f;
        private const double MageHealVisualGrace = 0.1;
        private int mageHealSequence;
        private int lastMageHealRequest;
        private double nextMageHeal;
        private double mageHealUntil;
        private bool mageHealHeld;
        private bool mageHealSending;
        internal const int MageShoutCost = 5;
        private const double MageShoutDelay = 5.0;
        private const float MageShoutRadius = 10f;
        private int mageShoutSequence;
        private int lastMageShoutRequest;
        private int lastMageShoutState;
        private int mageZeroGravitySequence;
        private int pendingMageZeroGravity;
        private int lastMageZeroGravityRequest;
        private int lastMageZeroGravityState;
        private double mageZeroGravityUntil;

        private const float PullInitialCredit = 0.4f;
        private const float PullRenewalCredit = 0.15f;
        private const double PullLease = 0.55;
        /// <summary>
        /// Static, so shared by every relay instance: it maps each pulled object to the relay that
        /// currently owns the pull.
        /// </summary>
        private static readonly Dictionary<PhysGrabObject, RoleGameplayRelay> PullOwners = new();
        private int magnetSequence;
        private int localPullId;
        private int localPullPulse;
        private PhysGrabObject localPullTarget;
        private bool localPullActive;
        private bool localPullStopping;
        private float localPullRate;
        private float localPullReserved;
        private double localPullNextPulse;
        private double localPullDeadline;
        private int hostPullId;
        private int lastHostPullId;
        private int hostPullPulse;
        private PhysGrabObject hostPullTarget;
        private ValuableObject hostPullDeferredHaul;
        private float hostPullCredit;
        private float hostPullUsed;
        private double hostPullExpires;
        private MagnetItemSize hostPullSize;
        private MagnetSlotKind hostPullDestination;
        private PullStage hostPullStage;
        private double hostPullBlockedSince;
        private PhysGrabObject stabilizingItem;
        private Vector3 previousPullPoint;
        private float previousFixedTime;
        private float arcYaw;
        private bool arcYawReady;
        private Vector3 hostSlotStartOffset;
        private float hostSlotStartArcYaw;
        private double hostSlotStarted;
        private float hostSlotBlend;
        private const float CartApproachRadius = 0.16f;
        private const float CartLandingRadius = 0.07f;
        private const float CartLowerSpeed = 0.55f;
        private const float CartBlockedSeconds = 1.1f;
        /// <summary>
        /// Shared buffer of 64 hits used by all relay instances.
        /// </summary>
        private static readonly RaycastHit[] CartAimHits = new RaycastHit[64];
        private static readonly int CartAimMask = LayerMask.GetMask("Player");
        private static readonly int PlayerAvoiderLayer = LayerMask.NameToLayer("PlayerAvoider");
        private bool localPullChoosingDestination;
        private bool localPullCommittedToDelivery;
        private PhysGrabObject localFrontCartItem;
        private bool hostPullChoosingDestination;
        private bool hostPullFromFront;
        private Component hostDelivery;
        private bool hostCartLowering;
        private Component deliveryPreview;
        internal const float CompressStaminaCost = 10f;
        private const double CompressRetrySeconds = 0.75;
        private const int CompressRetryLimit = 8;
        private int localCompressId;
        private float localCompressReserved;
        private int localCompressAttempts;
        private int localCompressMasterActor;
        private double localCompressRetryAt;
        private bool localCompressAuto;
        private int localAutoTargetOrder;
        private int localAutoTargetViewId;
        private double localAutoCompressRetryAt;
        private int lastHostCompressId;
        private int lastHostCompressActor;
        private bool lastHostCompressAccepted;
        private const float RecipientHoverSeconds = 5f;
        private const float RecipientLandingSpeed = 0.55f;
        private double hostRecipientHoverUntil;
        private double hostRecipientLowerUntil;
        private Vector3 hostRecipientLowerPoint;
        private PhysGrabObject flightCargo;
        private int pendingFlightCargoViewId;
        private Vector3 flightWaypoint;
        private Vector3 sentFlightWaypoint;
        private float nextFlightUpdate;
        private const float FlightSendInterval = 0.16f;
        private MagnetFlightFx flightFx;
        private bool hostPullForgeBoard;
        private const double RetrieveLease = 6.0;
        private const double RetrieveBlockedLimit = 1.1;
        private const double RetrieveRequestTimeout = 2.0;
        private int localRetrieveId;
        private bool localRetrieveAccepted;
        private double localRetrieveDeadline;
        private int hostRetrieveId;
        private int lastHostRetrieveId;
        private PhysGrabObject hostRetrieveTarget;
        private MagnetSlotEntry hostRetrieveEntry;
        private double hostRetrieveDeadline;
        private double hostRetrieveBlockedSince;
        private const double ShotRetrySeconds = 0.75;
        private const int ShotRetryLimit = 8;
        private int localShotId;
        private bool localShotRequested;
        private float localShotChargeAt;
        private float localShotReserved;
        private int localShotAttempts;
        private int localShotMasterActor;
        private double localShotRetryAt;
        private int localShotSlotRevision;
        private int localShotBallOrder;
        private MagnetBallKind localShotBallKind;
        private Vector3 localShotOrigin;
        private Vector3 localShotDirection;
        private int lastHostShotId;
        private int lastHostShotActor;
        private bool lastHostShotAccepted;
        private static readonly LayerMask AllLayers = Physics.AllLayers;
        /// <summary>
        /// Static map shared by all relays, keyed by the stored object.
        /// </summary>
        private static readonly Dictionary<PhysGrabObject, RoleGameplayRelay> StoredTopOwners = new();
        private int magnetSlotRevision;
        private int clientRetrieveViewId;

        private int repairSequence;
        private int lastRepairRequest;
        private int pendingRepair;
        private EngineerManager pendingRepairEngineer;
        private int runnerTransferSequence;
        private int lastRunnerTransfer;
        private const float RushReach = 1.05f;
        private static readonly int RushWalls = LayerMask.GetMask("Default", "StaticGrabObject");
        private float nextRushScan;
        private float nextRushHit;
        private const int SoloShopActor = 0;
        /// <summary>
        /// Weakly keyed table: an entry does not keep its key object alive.
        /// </summary>
        private static readonly ConditionalWeakTable<object, ShopRunRoles> ShopRoles = new();
        private int staffRequestSequence;
        private int lastManaRequest;
        private int reservedManaRequest;
        private int reservedMana;
        private int pendingStaffRequest;
        private Component pendingStaff;
        private bool pendingLaunch;
        private float pendingStaffExpires;
        private int strongmanSequence;
        private int lastStrongmanRequest;
        private double inspirationUntil;
        private double inspirationCastUntil;
        private double inspirationReadyAt;
        private int tankSequence;
        private int lastTankRequest;
        internal const float TankShieldStaminaPerSecond = 10f;
        private const double TankShieldHeartbeat = 0.1;
        private const double TankShieldLease = 0.35;
        private int tankShieldSequence;
        private int lastTankShieldRequest;
        private int tankShieldStateSequence;
        private int receivedTankShieldState;
        private double tankShieldUntil;
        private double nextTankShieldPulse;
        private bool tankShieldHeld;
        private bool tankShieldSending;

        /// <summary>
        /// Returns the seconds left, or 0 once expired or when this client no longer owns athlete
        /// stats; activated at t=100, it returns 5.5 at t=104.5.
        /// </summary>
        internal double SecondWindActiveRemaining => secondWindActiveUntil > Time.timeAsDouble && OwnsAthleteStats ? secondWindActiveUntil - Time.timeAsDouble : 0.0;

        /// <summary>
        /// True only for the local player's own living avatar with the athlete role; in multiplayer
        /// the relay must also be networked and its view owned here, while single-player skips that
        /// check.
        /// </summary>
        private bool OwnsAthleteStats => avatar != null && avatar == PlayerAvatar.instance && avatar.isLocal && HasAssignedRole(avatar, RoleId.Athlete) && Alive(avatar) && (!SemiFunc.IsMultiplayer() || Networked && photonView.IsMine);

        /// <summary>
        /// Blocks reuse while a second wind is running (time must reach the deadline), while in god
        /// mode, and outside the main game state.
        /// </summary>
        internal bool CanUseSecondWind(PlayerController controller) => controller != null && controller.playerAvatarScript == avatar && Time.timeAsDouble >= secondWindActiveUntil && OwnsAthleteStats && !avatar.playerHealth.godMode && GameDirector.instance != null && GameDirector.instance.currentState == GameDirector.gameState.Main;

        /// <summary>
        /// Trades up to ten health for a full stamina refill and a timed sprint boost, but never
        /// takes the last point: at 4 HP the cost is 3, leaving 1, and at 1 HP the cost is 0, so
        /// nothing is hurt and the boost is still granted. Any failed check returns false before
        /// anything changes.
        /// </summary>
        internal bool TrySecondWind()
        {
            EnsureScene();
            var controller = PlayerController.instance;
            if (!CanUseSecondWind(controller))
            {
                return false;
            }

            var health = avatar.playerHealth;
            var before = health.health;
            // Capping at health minus one keeps the self-damage from ever being lethal.
            var damage = Math.Min(SecondWindHealthCost, before - 1);
            if (damage > 0)
            {
                // The invincibility timer is cleared only for the Hurt call and restored in
                // finally, even if Hurt throws, so invincibility that was already running is kept.
                var timer = InvincibilityTimer.GetValue(health);
                InvincibilityTimer.SetValue(health, 0f);
                try
                {
                    health.Hurt(damage, false, -1, false);
                }
                finally
                {
                    InvincibilityTimer.SetValue(health, timer);
                }

                // Any change other than exactly the computed damage means the hit was blocked or
                // altered, so no stamina or speed is granted.
                if (health.health != before - damage)
                {
                    return false;
                }
            }

            // Stamina is refilled to its starting value, not by a fixed amount.
            controller.EnergyCurrent = controller.EnergyStart;
            secondWindActiveUntil = Time.timeAsDouble + SecondWindDuration;
            PlayCueFromOwner(avatar, RoleCue.AthleteSecondWind);
            return true;
        }

        /// <summary>
        /// Starts from the team sprint speed and multiplies it only when the avatar has a relay
        /// with second wind time left, e.g. 5 becomes 7.5. A null controller, a null avatar or a
        /// missing relay falls back to the team speed.
        /// </summary>
        internal static float SprintSpeedFor(PlayerController controller)
        {
            var teamSpeed = GamblerTeamSpeed.SprintSpeedFor(controller);
            return controller == null || controller.playerAvatarScript == null ||
                controller.playerAvatarScript.GetComponent<RoleGameplayRelay>() is not { SecondWindActiveRemaining: > 0.0 }
                ? teamSpeed
                : teamSpeed * SecondWindSpeedMultiplier;
        }

        /// <summary>
        /// Runs each tick and ends an active second wind once ownership is lost, for example after
        /// a role change or death, so the boost cannot outlive the role.
        /// </summary>
        private void TickSecondWind()
        {
            if (secondWindActiveUntil > Time.timeAsDouble && !OwnsAthleteStats)
            {
                StopSecondWind();
            }
        }

        private void StopSecondWind()
        {
            secondWindActiveUntil = 0.0;
        }

        /// <summary>
        /// True only while grabbing the death head of another player whose deadSet flag is on; the
        /// player's own head never counts.
        /// </summary>
        internal static bool IsCarryingDeadAlly(PlayerAvatar player)
        {
            var grabber = player.physGrabber;
            if (grabber == null || !grabber.grabbed || grabber.grabbedPhysGrabObject == null)
            {
                return false;
            }
            var head = grabber.grabbedPhysGrabObject.GetComponent<PlayerDeathHead>();
            return head != null && head.playerAvatar != null && head.playerAvatar != player && head.playerAvatar.deadSet;
        }

        /// <summary>
        /// Host entry point after an athlete's melee hit, calling resolve with whether stamina was
        /// paid. A local host athlete reserves and spends at once. For a remote owner, the callback
        /// waits in pendingMeleePayments under a fresh ticket and is resolved later by the decision
        /// RPC, by the timeout or by ClearAthleteMelee.
        /// </summary>
        internal void PayAthleteMeleeAfterHit(ItemMelee weapon, Action<bool> resolve)
        {
            if (!Host || ForRole(avatar, RoleId.Athlete) != this)
            {
                resolve(false);
                return;
            }
            if (avatar.isLocal)
            {
                var controller = ReserveMeleeStamina();
                if (controller != null)
                {
                    FinishMeleeStamina(controller, true);
                }
                resolve(controller != null);
                return;
            }

            var view = weapon.GetComponent<PhotonView>();
            // The weapon needs a positive view ID so the owner can find it, and the relay needs an
            // owner to address the RPC to.
            if (!Networked || view == null || view.ViewID <= 0 || photonView.Owner is not { } owner)
            {
                resolve(false);
                return;
            }
            var ticket = ++meleePaymentSequence;
            pendingMeleePayments.Add(ticket, (Time.unscaledTime + MeleePaymentTimeout, resolve));
            // receivedRevision is sent along so the owner can reject a request made under an older
            // role assignment.
            photonView.RPC(nameof(DortedorAthleteMeleePaymentRPC), owner, ticket, view.ViewID, receivedRevision);
        }

        /// <summary>
        /// Owner side of the payment. It accepts only a host message, on its own view, with a newer
        /// ticket. It reserves stamina only when the revision matches and this avatar swung the
        /// weapon, keeps the reservation under the ticket until the result arrives, and replies in
        /// every case so the host can resolve promptly.
        /// </summary>
        [PunRPC]
        public void DortedorAthleteMeleePaymentRPC(int ticket, int weaponId, int revision, PhotonMessageInfo info)
        {
            if (!FromHost(info) || !photonView.IsMine || ticket <= lastMeleePaymentRequest)
            {
                return;
            }
            lastMeleePaymentRequest = ticket;
            PlayerController controller = null;
            if (revision == sentRevision &&
                PhotonView.Find(weaponId)?.GetComponent<ItemMelee>() is { } weapon &&
                AthleteMeleePatches.SwungBy(weapon, avatar))
            {
                controller = ReserveMeleeStamina();
            }
            if (controller != null)
            {
                meleeReservations.Add(ticket, controller);
            }
            photonView.RPC(nameof(DortedorAthleteMeleePaymentDecisionRPC), info.Sender, ticket, controller != null);
        }

        /// <summary>
        /// Host side. The swing counts as spent only if stamina was reserved and the reply beat the
        /// deadline. If the reply was sent at t=10 with a deadline of 12 but arrives at 12.5, the
        /// entry is already gone and spent stays false. Only a reserving owner gets a result, which
        /// tells it to keep or refund the stamina.
        /// </summary>
        [PunRPC]
        public void DortedorAthleteMeleePaymentDecisionRPC(int ticket, bool reserved, PhotonMessageInfo info)
        {
            if (!Host || !IsOwner(info))
            {
                return;
            }
            var spent = false;
            if (pendingMeleePayments.TryGetValue(ticket, out var pending))
            {
                pendingMeleePayments.Remove(ticket);
                spent = reserved && Time.unscaledTime < pending.Item1;
                pending.Item2(spent);
            }
            if (reserved)
            {
                photonView.RPC(nameof(DortedorAthleteMeleePaymentResultRPC), info.Sender, ticket, spent);
            }
        }

        /// <summary>
        /// Settles the owner's reservation: a spent result starts the recharge delay, and an
        /// unspent one refunds the stamina.
        /// </summary>
        [PunRPC]
        public void DortedorAthleteMeleePaymentResultRPC(int ticket, bool spent, PhotonMessageInfo info)
        {
            if (FromHost(info) && meleeReservations.TryGetValue(ticket, out var controller))
            {
                meleeReservations.Remove(ticket);
                FinishMeleeStamina(controller, spent);
            }
        }

        /// <summary>
        /// Takes the full cost up front and returns the controller as the reservation handle, or
        /// null when it cannot pay: 25 stamina leaves 15, and 9 stamina returns null with nothing
        /// taken.
        /// </summary>
        private PlayerController ReserveMeleeStamina()
        {
            var controller = PlayerController.instance;
            if (!OwnsAthleteStats || controller == null || controller.playerAvatarScript != avatar || controller.EnergyCurrent < MeleeStaminaCost)
            {
                return null;
            }
            controller.EnergyCurrent -= MeleeStaminaCost;
            return controller;
        }

        /// <summary>
        /// Does nothing if the controller is no longer the local player's. When the stamina was
        /// used, it raises the sprint recharge delay to at least the normal recharge time (half of
        /// it in the arena); Max keeps any longer delay already running. Otherwise it refunds the
        /// cost, capped at the starting energy: 35 of 40 becomes 40, not 45.
        /// </summary>
        private void FinishMeleeStamina(PlayerController controller, bool used)
        {
            if (controller == null || controller != PlayerController.instance || controller.playerAvatarScript != avatar)
            {
                return;
            }
            if (used)
            {
                var cooldown = controller.sprintRechargeTime * (SemiFunc.RunIsArena() ? .5f : 1f);
                controller.sprintRechargeTimer = Mathf.Max(controller.sprintRechargeTimer, cooldown);
            }
            else
            {
                controller.EnergyCurrent = Mathf.Min(controller.EnergyStart, controller.EnergyCurrent + MeleeStaminaCost);
            }
        }

        /// <summary>
        /// Expires host payments whose deadline has passed, resolving them as unpaid.
        /// </summary>
        private void UpdateAthleteMelee()
        {
            if (pendingMeleePayments.Count == 0)
            {
                return;
            }
            var now = Time.unscaledTime;
            // ToArray snapshots the expired entries, so removing them while looping is allowed.
            foreach (var entry in pendingMeleePayments.Where(entry => now >= entry.Value.Item1).ToArray())
            {
                pendingMeleePayments.Remove(entry.Key);
                // After a host change the expired entries are dropped without calling back,
                // because only the host resolves swings.
                if (Host)
                {
                    entry.Value.Item2(false);
                }
            }
        }

        /// <summary>
        /// Resolves every pending host payment as unpaid and refunds every owner reservation, so no
        /// stamina stays held across a reset.
        /// </summary>
        private void ClearAthleteMelee()
        {
            if (Host)
            {
                foreach (var pending in pendingMeleePayments.Values)
                {
                    pending.Item2(false);
                }
            }
            pendingMeleePayments.Clear();
            foreach (var controller in meleeReservations.Values)
            {
                FinishMeleeStamina(controller, false);
            }
            meleeReservations.Clear();
        }

        /// <summary>
        /// Plays the cue on the host and relays it through the player's own view to everyone else,
        /// who accept it only from the host.
        /// </summary>
        internal static void PlayCueOnHost(PlayerAvatar player, RoleCue cue)
        {
            if (!Host || player == null)
            {
                return;
            }
            RoleAudio.PlayAt(player, cue);
            if (Networked && player.GetComponent<RoleGameplayRelay>() != null && player.photonView is { ViewID: > 0 } view)
            {
                view.RPC(nameof(DortedorRoleCueRPC), RpcTarget.Others, (int)cue);
            }
        }

        [PunRPC]
        public void DortedorRoleCueRPC(int cue, PhotonMessageInfo info)
        {
            // The scene check drops cues that arrive after this relay's scene is no longer the
            // active one.
            if (FromHost(info) && avatar != null && scene == SceneManager.GetActiveScene())
            {
                RoleAudio.PlayAt(avatar, (RoleCue)cue);
            }
        }

        /// <summary>
        /// Only the local player's own avatar can broadcast, and sentRevision is attached so
        /// receivers can tie the cue to the current role.
        /// </summary>
        internal static void PlayCueFromOwner(PlayerAvatar player, RoleCue cue)
        {
            if (player != PlayerAvatar.instance || !player.isLocal)
            {
                return;
            }
            RoleAudio.PlayAt(player, cue);
            if (Networked && player.GetComponent<RoleGameplayRelay>() is { } stats &&
                player.photonView is { IsMine: true, ViewID: > 0 } view)
            {
                view.RPC(nameof(DortedorOwnerRoleCueRPC), RpcTarget.Others, (int)cue, stats.sentRevision);
            }
        }

        [PunRPC]
        public void DortedorOwnerRoleCueRPC(int cue, int revision, PhotonMessageInfo info)
        {
            if (!IsOwner(info))
            {
                return;
            }
            EnsureScene();
            // Each cue maps to the role allowed to trigger it; unlisted cues map to None and are
            // never played from an owner.
            var requiredRole = (RoleCue)cue switch
            {
                RoleCue.RunnerDodge => RoleId.Runner,
                RoleCue.AthleteSecondWind or RoleCue.AthleteWallJump => RoleId.Athlete,
                RoleCue.Restore => RoleId.Mage,
                _ => RoleId.None
            };
            if (requiredRole != RoleId.None && revision == receivedRevision && ForRole(avatar, requiredRole) == this)
            {
                RoleAudio.PlayAt(avatar, (RoleCue)cue);
            }
        }
        // The gambler's heal cue is played by the host; remote owners ask the host to play it.
        internal void ReportGamblerHealCue(PlayerAvatar shooter)
        {
            // Only the local player's own avatar reports; the host plays the cue directly, while a
            // client sends the shooter's view ID to the master client.
            if (avatar != PlayerAvatar.instance || !avatar.isLocal || shooter == null)
            {
                return;
            }
            if (Host)
            {
                PlayGamblerHealCue(shooter);
            }
            else if (Networked && photonView.IsMine && photonView.ViewID > 0 && shooter.photonView is { ViewID: > 0 } shooterView)
            {
                photonView.RPC(nameof(DortedorGamblerHealCueRequestRPC), RpcTarget.MasterClient, shooterView.ViewID);
            }
        }

        [PunRPC]
        public void DortedorGamblerHealCueRequestRPC(int shooterViewId, PhotonMessageInfo info)
        {
            // The host accepts the request only from the relay's owner, during play, while the
            // avatar is alive and with a positive view ID.
            if (!Host || !IsOwner(info) || !InPlay || !Alive(avatar) || shooterViewId <= 0)
            {
                return;
            }
            PlayGamblerHealCue(PhotonView.Find(shooterViewId)?.GetComponent<PlayerAvatar>());
        }

        private static void PlayGamblerHealCue(PlayerAvatar shooter)
        {
            // The restore cue plays only if the shooter currently holds the gambler role.
            if (ForRole(shooter, RoleId.Gambler) != null)
            {
                PlayCueOnHost(shooter, RoleCue.Restore);
            }
        }


        // ---------------- Strongman walls and carried-equipment loader ----------------

        private const int CargoSlotCount = 3;
        private static readonly int CargoWalls = LayerMask.GetMask("Default", "PhysGrabObject");
        private Vector3 cargoDropOrigin;
        private Vector3 cargoDropForward;
        private Vector3 cargoDropRight;

        /// <summary>
        /// Valid slots are 0, 1 and 2.
        /// </summary>
        private static bool ValidCargoSlot(int slot) => slot >= 0 && slot < CargoSlotCount;

        /// <summary>
        /// Returns the stored mass and price, or null for an out-of-range or empty slot.
        /// </summary>
        internal (float Kilograms, int Worth)? CargoAt(int slot) => ValidCargoSlot(slot) && cargoSlots[slot] is { } cargo ? (cargo.Mass, cargo.Price) : null;

        internal float CargoWeight
        {
            get
            {
                // Summed in double and cast once; empty slots add zero, so an empty loader weighs
                // 0.
                double weight = 0;
                foreach (var cargo in cargoSlots)
                {
                    weight += cargo?.Mass ?? 0f;
                }
                return (float)weight;
            }
        }

        internal float CargoCapacity => RoleUpgradeSettings.Total(avatar, "SyvoLorStrongmanLoader");

        /// <summary>
        /// Excludes dead or rigidbody-less objects, equippable items, tumbling players, death heads
        /// and enemies.
        /// </summary>
        internal static bool IsCargoCandidate(PhysGrabObject item) => item != null && !item.dead && item.rb != null &&
            item.GetComponent<ItemEquippable>() == null && item.GetComponent<PlayerTumble>() == null &&
            item.GetComponent<PlayerDeathHead>() == null && item.GetComponent<EnemyRigidbody>() == null;

        /// <summary>
        /// A host strongman applies the change directly, and clients send their request to the
        /// master client. A requester that is not the strongman is ignored on the host.
        /// </summary>
        internal void RequestCargoSlot(int slot, PhysGrabObject held)
        {
            if (!ValidCargoSlot(slot) || !CanRequestStrongman())
            {
                return;
            }
            if (Host)
            {
                if (ForRole(avatar, RoleId.Strongman) == this)
                {
                    ChangeCargoOnHost(slot, held);
                }
            }
            else if (Networked && photonView.IsMine && photonView.ViewID > 0)
            {
                // A null item asks the host to drop the cargo stored in that slot.
                var viewId = held != null && held.photonView != null ? held.photonView.ViewID : 0;
                // Sends a drop when nothing is held, or a store when the held object has a
                // positive view ID; a held object without a network ID sends nothing.
                if (held == null || viewId > 0)
                {
                    photonView.RPC(nameof(DortedorCargoRequestRPC), RpcTarget.MasterClient,
                        unchecked(++strongmanSequence), sentRevision, slot, viewId);
                }
            }
        }

        [PunRPC]
        public void DortedorCargoRequestRPC(int sequence, int revision, int slot, int viewId, PhotonMessageInfo info)
        {
            // Negative view IDs are rejected; zero means drop.
            if (!ValidCargoSlot(slot) || viewId < 0 || !AcceptStrongmanRequest(sequence, revision, info))
            {
                return;
            }
            var item = viewId > 0 ? PhotonView.Find(viewId)?.GetComponent<PhysGrabObject>() : null;
            // A positive ID that no longer resolves is ignored rather than read as a drop request.
            if (viewId == 0 || item != null)
            {
                ChangeCargoOnHost(slot, item);
            }
        }

        /// <summary>
        /// An occupied slot toggles to a drop, but only when nothing is being grabbed. Storing
        /// needs this avatar to be the sole grabber, an object that is not already stowed, a free
        /// native inventory slot of the same index, no seated riders, a size the loader level
        /// allows and a weight within capacity. When networked, a view ID is also needed so clients
        /// can resolve the cargo.
        /// </summary>
        private void ChangeCargoOnHost(int slot, PhysGrabObject held)
        {
            if (cargoSlots[slot] != null)
            {
                if (held == null && !avatar.physGrabber.grabbed)
                {
                    DropCargo(slot, true);
                }
                return;
            }
            if (held == null || !IsCargoCandidate(held) || held.playerGrabbing.Count != 1 ||
                held.playerGrabbing[0] != avatar.physGrabber || held.GetComponent<StowedCargo>()?.Stored == true ||
                NativeSlotTaken(slot) || HasSeatedPlayers(held))
            {
                return;
            }
            var loaderLevel = RoleUpgradeSettings.Level(avatar, "SyvoLorStrongmanLoader");
            var mass = held.massOriginal;
            if (!RoleMechanics.CanStoreCargoSize(CargoSize(held), loaderLevel) ||
                !RoleMechanics.CargoFits(CargoWeight, mass, CargoCapacity))
            {
                return;
            }
            var viewId = Networked && held.photonView != null ? held.photonView.ViewID : 0;
            if (Networked && viewId <= 0)
            {
                return;
            }
            var cargo = new Cargo(held, viewId, mass, CargoPrice(held), held.transform.rotation);
            avatar.physGrabber.OverrideGrabRelease(Networked ? viewId : -1, PullRenewalCredit);
            // The slot is filled before the object is hidden and synced, so clients receive it as
            // already stored.
            cargoSlots[slot] = cargo;
            RememberCargoDropPoint();
            HideCargo(cargo);
            SendCargo(slot, cargo, true, default, false, null);
            PlayCueOnHost(avatar, RoleCue.CargoStore);
        }

        private static bool HasSeatedPlayers(PhysGrabObject item)
        {
            var vehicle = item.GetComponent<ItemVehicle>();
            if (vehicle == null || vehicle.seats == null)
            {
                return false;
            }
            foreach (var seat in vehicle.seats)
            {
                if (seat != null && seat.seatedPlayer != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Valuables use their volume type's enum value. Items map the four smallest volumes to 1,
        /// Small to 2, and every other volume to 3; objects with no item data also count as 3.
        /// </summary>
        internal static int CargoSize(PhysGrabObject item)
        {
            if (item.GetComponent<ValuableObject>() is { } valuable && valuable != null)
            {
                return (int)valuable.volumeType;
            }
            var attributes = item.GetComponent<ItemAttributes>();
            if (attributes?.item == null)
            {
                return 3;
            }
            return attributes.item.itemVolume switch
            {
                SemiFunc.itemVolume.VeryTiny or SemiFunc.itemVolume.Zero or SemiFunc.itemVolume.Backpack or SemiFunc.itemVolume.PowerCrystal => 1,
                SemiFunc.itemVolume.Small => 2,
                _ => 3
            };
        }

        /// <summary>
        /// Prices are floored and clamped at zero: 149.9 becomes 149. Non-valuables use their item
        /// value, or 0 when it is missing.
        /// </summary>
        private static int CargoPrice(PhysGrabObject item)
        {
            if (item.GetComponent<ValuableObject>() is { } valuable && valuable != null)
            {
                return Mathf.Max(0, Mathf.FloorToInt(valuable.dollarValueCurrent));
            }
            return Mathf.Max(0, item.GetComponent<ItemAttributes>()?.value ?? 0);
        }

        /// <summary>
        /// Checks the local inventory spot when this is the local avatar, then the saved stats
        /// keyed one-based (slot 0 reads playerInventorySpot1); a stored value of 0 or more marks
        /// the slot as taken.
        /// </summary>
        private bool NativeSlotTaken(int slot)
        {
            var inventory = Inventory.instance;
            if (avatar == PlayerAvatar.instance && inventory != null && slot < inventory.GetAllSpots().Count && (inventory.GetSpotByIndex(slot)?.IsOccupied() ?? false))
            {
                return true;
            }
            return StatsManager.instance != null &&
                StatsManager.instance.dictionaryOfDictionaries.TryGetValue($"playerInventorySpot{slot + 1}", out var values) &&
                values.TryGetValue(avatar.steamID, out var item) && item >= 0;
        }

        private static void HideCargo(Cargo cargo)
        {
            // Re-resolves the object from its view ID when the reference is missing, and stays
            // unresolved when there is no positive ID.
            cargo.Item ??= cargo.ViewId > 0 ? PhotonView.Find(cargo.ViewId)?.GetComponent<PhysGrabObject>() : null;
            if (cargo.Item != null)
            {
                // Reuses an existing StowedCargo marker or adds one, so repeated hiding does not
                // stack markers.
                var marker = cargo.Item.GetComponent<StowedCargo>() ?? cargo.Item.gameObject.AddComponent<StowedCargo>();
                marker.Store(cargo.Item);
            }
        }
    }
}
