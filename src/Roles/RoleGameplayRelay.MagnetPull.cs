/*
 * Runs the Magnet pull as a stamina lease between the avatar owner and the host. The owner reads
 * keys, picks a target, reserves an initial stamina credit and asks the host to start; a host
 * player takes the same path in-process. After the host confirms, the owner sends numbered pulses
 * about every 0.15 s, each reserving more stamina and extending the host's lease, and pulse -1
 * asks the host to finish. The host steers the object, counts the step units used and reports them
 * in its final state. The owner converts that figure into stamina spent and refunds the rest of
 * its reservation. A front-slot hold drain, hold stabilization and extraction deferral share the
 * same state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SynoRio.Roles;

internal sealed partial class RoleGameplayRelay
{
	/// <summary>
	/// The static constructor runs once, before the first instance or static member is used, so the
	/// slot patches are installed before any relay exists.
	/// </summary>
	static RoleGameplayRelay()
	{
		MagnetSlotPatches.EnsureInstalled();
	}

	/// <summary>
	/// Networked time lets deadlines and leases mean the same thing on owner and host; offline play
	/// falls back to the local clock.
	/// </summary>
	private static double MagnetNow => Networked ? PhotonNetwork.Time : Time.time;
	private PhysGrabber MagnetGrabber => avatar.physGrabber;
	private Transform MagnetAim => avatar.localCamera != null ? avatar.localCamera.GetOverrideTransform() : null;
	private bool MagnetLocal => avatar.isLocal && avatar == PlayerAvatar.instance;

	/// <summary>
	/// Host-side check: this relay must still be the avatar's Magnet relay, and when networked its
	/// owning player must still be connected.
	/// </summary>
	private bool MagnetHostActive
	{
		get
		{
			if (!Host) return false;
			if (Networked)
			{
				var sender = photonView.Owner;
				if (sender == null || sender.IsInactive) return false;
			}
			return ForRole(avatar, RoleId.Magnet) == this;
		}
	}
	private bool CanSendMagnet => !SemiFunc.IsMultiplayer() || Networked && photonView.IsMine && photonView.ViewID > 0;
	/// <summary>
	/// The upgrade bonus is clamped to 0–90; for example, a bonus of 120 gives 90.
	/// </summary>
	internal static float MagnetEfficiency(PlayerAvatar player)
	{
		return Mathf.Clamp(RoleUpgradeSettings.Bonus(player, "SyvoLorMagnetEfficiency"), 0f, 90f);
	}
	/// <summary>
	/// The tuning value and the efficiency are added and then clamped; 30 + 70 = 100 becomes 90,
	/// which MagnetSway turns into 0.9.
	/// </summary>
	internal static float MagnetSwayTarget(PlayerAvatar player)
	{
		return Mathf.Clamp(RoleTuning.MagnetSwayReduction.Value + MagnetEfficiency(player), 0f, 90f);
	}
	private float MagnetCostFactor => MagnetMath.EfficiencyCostFactor(MagnetEfficiency(avatar));
	internal float MagnetSway => MagnetSwayTarget(avatar) / 100f;
	internal bool MagnetPullActive => localPullActive && !localPullStopping;

	internal bool MagnetStaminaHoldActive =>
		MagnetLocal && (localPullId != 0 || localRetrieveId != 0 && localRetrieveAccepted
			|| magnetSlots.FrontOccupied || MagnetHoverboard.LocalRiding);
	internal PhysGrabObject MagnetHighlightedTarget => localPullStopping ? null : localPullTarget;

	/// <summary>
	/// One cached list is cleared and refilled on every read, so callers must not keep it across
	/// reads. It holds the pull target, then the retrieve target, then the stored non-ball slot
	/// items, without duplicates.
	/// </summary>
	internal IReadOnlyList<PhysGrabObject> MagnetOutlineItems
	{
		get
		{
			magnetOutlineCache.Clear();
			if (!MagnetLocal) return magnetOutlineCache;
			if (localPullId != 0 && localPullTarget != null && !localPullTarget.dead)
			{
				magnetOutlineCache.Add(localPullTarget);
			}
			// The host knows its retrieve target directly; a client resolves it by view id, and
			// only while its own retrieve is in flight.
			var retrieving = Host ? hostRetrieveTarget
				: localRetrieveId != 0 ? FindStoredItem(clientRetrieveViewId) : null;
			if (retrieving != null && !retrieving.dead
				&& !magnetOutlineCache.Contains(retrieving))
			{
				magnetOutlineCache.Add(retrieving);
			}
			var slots = magnetSlots.Snapshot();
			foreach (var slot in slots)
			{
				if (slot.IsBall) continue;
				var item = FindStoredItem(slot.ViewId);
				if (item == null || item.dead || magnetOutlineCache.Contains(item)) continue;
				magnetOutlineCache.Add(item);
			}
			return magnetOutlineCache;
		}
	}

	/// <summary>
	/// A pull may start only when no other Magnet action is in flight, the grabber is free, a slot
	/// has room and energy covers the initial credit.
	/// </summary>
	internal bool CanUseMagnetPull => localPullId == 0 && localRetrieveId == 0
		&& localCompressId == 0 && localShotId == 0
		&& MagnetGrabber != null && !MagnetGrabber.grabbed && magnetSlots.HasRoom
		&& PlayerController.instance != null
		&& PlayerController.instance.EnergyCurrent >= PullInitialCredit * RoleTuning.MagnetPullCost.Value * MagnetCostFactor;

	internal void UpdateMagnetInput(bool allowed)
	{
		// Only the avatar owner reads keys.
		if (!MagnetLocal) return;
		EnsureScene();
		var controller = PlayerController.instance;
		allowed = allowed && Application.isFocused
			&& controller != null && MagnetGrabber != null
			&& !avatar.isTumbling
			&& HasAssignedRole(avatar, RoleId.Magnet)
			&& LobbySettings.Ready && CanSendMagnet
			&& !MagnetHoverboard.LocalRiding;
		var settings = SynoRioPlugin.Settings;
		var pullKey = settings.MagnetPullKey.Value;
		var retrieveKey = settings.MagnetRetrieveKey.Value;
		var compressKey = settings.MagnetCompressKey.Value;
		var shotKey = settings.MagnetShotKey.Value;
		var compressPressed = Input.GetKeyDown(compressKey);
		// The compress key also requests the hoverboard. When that succeeds, every other Magnet
		// key is ignored for this frame, so the hoverboard check must run before the others.
		var hoverboard = allowed && compressPressed && RequestHoverboard();
		UpdateLocalCompress(allowed && !hoverboard, compressPressed);
		UpdateMagnetPullInput(allowed, !hoverboard && Input.GetKeyDown(pullKey),
			!hoverboard && Input.GetKeyUp(pullKey));
		UpdateLocalRetrieve(allowed, !hoverboard && Input.GetKeyDown(retrieveKey));
		UpdateLocalShot(allowed, !hoverboard && Input.GetKeyDown(shotKey));
	}

	private void StartLocalPull()
	{
		// The selector only considers items whose size fits a free slot. On a networked game the
		// target also needs a view id, because the request names it by that id.
		var target = MagnetTargeting.Select(MagnetGrabber,
			item => magnetSlots.CanAccept(MagnetTargeting.Size(item)));
		if (target == null || !MagnetTargeting.CanStartPull(target) || Networked && (target.photonView == null || target.photonView.ViewID <= 0)) return;
		var size = MagnetTargeting.Size(target);
		if (!magnetSlots.CanAccept(size)) return;
		if (!BeginLocalPull(target)) return;
		// The pull stays in destination choice until the pull key is released and
		// CommitLocalPullDestination runs.
		localPullChoosingDestination = true;
		if (Host)
		{
			// A host passes a null sender; SendPullState then applies the reply locally because
			// the avatar is local.
			StartHostPull(localPullId, target, null);
		}
		else
		{
			photonView.RPC("DortedorMagnetPullRequestRPC", RpcTarget.MasterClient,
				localPullId, sentRevision, target.photonView.ViewID);
		}
	}

	/// <summary>
	/// Reserves the initial credit up front. localPullRate keeps the stamina cost per unit so the
	/// host's used figure can later be priced. The 2 s deadline lasts until the host confirms the
	/// pull.
	/// </summary>
	private bool BeginLocalPull(PhysGrabObject target)
	{
		var cost = RoleTuning.MagnetPullCost.Value * MagnetCostFactor;
		var credit = cost * PullInitialCredit;
		if (!ReserveMagnetStamina(credit)) return false;
		localPullTarget = target;
		localPullCommittedToDelivery = false;
		// Ids come from a rising sequence because the host rejects any id at or below the last one
		// it saw.
		localPullId = ++magnetSequence;
		localPullPulse = 0;
		localPullRate = cost;
		localPullReserved = credit;
		localPullDeadline = MagnetNow + 2;
		localPullNextPulse = MagnetNow + .15f;
		return true;
	}

	private void UpdateLocalPull(bool allowed, bool pressed)
	{
		if (allowed && pressed)
		{
			if (localPullId == 0 && CanUseMagnetPull) StartLocalPull();
			return;
		}
		if (localPullId == 0) return;
		// The deadline passes when the host never confirms within 2 s, or a stop is not
		// acknowledged in time. Spent is 0 then, so the whole reservation is refunded.
		if (MagnetNow >= localPullDeadline)
		{
			StopLocalPull();
			ClearLocalPull(0);
			return;
		}
		if (!allowed || MagnetGrabber.grabbed || !MagnetTargeting.CanMaintainPull(localPullTarget))
		{
			StopLocalPull();
			return;
		}
		if (!localPullActive || localPullStopping || MagnetNow < localPullNextPulse) return;
		var renewal = localPullRate * PullRenewalCredit;
		// If the owner cannot afford a renewal, it stops without sending a release pulse. The host
		// then gets no more renewals, and the 2 s stop deadline clears the pull here if no final
		// state arrives.
		if (!ReserveMagnetStamina(renewal))
		{
			StopLocalPull(false);
			return;
		}
		localPullReserved += renewal;
		// The next pulse comes 0.15 s after the previous one, but at least 0.03 s from now. With
		// the previous one at 10.00 and now at 10.40, max(10.15, 10.43) gives 10.43, so a long
		// frame cannot trigger a burst of pulses.
		localPullNextPulse = Math.Max(localPullNextPulse + .15f, MagnetNow + .03);
		MagnetPullPulse(++localPullPulse);
	}

	private void StopLocalPull(bool releaseNow = true)
	{
		if (localPullId == 0) return;
		// Stopping is entered once, so repeated stop calls do not push the 2 s deadline further
		// out.
		if (!localPullStopping)
		{
			localPullStopping = true;
			localPullDeadline = MagnetNow + 2;
		}
		if (releaseNow) MagnetPullPulse(-1);
	}

	private void MagnetPullPulse(int pulse)
	{
		if (Host)
		{
			ReceivePullPulse(localPullId, pulse);
		}
		else if (Networked && photonView.ViewID > 0)
		{
			photonView.RPC("DortedorMagnetPullPulseRPC", RpcTarget.MasterClient,
				localPullId, sentRevision, pulse);
		}
	}

	// Magnet pulls are owner-driven.
	[PunRPC]
	public void DortedorMagnetPullRequestRPC(int id, int revision, int targetId, PhotonMessageInfo info)
	{
		// The host takes only ids above the last pull id it saw; the target may resolve to null,
		// which StartHostPull rejects with a reply.
		if (!ValidMagnetRequest(revision, info) || id <= lastHostPullId) return;
		var target = PhotonView.Find(targetId)?.GetComponent<PhysGrabObject>();
		StartHostPull(id, target, info.Sender);
	}

	private void StartHostPull(
		int id, PhysGrabObject target, Player sender)
	{
		// The id is recorded before validation, so a rejected id cannot be resent.
		lastHostPullId = id;
		var aim = MagnetAim;
		// A missing target is treated as Large with no destination, which guarantees the rejection
		// below.
		var size = target != null ? MagnetTargeting.Size(target) : MagnetItemSize.Large;
		var destination = target != null ? magnetSlots.NextSlot(size)
			: MagnetSlotKind.None;
		if (!MagnetHostActive || hostPullId != 0 || hostRetrieveId != 0 || MagnetGrabber == null
			|| MagnetGrabber.grabbed || aim == null || target == null || !MagnetTargeting.CanStartPull(target)
			|| PullOwners.ContainsKey(target)
			|| !magnetSlots.CanAccept(size) || destination == MagnetSlotKind.None
			|| !MagnetTargeting.InPullCone(target, MagnetGrabber, aim, out _))
		{
			SendPullState(id, false, 0, sender);
			return;
		}
		BeginHostPull(id, target, size, destination, sender, false);
	}

	private void BeginHostPull(
		int id, PhysGrabObject target, MagnetItemSize size,
		MagnetSlotKind destination, Player sender, bool fromFront)
	{
		pullPath.Reset();
		hostPullId = id;
		hostPullPulse = 0;
		hostPullTarget = target;
		hostPullSize = size;
		hostPullDestination = destination;
		hostPullStage = PullStage.Front;
		// A pull that starts from the front slot skips destination choice.
		hostPullChoosingDestination = !fromFront;
		hostPullFromFront = fromFront;
		hostPullBlockedSince = 0;
		hostPullUsed = 0;
		hostPullCredit = PullInitialCredit;
		hostPullExpires = MagnetNow + PullLease;
		hostSlotStartOffset = default;
		hostSlotStartArcYaw = 0;
		hostSlotStarted = 0;
		hostSlotBlend = 0;
		PullOwners.Add(target, this);
		SendPullState(id, true, 0, sender);
	}

	[PunRPC]
	public void DortedorMagnetPullPulseRPC(
		int id, int revision, int pulse, PhotonMessageInfo info)
	{
		if (ValidMagnetRequest(revision, info)) ReceivePullPulse(id, pulse);
	}

	private void ReceivePullPulse(int id, int pulse)
	{
		if (id != hostPullId || id == 0) return;
		if (pulse == -1)
		{
			FinishHostPull();
		}
		else if (pulse == hostPullPulse + 1 && MagnetNow < hostPullExpires)
		{
			hostPullPulse = pulse;
			// Credit is capped at 0.55, whatever the renewal size.
			hostPullCredit = Mathf.Min(.55f, hostPullCredit + PullRenewalCredit);
			hostPullExpires = MagnetNow + PullLease;
		}
	}

	private bool TryGetPullMotion(PhysGrabObject target, Transform aim, float reach,
		Vector3 goal, Vector3 center, out Vector3 desiredVelocity, out Vector3 waypoint)
	{
		if (!pullPath.TryWaypoint(target, aim, reach, goal, out waypoint))
		{
			desiredVelocity = Vector3.zero;
			return false;
		}
		desiredVelocity = PullVelocity(target, waypoint, center);
		return true;
	}

	private Vector3 PullVelocity(PhysGrabObject target, Vector3 waypoint, Vector3 center)
	{
		var body = target.rb;
		var upgrade = RoleUpgradeSettings.Level(avatar, "SyvoLorMagnetPower");
		var speed = MagnetMath.PullSpeed(RoleTuning.MagnetPullSpeed.Value, body.mass,
			upgrade, RoleUpgradeSettings.Gain("SyvoLorMagnetPower"));
		// The speed is proportional to the offset, clamped to the upgraded maximum. A 2 m offset
		// gives 7.5 m/s, which becomes 5 when the maximum is 5.
		return Vector3.ClampMagnitude((waypoint - center) * 3.75f, speed);
	}
	private float CurrentArcYaw
	{
		get
		{
			if (!arcYawReady && MagnetTargeting.TryPlayerYaw(avatar, out var current))
			{
				arcYaw = current;
				arcYawReady = true;
			}
			return arcYaw;
		}
	}

	private void UpdateArcYaw(float step)
	{
		// The yaw snaps to the player's yaw on first use, then follows it smoothly.
		if (!MagnetTargeting.TryPlayerYaw(avatar, out var current)) return;
		if (!arcYawReady)
		{
			arcYaw = current;
			arcYawReady = true;
			return;
		}
		arcYaw = MagnetMath.SmoothAngle(arcYaw, current, step, .14f);
	}

	private void SteerHostPull(Rigidbody body, Vector3 desiredVelocity, float step,
		Vector3? waypoint = null)
	{
		// The flight effect shows only when the desired speed is above 0.2 m/s (0.04 squared) and
		// a waypoint exists.
		SetMagnetFlight(desiredVelocity.sqrMagnitude > .04f && waypoint.HasValue ? hostPullTarget : null,
			waypoint ?? Vector3.zero);
		// The velocity error is scaled by 12 and capped at 22, so a 2 m/s error gives 22, not 24.
		// Subtracting gravity cancels it, and spin is damped separately.
		var velocityAdjust = Vector3.ClampMagnitude(
			(desiredVelocity - body.velocity) * 12f, 22);
		body.AddForce(velocityAdjust - Physics.gravity,
			ForceMode.Acceleration);
		body.AddTorque(
			Vector3.ClampMagnitude(-body.angularVelocity * 4f, 10), ForceMode.Acceleration);
		// Each step uses up lease credit and adds to the used total that is reported to the owner
		// for pricing.
		hostPullCredit -= step;
		hostPullUsed += step;
	}

	private bool CanFallBackToFront()
		=> !magnetSlots.FrontOccupied
			&& (hostPullSize == MagnetItemSize.Small || hostPullSize == MagnetItemSize.Medium);

	private void FallbackFromBlockedTop()
	{
		if (hostPullDestination == MagnetSlotKind.Front || !CanFallBackToFront())
		{
			FinishHostPull();
			return;
		}
		hostPullDestination = MagnetSlotKind.Front;
		hostPullStage = PullStage.Front;
		hostPullBlockedSince = 0;
		hostSlotStartOffset = default;
		hostSlotStartArcYaw = 0;
		hostSlotStarted = 0;
		hostSlotBlend = 0;
	}

	private void CompleteHostPull(PhysGrabObject target)
	{
		var pull = hostPullId;
		if (pull == 0) return;
		var destination = hostPullDestination;
		// If the planned slot cannot take the item, a top slot may retarget to the front;
		// otherwise the pull ends.
		if (!CanStoreInSlot(target, hostPullSize, destination))
		{
			if (destination != MagnetSlotKind.Front && CanFallBackToFront())
			{
				FallbackFromBlockedTop();
				return;
			}
			FinishHostPull();
			return;
		}
		if (!TryStoreInSlot(target, hostPullSize, destination))
		{
			FinishHostPull();
			return;
		}
		// Used is captured before the reset sets it to zero, so the owner is still charged.
		var used = hostPullUsed;
		if (hostPullDeferredHaul != null)
		{
			// ValuableObject turns on inStartRoom as soon as it touches the extraction zone.
			// Physics may let Magnet reach this destination boundary first; keep the value
			// correct without suppressing the extraction trigger/cooldown timer.
			hostPullDeferredHaul.inStartRoom = false;
			hostPullDeferredHaul.inStartRoomCheckTimer = 0;
		}
		ResetHostPullState();
		SendPullState(pull, false, used,
			Networked && photonView != null ? photonView.Owner : null);
	}

	private void FinishHostPull()
	{
		if (hostPullId == 0) return;
		var pull = hostPullId;
		// Ownership is released so that another pull can claim the object.
		if (hostPullTarget is not null) PullOwners.Remove(hostPullTarget);
		if (hostPullDeferredHaul != null)
		{
			hostPullDeferredHaul.inStartRoom = false;
			hostPullDeferredHaul.inStartRoomCheckTimer = 0;
		}
		hostPullDeferredHaul = null;
		pullPath.Reset();
		var used = hostPullUsed;
		ResetHostPullState();
		SendPullState(pull, false, used,
			Networked && photonView != null ? photonView.Owner : null);
	}

	private void ResetHostPullState()
	{
		hostPullTarget = null;
		hostPullId = 0;
		hostPullUsed = 0;
		hostPullCredit = 0;
		hostPullSize = MagnetItemSize.Large;
		hostPullDestination = MagnetSlotKind.None;
		hostPullStage = PullStage.Front;
		hostPullForgeBoard = false;
		ResetHostCartDelivery();
		SetMagnetFlight(null, default);
		hostPullBlockedSince = 0;
		hostPullDeferredHaul = null;
		hostSlotStartOffset = default;
		hostSlotStartArcYaw = 0;
		hostSlotStarted = 0;
		hostSlotBlend = 0;
		pullPath.Reset();
	}

	private void SendPullState(int id, bool active, float used, Player recipient)
	{
		// A local owner applies the state directly; otherwise it is sent only to a connected
		// recipient. The trailing 0.0 fills the cooldown argument, which the receiver ignores.
		if (MagnetLocal)
			ApplyPullState(id, active, used);
		else if (Networked && photonView != null && recipient != null
				 && !recipient.IsInactive)
			photonView.RPC("DortedorMagnetPullStateRPC", recipient, id, receivedRevision,
				active, used, 0.0);
	}

	[PunRPC]
	public void DortedorMagnetPullStateRPC(
		int id, int revision, bool active, float used, double legacyCooldown, PhotonMessageInfo info)
	{
		// Only host replies that match the owner's current revision are applied.
		if (FromHost(info) && revision == sentRevision)
			ApplyPullState(id, active, used);
	}

	private void ApplyPullState(int id, bool active, float used)
	{
		if (!MagnetLocal || id == 0 || localPullId != id) return;
		if (active)
		{
			localPullActive = true;
			// Confirmation removes the start deadline, unless a stop is already waiting for its
			// acknowledgement.
			if (!localPullStopping) localPullDeadline = double.PositiveInfinity;
		}
		else
		{
			// Spent is used times rate: with rate 10 and used 0.3 it is 3, so a reservation of 5
			// refunds 2.
			ClearLocalPull(used * localPullRate);
		}
	}

	private void ClearLocalPull(float spent)
	{
		RefundMagnetStamina(Mathf.Max(0, localPullReserved - spent));
		localPullId = 0;
		localPullTarget = null;
		localPullActive = false;
		localPullStopping = false;
		localPullChoosingDestination = false;
		deliveryPreview = null;
		localPullReserved = 0;
		localPullRate = 0;
	}

	private bool ReserveMagnetStamina(float cost)
	{
		var energy = PlayerController.instance;
		// Reservation is all or nothing: energy is taken only when the full cost is available.
		if (!MagnetLocal || energy == null || energy.playerAvatarScript != avatar || energy.EnergyCurrent < cost) return false;
		energy.EnergyCurrent -= cost;
		return true;
	}

	private void RefundMagnetStamina(float amount)
	{
		var energy = PlayerController.instance;
		if (amount > 0 && MagnetLocal && energy != null && energy.playerAvatarScript == avatar)
			energy.EnergyCurrent = Mathf.Min(energy.EnergyStart, energy.EnergyCurrent + amount);
	}

	private bool DrainMagnetStamina(float amount)
	{
		// Non-positive amounts succeed without cost. Otherwise energy is drained down to zero, and
		// the call reports whether more than 0.001 remains.
		if (!(amount > 0)) return true;
		var energy = PlayerController.instance;
		if (!MagnetLocal || energy == null || energy.playerAvatarScript != avatar)
		{
			return false;
		}
		energy.EnergyCurrent = Mathf.Max(0, energy.EnergyCurrent - amount);
		return energy.EnergyCurrent > .001f;
	}

	private float MagnetHoldCostPerSecond => RoleTuning.MagnetPullCost.Value * MagnetCostFactor;

	private void TickMagnetFrontStamina()
	{
		if (!MagnetLocal || !InPlay || !Alive(avatar) || localPullId != 0
			|| localRetrieveId != 0)
		{
			return;
		}
		if (!magnetSlots.FrontOccupied)
		{
			// With the front slot empty, the release marker resets so a later drain can request
			// release again.
			localFrontReleaseRevision = -1;
			return;
		}
		if (DrainMagnetStamina(MagnetHoldCostPerSecond * Time.deltaTime)) return;
		// Release is requested once per slot revision instead of every frame while energy stays
		// empty.
		if (localFrontReleaseRevision == magnetSlotRevision) return;
		localFrontReleaseRevision = magnetSlotRevision;
		if (Host)
		{
			ReleaseMagnetSlot(MagnetSlotKind.Front, true);
		}
		else if (CanSendMagnet && photonView != null && photonView.ViewID > 0)
		{
			photonView.RPC("DortedorMagnetFrontReleaseRPC", RpcTarget.MasterClient,
				receivedRevision, magnetSlotRevision);
		}
	}

	[PunRPC]
	public void DortedorMagnetFrontReleaseRPC(int revision, int slotRevision, PhotonMessageInfo info)
	{
		if (!Host || !IsOwner(info) || revision != receivedRevision) return;
		EnsureScene();
		// The host releases only if the slot layout has not changed since the owner asked.
		if (slotRevision != magnetSlotRevision || !MagnetHostActive) return;
		if (magnetSlots.FrontOccupied) ReleaseMagnetSlot(MagnetSlotKind.Front, true);
	}

	private bool ValidMagnetRequest(int revision, PhotonMessageInfo info)
	{
		// The scene is ensured before the revision is compared, matching the other host entry
		// points.
		if (!Host || !IsOwner(info)) return false;
		EnsureScene();
		return revision == receivedRevision;
	}

	internal void StabilizeMagnetHold(PhysGrabObject item, PhysGrabber holder)
	{
		var body = item.rb;
		var pull = holder.physGrabPointPullerPosition;
		var dt = Time.fixedDeltaTime;
		// When the same item was stabilized within dt times SecondWindSpeedMultiplier, the grab
		// point's own motion is the target, capped at 8 m/s. Otherwise the body's velocity is
		// used, which gives no correction on this step.
		var sourceVelocity = (stabilizingItem == item
				&& Time.fixedTime - previousFixedTime <= dt * SecondWindSpeedMultiplier)
			? Vector3.ClampMagnitude((pull - previousPullPoint) / dt, 8.0f)
			: body.velocity;
		stabilizingItem = item;
		previousPullPoint = pull;
		previousFixedTime = Time.fixedTime;

		var amount = MagnetSway;
		var velocityDelta = sourceVelocity - body.velocity;
		// Gain and cap scale with sway: at 0.9 the gain is 7.2 and the cap 16.2.
		body.AddForce(Vector3.ClampMagnitude(velocityDelta * (amount * 8.0f), amount * 18.0f), ForceMode.Acceleration);

		// Spin is not damped while anything is rotating the item, so the damping does not fight
		// that rotation.
		if (!holder.isRotating && !item.isRotating)
			body.AddTorque(Vector3.ClampMagnitude(-body.angularVelocity * (amount * 8f), amount * 14f), ForceMode.Acceleration);
	}

	// A Magnet-pulled valuable must not start its extraction cooldown until its
	// physical delivery has been accepted.
	internal static bool DeferMagnetHaul(ValuableObject valuable)
	{
		// Only objects in an active host pull are deferred; the valuable is recorded so that
		// finishing the pull can reset its start-room flags.
		if (!valuable.TryGetComponent<PhysGrabObject>(out var item)
			|| !PullOwners.TryGetValue(item, out var owner) || owner.hostPullId == 0)
		{
			return false;
		}
		owner.hostPullDeferredHaul = valuable;
		return true;
	}
	private PhysGrabCart hostPullCart => hostDelivery as PhysGrabCart;
	internal Component MagnetDeliveryPreview => MagnetLocal && HasAssignedRole(avatar, RoleId.Magnet) ? deliveryPreview : null;

	private void UpdateMagnetPullInput(bool allowed, bool pressed, bool released)
	{
		// Losing input or grabbing clears previews and lets UpdateLocalPull stop any pull in
		// progress.
		if (!allowed || MagnetGrabber.grabbed)
		{
			localFrontCartItem = null;
			deliveryPreview = null;
			UpdateLocalPull(allowed, false);
			return;
		}
		var aim = MagnetAim;
		if (pressed && aim != null && localPullId == 0 && localRetrieveId == 0
			&& localCompressId == 0 && localShotId == 0)
		{
			// Pressing while the front item is aimed at a delivery enters front-cart mode instead
			// of starting a new pull.
			var front = FindStoredItem(magnetSlots.ViewIdAt(MagnetSlotKind.Front));
			if (MagnetTargeting.CanMaintainPull(front) && FindAimedDelivery(front, aim.position, aim.forward) != null) localFrontCartItem = front;
		}
		var frontCart = localFrontCartItem != null;
		UpdateLocalPull(allowed, pressed && !frontCart);
		var deliveryItem = frontCart ? localFrontCartItem
			: localPullChoosingDestination && !localPullStopping ? localPullTarget : null;
		// The delivery preview is recomputed every frame and acted on only when the pull key is
		// released.
		deliveryPreview = aim != null && MagnetTargeting.CanMaintainPull(deliveryItem)
			? FindAimedDelivery(deliveryItem, aim.position, aim.forward) : null;
		if (!released) return;
		var cart = deliveryPreview;
		var direction = aim != null ? aim.forward : Vector3.zero;
		localFrontCartItem = null;
		deliveryPreview = null;
		if (frontCart && cart != null && deliveryItem != null)
			StartLocalFrontCartPull(deliveryItem, cart, direction);
		else if (!frontCart && localPullChoosingDestination)
			CommitLocalPullDestination(cart, direction);
	}

	private void CommitLocalPullDestination(Component cart, Vector3 direction)
	{
		localPullChoosingDestination = false;
		if (localPullId == 0 || localPullStopping) return;
		// A null cart means no delivery; the flag records whether a delivery was chosen.
		localPullCommittedToDelivery = cart != null;
		if (Host)
		{
			ChooseHostPullDestination(localPullId, cart, direction);
		}
		else if (CanSendMagnet)
		{
			photonView.RPC("DortedorMagnetPullDestinationRPC", RpcTarget.MasterClient,
				localPullId, sentRevision, DeliveryViewId(cart), direction);
		}
	}
}
