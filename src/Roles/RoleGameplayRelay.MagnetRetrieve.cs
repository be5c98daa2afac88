/*
 * Moves the oldest stored top item into the front slot by flying it physically toward the player,
 * with the host running the simulation. The local player starts a request with a fresh sequence
 * id. The host validates it in StartHostRetrieve, moves the slot entry to the front right away,
 * and flies the item in TickMagnetRetrievePhysics until it arrives, stalls or times out.
 * FinishHostRetrieve then either commits the item to the front slot or returns it to its original
 * slot. SendRetrieveState tells the requester the outcome; the requester keeps the retrieve open
 * and pays stamina while it is accepted. Ids only increase, so stale or repeated requests are
 * ignored.
 */
using System.Collections.Generic;
using SynoRio.Roles.Patches;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SynoRio.Roles {
    internal sealed partial class RoleGameplayRelay : MonoBehaviourPunCallbacks {
        internal bool MagnetRetrieveActive => localRetrieveId != 0 && localRetrieveAccepted;
        /// <summary>
        /// A retrieve needs an empty front slot, a stored top item and no other local magnet action
        /// in progress.
        /// </summary>
        internal bool CanUseMagnetRetrieve =>
            localRetrieveId == 0 && localPullId == 0 && localCompressId == 0 && localShotId == 0 &&
            Alive(avatar) && !magnetSlots.FrontOccupied && magnetSlots.TryOldestTop(out _) &&
            MagnetGrabber != null && !MagnetGrabber.grabbed && CanSendMagnet;

        void UpdateLocalRetrieve(bool allowed, bool pressed) {
            if (localRetrieveId != 0) {
                // Before acceptance, the deadline is 2 s after the press; after acceptance it is
                // infinite, so only losing permission ends the request here.
                if (!allowed || MagnetNow >= localRetrieveDeadline) ClearLocalRetrieve();
                return;
            }
            if (!allowed || !pressed || !CanUseMagnetRetrieve) return;
            // magnetSequence is shared with shot ids, so every local request gets a fresh,
            // increasing id.
            localRetrieveId = ++magnetSequence;
            localRetrieveAccepted = false;
            localRetrieveDeadline = MagnetNow + 2;
            if (Host) StartHostRetrieve(localRetrieveId, null);
            else base.photonView.RPC("DortedorMagnetRetrieveRequestRPC", RpcTarget.MasterClient, localRetrieveId, sentRevision);
        }

        [PunRPC]
        public void DortedorMagnetRetrieveRequestRPC(int id, int revision, PhotonMessageInfo info) {
            // The host ignores repeats and any id at or below the last one it has seen.
            if (id <= 0 || !ValidMagnetRequest(revision, info) || id <= lastHostRetrieveId) return;
            StartHostRetrieve(id, info.Sender);
        }

        void StartHostRetrieve(int id, Player sender) {
            if (!Host || id <= 0 || id <= lastHostRetrieveId) return;
            // The id is recorded before any check, so even a rejected id can never be replayed.
            lastHostRetrieveId = id;
            if (hostRetrieveId != 0 || hostPullId != 0 || !CanStartHostRetrieve(out MagnetSlotEntry entry, out PhysGrabObject item)) {
                SendRetrieveState(id, false, sender);
                return;
            }
            if (!magnetSlots.TryTakeOldestTopToFront(out MagnetSlotEntry taken) || taken.ViewId != entry.ViewId || taken.Slot != entry.Slot) {
                SendRetrieveState(id, false, sender);
                return;
            }
            // If the item's physics cannot be woken, the entry goes back to its original slot and
            // its stored physics is suppressed again. If even that reinsert fails, the item's
            // stored state and ownership records are dropped and the slots are rebroadcast.
            if (!TryStartRetrievePhysics(item)) {
                if (magnetSlots.TryReinsert(taken, taken.Slot)) {
                    localStoredItems[taken.ViewId] = item;
                    SuppressTopPhysics(item, taken.Slot);
                } else {
                    RestoreTopPhysics(item);
                    if (!(item is null)) {
                        StoredTopOwners.Remove(item);
                        if (PullOwners.TryGetValue(item, out RoleGameplayRelay owner) && owner == this) PullOwners.Remove(item);
                    }
                    localStoredItems.Remove(taken.ViewId);
                    storedTopPhysics.Remove(taken.ViewId);
                    storedTopMotion.Remove(taken.ViewId);
                    BroadcastMagnetSlots();
                }
                SendRetrieveState(id, false, sender);
                return;
            }
            // The host gives the flight 6 s, starts the blocked time at zero and claims the item
            // for this relay in PullOwners.
            hostRetrieveId = id;
            hostRetrieveTarget = item;
            hostRetrieveEntry = taken;
            hostRetrieveDeadline = MagnetNow + 6;
            hostRetrieveBlockedSince = 0;
            retrievePath.Reset();
            PullOwners[item] = this;
            BroadcastMagnetSlots();
            SendRetrieveState(id, true, sender);
        }

        bool CanStartHostRetrieve(out MagnetSlotEntry entry, out PhysGrabObject item) {
            entry = default;
            item = null;
            if (!MagnetHostActive || !InPlay || !Alive(avatar) || MagnetGrabber == null || MagnetGrabber.grabbed) return false;
            Transform aimTransform = MagnetAim;
            if (aimTransform == null || magnetSlots.FrontOccupied || hostRetrieveId != 0 || hostPullId != 0 ||
                !magnetSlots.TryOldestTop(out entry)) return false;
            item = FindStoredItem(entry.ViewId);
            // The item must still carry the stored id of this slot entry and must not be held by
            // anyone.
            if (item == null || !MagnetTargeting.IsStoredUsable(item) || item.playerGrabbing.Count > 0 || item.grabbedLocal ||
                MagnetStoredId(item) != entry.ViewId || item.rb == null) return false;
            float reach = MagnetStats.GrabRange(MagnetGrabber);
            // The start also requires a delivery point within grab range, so an item that could
            // never arrive is not started.
            return retrievePath.TryPlayerDeliveryPoint(item, aimTransform, reach, true, out _);
        }

        bool TryStartRetrievePhysics(PhysGrabObject item) {
            if (item.rb == null || !MagnetTargeting.IsStoredUsable(item)) return false;
            RestoreTopPhysics(item);
            // Re-enabling top physics must leave a non-kinematic body, because the flight works
            // only through forces.
            return item.rb != null && !item.rb.isKinematic;
        }

        void TickMagnetRetrieve() {
            // On the local side, leaving play, losing the Magnet role or passing the deadline ends
            // the request without telling the host.
            if (MagnetLocal && localRetrieveId != 0) {
                // While the request is accepted, holding it costs MagnetHoldCostPerSecond ×
                // deltaTime stamina each tick; running out cancels it on the host as well.
                if (!InPlay || !HasAssignedRole(avatar, RoleId.Magnet) || MagnetNow >= localRetrieveDeadline)
                    ClearLocalRetrieve();
                else if (localRetrieveAccepted && !DrainMagnetStamina(MagnetHoldCostPerSecond * Time.deltaTime)) {
                    // The id is saved because ClearLocalRetrieve zeroes localRetrieveId before the
                    // cancel is sent.
                    int cancelled = localRetrieveId;
                    ClearLocalRetrieve();
                    if (Host) FinishHostRetrieve(false);
                    else if (CanSendMagnet && base.photonView != null && base.photonView.ViewID > 0)
                        base.photonView.RPC("DortedorMagnetRetrieveCancelRPC", RpcTarget.MasterClient, cancelled, sentRevision);
                }
            }
            // This host-side timeout runs regardless of what the requester does.
            if (Host && hostRetrieveId != 0 && MagnetNow >= hostRetrieveDeadline) FinishHostRetrieve(false);
        }

        [PunRPC]
        public void DortedorMagnetRetrieveCancelRPC(int id, int revision, PhotonMessageInfo info) {
            // Only the owner of this relay's view, at the current revision, may cancel, and only
            // the retrieve that is currently active.
            if (!Host || !IsOwner(info) || revision != receivedRevision) return;
            EnsureScene();
            if (id != hostRetrieveId) return;
            FinishHostRetrieve(false);
        }

        void TickMagnetRetrievePhysics() {
            if (!Host || hostRetrieveId == 0) return;
            PhysGrabObject item = hostRetrieveTarget;
            Transform aimTransform = MagnetAim;
            // Blocked time is counted in fixed-step seconds.
            float delta = Time.fixedDeltaTime;
            if (!MagnetHostActive || !InPlay || !Alive(avatar) || MagnetGrabber == null || MagnetGrabber.grabbed ||
                aimTransform == null || MagnetNow >= hostRetrieveDeadline || item == null || item.dead || item.rb == null ||
                item.playerGrabbing.Count > 0 || item.grabbedLocal || !MagnetTargeting.IsStoredUsable(item) || magnetSlots.FrontOccupied) {
                FinishHostRetrieve(false);
                return;
            }
            float reach = MagnetStats.GrabRange(MagnetGrabber);
            // When no delivery point is reachable, the item hovers and is braked, the flight
            // effect is cleared, and blocked time grows until passing RetrieveBlockedLimit ends
            // the retrieve as a failure.
            if (!retrievePath.TryPlayerDeliveryPoint(item, aimTransform, reach, true, out Vector3 goal)) {
                SetMagnetFlight(null, default);
                BrakeRetrieve(item);
                hostRetrieveBlockedSince += delta;
                if (hostRetrieveBlockedSince > RetrieveBlockedLimit) FinishHostRetrieve(false);
                return;
            }
            Vector3 center = MagnetPullPath.Center(item);
            float extent = MagnetPullPath.MaxExtent(item);
            Rigidbody rb = item.rb;
            Vector3 goalOffset = center - goal;
            // Arrival needs both a position within the radius for the item's extent and a speed of
            // at most 0.8 m/s, so a fast pass through the goal does not count.
            if (goalOffset.magnitude <= MagnetMath.FrontArrivalRadius(extent)) {
                Vector3 velocity = rb.velocity;
                if (velocity.magnitude <= .8f) {
                    FinishHostRetrieve(true);
                    return;
                }
            }
            if (!TryGetRetrieveMotion(item, aimTransform, reach, goal, center, out Vector3 desiredVelocity, out Vector3 cargoWaypoint)) {
                FinishHostRetrieve(false);
                return;
            }
            Vector3 waypointOffset = cargoWaypoint - center;
            // A stall means the waypoint is within 5 cm of the center (squared .0025) while the
            // item moves under 0.25 m/s; any progress resets the timer.
            if (waypointOffset.sqrMagnitude < .0025f) {
                Vector3 velocity = rb.velocity;
                if (velocity.magnitude < .25f) hostRetrieveBlockedSince += delta;
                else hostRetrieveBlockedSince = 0;
            } else hostRetrieveBlockedSince = 0;
            if (hostRetrieveBlockedSince > RetrieveBlockedLimit) {
                FinishHostRetrieve(false);
                return;
            }
            // The flight effect shows only while the desired speed exceeds 0.2 m/s (squared .04).
            SetMagnetFlight(desiredVelocity.sqrMagnitude > .04f ? item : null, cargoWaypoint);
            // Steers by velocity error. A desired (0,0,2) with the body at rest gives 24, clamped
            // to 22 m/s². Subtracting gravity makes the item weightless, and the torque damps its
            // spin.
            Vector3 force = Vector3.ClampMagnitude((desiredVelocity - rb.velocity) * 12, 22);
            rb.AddForce(force - Physics.gravity, ForceMode.Acceleration);
            rb.AddTorque(Vector3.ClampMagnitude(-rb.angularVelocity * 4, 10), ForceMode.Acceleration);
        }

        bool TryGetRetrieveMotion(PhysGrabObject target, Transform aim, float reach, Vector3 goal,
            Vector3 center, out Vector3 desiredVelocity, out Vector3 waypoint) {
            desiredVelocity = Vector3.zero;
            // The center is a default for the out parameter; TryWaypoint overwrites it.
            waypoint = center;
            if (!retrievePath.TryWaypoint(target, aim, reach, goal, out waypoint)) return false;
            Rigidbody rb = target.rb;
            int level = RoleUpgradeSettings.Level(avatar, "SyvoLorMagnetPower");
            // The speed cap depends on the tuning value, the body's mass, and the player's power
            // upgrade level and gain.
            float maxSpeed = MagnetMath.PullSpeed(RoleTuning.MagnetPullSpeed.Value, rb.mass, level, RoleUpgradeSettings.Gain("SyvoLorMagnetPower"));
            // The pull is proportional: a waypoint 1 m away asks for 3.75 m/s unless maxSpeed is
            // lower.
            desiredVelocity = Vector3.ClampMagnitude((waypoint - center) * 3.75f, maxSpeed);
            return true;
        }

        static void BrakeRetrieve(PhysGrabObject target) {
            Rigidbody rb = target.rb;
            rb.AddForce(-Physics.gravity, ForceMode.Acceleration);
            // Cancels gravity and pushes against the motion with at most 12 m/s²;
            // TickMagnetRetrievePhysics checks rb before calling.
            rb.AddForce(Vector3.ClampMagnitude(-rb.velocity * 6, 12), ForceMode.Acceleration);
        }

        void FinishHostRetrieve(bool transferred) {
            int id = hostRetrieveId;
            // Returns at once when no retrieve is active, so repeated calls do nothing.
            if (id == 0) return;
            SetMagnetFlight(null, default);
            PhysGrabObject item = hostRetrieveTarget;
            MagnetSlotEntry entry = hostRetrieveEntry;
            bool available = false;
            // On success, the entry goes to the front slot. On failure, or when the front insert
            // fails, the entry's original slot is tried and its stored physics is suppressed.
            if (transferred && CanRetrieveTarget(item) && magnetSlots.TryReinsert(entry, MagnetSlotKind.Front)) {
                localStoredItems[entry.ViewId] = item;
                available = true;
            } else if (CanRetrieveTarget(item) && magnetSlots.TryReinsert(entry, entry.Slot)) {
                localStoredItems[entry.ViewId] = item;
                SuppressTopPhysics(item, entry.Slot);
                available = true;
            }
            // If neither insert worked, the item leaves storage and this relay's claim on it is
            // dropped.
            if (!available) {
                if (!(item is null) && PullOwners.TryGetValue(item, out RoleGameplayRelay owner) && owner == this)
                    PullOwners.Remove(item);
                localStoredItems.Remove(entry.ViewId);
            }
            ResetHostRetrieveState();
            BroadcastMagnetSlots();
            // The inactive state goes to the owner of this view, the magnet player.
            SendRetrieveState(id, false, Networked && base.photonView != null ? base.photonView.Owner : null);
        }

        static bool CanRetrieveTarget(PhysGrabObject target) =>
            target != null && !target.dead && target.playerGrabbing.Count == 0 && !target.grabbedLocal && MagnetTargeting.IsStoredUsable(target);

        void SendRetrieveState(int id, bool active, Player recipient) {
            // The stored view id is only sent with an active state.
            int viewId = active && hostRetrieveEntry.ViewId > 0 ? hostRetrieveEntry.ViewId : 0;
            // A local magnet player gets the state applied directly. Otherwise receivedRevision is
            // sent so the requester can match it against its own sentRevision.
            if (MagnetLocal) ApplyRetrieveState(id, active, viewId);
            else if (Networked && base.photonView != null && recipient != null && !recipient.IsInactive)
                base.photonView.RPC("DortedorMagnetRetrieveStateRPC", recipient, id, receivedRevision, active, viewId);
        }

        [PunRPC]
        public void DortedorMagnetRetrieveStateRPC(int id, int revision, bool active, int viewId, PhotonMessageInfo info) {
            // Ignored unless it comes from the host and carries the revision this client last
            // sent.
            if (FromHost(info) && revision == sentRevision) ApplyRetrieveState(id, active, viewId);
        }

        void ApplyRetrieveState(int id, bool active, int viewId) {
            // Replies for an older or already cleared local id are ignored.
            if (!MagnetLocal || id == 0 || id != localRetrieveId) return;
            if (active) {
                localRetrieveAccepted = true;
                // Once the request is accepted, the local timeout stops applying; the host's
                // deadline, stamina drain or an inactive reply ends it instead.
                localRetrieveDeadline = double.PositiveInfinity;
                // A view id of zero keeps the previous value.
                clientRetrieveViewId = viewId > 0 ? viewId : clientRetrieveViewId;
            } else {
                clientRetrieveViewId = 0;
                ClearLocalRetrieve();
            }
        }

        void ClearLocalRetrieve() {
            localRetrieveId = 0;
            localRetrieveAccepted = false;
            localRetrieveDeadline = 0;
            clientRetrieveViewId = 0;
        }

        void ResetHostRetrieveState() {
            hostRetrieveId = 0;
            hostRetrieveTarget = null;
            hostRetrieveEntry = default;
            hostRetrieveDeadline = 0;
            hostRetrieveBlockedSince = 0;
            clientRetrieveViewId = 0;
            retrievePath.Reset();
        }

        void ResetMagnetRetrieve() {
            // Drops the pull claim whoever holds it, unlike FinishHostRetrieve, which checks the
            // owner.
            if (hostRetrieveTarget != null) PullOwners.Remove(hostRetrieveTarget);
            ResetHostRetrieveState();
            ClearLocalRetrieve();
        }
    }
}
