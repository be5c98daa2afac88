/*
 * Keeps a player's stowed cargo in cargoSlots and mirrors it to other clients through one RPC,
 * whose payload carries slot, view id, stored flag, mass, price, position, rotation and grab. A
 * stored message makes a receiver build an entry with no item and hide it. A non-stored message
 * clears the slot and, when it names a view, places that object at the sent pose and may grab it.
 * DropCargo places the object ahead of the player, stops it short of walls and broadcasts.
 * TickCargo triggers drops on the host, and SendCargoSnapshot replays occupied slots to one
 * player.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SynoRio.Roles;

internal sealed partial class RoleGameplayRelay : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Payload order must match the parameters of DortedorCargoStateRPC. A null cargo sends view id
    /// 0, mass 0 and price 0, which receivers read as "clear this slot". A null recipient
    /// broadcasts to all other players.
    /// </summary>
    private void SendCargo(int slot, Cargo? cargo, bool stored, Vector3 position = default, bool grab = false, Player? recipient = null)
    {
        // The RPC is skipped offline or before the view has a valid id.
        if (!Networked || photonView.ViewID <= 0) return;
        object?[] payload =
        [
            slot,
            cargo?.ViewId ?? 0,
            stored,
            cargo?.Mass ?? 0f,
            cargo?.Price ?? 0,
            position,
            cargo?.Rotation ?? default,
            grab,
        ];
        if (recipient == null)
            photonView.RPC("DortedorCargoStateRPC", RpcTarget.Others, payload);
        else
            photonView.RPC("DortedorCargoStateRPC", recipient, payload);
    }

    [PunRPC]
    public void DortedorCargoStateRPC(
        int slot, int viewId, bool stored, float mass, int price, Vector3 position,
        Quaternion rotation, bool grab, PhotonMessageInfo info)
    {
        // Only the master client's messages for a valid slot count; EnsureScene then wipes state
        // from an earlier scene before the slot is written.
        if (!FromHost(info) || !ValidCargoSlot(slot)) return;
        EnsureScene();
        if (stored)
        {
            // A stored entry is refused outside play, without a view id, or with zero, negative or
            // infinite mass.
            if (!InPlay || viewId <= 0 || mass <= 0f || float.IsInfinity(mass)) return;
            // A repeated store of the same view is ignored, so a re-sent snapshot doesn't re-hide
            // or rebuild the slot.
            if (cargoSlots[slot]?.ViewId == viewId) return;
            RemoveCargoSlot(slot);
            // The entry is built with a null item, which TickCargo's `Item is null` branch keeps
            // re-hiding every frame.
            Cargo arriving = new(null, viewId, mass, price, rotation);
            cargoSlots[slot] = arriving;
            RememberCargoDropPoint();
            HideCargo(arriving);
            return;
        }
        // A release naming a different view than the stored one is ignored; view id 0 always
        // clears the slot.
        if (viewId > 0)
        {
            Cargo? arrived = cargoSlots[slot];
            if (arrived != null && arrived.ViewId != viewId) return;
        }
        PhysGrabObject? released = RemoveCargoSlot(slot);
        // When the slot held no local item, as on receivers, the object is found through its
        // PhotonView instead.
        if (released == null && viewId > 0)
            released = PhotonView.Find(viewId)?.GetComponent<PhysGrabObject>();
        if (viewId > 0 && released != null && !released.dead)
        {
            released.SetPositionLogic(position, rotation);
            if (grab) GrabCargo(released);
        }
    }

    private PhysGrabObject? RemoveCargoSlot(int slot)
    {
        // The slot is emptied before restoring, so the returned item is the caller's only handle
        // to it.
        PhysGrabObject? old = cargoSlots[slot]?.Item; cargoSlots[slot] = null;
        if (old != null)
        {
            old.GetComponent<StowedCargo>()?.Restore();
        }
        return old;
    }

    private void DropCargo(int slot, bool intoBeam)
    {
        Cargo? stored = cargoSlots[slot];
        if (stored == null) return;
        // Protection is applied before RemoveCargoSlot, while stored.Item is still reachable.
        if (intoBeam && stored.Item != null && !stored.Item.dead) ProtectRetrievedCargo(stored.Item);
        PhysGrabObject? cargo = RemoveCargoSlot(slot);
        // A missing or dead item still sends a clear, so receivers empty the slot.
        if (cargo == null || cargo.dead) { SendCargo(slot, null, false, default, false, null); return; }
        RememberCargoDropPoint();
        // Beam drops start from the player's vision transform; other drops use the point saved by
        // RememberCargoDropPoint.
        Transform? seen = intoBeam && avatar != null && avatar.PlayerVisionTarget != null ?
            avatar.PlayerVisionTarget.VisionTransform : null;
        Vector3 from = seen != null ? seen.position : cargoDropOrigin;
        Vector3 forward = seen != null ? seen.forward : cargoDropForward;
        int size = CargoSize(cargo);
        // Size 3 or more lands 2.2 ahead, size 2 lands 1.2 and smaller sizes land 0.6. On a wall
        // hit it stops 0.17 short, never below 0: a size-3 drop with a wall at 1.0 ends at 0.83.
        float distance = size >= 3 ? 2.2f : size == 2 ? 1.2f : 0.6f;
        if (Physics.Raycast(from, forward, out RaycastHit wall, distance + PullRenewalCredit, CargoWalls,
                QueryTriggerInteraction.Ignore))
            distance = Mathf.Max(0f, wall.distance - 0.17f);
        Vector3 position = from + forward * distance;
        // Plain drops spread sideways by slot: slot 0 shifts left by PullInitialCredit, slot 1
        // stays centred and slot 2 shifts right, so DropAllCargo doesn't stack them.
        if (!intoBeam) position += cargoDropRight * ((slot - 1) * PullInitialCredit);
        cargo.Teleport(position, stored.Rotation);
        // The stored entry, not null, is sent so receivers get the view id and rotation; grab is
        // set only for beam drops.
        SendCargo(slot, stored, false, position, intoBeam, null);
        if (intoBeam)
        {
            GrabCargo(cargo);
            PlayCueOnHost(avatar, RoleCue.CargoRetrieve);
        }
    }

    private static void ProtectRetrievedCargo(PhysGrabObject item)
    {
        PhysGrabObjectImpactDetector? detector = item.impactDetector;
        if (detector == null) return;
        float expiry = item.timerAlterIndestructible;
        // An item already indestructible with timer -123 is left unchanged; otherwise the item is
        // made indestructible, and its timer is raised to 0.5 when below that.
        if (detector.isIndestructible && expiry == -123f) return;
        detector.isIndestructible = true;
        if (expiry < 0.5f) item.OverrideIndestructible(0.5f);
    }

    private void GrabCargo(PhysGrabObject item)
    {
        // Only the local player's own relay grabs, and only while alive with nothing already held.
        if (avatar == PlayerAvatar.instance && avatar.isLocal && Alive(avatar) &&
            !avatar.physGrabber.grabbed)
            avatar.physGrabber.OverrideGrab(item, 0.35f, false);
    }

    private void RememberCargoDropPoint()
    {
        if (avatar == null) return;
        cargoDropOrigin = avatar.transform.position + Vector3.up * 0.55f;
        cargoDropForward = avatar.transform.forward; cargoDropRight = avatar.transform.right;
    }

    internal void DropAllCargo() { for (int i = 0; i < 3; i++) DropCargo(i, false); }

    private void ClearCargo() { for (int i = 0; i < 3; i++) RemoveCargoSlot(i); }

    private void TickCargo()
    {
        // On the host, leaving play or dying drops every slot.
        if (Host && (!InPlay || !Alive(avatar))) { DropAllCargo(); return; }
        for (int i = 0; i < 3; i++)
        {
            Cargo? stored = cargoSlots[i]; if (stored == null) continue;
            RememberCargoDropPoint();
            // `is null` tests the reference, while `== null` below also catches a destroyed Unity
            // object, so the host drops slots whose object was destroyed or died.
            if (stored.Item is null) { HideCargo(stored); continue; }
            if (!Host) continue;
            if (stored.Item == null || stored.Item.dead) DropCargo(i, false);
        }
    }

    private void SendCargoSnapshot(Player recipient)
    {
        // Each occupied slot is sent to the one recipient as stored.
        for (int i = 0; i < 3; i++)
            if (cargoSlots[i] is {} cargo)
                SendCargo(i, cargo, true, recipient: recipient);
    }
}
