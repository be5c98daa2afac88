/*
 * Tracks which cargo object the magnet is flying and the waypoint it flies toward, mirrors that
 * state from the host to other clients, and drives a local flight effect from it. It also forges
 * hoverboards from the front-slot item or the pulled item. On the host, SetMagnetFlight applies
 * the state locally and throttles its RPCs, and SendMagnetFlightSnapshot sends the current state
 * to a single player. Clients receive the state in DortedorMagnetFlightRPC; if the cargo's view is
 * not found yet, they keep its id pending until UpdateMagnetFlightFx can resolve it. Hoverboard
 * requests reach HandleHoverboardRequest on the host, directly or by RPC, and TryForgeHoverboard
 * spawns the board, destroys the item and broadcasts a compression visual.
 */
using SynoRio.Roles.Patches;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles {
    internal sealed partial class RoleGameplayRelay : MonoBehaviourPunCallbacks {
        private void SetMagnetFlight(PhysGrabObject cargo, Vector3 waypoint) {
            // This is read before ApplyMagnetFlight overwrites flightCargo, so a change of cargo,
            // including a change to null, is sent at once and skips the throttle.
            bool target = !ReferenceEquals(cargo, flightCargo);
            ApplyMagnetFlight(cargo, waypoint);
            // For an unchanged cargo, a send needs a non-null cargo, an elapsed send interval and
            // a waypoint that moved at least 0.2 m (squared distance .04).
            if (!Networked || !Host || base.photonView == null || base.photonView.ViewID <= 0 || !target && (cargo == null || Time.time < nextFlightUpdate || (waypoint - sentFlightWaypoint).sqrMagnitude < .04f)) return;
            // The view id is read after the apply, so clearing the cargo sends 0 and tells clients
            // to clear theirs.
            base.photonView.RPC("DortedorMagnetFlightRPC", RpcTarget.Others, FlightCargoViewId, waypoint);
            sentFlightWaypoint = waypoint;
            nextFlightUpdate = Time.time + FlightSendInterval;
        }

        int FlightCargoViewId => flightCargo != null && flightCargo.photonView != null ? flightCargo.photonView.ViewID : 0;
        /// <summary>
        /// Nothing is sent when no cargo is flying, because a joining player has nothing to clear.
        /// </summary>
        void SendMagnetFlightSnapshot(Photon.Realtime.Player recipient) {
            if (!Host || !Networked || base.photonView == null || base.photonView.ViewID <= 0 || recipient.IsInactive) return;
            int viewId = FlightCargoViewId;
            if (viewId > 0) base.photonView.RPC("DortedorMagnetFlightRPC", recipient, viewId, flightWaypoint);
        }

        [PunRPC]
        public void DortedorMagnetFlightRPC(int viewId, Vector3 waypoint, PhotonMessageInfo info) {
            // Rejects senders other than the host, messages from another scene, negative ids and
            // waypoints that are not finite.
            if (!FromHost(info) || scene != SceneManager.GetActiveScene() || viewId < 0 || !MagnetTargeting.IsFinite(waypoint)) return;
            PhysGrabObject cargo = viewId > 0 ? PhotonView.Find(viewId)?.GetComponent<PhysGrabObject>() : null;
            // If the cargo's view is unknown here, its id is kept and the waypoint is applied with
            // a null cargo, so the effect stops until the object appears.
            pendingFlightCargoViewId = viewId > 0 && cargo == null ? viewId : 0;
            ApplyMagnetFlight(cargo, waypoint);
        }

        void ApplyMagnetFlight(PhysGrabObject cargo, Vector3 waypoint) {
            // Stopping the effect on a change of cargo keeps the old object's effect from carrying
            // over to the new one.
            if (!ReferenceEquals(flightCargo, cargo)) flightFx?.Stop();
            flightCargo = cargo;
            flightWaypoint = waypoint;
        }

        void UpdateMagnetFlightFx() {
            if (!InPlay) {
                flightFx?.Stop();
                return;
            }
            // Resolves a cargo id that arrived before its object existed, reusing the waypoint
            // that was stored with it.
            if (pendingFlightCargoViewId > 0) {
                PhysGrabObject cargo = PhotonView.Find(pendingFlightCargoViewId)?.GetComponent<PhysGrabObject>();
                if (cargo != null) {
                    pendingFlightCargoViewId = 0;
                    ApplyMagnetFlight(cargo, flightWaypoint);
                }
            }
            if (flightCargo == null || flightCargo.dead || flightCargo.rb == null) {
                flightFx?.Stop();
                return;
            }
            // The effect is created lazily under this transform and is only disposed of by
            // ResetMagnetFlightFx.
            if (flightFx == null) flightFx = new MagnetFlightFx(transform);
            flightFx.Update(flightCargo, flightWaypoint);
        }
        void ResetMagnetFlightFx() {
            flightCargo = null;
            pendingFlightCargoViewId = 0;
            flightWaypoint = default;
            sentFlightWaypoint = default;
            nextFlightUpdate = 0;
            flightFx?.Dispose();
            flightFx = null;
        }
        /// <summary>
        /// With no local pull, the source is the item stored in the front slot. During a pull it is
        /// the pull target, unless the pull is stopping or committed to delivery, in which case
        /// there is no source.
        /// </summary>
        PhysGrabObject HoverboardSource => localPullId == 0 ? FindStoredItem(magnetSlots.ViewIdAt(MagnetSlotKind.Front))
            : localPullStopping || localPullCommittedToDelivery ? null : localPullTarget;

        internal bool CanForgeHoverboard =>
            localRetrieveId == 0 && localCompressId == 0 && localShotId == 0 && !MagnetHoverboard.LocalRiding &&
            MagnetTargeting.CanForgeHoverboard(HoverboardSource);
        bool RequestHoverboard() {
            if (!CanForgeHoverboard || MagnetGrabber.grabbed) return false;
            PhysGrabObject target = HoverboardSource;
            // A client returns true once it has sent, without waiting for a reply; if the target
            // has no valid view, nothing is sent at all.
            if (Host) HandleHoverboardRequest(target);
            else if (target.photonView != null && target.photonView.ViewID > 0)
                base.photonView.RPC("DortedorMagnetForgeBoardRPC", RpcTarget.MasterClient, sentRevision, target.photonView.ViewID);
            localPullChoosingDestination = false;
            deliveryPreview = null;
            return true;
        }

        [PunRPC]
        public void DortedorMagnetForgeBoardRPC(int revision, int targetId, PhotonMessageInfo info) {
            if (!ValidMagnetRequest(revision, info) || targetId <= 0) return;
            PhysGrabObject target = PhotonView.Find(targetId)?.GetComponent<PhysGrabObject>();
            if (!(target is null)) HandleHoverboardRequest(target);
        }

        void HandleHoverboardRequest(PhysGrabObject target) {
            if (!MagnetHostActive || !InPlay || !Alive(avatar) || MagnetGrabber.grabbed || hostRetrieveId != 0 ||
                !MagnetTargeting.CanForgeHoverboard(target)) return;
            if (hostPullId != 0) {
                // During a host pull, forging only sets a flag on the pull, and only for the same
                // target at the front stage, not pulled from the front and not delivering; any
                // other request is dropped.
                if (hostPullTarget == target && hostPullStage == PullStage.Front && !hostPullFromFront && hostDelivery == null) {
                    hostPullForgeBoard = true;
                    hostPullChoosingDestination = false;
                }
                return;
            }
            // Without a pull, only the item stored in the front slot may be forged, and the slots
            // are rebroadcast because the front slot was released.
            if (FindStoredItem(magnetSlots.ViewIdAt(MagnetSlotKind.Front)) == target && TryForgeHoverboard(target, true))
                BroadcastMagnetSlots();
        }

        bool TryForgeHoverboard(PhysGrabObject target, bool fromFront = false) {
            // Needs the item's hull bounds and the player's yaw; the board spawns at the hull
            // center and faces along that yaw.
            if (!MagnetTargeting.CanForgeHoverboard(target) || !MagnetPullPath.TryHull(target, out Bounds bounds, out _) ||
                !MagnetTargeting.TryPlayerYaw(avatar, out float yaw)) return false;
            Quaternion rotation = Quaternion.Euler(0, yaw, 0);
            if (!MagnetHoverboardPrefab.TrySpawn(bounds.center, rotation, target.rb)) return false;
            // The front slot is released only after the board has spawned, so a failed spawn
            // leaves the item stored.
            if (fromFront) ReleaseMagnetSlot(MagnetSlotKind.Front, false);
            target.DestroyPhysGrabObject();
            // The radius scales with the hull diagonal. A 1×1×1 hull gives 1.732 × .65 ≈ 1.13; a
            // 2×2×2 hull gives 2.25, which is clamped to 1.25.
            float radius = Mathf.Clamp(bounds.size.magnitude * .65f, .3f, 1.25f);
            MagnetCompressionVisual.Spawn(bounds.center, radius);
            PlayCueOnHost(avatar, RoleCue.MagnetCompress);
            if (Networked) base.photonView.RPC("DortedorMagnetCompressVisualRPC", RpcTarget.Others,
                bounds.center, radius, scene.name);
            return true;
        }
    }
}
