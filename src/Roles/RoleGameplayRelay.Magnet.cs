/*
 * Runs the Magnet role's frame, physics and late-update work, with the host steering a pulled
 * object's rigidbody each fixed step. A pull first brings the target to a front delivery point
 * near the player. If its destination is a top slot that can take it, the pull switches to the
 * Slot stage and blends from the captured start offset toward the slot point over 0.45 seconds.
 * During that blend the offset turns with the player's arc yaw. A pull ends when credit, time,
 * range, grab or path checks fail. ResetMagnet returns all magnet state to defaults on scene
 * change, host switch, leaving the room and destroy.
 */
using SynoRio.Roles.Patches;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles;
internal sealed partial class RoleGameplayRelay
{
    private void TickMagnet()
    {
        MagnetSlotPatches.EnsureInstalled();
        // A local pull in progress is stopped as soon as play ends.
        if(MagnetLocal&&localPullId!=0&&!InPlay)StopLocalPull(true);
        TickMagnetRetrieve();TickMagnetCompress();TickMagnetSlots();TickMagnetFrontStamina();TickMagnetShots();
    }

    private void TickMagnetPhysics()
    {
        if(!Host)return;
        TickMagnetSlotsPhysics();TickMagnetRetrievePhysics();
        if(hostPullId==0)return;
        PhysGrabObject target=hostPullTarget!;
        Transform beam=MagnetAim;
        float step=Time.fixedDeltaTime;
        // The pull ends on any of these: role inactive, out of play, dead, no grabber or already
        // holding, no beam, expired, less credit than one step, or a target that can't be kept or
        // is held by a player.
        if(!MagnetHostActive||!InPlay||!Alive(avatar)||MagnetGrabber==null||MagnetGrabber.grabbed||beam==null||
            MagnetNow>=hostPullExpires||hostPullCredit<step||!MagnetTargeting.CanMaintainPull(target)||
            target.playerGrabbing.Count>0||target.grabbedLocal)
        {FinishHostPull();return;}
        // Squared distances avoid a square root; beyond the range the pull ends.
        if(!MagnetPullPath.TryHull(target,out Bounds hull,out _)||
            hull.SqrDistance(beam.position)>MagnetTargeting.Range*MagnetTargeting.Range)
        {FinishHostPull();return;}
        Rigidbody rb=target.rb;
        Vector3 center=hull.center;
        // In the Front stage the object may first be steered to a takeoff waypoint, skipping the
        // rest of the step.
        if(hostPullStage==PullStage.Front&&pullPath.TryTakeoffWaypoint(rb,center,beam.position.y,out Vector3 takeoff))
        {SteerHostPull(rb,PullVelocity(target,takeoff,center),step,takeoff);return;}
        float grabRange=SynoRio.Roles.Patches.MagnetStats.GrabRange(MagnetGrabber);
        if(TickHostDelivery(target,beam,grabRange,center,step))return;
        // The largest half extent sizes the arrival radius for both stages.
        float radius=Mathf.Max(hull.extents.x,Mathf.Max(hull.extents.y,hull.extents.z));
        bool slotWaypoint=false;
        Vector3 waypoint=default;
        Vector3 destination;
        float arrivalRadius;
        if(hostPullStage==PullStage.Slot)
        {
            Vector3 slotPoint=MagnetTargeting.TopSlotPoint(avatar,hostPullDestination,target,CurrentArcYaw);
            if(!pullPath.TrySlotWaypoint(target,beam,grabRange,slotPoint,out waypoint))
            {
                SetMagnetFlight(null,default(Vector3));
                // While the slot path is blocked, the step still spends credit; after
                // RetrieveBlockedLimit the pull falls back from the top slot.
                hostPullBlockedSince+=step;hostPullCredit-=step;hostPullUsed+=step;
                if(hostPullBlockedSince>RetrieveBlockedLimit)FallbackFromBlockedTop();
                return;
            }
            hostPullBlockedSince=0;
            slotWaypoint=true;
            // Blend runs over 0.45 seconds, and the start offset is turned by the yaw change since
            // the blend began. At blend 0.5 the destination lies halfway between that turned
            // offset and the slot point, both measured from the anchor.
            hostSlotBlend=MagnetMath.Progress((float)(MagnetNow-hostSlotStarted),0.45f);
            Vector3 anchor=MagnetTargeting.SlotAnchor(avatar).position;
            Vector3 startOffset=Quaternion.AngleAxis(MagnetMath.AngleDelta(CurrentArcYaw,hostSlotStartArcYaw),Vector3.up)*
                hostSlotStartOffset;
            destination=anchor+Vector3.Lerp(startOffset,slotPoint-anchor,hostSlotBlend);
            arrivalRadius=MagnetMath.SlotArrivalRadius(radius);
        }
        else
        {
            if(!pullPath.TryPlayerDeliveryPoint(target,beam,grabRange,!magnetSlots.FrontOccupied,out destination))
            {
                SetMagnetFlight(null,default(Vector3));
                // Gravity is cancelled and velocity damped at six times its value, capped at 12,
                // so a blocked object hovers. While a destination is still being chosen, the block
                // never ends the pull.
                rb.AddForce(-Physics.gravity,ForceMode.Acceleration);
                rb.AddForce(Vector3.ClampMagnitude(-rb.velocity*6f,12f),ForceMode.Acceleration);
                hostPullBlockedSince+=step;hostPullCredit-=step;hostPullUsed+=step;
                if(!hostPullChoosingDestination&&hostPullBlockedSince>RetrieveBlockedLimit)FinishHostPull();
                return;
            }
            hostPullBlockedSince=0;
            arrivalRadius=MagnetMath.FrontArrivalRadius(radius);
        }
        // Arrival needs the centre within the radius and speed at most 0.8.
        bool arrived=(center-destination).magnitude<=arrivalRadius&&rb.velocity.magnitude<=0.8f;
        if(arrived&&hostPullStage==PullStage.Front&&hostPullForgeBoard)
        {
            // The flag is cleared first, so the hoverboard is tried only once per pull.
            hostPullForgeBoard=false;
            if(TryForgeHoverboard(target,false)){FinishHostPull();return;}
        }
        bool blendDone=hostPullStage!=PullStage.Slot||hostSlotBlend>=0.999f;
        if(arrived&&blendDone&&!hostPullChoosingDestination)
        {
            // A front arrival bound for a top slot starts the Slot stage if storage is still
            // possible, and falls back otherwise; any other arrival completes the pull.
            if(hostPullStage==PullStage.Front&&hostPullDestination!=MagnetSlotKind.Front)
            {
                if(CanStoreInSlot(target,hostPullSize,hostPullDestination))
                {
                    hostPullStage=PullStage.Slot;hostPullBlockedSince=0;
                    hostSlotStartOffset=center-MagnetTargeting.SlotAnchor(avatar).position;
                    hostSlotStartArcYaw=CurrentArcYaw;hostSlotStarted=MagnetNow;hostSlotBlend=0f;
                }
                else{FallbackFromBlockedTop();return;}
            }
            else{CompleteHostPull(target);return;}
        }
        Vector3 attitude=waypoint;
        Vector3 velocity;
        // Slot waypoints use a direct velocity; otherwise TryGetPullMotion supplies velocity and
        // attitude, and its failure ends the pull.
        if(slotWaypoint)velocity=PullVelocity(target,waypoint,center);
        else if(!TryGetPullMotion(target,beam,grabRange,destination,center,out velocity,out attitude))
        {FinishHostPull();return;}
        SteerHostPull(rb,velocity,step,attitude);
    }

