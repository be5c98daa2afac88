/*
 * Keeps items parked in the magnet's top slots frozen in place. The first store records each
 * body's mass, gravity, kinematic flag and collider exclude masks, turns it into a light kinematic
 * body, and makes it stop colliding. Most items have every collider layer excluded; a death head
 * instead ignores collisions only with the carrying avatar's colliders. Spin and sway values
 * captured at store time feed the pose helpers, and every release path goes through
 * RestoreTopPhysics and usually rebroadcasts the slot state. The same relay also settles engineer
 * repairs (stamina reserved first, then committed or refunded once the host decides), moves one
 * upgrade level between sprint speed and energy for the runner, and runs the athlete's throttled
 * rush scan, which hits one enemy and sends grab-beam overcharge fatigue to the avatar's owner.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace SynoRio.Roles;

internal sealed partial class RoleGameplayRelay : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Composes the stored pose from right to left: start from BaseRotation, spin about the
    /// captured SpinAxis by SpinSpeed × elapsed degrees, then turn about world up by the AngleDelta
    /// between the stored and current arc yaw. At elapsed 0 with an unchanged yaw, the result is
    /// BaseRotation itself.
    /// </summary>
    private static Quaternion TopSlotRotation(StoredTopMotion motion, float elapsed, float yaw)
    {
        float conveyorYaw = MagnetMath.AngleDelta(yaw, motion.StoredArcYaw);
        Quaternion spin = Quaternion.AngleAxis(motion.SpinSpeed * elapsed, motion.SpinAxis);
        return Quaternion.AngleAxis(conveyorYaw, Vector3.up) * spin * motion.BaseRotation;
    }

    /// <summary>
    /// Builds the offset in the arc's frame: lateral along ArcRight, height along world up, depth
    /// along the axis perpendicular to both. Every term takes the item's own Phase, so items in
    /// different slots or with different view ids do not move in step.
    /// </summary>
    private static Vector3 TopSlotSway(StoredTopMotion motion, float elapsed, float yaw)
    {
        Vector3 right = MagnetTargeting.ArcRight(yaw);
        Vector3 forward = Vector3.Cross(right, Vector3.up);
        Vector3 sway = right * MagnetMath.SlotSwayLateral(elapsed, motion.Phase, motion.SwayAmplitude)
            + Vector3.up * MagnetMath.SlotSwayHeight(elapsed, motion.Phase, motion.SwayLift)
            + forward * MagnetMath.SlotSwayDepth(elapsed, motion.Phase, motion.SwayDepth);
        return sway;
    }

    /// <summary>
    /// Called repeatedly to keep an already stored item frozen. It reasserts the owner entry and
    /// the kinematic state without overwriting the originals that were first recorded.
    /// </summary>
    private void EnsureTopPhysics(PhysGrabObject item, MagnetSlotKind slot)
    {
        int viewId = MagnetStoredId(item);
        if (viewId == 0)
        {
            return;
        }
        // With no record yet, SuppressTopPhysics captures the untouched originals before anything
        // changes them, so a later restore returns real values and not the frozen ones.
        if (!storedTopPhysics.TryGetValue(viewId, out StoredTopPhysics state))
        {
            SuppressTopPhysics(item, slot);
            return;
        }
        StoredTopOwners[item] = this;
        Rigidbody? body = item.rb;
        if (body == null)
        {
            return;
        }
        // Death heads never have their layer masks changed. The ignore pairs are retried while
        // HeadPairsApplied is unset, which stays the case when no carrier colliders were found.
        if (state.DeathHead)
        {
            if (!state.HeadPairsApplied)
            {
                ApplyHeadIgnorePairs(state);
            }
            // Something made the body dynamic again, so motion is recaptured from its current pose
            // before it is refrozen; otherwise the sway would start from the old pose.
            if (!body.isKinematic)
            {
                storedTopMotion[viewId] = CaptureTopMotion(item, viewId, slot);
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.mass = 0.01f;
                body.useGravity = false;
                body.isKinematic = true;
            }
            return;
        }
        // Already frozen: only colliders that lost the all-layers mask are rewritten, and the
        // comparison skips colliders whose mask is already set.
        if (body.isKinematic) {
            foreach (Collider collider in state.Colliders)
            {
                if (collider != null && collider.excludeLayers.value != AllLayers.value)
                {
                    collider.excludeLayers = AllLayers;
                }
            }
            return;
        }
        // The body was made dynamic again: recapture its motion, zero its velocities before making
        // it kinematic, and exclude all layers on every collider.
        storedTopMotion[viewId] = CaptureTopMotion(item, viewId, slot);
        body.velocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.mass = 0.01f;
        body.useGravity = false;
        body.isKinematic = true;
        foreach (Collider collider in state.Colliders)
        {
            if (collider != null)
            {
                collider.excludeLayers = AllLayers;
            }
        }
    }


    /// <summary>
    /// Only the first call for a view id does anything. The ContainsKey guard stops a second call
    /// from recording the frozen 0.01 mass and kinematic flag as the "original" values.
    /// </summary>
    private void SuppressTopPhysics(PhysGrabObject item, MagnetSlotKind slot)
    {
        int viewId = MagnetStoredId(item);
        Rigidbody? body = item.rb;
        if (viewId == 0 || body == null || storedTopPhysics.ContainsKey(viewId))
        {
            return;
        }
        bool deathHead = MagnetTargeting.DeathHeadComponent(item) != null;
        // Inactive children are included. The mask array matches the collider array index for
        // index, and RestoreTopPhysics relies on that when it writes each mask back.
        Collider[] colliders = item.GetComponentsInChildren<Collider>(true);
        LayerMask[] mask = new LayerMask[colliders.Length];
        for (int index = 0; index < colliders.Length; index++)
        {
            if (colliders[index] != null)
            {
                mask[index] = colliders[index].excludeLayers;
            }
        }
        // Carrier colliders are captured only for death heads; every other item gets an empty
        // array, so its ignore-pair list stays empty.
        StoredTopPhysics state = new()
        {
            Mass = body.mass,
            UseGravity = body.useGravity,
            IsKinematic = body.isKinematic,
            DeathHead = deathHead,
            Colliders = colliders,
            CarrierColliders = deathHead ? CaptureCarrierColliders() : [],
            ExcludeLayers = mask
        };
        storedTopPhysics[viewId] = state;
        body.velocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.mass = 0.01f;
        body.useGravity = false;
        body.isKinematic = true;
        // A death head keeps its recorded layer masks and is only told to ignore the carrier's
        // colliders; all other items exclude every layer.
        if (deathHead)
        {
            ApplyHeadIgnorePairs(state);
        }
        else
        {
            foreach (Collider collider in colliders)
            {
                if (collider != null)
                {
                    collider.excludeLayers = AllLayers;
                }
            }
        }
        // Registering the owner lets the static ReleaseTopSlotForGrab find this relay. Motion is
        // captured last, from the pose the item is frozen in.
        StoredTopOwners[item] = this;
        storedTopMotion[viewId] = CaptureTopMotion(item, viewId, slot);
    }

    /// <summary>
    /// Takes a one-time snapshot of this avatar's colliders. It adds the PlayerController collider
    /// only when that controller drives this avatar, the PlayerAvatarCollision collider, and the
    /// tumble colliders only if the avatar is tumbling at this moment. Colliders that appear later
    /// are not added.
    /// </summary>
    private Collider[] CaptureCarrierColliders()
    {
        List<Collider> carrier = new(4);
        PlayerController? controller = PlayerController.instance;
        if (controller != null && controller.playerAvatarScript == avatar && controller.col != null)
        {
            AddCarrierCollider(carrier, controller.col);
        }
        PlayerAvatarCollision? avatarCollision = avatar != null ? avatar.GetComponent<PlayerAvatarCollision>() : null;
        if (avatarCollision != null && avatarCollision.Collider != null)
        {
            AddCarrierCollider(carrier, avatarCollision.Collider);
        }
        PlayerTumble? tumble = avatar != null ? avatar.tumble : null;
        if (avatar != null && avatar.isTumbling && tumble != null && tumble.colliders is not null)
        {
            foreach (Collider collider in tumble.colliders)
            {
                AddCarrierCollider(carrier, collider);
            }
        }
        return [.. carrier];
    }

    /// <summary>
    /// Skips null colliders and duplicates with a linear Contains check, so one collider reached
    /// through two sources is listed once.
    /// </summary>
    private static void AddCarrierCollider(List<Collider> carrier, Collider collider)
    {
        if (collider != null && !carrier.Contains(collider))
        {
            carrier.Add(collider);
        }
    }

    /// <summary>
    /// Marks every head and carrier collider pair as ignoring each other. It skips a collider
    /// paired with itself, two colliders on the same rigidbody, and pairs already recorded. It also
    /// skips pairs the physics engine already ignores, so IgnoredPairs holds only pairs set here,
    /// and a restore re-enables only those.
    /// </summary>
    private static void ApplyHeadIgnorePairs(StoredTopPhysics state)
    {
        if (state.HeadPairsApplied)
        {
            return;
        }
        foreach (Collider head in state.Colliders)
        {
            if (head == null)
            {
                continue;
            }
            foreach (Collider carrier in state.CarrierColliders)
            {
                if (carrier == null || carrier == head || carrier.attachedRigidbody == head.attachedRigidbody || ContainsIgnoredPair(state, head, carrier) || Physics.GetIgnoreCollision(head, carrier))
                {
                    continue;
                }
                Physics.IgnoreCollision(head, carrier, true);
                state.IgnoredPairs.Add(new IgnoredHeadPair(head, carrier));
            }
        }
        // Set only when there were carrier colliders; with an empty array the flag stays false and
        // EnsureTopPhysics will call this again.
        state.HeadPairsApplied = state.CarrierColliders.Length != 0;
    }

    private static bool ContainsIgnoredPair(StoredTopPhysics state, Collider head, Collider carrier)
    {
        foreach (IgnoredHeadPair pair in state.IgnoredPairs)
        {
            if (pair.Head == head && pair.Carrier == carrier)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// LocalAnchor is the hull centre's offset from the pivot, expressed in the item's own frame
    /// through the inverse rotation. SpinAxis is the item's up axis at capture time. SpinSpeed is a
    /// per-view-id rate signed by SpinDirection.
    /// </summary>
    private StoredTopMotion CaptureTopMotion(PhysGrabObject item, int viewId, MagnetSlotKind slot)
    {
        Transform transform = item.transform;
        Quaternion rotation = transform.rotation;
        // When TryHull fails, the centre falls back to the pivot, which makes LocalAnchor zero.
        Vector3 center = MagnetPullPath.TryHull(item, out Bounds hull, out _) ? hull.center : transform.position;
        MagnetItemSize size = MagnetTargeting.Size(item);
        float amplitude = MagnetMath.SlotSwayAmplitude(size);
        return new StoredTopMotion
        {
            LocalAnchor = Quaternion.Inverse(rotation) * (center - transform.position),
            BaseRotation = rotation,
            SpinAxis = rotation * Vector3.up,
            CapturedPosition = transform.position,
            StoredAt = Time.time,
            StoredArcYaw = CurrentArcYaw,
            Phase = MagnetMath.SlotPhase(viewId, (int)(slot == MagnetSlotKind.None ? MagnetSlotKind.Center : slot)),
            SpinSpeed = MagnetMath.SpinDegreesPerSecond(viewId) * MagnetMath.SpinDirection(viewId),
            SwayAmplitude = amplitude,
            SwayLift = MagnetMath.SlotSwayLift(size),
            SwayDepth = amplitude * 0.55f
        };
    }

    /// <summary>
    /// Drops the local-store and owner entries even when no physics record exists. When a record
    /// exists, it re-enables the pairs it ignored, then puts back each rigidbody setting only if
    /// that setting still holds its frozen value. A mass that other code changed to 2 meanwhile
    /// stays 2.
    /// </summary>
    private void RestoreTopPhysics(PhysGrabObject? item)
    {
        int viewId = item != null ? MagnetStoredId(item) : 0;
        if (viewId == 0)
        {
            return;
        }
        _ = localStoredItems.Remove(viewId);
        if (item != null)
        {
            _ = StoredTopOwners.Remove(item);
        }
        if (!storedTopPhysics.TryGetValue(viewId, out StoredTopPhysics state))
        {
            return;
        }

        _ = storedTopPhysics.Remove(viewId);
        _ = storedTopMotion.Remove(viewId);
        // Pairs are re-enabled before the body is touched; a pair is skipped if either collider is
        // now null.
        foreach (IgnoredHeadPair pair in state.IgnoredPairs)
        {
            if (pair.Head != null && pair.Carrier != null)
            {
                Physics.IgnoreCollision(pair.Head, pair.Carrier, false);
            }
        }
        state.IgnoredPairs.Clear();
        if (item == null || item.rb == null)
        {
            return;
        }
        Rigidbody body = item.rb;
        if (Mathf.Approximately(body.mass, 0.01f))
        {
            body.mass = state.Mass;
        }
        if (!body.useGravity)
        {
            body.useGravity = state.UseGravity;
        }
        if (body.isKinematic)
        {
            body.isKinematic = state.IsKinematic;
        }

        // Death-head masks were never changed, so only other items get masks back. A collider
        // whose mask is no longer exactly all layers was changed elsewhere and keeps its current
        // mask.
        if (!state.DeathHead)
        {
            for (int index = 0; index < state.Colliders.Length; index++)
            {
                Collider collider = state.Colliders[index];
                if (collider == null || collider.excludeLayers.value != AllLayers.value)
                {
                    continue;
                }
                collider.excludeLayers = state.ExcludeLayers[index];
            }
        }
        // Wakes the body so it resumes simulation at once instead of staying asleep where it was
        // frozen.
        body.WakeUp();
    }

    /// <summary>
    /// The Front slot needs only usability and capacity. A top slot also needs an aim transform, a
    /// grabber, and a pull waypoint to the slot point within the grabber's grab range; the waypoint
    /// itself is discarded.
    /// </summary>
    private bool CanStoreInSlot(PhysGrabObject item, MagnetItemSize size, MagnetSlotKind destination)
    {
        if (destination == MagnetSlotKind.None || !MagnetTargeting.IsStoredUsable(item) || !magnetSlots.CanStoreAt(size, destination))
        {
            return false;
        }
        if (destination == MagnetSlotKind.Front)
        {
            return true;
        }
        Transform? aim = MagnetAim;
        if (aim == null || MagnetGrabber == null)
        {
            return false;
        }
        Vector3 point = MagnetTargeting.TopSlotPoint(avatar!, destination, item, CurrentArcYaw);
        float range = Patches.MagnetStats.GrabRange(MagnetGrabber);
        return pullPath.TrySlotWaypoint(item, aim, range, point, out _);
    }

    /// <summary>
    /// The slot is reserved first, and a failed reservation returns false with nothing changed.
    /// Only top slots freeze the item; the Front slot leaves its physics as is.
    /// </summary>
    private bool TryStoreInSlot(PhysGrabObject item, MagnetItemSize size, MagnetSlotKind destination)
    {
        int viewId = MagnetStoredId(item);
        if (viewId == 0 || !MagnetTargeting.IsStoredUsable(item) || !magnetSlots.TryAddAt(viewId, size, destination))
        {
            return false;
        }
        localStoredItems[viewId] = item;
        if (destination != MagnetSlotKind.Front)
        {
            SuppressTopPhysics(item, destination);
        }
        BroadcastMagnetSlots();
        return true;
    }

    /// <summary>
    /// When the item can no longer be found there is no body to restore, so only its physics and
    /// motion records are dropped. Callers that release several slots can pass broadcast false and
    /// send one update at the end.
    /// </summary>
    private void ReleaseMagnetSlot(MagnetSlotKind slot, bool broadcast)
    {
        int viewId = magnetSlots.ViewIdAt(slot);
        if (viewId == 0)
        {
            return;
        }
        magnetSlots.RemoveSlot(slot);
        PhysGrabObject? item = FindStoredItem(viewId);
        if (item != null)
        {
            RestoreTopPhysics(item);
            _ = PullOwners.Remove(item);
        }
        else
        {
            _ = storedTopPhysics.Remove(viewId);
            _ = storedTopMotion.Remove(viewId);
        }
        _ = localStoredItems.Remove(viewId);
        if (broadcast)
        {
            BroadcastMagnetSlots();
        }
    }

    /// <summary>
    /// The first loop restores the non-ball slot entries and clears the slots. The second loop
    /// walks a copy of the keys, because RestoreTopPhysics removes entries while it runs, which
    /// would break enumeration of the live dictionary. The third loop removes only the static owner
    /// entries that point to this relay, leaving entries held by other relays.
    /// </summary>
    private void ClearMagnetSlots(bool broadcast)
    {
        if (magnetSlots.Count != 0)
        {
            foreach (MagnetSlotEntry entry in magnetSlots.Snapshot())
            {
                if (entry.IsBall)
                {
                    continue;
                }
                PhysGrabObject? item = FindStoredItem(entry.ViewId);
                if (item == null)
                {
                    _ = storedTopPhysics.Remove(entry.ViewId);
                    _ = storedTopMotion.Remove(entry.ViewId);
                    _ = localStoredItems.Remove(entry.ViewId);
                    continue;
                }
                RestoreTopPhysics(item);
                _ = PullOwners.Remove(item);
            }
            magnetSlots.Clear();
        }
        foreach (int viewId in new List<int>(storedTopPhysics.Keys))
        {
            PhysGrabObject? item = FindStoredItem(viewId);
            if (item != null)
            {
                RestoreTopPhysics(item);
            }
            else
            {
                _ = storedTopPhysics.Remove(viewId);
                _ = storedTopMotion.Remove(viewId);
                _ = localStoredItems.Remove(viewId);
            }
        }
        foreach (PhysGrabObject item in new List<PhysGrabObject>(StoredTopOwners.Keys))
        {
            if (StoredTopOwners.TryGetValue(item, out RoleGameplayRelay? holder) && holder == this)
            {
                _ = StoredTopOwners.Remove(item);
            }
        }
        localStoredItems.Clear();
        storedTopMotion.Clear();
        if (broadcast)
        {
            BroadcastMagnetSlots();
        }
    }

    /// <summary>
    /// An item that is not in any slot still has leftover frozen state restored, but nothing is
    /// broadcast. A slotted item also loses pull ownership, and the new slot state is broadcast.
    /// </summary>
    private void ReleaseStoredFromGrab(PhysGrabObject item)
    {
        int viewId = MagnetStoredId(item);
        if (viewId == 0)
        {
            return;
        }
        if (!magnetSlots.RemoveView(viewId, out _))
        {
            RestoreTopPhysics(item);
            return;
        }
        RestoreTopPhysics(item);
        _ = PullOwners.Remove(item);
        BroadcastMagnetSlots();
    }

    /// <summary>
    /// Runs only on the master client or in singleplayer, and looks up through StoredTopOwners
    /// which relay froze the grabbed item.
    /// </summary>
    internal static void ReleaseTopSlotForGrab(PhysGrabObject item)
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || item == null)
        {
            return;
        }
        if (StoredTopOwners.TryGetValue(item, out RoleGameplayRelay? holder))
        {
            holder.ReleaseStoredFromGrab(item);
        }
    }

    /// <summary>
    /// Requires no request already pending, a current grab, the Engineer role, and an EnergyStart
    /// at least equal to the stamina-cost setting. It also requires that this grabber holds a
    /// priced valuable whose RepairAmount is above zero.
    /// </summary>
    internal bool CanRepairHeldValuable
    {
        get
        {
            PhysGrabber? grabber = avatar!.physGrabber;
            if (pendingRepair != 0 || grabber == null || !grabber.grabbed || !HasAssignedRole(avatar, RoleId.Engineer) || PlayerController.instance == null || PlayerController.instance.EnergyStart < LobbySettings.Read<int>(SynoRioPlugin.Settings.EngineerChargeStaminaCost))
            {
                return false;
            }
            PhysGrabObject? item = grabber.grabbedPhysGrabObject;
            return item != null && item.impactDetector != null && item.playerGrabbing.Contains(grabber) && item.TryGetComponent(out ValuableObject valuable) && valuable.dollarValueSet && RepairAmount(valuable) > 0;
        }
    }

    internal void TryRepair(ValuableObject valuable)
    {
        Patches.EngineerManager? engineer = avatar!.GetComponent<Patches.EngineerManager>();
        // ReserveStamina is the last term of the condition, so short-circuiting reserves stamina
        // only after every other check has passed. Clients also need networking and a photon view
        // on the item.
        if (engineer == null || pendingRepair != 0 || valuable.dollarValueOriginal <= valuable.dollarValueCurrent || (!Host && (!Networked || valuable.physGrabObject == null || valuable.physGrabObject.photonView == null)) || !engineer.ReserveStamina(LobbySettings.Read<int>(SynoRioPlugin.Settings.EngineerChargeStaminaCost)))
        {
            return;
        }
        // On the host the outcome is known at once, so the reserved stamina is committed or
        // refunded right away.
        if (Host)
        {
            if (RepairOnHost(valuable))
            {
                engineer.CommitStamina();
                return;
            }
            engineer.RefundStamina();
            return;
        }
        // Request ids only increase, and the host drops any id at or below the last one it saw, so
        // a repeated or reordered request is ignored.
        int request = ++repairSequence;
        pendingRepair = request;
        pendingRepairEngineer = engineer;
        photonView.RPC(nameof(DortedorRepairRequestRPC), RpcTarget.MasterClient, pendingRepair, valuable.physGrabObject!.photonView!.ViewID);
    }

    /// <summary>
    /// The host checks that the sender owns this relay, handles each request id once, and replies
    /// to that sender even when the repair fails, so the client can refund.
    /// </summary>
    [PunRPC]
    public void DortedorRepairRequestRPC(int request, int targetId, PhotonMessageInfo info)
    {
        if (!Host || !IsOwner(info) || request <= lastRepairRequest)
        {
            return;
        }
        lastRepairRequest = request;
        ValuableObject? valuable = PhotonView.Find(targetId)?.GetComponent<ValuableObject>();
        bool repaired = valuable != null && RepairOnHost(valuable);
        photonView.RPC(nameof(DortedorRepairResultRPC), info.Sender, request, repaired);
    }

    private bool RepairOnHost(ValuableObject valuable)
    {
        PhysGrabObject? item = valuable.physGrabObject;
        // Re-checks on the host that this relay is the avatar's engineer and that the avatar's
        // grabber is holding the item.
        if (ForRole(avatar!, RoleId.Engineer) != this || item == null || item.impactDetector == null || !valuable.dollarValueSet || !item.playerGrabbing.Contains(avatar!.physGrabber))
        {
            return false;
        }
        int repairAmount = RepairAmount(valuable);
        if (repairAmount == 0)
        {
            return false;
        }
        // The fraction healed is the repair amount over the original value, plus a tiny margin:
        // 250 on an original of 1000 gives 0.25001. The repair counts only when Heal returns at
        // least 1.
        float percent = (repairAmount + 0.01f) / valuable.dollarValueOriginal;
        bool repaired = item.impactDetector.Heal(percent, item.midPoint) >= 1f;
        if (repaired)
        {
            PlayCueOnHost(avatar!, RoleCue.EngineerRepair);
        }
        return repaired;
    }

    /// <summary>
    /// Derived from the original and current dollar values plus the avatar's summed upgrade total
    /// for the repair key.
    /// </summary>
    private int RepairAmount(ValuableObject valuable) => RoleMechanics.RepairAmount(valuable.dollarValueOriginal, valuable.dollarValueCurrent, RoleUpgradeSettings.Total(avatar!, "SyvoLorEngineerRepair"));

    [PunRPC]
    public void DortedorRepairResultRPC(int request, bool repaired, PhotonMessageInfo info)
    {
        // Accepted only from the host, on the local avatar, and for the id still pending; anything
        // else leaves the pending request in place.
        if (!FromHost(info) || avatar != PlayerAvatar.instance || request != pendingRepair || pendingRepair == 0)
        {
            return;
        }
        if (!repaired)
        {
            RefundPendingRepair();
        }
        else
        {
            pendingRepairEngineer?.CommitStamina();
        }
        pendingRepair = 0;
        pendingRepairEngineer = null;
    }

    /// <summary>
    /// Refunds only when a request is pending, but always clears the pending id and engineer, so it
    /// can be called more than once.
    /// </summary>
    private void RefundPendingRepair()
    {
        if (pendingRepair != 0)
        {
            pendingRepairEngineer?.RefundStamina();
        }
        pendingRepair = 0;
        pendingRepairEngineer = null;
    }

    /// <summary>
    /// Only the local runner can ask. A client sends sentRevision, and the host applies the request
    /// only when it matches receivedRevision, which drops requests made under an older role state.
    /// </summary>
    internal void RequestRunnerTransfer(bool toSpeed)
    {
        if (avatar != PlayerAvatar.instance || !avatar.isLocal || ForRole(avatar, RoleId.Runner) != this)
        {
            return;
        }
        if (Host)
        {
            int request = ++runnerTransferSequence;
            TransferRunnerOnHost(request, toSpeed);
        }
        else if (Networked && photonView.IsMine && photonView.ViewID > 0)
        {
            int request = ++runnerTransferSequence;
            photonView.RPC(nameof(DortedorRunnerTransferRequestRPC), RpcTarget.MasterClient, request, sentRevision, toSpeed);
        }
    }

    [PunRPC]
    public void DortedorRunnerTransferRequestRPC(int request, int roleRevision, bool toSpeed, PhotonMessageInfo info)
    {
        if (!Host || !IsOwner(info))
        {
            return;
        }
        EnsureScene();
        if (roleRevision == receivedRevision)
        {
            TransferRunnerOnHost(request, toSpeed);
        }
    }

    private void TransferRunnerOnHost(int request, bool toSpeed)
    {
        // The sequence guard applies each request id once. The change goes out to the others only
        // when it actually happened.
        if (request <= lastRunnerTransfer || ForRole(avatar!, RoleId.Runner) != this)
        {
            return;
        }
        lastRunnerTransfer = request;
        if (ApplyRunnerTransfer(toSpeed) && Networked)
        {
            photonView.RPC(nameof(DortedorRunnerTransferAppliedRPC), RpcTarget.Others, request, toSpeed);
        }
    }

    [PunRPC]
    public void DortedorRunnerTransferAppliedRPC(int request, bool toSpeed, PhotonMessageInfo info)
    {
        // Receivers apply the host's result under the same sequence guard, so a repeated or older
        // broadcast does nothing.
        if (!FromHost(info) || request <= lastRunnerTransfer)
        {
            return;
        }
        lastRunnerTransfer = request;
        _ = ApplyRunnerTransfer(toSpeed);
    }

    /// <summary>
    /// Moves one upgrade level from one stat to the other; a missing dictionary entry reads as 0.
    /// With speed 2 and stamina 3, toSpeed takes from stamina: get 3 and give 2 pass, and the
    /// result is speed 3 and stamina 2.
    /// </summary>
    private bool ApplyRunnerTransfer(bool toSpeed)
    {
        StatsManager? stats = StatsManager.instance;
        PunManager? punManager = PunManager.instance;
        string steamId = avatar!.steamID;
        if (stats == null || punManager == null || string.IsNullOrEmpty(steamId))
        {
            return false;
        }
        _ = stats.playerUpgradeSpeed.TryGetValue(steamId, out int speed);
        _ = stats.playerUpgradeStamina.TryGetValue(steamId, out int stamina);
        int get = toSpeed ? stamina : speed;
        int give = toSpeed ? speed : stamina;
        if (get < 1 || give < 0 || give == int.MaxValue)
        {
            return false;
        }
        PlayerController? controller = avatar!.isLocal ? PlayerController.instance : null;
        // Saves the energy fill ratio before the upgrade calls and applies it to EnergyStart
        // afterwards. At 50 of 100, an EnergyStart that becomes 80 gives 40 current energy. This
        // is done only for the local controller.
        float energyPercent = controller != null && controller.EnergyStart > 0f ? Mathf.Clamp01(controller.EnergyCurrent / controller.EnergyStart) : 0f;
        int direction = toSpeed ? 1 : -1;
        punManager.UpgradePlayerSprintSpeed(steamId, direction);
        punManager.UpgradePlayerEnergy(steamId, -direction);
        if (controller != null)
        {
            controller.EnergyCurrent = controller.EnergyStart * energyPercent;
        }
        RoleAudio.PlayAt(avatar!, toSpeed ? RoleCue.RunnerTransferSpeed : RoleCue.RunnerTransferStamina);
        return true;
    }

    /// <summary>
    /// Scans at most every 0.08 s. Leaving the sprinting, grounded, non-tumbling state clears the
    /// contacts, so the next sprint can hit the same enemy again.
    /// </summary>
    private void TickRush()
    {
        if (Time.time < nextRushScan)
        {
            return;
        }
        nextRushScan = Time.time + 0.08f;
        if (!avatar!.isSprinting || avatar.isTumbling || !avatar.isGrounded || EnemyDirector.instance == null)
        {
            rushContacts.Clear();
            return;
        }
        Vector3 origin = avatar.transform.position + (Vector3.up * 0.6f);
        // A contact stays marked until its centre is more than 2.4 m from the origin (5.76 is 2.4
        // squared); only then can that enemy be hit again.
        _ = rushContacts.RemoveWhere(target => target == null || !target.Spawned || target.Enemy == null || (EnemyCenter(target.Enemy) - origin).sqrMagnitude > 5.76f);
        Vector3 velocity = Vector3.ProjectOnPlane(avatar!.rbVelocity, Vector3.up);
        // A hit needs horizontal speed of at least 2.4 and the 0.65 s cooldown since the last hit
        // to have run out.
        if (velocity.sqrMagnitude < 5.76f || Time.time < nextRushHit)
        {
            return;
        }
        int rushLevel = RoleUpgradeSettings.Level(avatar!, "SyvoLorAthleteRush");
        Vector3 direction = velocity.normalized;
        EnemyParent? target = null;
        // Starts at about 1.05 squared, so only a contact point within roughly 1.05 m counts, and
        // each closer one then lowers the limit. The winner is the nearest contact that is ahead
        // (dot at least 0.2), has no RushWalls hit on the line to it, and belongs to an enemy
        // within 5 m.
        float closestDistance = 1.1024998f;
        foreach (EnemyParent candidate in EnemyDirector.instance.enemiesSpawned)
        {
            if (candidate == null || !candidate.Spawned || rushContacts.Contains(candidate) || !RoleMechanics.CanRushTier((int)candidate.difficulty, rushLevel))
            {
                continue;
            }
            Enemy enemy = candidate.Enemy;
            // Skips dead enemies and enemies that can be neither stunned nor hurt.
            if (enemy == null || (enemy.HasHealth && enemy.Health.dead) || (!enemy.HasStateStunned && !enemy.HasHealth))
            {
                continue;
            }
            Vector3 center = EnemyCenter(enemy);
            if ((center - origin).sqrMagnitude > 25f)
            {
                continue;
            }
            Vector3 contact = ClosestContact(enemy, origin, center);
            Vector3 contactDelta = contact - origin;
            Vector3 centerDelta = Vector3.ProjectOnPlane(center - origin, Vector3.up);
            if (contactDelta.sqrMagnitude >= closestDistance || Vector3.Dot(direction, centerDelta.normalized) < 0.2f || Physics.Linecast(origin, contact, RushWalls, QueryTriggerInteraction.Ignore))
            {
                continue;
            }
            target = candidate;
            closestDistance = contactDelta.sqrMagnitude;
        }
        if (target == null)
        {
            return;
        }
        _ = rushContacts.Add(target);
        nextRushHit = Time.time + 0.65f;
        Enemy hitEnemy = target.Enemy!;
        // With a base of 10, a gain of 5 and level 2, the damage rounds to 20.
        int rushAmount = Mathf.RoundToInt(RoleUpgradeSettings.BaseAmount("SyvoLorAthleteRush") + rushLevel * RoleUpgradeSettings.Gain("SyvoLorAthleteRush"));
        if (hitEnemy.HasStateStunned)
        {
            hitEnemy.StateStunned.Set(RoleTuning.RushBaseStun.Value + (RoleTuning.RushStunPerLevel.Value * rushLevel));
        }
        if (hitEnemy.HasRigidbody && hitEnemy.Rigidbody.rb != null)
        {
            // Pushes along the run direction tilted up by 0.22; the vector is not normalized and
            // is scaled by base plus per-level knockback. VelocityChange applies the change
            // regardless of the enemy's mass.
            Vector3 knockback = (direction + (Vector3.up * 0.22f)) * (RoleTuning.RushBaseKnockback.Value + (rushLevel * RoleTuning.RushKnockbackPerLevel.Value));
            hitEnemy.Rigidbody.rb.AddForce(knockback, ForceMode.VelocityChange);
        }
        if (hitEnemy.HasHealth)
        {
            hitEnemy.Health.Hurt(rushAmount, direction);
        }
        SendRushFatigue(rushLevel);
        PlayCueOnHost(avatar!, RoleCue.AthleteRush);
    }

    /// <summary>
    /// 25 minus 2 per level, floored at zero: level 3 gives 19, level 12 gives 1, and level 13 or
    /// higher gives none.
    /// </summary>
    internal static float RushFatiguePercent(int level) => Mathf.Max(0f, 25f - (2f * level));

    /// <summary>
    /// Applies locally when offline or when the avatar is local; otherwise it sends to the avatar's
    /// owner with the current revision, which that owner checks.
    /// </summary>
    private void SendRushFatigue(int level)
    {
        float percent = RushFatiguePercent(level);
        if (percent <= 0f)
        {
            return;
        }
        if (!Networked || avatar!.isLocal)
        {
            ApplyRushFatigue(percent);
            return;
        }
        if (photonView.ViewID > 0 && photonView.Owner is { } owner)
        {
            photonView.RPC(nameof(DortedorRushFatigueRPC), owner, percent, receivedRevision);
        }
    }

    [PunRPC]
    public void DortedorRushFatigueRPC(float percent, int revision, PhotonMessageInfo info)
    {
        if (!FromHost(info))
        {
            return;
        }
        EnsureScene();
        if (revision == receivedRevision)
        {
            ApplyRushFatigue(percent);
        }
    }

    private void ApplyRushFatigue(float percent)
    {
        // Accepts only values above 0 and up to the level-0 maximum of 25; written with negated
        // comparisons, the check also rejects NaN.
        if (!(percent > 0f) || !(percent <= RushFatiguePercent(0)) || !OwnsAthleteStats || avatar!.physGrabber == null)
        {
            return;
        }
        PhysGrabber grabber = avatar.physGrabber;
        // Adds the percentage as a fraction and caps the total at 1: 0.9 plus 19% gives 1.09,
        // which caps to 1 and forces the grab release and the overcharge impact.
        float charge = Mathf.Max(0f, grabber.physGrabBeamOverChargeFloat) + (percent / 100f);
        grabber.physGrabBeamOverChargeFloat = Mathf.Min(1f, charge);
        grabber.physGrabBeamOverchargeDecreaseCooldown = SecondWindSpeedMultiplier;
        if (grabber.physGrabBeamOverChargeFloat >= 1f)
        {
            grabber.physGrabBeamOverChargeTimer = 0f;
            grabber.OverrideGrabRelease(-1, 0.5f);
            grabber.PhysGrabOverChargeImpact();
        }
        // The byte form is 200 times the float, so a full charge of 1 is stored as 200.
        grabber.physGrabBeamOverCharge = (byte)(grabber.physGrabBeamOverChargeFloat * 200f);
    }

    private static Vector3 EnemyCenter(Enemy enemy) => enemy.CenterTransform != null ? enemy.CenterTransform.position : enemy.transform.position;

    /// <summary>
    /// Starts from the enemy's centre, and only a collider bounds point closer than that replaces
    /// it. It checks the axis-aligned bounds of enabled, non-trigger colliders, so the point can
    /// lie outside a collider's real shape.
    /// </summary>
    private static Vector3 ClosestContact(Enemy enemy, Vector3 origin, Vector3 fallback)
    {
        if (!enemy.HasRigidbody || enemy.Rigidbody == null || enemy.Rigidbody.physGrabObject == null)
        {
            return fallback;
        }
        Vector3 closest = fallback;
        float distance = (closest - origin).sqrMagnitude;
        foreach (Transform bind in enemy.Rigidbody.physGrabObject.colliders)
        {
            if (bind != null && bind.TryGetComponent(out Collider collider) && collider.enabled && !collider.isTrigger)
            {
                Vector3 point = collider.bounds.ClosestPoint(origin);
                float candidate = (point - origin).sqrMagnitude;
                if (candidate < distance)
                {
                    distance = candidate;
                    closest = point;
                }
            }
        }
        return closest;
    }

    /// <summary>
    /// Resetting both timers to zero lets the next TickRush scan, and hit, at once.
    /// </summary>
    private void ClearRush()
    {
        rushContacts.Clear();
        nextRushScan = 0f;
        nextRushHit = 0f;
    }
}
