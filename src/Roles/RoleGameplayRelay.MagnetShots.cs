/*
 * Charges and fires magnet shots that use the oldest stored ball. Locally, UpdateLocalShot
 * reserves stamina on press and charges for 0.5 s while the same ball stays oldest.
 * CompleteLocalShot then captures the aim and slot revision and either starts the shot on the host
 * or sends a request bound to the current master client. On the host, DortedorMagnetShotRequestRPC
 * answers repeats from the recorded outcome and rejects stale or misrouted requests. StartHostShot
 * removes the ball from its slot, queues a PendingHostShot and spawns the shot's visual, and each
 * outcome is reported through SendShotState.
 */
using SynoRio.Roles.Patches;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SynoRio.Roles {
    internal sealed partial class RoleGameplayRelay : MonoBehaviourPunCallbacks {
        internal bool MagnetCharging => MagnetLocal && localShotId != 0 && !localShotRequested;
        /// <summary>
        /// The charge starts 0.5 s before localShotChargeAt, so 0.25 s into the charge this gives
        /// .5.
        /// </summary>
        internal float MagnetChargeProgress => MagnetCharging
            ? Mathf.Clamp01((Time.time - (localShotChargeAt - .5f)) / .5f)
            : 0f;
        internal bool CanUseMagnetShot => TryGetReadyShot(out _, out _);

        bool TryGetReadyShot(out MagnetSlotEntry ball, out float cost) {
            ball = default;
            cost = 0;
            PlayerController player = PlayerController.instance;
            // Any other local magnet action, a held grab, a blocking menu or an empty ball store
            // makes shooting unavailable.
            if (avatar == null || localShotId != 0 || localPullId != 0 || localRetrieveId != 0 || localCompressId != 0 || !Alive(avatar) ||
                !InPlay || MagnetGrabber == null || MagnetGrabber.grabbed || !CanSendMagnet || player == null ||
                !magnetSlots.TryOldestBall(out ball) || ShotBlockedByMenu()) return false;
            // The cost depends on the ball kind and the avatar's magnet efficiency, and current
            // energy must cover it.
            cost = MagnetShotRules.StaminaCost(ball.Ball, MagnetEfficiency(avatar));
            return player.EnergyCurrent >= cost;
        }

        void UpdateLocalShot(bool allowed, bool pressed) {
            if (!MagnetLocal) return;
            if (localShotId != 0) {
                // After the request is sent, only TickShotRequest runs for this shot.
                if (localShotRequested) {
                    TickShotRequest();
                    return;
                }
                if (!allowed || !CanMaintainShotCharge()) {
                    ClearLocalShot(true);
                    return;
                }
                // The shot fires once the 0.5 s charge has elapsed.
                if (Time.time >= localShotChargeAt) CompleteLocalShot();
                return;
            }
            // Stamina is reserved on press, and the amount is kept in localShotReserved.
            if (!allowed || !pressed || !TryGetReadyShot(out MagnetSlotEntry ball, out float cost) ||
                !ReserveMagnetStamina(cost)) return;
            localShotId = ++magnetSequence;
            localShotRequested = false;
            localShotChargeAt = Time.time + .5f;
            localShotReserved = cost;
            localShotAttempts = 0;
            localShotMasterActor = 0;
            localShotRetryAt = 0;
            localShotSlotRevision = 0;
            // The ball's order and kind are remembered so the charge can end if a different ball
            // becomes the oldest.
            localShotBallOrder = ball.Order;
            localShotBallKind = ball.Ball;
            localShotOrigin = default;
            localShotDirection = default;
            MagnetShotAudio.PlayCharge(avatar);
        }

        bool CanMaintainShotCharge() {
            // The charge holds only while the ball chosen at press is still the oldest, matched by
            // both order and kind.
            if (!InPlay || !Alive(avatar) || !HasAssignedRole(avatar, RoleId.Magnet) ||
                (Host && !MagnetHostActive) || MagnetGrabber == null || MagnetGrabber.grabbed || localPullId != 0 ||
                localRetrieveId != 0 || localCompressId != 0 || ShotBlockedByMenu() ||
                !magnetSlots.TryOldestBall(out MagnetSlotEntry ball) || ball.Order != localShotBallOrder || ball.Ball != localShotBallKind)
                return false;
            return true;
        }

        internal static bool ShotBlockedByMenu() =>
            !Application.isFocused || MenuManager.instance != null && MenuManager.instance.currentMenuPage != null ||
            Input.GetKey(KeyCode.Tab) || Map.Instance != null && Map.Instance.Active;

        void CompleteLocalShot() {
            if (!CanMaintainShotCharge() || !TryGetShotAim(out Vector3 origin, out Vector3 direction)) {
                ClearLocalShot(true);
                return;
            }
            localShotRequested = true;
            localShotOrigin = origin;
            localShotDirection = direction;
            // The slot revision pins the shot to the slot layout seen now; any slot change on the
            // host before the request arrives gets it rejected.
            localShotSlotRevision = magnetSlotRevision;
            localShotAttempts = 1;
            // The first retry falls due 0.75 s later in MagnetNow time.
            localShotRetryAt = MagnetNow + .75;
            MagnetShotAudio.StopCharge();
            if (Host) StartHostShot(localShotId, null, localShotSlotRevision, localShotBallOrder, localShotBallKind, origin, direction);
            else SendShotRequest();
        }

        bool TryGetShotAim(out Vector3 origin, out Vector3 direction) {
            origin = default;
            direction = default;
            Transform aim = MagnetAim;
            if (aim == null || !aim.gameObject.activeInHierarchy) return false;
            origin = aim.position;
            direction = aim.forward;
            return direction.sqrMagnitude > .0001f;
        }

        void SendShotRequest() {
            if (!CanSendMagnet || base.photonView == null) return;
            // The master actor is fixed at the first send, so retries stay addressed to that
            // master; a host with a different actor number rejects them.
            if (localShotMasterActor == 0 && PhotonNetwork.MasterClient != null) localShotMasterActor = PhotonNetwork.MasterClient.ActorNumber;
            if (localShotMasterActor == 0) return;
            base.photonView.RPC("DortedorMagnetShotRequestRPC", RpcTarget.MasterClient, localShotId, sentRevision,
                localShotSlotRevision, localShotBallOrder, (int)localShotBallKind, localShotOrigin, localShotDirection, localShotMasterActor);
        }

        [PunRPC]
        public void DortedorMagnetShotRequestRPC(int id, int revision, int slotRevision, int ballOrder, int ballKind,
            Vector3 origin, Vector3 direction, int masterActor, PhotonMessageInfo info) {
            if (!Host || !IsOwner(info) || id <= 0) return;
            // A request that names a different master is recorded as this host's last id and
            // rejected.
            if (masterActor != PhotonNetwork.LocalPlayer.ActorNumber) {
                lastHostShotId = id;
                lastHostShotActor = info.Sender != null ? info.Sender.ActorNumber : 0;
                lastHostShotAccepted = false;
                SendShotState(id, false, info.Sender);
                return;
            }
            // A repeat of the last id only re-sends the stored outcome, and only to the actor that
            // first sent it, so a retry never fires a second shot.
            if (id == lastHostShotId) {
                if (info.Sender != null && !info.Sender.IsInactive && info.Sender.ActorNumber == lastHostShotActor)
                    SendShotState(id, lastHostShotAccepted, info.Sender);
                return;
            }
            // Older ids are dropped without any reply.
            if (id < lastHostShotId) return;
            EnsureScene();
            // A revision mismatch is recorded and rejected in the same way as a misrouted request.
            if (revision != receivedRevision) {
                lastHostShotId = id;
                lastHostShotActor = info.Sender != null ? info.Sender.ActorNumber : 0;
                lastHostShotAccepted = false;
                SendShotState(id, false, info.Sender);
                return;
            }
            StartHostShot(id, info.Sender, slotRevision, ballOrder, (MagnetBallKind)ballKind, origin, direction);
        }

        void StartHostShot(int id, Player sender, int slotRevision, int ballOrder,
            MagnetBallKind ballKind, Vector3 origin, Vector3 direction) {
            // Host-local shots reach this point directly, so the increasing-id rule is enforced
            // here too.
            if (!Host || id <= 0 || id <= lastHostShotId) return;
            lastHostShotId = id;
            // With no sender, the shot is the host's own; when offline, the actor is 0.
            lastHostShotActor = sender != null ? sender.ActorNumber : Networked ? PhotonNetwork.LocalPlayer.ActorNumber : 0;
            lastHostShotAccepted = false;
            // RemoveSlot is checked last, so the ball is consumed only when every other check has
            // passed.
            if (!MagnetHostActive || !InPlay || !Alive(avatar) || MagnetGrabber == null || MagnetGrabber.grabbed ||
                hostPullId != 0 || hostRetrieveId != 0 || slotRevision != magnetSlotRevision ||
                !TryValidateShot(origin, direction, out Vector3 adjusted) ||
                !magnetSlots.TryOldestBall(out MagnetSlotEntry ball) || ball.Order != ballOrder || ball.Ball != ballKind ||
                !magnetSlots.RemoveSlot(ball.Slot)) {
                SendShotState(id, false, sender);
                return;
            }
            BroadcastMagnetSlots();
            // The same key ties the pending shot to its flight visual.
            int visualKey = ShotVisualKey(id);
            // Large balls get radius .2 and others .12, and the direct damage scales with the
            // power upgrade level.
            pendingHostShots.Add(new PendingHostShot {
                Key = visualKey, Ball = ballKind,
                DirectDamage = MagnetShotRules.DirectDamage(ballKind, RoleUpgradeSettings.Level(avatar, "SyvoLorMagnetPower")),
                Position = origin, Direction = adjusted,
                Remaining = 60f, Radius = ballKind == MagnetBallKind.Large ? .2f : .12f,
                Shooter = avatar
            });
            // A failing visual is only logged; the shot stays queued and is still reported as
            // accepted.
            try {
                SpawnFlightVisual(visualKey, origin, adjusted, ballKind == MagnetBallKind.Large);
            } catch (System.Exception exception) {
                SynoRioPlugin.Logger.LogWarning("Magnet shot visual failed: " + exception.Message);
            }
            lastHostShotAccepted = true;
            SendShotState(id, true, sender);
        }
    }
}