    private void ResetMagnet()
    {
        // Only a pull in the current scene is finished; after a scene change the target's
        // PullOwners entry is simply removed.
        bool active=SceneManager.GetActiveScene()==scene;
        if(active)FinishHostPull();
        else if(hostPullTarget is not null)PullOwners.Remove(hostPullTarget);
        hostPullTarget=null;hostPullId=0;hostPullSize=MagnetItemSize.Large;
        hostPullDestination=MagnetSlotKind.None;hostPullStage=PullStage.Front;
        hostPullForgeBoard=false;ResetHostCartDelivery();ResetMagnetFlightFx();localFrontCartItem=null;hostPullBlockedSince=0;
        stabilizingItem=null;hostPullDeferredHaul=null;hostSlotStartOffset=default;hostSlotStartArcYaw=0;
        hostSlotStarted=0;hostSlotBlend=0;arcYawReady=false;
        localFrontReleaseRevision=-1;clientRetrieveViewId=0;pullPath.Reset();storedTopMotion.Clear();
        // Slot clearing is broadcast only in the current scene, on the host and online.
        magnetSlotRevision=0;ClearMagnetSlots(active&&Host&&Networked);
        ClearLocalPull(0f);ResetMagnetRetrieve();ResetMagnetCompress();
        ResetMagnetShots();
        MagnetAmmoVisual.Clear(this);
    }

    private void SendMagnetSlotSnapshot(Player player)=>SendMagnetSlots(player);

    private void LateUpdateMagnet()
    {
        LateUpdateMagnetSlots();UpdateMagnetFlightFx();
    }
}
