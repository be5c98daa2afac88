/*
 * Runs two host-decided magnet actions: steering a pulled item into a cart, a hauler box or
 * another player, and compressing a stored item into a ball. A client first sets local state and
 * an id. It then either calls the host path directly, when it is the host, or sends an RPC to the
 * master client, which checks the request, acts, and replies with accepted or rejected under that
 * id. The host records the last id it handled, so older requests are dropped and a repeat of the
 * last compress id only resends the stored answer. The delivery ticks share hostDelivery,
 * hostPullBlockedSince and pullPath, and a target is dropped after staying blocked past
 * CartBlockedSeconds.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using static SynoRio.Plugin;

namespace SynoRio.Roles
{
	internal sealed partial class RoleGameplayRelay : MonoBehaviourPunCallbacks
	{
		/// <summary>
		/// Starts a pull of the front-slot item straight toward an aimed delivery target. It only
		/// runs when no other local pull, retrieve, compress or shot is pending. A client also
		/// needs a networked view on the target, because only its view id is sent to the master.
		/// </summary>
		private void StartLocalFrontCartPull(PhysGrabObject cargo, Component cart, Vector3 direction)
		{
			int cargoId = MagnetStoredId(cargo);
			if (cargoId == 0 || magnetSlots.ViewIdAt(MagnetSlotKind.Front) != cargoId ||
			    localPullId != 0 || localRetrieveId != 0 || localCompressId != 0 || localShotId != 0 ||
			    ((!Host && DeliveryViewId(cart) == 0) || !BeginLocalPull(cargo)))
				return;
			// Marks the local pull as bound for delivery before the host path or the RPC runs.
			localPullCommittedToDelivery = true;
			if (Host)
			{
				StartHostFrontCartPull(localPullId, cargoId, cart, direction, null);
				return;
			}
			photonView.RPC("DortedorMagnetFrontCartRequestRPC", RpcTarget.MasterClient,
				localPullId, sentRevision, cargoId, DeliveryViewId(cart), direction);
		}

		[PunRPC]
		public void DortedorMagnetPullDestinationRPC(int id, int revision, int cartId, Vector3 direction, PhotonMessageInfo info)
		{
			// Sets a destination for a pull that is already running; the host itself repeats the
			// aim check.
			if (ValidMagnetRequest(revision, info))
				ChooseHostPullDestination(id, FindDelivery(cartId), direction);
		}

		[PunRPC]
		public void DortedorMagnetFrontCartRequestRPC(int id, int revision, int cargoId,
			int cartId, Vector3 direction, PhotonMessageInfo info)
		{
			if (ValidMagnetRequest(revision, info))
				StartHostFrontCartPull(id, cargoId, FindDelivery(cartId), direction, info.Sender);
		}

		/// <summary>
		/// Each pull gets one choice: the choosing flag is cleared even when the target is refused,
		/// so a later RPC for the same pull is ignored.
		/// </summary>
		private void ChooseHostPullDestination(int id, Component cart, Vector3 direction)
		{
			if (!Host || id == 0 || id != hostPullId || !hostPullChoosingDestination) return;
			hostPullChoosingDestination = false;
			hostPullBlockedSince = 0.0;
			if (CanChooseDelivery(hostPullTarget, cart, direction))
			{ hostDelivery = cart; pullPath.Reset(); }
		}

		private void StartHostFrontCartPull(int id, int cargoId, Component cart,
			Vector3 direction, Player sender)
		{
			// The id is stored before any check, so a resent or older request is dropped even when
			// the first one was rejected.
			if (!Host || id <= lastHostPullId) return;
			lastHostPullId = id;
			PhysGrabObject inner = FindStoredItem(cargoId);
			if (!MagnetHostActive || !InPlay || !Alive(avatar) || hostPullId != 0 ||
			    hostRetrieveId != 0 || MagnetGrabber == null || MagnetGrabber.grabbed || cargoId == 0 ||
			    magnetSlots.ViewIdAt(MagnetSlotKind.Front) != cargoId ||
			    !CanChooseDelivery(inner, cart, direction))
			{
				// Every refusal is reported as a failed pull state, so the requester can release
				// its reserved state.
				SendPullState(id, false, 0f, sender);
				return;
			}
			// The front slot is released before the pull begins, so the item stops counting as
			// stored once the pull owns it.
			ReleaseMagnetSlot(MagnetSlotKind.Front, true);
			hostDelivery = cart;
			BeginHostPull(id, inner, MagnetTargeting.Size(inner), MagnetSlotKind.Front, sender, true);
		}

		/// <summary>
		/// Does not trust the client's chosen target. The host casts its own ray from MagnetAim and
		/// accepts only if that ray finds the same component. The direction's squared length must
		/// be above 0.9, which rejects zero and short vectors, and below the upper bound.
		/// </summary>
		private bool CanChooseDelivery(PhysGrabObject cargo, Component cart, Vector3 direction)
		{
			Transform aim = MagnetAim;
			if (cart == null || aim == null || !MagnetTargeting.CanMaintainPull(cargo) ||
			    !MagnetTargeting.IsFinite(direction)) return false;
			float sqr = direction.sqrMagnitude;
			return sqr > 0.9f && sqr < CartBlockedSeconds &&
			       FindAimedDelivery(cargo, aim.position, direction.normalized) == cart;
		}

		private Component FindAimedDelivery(PhysGrabObject cargo, Vector3 eye, Vector3 direction)
		{
			int hits = Physics.RaycastNonAlloc(eye, direction, CartAimHits, MagnetTargeting.Range,
				MagnetGrabber.mask.value | CartAimMask, QueryTriggerInteraction.Collide);
			// A full hit buffer may have cut off closer hits, so the nearest target cannot be
			// known and nothing is returned.
			if (hits == CartAimHits.Length) return null;
			Collider nearest = null;
			PlayerAvatar nearestPlayer = null;
			float nearestDistance = float.PositiveInfinity;
			for (int i = 0; i < hits; i++)
			{
				RaycastHit hit = CartAimHits[i];
				Collider collider = hit.collider;
				// Keeps only hits closer than the best so far, and skips the carried item's own
				// rigidbody.
				if (collider == null || hit.distance >= nearestDistance || collider.attachedRigidbody == cargo.rb) continue;
				// Trigger colliders are ignored except for the cart's basket box itself.
				if (collider.isTrigger && (!TryCartBasket(collider.GetComponentInParent<PhysGrabCart>(), out BoxCollider basket) || collider != basket)) continue;
				PlayerAvatar player = AimedPlayer(collider);
				// Ignore the carrier's own body and always avoid the separate bumper without
				// blocking the player stacked behind it.
				if (player == avatar ||
				    (player == null && collider.gameObject.layer == PlayerAvoiderLayer)) continue;
				nearest = collider;
				nearestPlayer = player;
				nearestDistance = hit.distance;
			}
			// The nearest hit decides the target type in this order: cart, then hauler box, then
			// player. A wall or other object that is nearest gives no delivery.
			if (nearest == null) return null;
			MagnetItemSize size = MagnetTargeting.Size(cargo);
			PhysGrabCart cart = nearest.GetComponentInParent<PhysGrabCart>();
			if (cart != null)
				return cart.isSmallCart && size == MagnetItemSize.Large || !TryCartBasket(cart, out _) ? null : (Component)cart;
			ItemValuableBox hauler = FindHaulerBox(nearest);
			if (hauler != null)
				return size != MagnetItemSize.Large && TryHaulerPoint(cargo, hauler, out _) ? hauler : null;
			// Players receive only non-Large items, except cosmetic items of any size.
			return size != MagnetItemSize.Large || MagnetTargeting.IsCosmetic(cargo) ?
				CanDeliverToRecipient(nearestPlayer) ? nearestPlayer : null : null;
		}

		/// <summary>
		/// Tries the avatar itself, then a PlayerAvatarCollision link, then a PlayerCollision's
		/// player, in that order.
		/// </summary>
		private static PlayerAvatar AimedPlayer(Collider collider)
		{
			var avatar = collider.GetComponentInParent<PlayerAvatar>() ??
				collider.GetComponentInParent<PlayerAvatarCollision>()?.PlayerAvatar;
			if (avatar != null) return avatar;
			var playerCollision = collider.GetComponentInParent<PlayerCollision>();
			return playerCollision == null ? null : playerCollision.Player?.playerAvatarScript;
		}

		/// <summary>
		/// Returns 0 when there is no destination or no PhotonView above it; callers treat 0 as "no
		/// target".
		/// </summary>
		private static int DeliveryViewId(Component destination)
		{
			var view = destination == null ? null : destination.GetComponentInParent<PhotonView>();
			return view == null ? 0 : view.ViewID;
		}

		/// <summary>
		/// Rebuilds a target from a received view id: a cart, a player, or a hauler box under an
		/// ItemVehicle parent. Ids at or below zero give null.
		/// </summary>
		private static Component FindDelivery(int viewId)
		{
			var view = viewId > 0 ? PhotonView.Find(viewId) : null;
			if (view == null) return null;
			if (view.TryGetComponent(out PhysGrabCart cart)) return cart;
			if (view.TryGetComponent(out PlayerAvatar player)) return player;
			return FindHaulerBox(view);
		}

		/// <summary>
		/// The basket is the BoxCollider on the child named "In Cart". It counts only while it is
		/// active, enabled and attached to a rigidbody, because its velocity is read later.
		/// </summary>
		private static bool TryCartBasket(PhysGrabCart cart, out BoxCollider basket)
		{
			basket = null;
			Transform child = cart != null && cart.isActiveAndEnabled ?
				cart.transform.Find("In Cart") : null;
			return child != null && child.gameObject.activeInHierarchy &&
				child.TryGetComponent(out basket) && basket.enabled &&
				basket.attachedRigidbody != null;
		}

		/// <summary>
		/// Two phases. First the item flies toward an approach marker above the basket. Once it is
		/// close and moving with the cart, it switches to lowering toward a landing point. Every
		/// tick that steers normally resets the blocked timer, so only blocked ticks in a row can
		/// drop the target.
		/// </summary>
		private void TickHostCartDelivery(PhysGrabObject cargo, Transform aim,
			float reach, Vector3 center, float step)
		{
			if (!TryCartBasket(hostPullCart, out BoxCollider basket) ||
			    basket.bounds.SqrDistance(aim.position) > MagnetTargeting.Range * MagnetTargeting.Range ||
			    !pullPath.TryCartApproach(cargo, basket, out Vector3 marker))
			{ BrakeHostCartDelivery(cargo.rb, step); return; }
			Rigidbody body = cargo.rb;
			// The cart's point velocity is capped at 5 so a jolted cart cannot fling the item.
			Vector3 markerVelocity = Vector3.ClampMagnitude(
				basket.attachedRigidbody.GetPointVelocity(marker), 5f);
			Vector3 horizontal = Vector3.ProjectOnPlane(center - marker, Vector3.up);
			// Leaves lowering only when the horizontal offset passes 0.3 (0.09 squared), while
			// entering needs 0.16. The gap keeps the state from flipping each tick.
			if (hostCartLowering && horizontal.sqrMagnitude > 0.09f) hostCartLowering = false;
			if (!hostCartLowering && (marker - center).sqrMagnitude <= 0.16f * 0.16f &&
			    (body.velocity - markerVelocity).sqrMagnitude <= 0.75f * 0.75f)
				hostCartLowering = true;
			if (hostCartLowering)
			{
				// While lowering, a missing landing point or a blocked path releases the item
				// where it is instead of braking.
				if (!pullPath.TryCartLanding(cargo, basket, marker, out Vector3 landing) ||
				    !pullPath.ClearPath(cargo, center, landing))
				{ FinishHostPull(); return; }
				// Finishes when it is within 0.07 of the landing and within 0.55 of the cart's
				// velocity.
				if ((landing - center).sqrMagnitude <= 0.07f * 0.07f &&
				    (body.velocity - markerVelocity).sqrMagnitude <= 0.55f * 0.55f)
				{ FinishHostPull(); return; }
				hostPullBlockedSince = 0.0;
				Vector3 routeLowering = PullVelocity(cargo, landing, center);
				// Vertical speed is held to ±0.55 so the item settles into the basket instead of
				// dropping.
				routeLowering.y = Mathf.Clamp(routeLowering.y, -0.55f, 0.55f);
				SteerHostPull(body, markerVelocity + routeLowering, step, landing);
				return;
			}
			// A waypoint under 0.05 away (0.0025 squared) while the marker is still over 0.16 away
			// means no progress is possible, so it brakes.
			if (!pullPath.TryWaypoint(cargo, aim, reach, marker, out Vector3 waypoint) ||
			    (waypoint - center).sqrMagnitude < 0.0025f &&
			    (marker - center).sqrMagnitude > 0.16f * 0.16f)
			{ BrakeHostCartDelivery(body, step); return; }
			hostPullBlockedSince = 0.0;
			Vector3 desired = PullVelocity(cargo, waypoint, center);
			// Near the marker, the cart's velocity is added so the item keeps pace with a moving
			// cart.
			if ((waypoint - marker).sqrMagnitude < 0.1f * 0.1f)
				desired += markerVelocity;
			SteerHostPull(body, desired, step, waypoint);
		}

		/// <summary>
		/// Holds the item still and adds step to the blocked time. When the sum passes
		/// CartBlockedSeconds, the delivery target and path are dropped.
		/// </summary>
		private void BrakeHostCartDelivery(Rigidbody body, float step)
		{
			SteerHostPull(body, Vector3.zero, step, null);
			hostPullBlockedSince += step;
			if (hostPullBlockedSince <= CartBlockedSeconds) return;
			hostDelivery = null;
			ResetRecipientDelivery();
			hostCartLowering = false;
			hostPullBlockedSince = 0.0;
			pullPath.Reset();
		}

		/// <summary>
		/// Clears the target and phase flags but not the blocked timer or pullPath.
		/// </summary>
		private void ResetHostCartDelivery()
		{
			hostPullChoosingDestination = false;
			hostPullFromFront = false;
			hostDelivery = null;
			ResetRecipientDelivery();
			hostCartLowering = false;
		}

		/// <summary>
		/// Compress input needs no pending local magnet action, a live avatar in play, and enough
		/// energy for HasCompressStamina.
		/// </summary>
		private bool CanCompressInput { get {
			var energy = PlayerController.instance;
			return localCompressId == 0 && localPullId == 0 && localRetrieveId == 0 &&
				   localShotId == 0 && Alive(avatar) && InPlay && MagnetGrabber != null &&
				   CanSendMagnet && energy != null && MagnetLootRules.HasCompressStamina(energy.EnergyCurrent);
		} }
		internal bool CanUseMagnetCompress { get { return CanCompressInput && HasCompressibleTop(); } }
		/// <summary>
		/// Auto compress also waits for localAutoCompressRetryAt, which is set after an auto
		/// attempt is rejected.
		/// </summary>
		private bool CanAutoCompressInput { get { return CanCompressInput && MagnetNow >= localAutoCompressRetryAt; } }

		/// <summary>
		/// A manual press wins. If it finds no manual target, the same tick may still start an auto
		/// compress of junk.
		/// </summary>
		private void UpdateLocalCompress(bool allowed, bool pressed)
		{
			if (localCompressId != 0 || !allowed) return;
			if (pressed && CanCompressInput && TryFindManualCompressibleTop(out MagnetSlotEntry entry, out _))
				StartLocalCompress(false, entry);
			else if (CanAutoCompressInput && TryFindAutoJunkTop(out entry, out _))
				StartLocalCompress(true, entry);
		}

		/// <summary>
		/// Reserves 10 stamina before taking an id from magnetSequence. The stamina is refunded if
		/// the host rejects or the state is reset. An auto request sends the entry's order and view
		/// id so the host compresses that same entry.
		/// </summary>
		private void StartLocalCompress(bool auto, MagnetSlotEntry entry)
		{
			if (!ReserveMagnetStamina(10f)) return;
			localCompressId = ++magnetSequence;
			localCompressReserved = 10f;
			localCompressAttempts = 1;
			localCompressMasterActor = 0;
			localCompressRetryAt = MagnetNow + 0.75;
			localCompressAuto = auto;
			localAutoTargetOrder = auto ? entry.Order : 0;
			localAutoTargetViewId = auto ? entry.ViewId : 0;
			if (Host) StartHostCompress(localCompressId, null, auto, localAutoTargetOrder,
				localAutoTargetViewId);
			else SendCompressRequest();
		}

		private void SendCompressRequest()
		{
			if (!CanSendMagnet || photonView == null) return;
			// The master's actor number is fixed on the first send and reused by every retry. The
			// host rejects a request naming another actor, so a master that changes mid-request
			// ignores it.
			if (localCompressMasterActor == 0 && PhotonNetwork.MasterClient != null)
				localCompressMasterActor = PhotonNetwork.MasterClient.ActorNumber;
			if (localCompressMasterActor == 0) return;
			photonView.RPC("DortedorMagnetCompressRequestRPC", RpcTarget.MasterClient,
				localCompressId, sentRevision, localCompressMasterActor,
				localCompressAuto, localAutoTargetOrder, localAutoTargetViewId);
		}

		[PunRPC]
		public void DortedorMagnetCompressRequestRPC(int id, int revision, int masterActor,
			bool auto, int targetOrder, int targetViewId, PhotonMessageInfo info)
		{
			if (id <= 0 || masterActor != PhotonNetwork.LocalPlayer.ActorNumber ||
			    !ValidMagnetRequest(revision, info)) return;
			// A repeat of the last handled id only resends the stored result, and only to the
			// actor who sent it, which covers a lost reply.
			if (id == lastHostCompressId)
			{
				if (info.Sender != null && !info.Sender.IsInactive &&
				    info.Sender.ActorNumber == lastHostCompressActor)
					SendCompressState(id, lastHostCompressAccepted, info.Sender);
			}
			else if (id > lastHostCompressId)
				StartHostCompress(id, info.Sender, auto, targetOrder, targetViewId);
		}

		private void StartHostCompress(int id, Player sender, bool auto,
			int targetOrder, int targetViewId)
		{
			// Records the id and requester and marks the result rejected before any check, so a
			// duplicate of a refused request is answered false.
			if (!Host || id <= 0 || id <= lastHostCompressId) return;
			lastHostCompressId = id;
			lastHostCompressActor = sender == null ? 0 : sender.ActorNumber;
			lastHostCompressAccepted = false;
			MagnetSlotEntry entry = default;
			PhysGrabObject item = null;
			// For auto, the host's own oldest junk entry must match the client's requested order
			// and view id. If the slots changed in between, the request fails instead of
			// compressing another item.
			bool found = auto ? TryFindAutoJunkTop(out entry, out item) &&
				MagnetLootRules.IsRequestedAutoTarget(entry, targetOrder, targetViewId) :
				TryFindManualCompressibleTop(out entry, out item);
			if (!MagnetHostActive || !InPlay || !Alive(avatar) || hostPullId != 0 ||
			    hostRetrieveId != 0 || !found || !magnetSlots.TryCompress(entry, out MagnetSlotEntry compressed))
			{
				SendCompressState(id, false, sender);
				return;
			}
			Vector3 position = item.transform.position;
			// Diameter for the effect: the hull's largest side, else 0.45. A near-zero size falls
			// back by ball kind, then everything is clamped to 0.12–1.25. For a 0.4×1.6×0.3 hull
			// this gives 1.6, clamped to 1.25.
			float diameter = 0.45f;
			if (MagnetPullPath.TryHull(item, out Bounds hull, out _))
			{
				position = hull.center;
				diameter = Mathf.Max(hull.size.x, Mathf.Max(hull.size.y, hull.size.z));
			}
			if (diameter <= 0.01f)
				diameter = compressed.Ball == MagnetBallKind.Large ? 0.65f : 0.3f;
			diameter = Mathf.Clamp(diameter, 0.12f, 1.25f);
			// The scene name goes with the effect RPC so a receiver in another scene can drop it.
			string sceneName = SceneManager.GetActiveScene().name;
			// Ownership and physics are cleared before the item is destroyed. The new slot
			// contents are then broadcast before the state reply goes out.
			PullOwners.Remove(item);
			RestoreTopPhysics(item);
			item.DestroyPhysGrabObject();
			BroadcastMagnetSlots();
			PlayCueOnHost(avatar, RoleCue.MagnetCompress);
			lastHostCompressAccepted = true;
			SendCompressState(id, true, sender);
			MagnetCompressionVisual.Spawn(position, diameter);
			if (Networked && photonView != null && photonView.ViewID > 0)
				photonView.RPC("DortedorMagnetCompressVisualRPC", RpcTarget.Others,
					position, diameter, sceneName);
		}

		private bool TryFindAutoJunkTop(out MagnetSlotEntry entry, out PhysGrabObject item)
			{ return TryFindTop(IsAutoJunkEntry, out entry, out item); }
		private bool TryFindManualCompressibleTop(out MagnetSlotEntry entry, out PhysGrabObject item)
			{ return TryFindTop(IsManualCompressibleEntry, out entry, out item); }
		/// <summary>
		/// Picks the oldest slot entry that passes the filter and counts it only if the stored item
		/// can still be found.
		/// </summary>
		private bool TryFindTop(Func<MagnetSlotEntry, bool> accept, out MagnetSlotEntry entry,
			out PhysGrabObject item)
		{ bool found = magnetSlots.TryOldestTop(accept, out entry);
			item = found ? FindStoredItem(entry.ViewId) : null;
			return found && item != null; }
		private bool HasCompressibleTop()
		{ return TryFindManualCompressibleTop(out _, out _); }

		private bool IsAutoJunkEntry(MagnetSlotEntry entry)
		{
			PhysGrabObject item = FindStoredItem(entry.ViewId);
			// Auto takes only entries classified as auto junk; the manual check takes only the
			// others.
			return item != null && MagnetTargeting.TryClassifyCompressible(item, out bool autoJunk) &&
				   autoJunk && !IsPulledByAlly(item);
		}
		private bool IsManualCompressibleEntry(MagnetSlotEntry entry)
		{
			PhysGrabObject item = FindStoredItem(entry.ViewId);
			return item != null && MagnetTargeting.TryClassifyCompressible(item, out bool autoJunk) &&
				   !autoJunk && !IsPulledByAlly(item);
		}

		/// <summary>
		/// True when another relay in PullOwners holds the item, so items an ally is pulling are
		/// never compressed.
		/// </summary>
		private bool IsPulledByAlly(PhysGrabObject item)
		{
			return PullOwners.TryGetValue(item, out RoleGameplayRelay owner) && owner != this;
		}

		/// <summary>
		/// The magnet holder gets the result applied directly. Others get an RPC carrying
		/// receivedRevision, sent only while they are still active.
		/// </summary>
		private void SendCompressState(int id, bool accepted, Player recipient)
		{
			if (MagnetLocal) ApplyCompressState(id, accepted);
			else if (Networked && photonView != null && recipient != null && !recipient.IsInactive)
				photonView.RPC("DortedorMagnetCompressStateRPC", recipient, id, receivedRevision, accepted);
		}

		[PunRPC]
		public void DortedorMagnetCompressStateRPC(int id, int revision, bool accepted, PhotonMessageInfo info)
		{
			// Only replies from the host that carry the revision this client sent are applied.
			if (FromHost(info) && revision == sentRevision) ApplyCompressState(id, accepted);
		}

		[PunRPC]
		public void DortedorMagnetCompressVisualRPC(Vector3 position, float diameter,
			string sceneName, PhotonMessageInfo info)
		{
			// Drops the effect unless it comes from the host while in play in the same scene, with
			// finite position and diameter.
			if (!FromHost(info) || !InPlay || scene != SceneManager.GetActiveScene() ||
			    string.IsNullOrEmpty(sceneName) || sceneName != SceneManager.GetActiveScene().name ||
			    float.IsNaN(position.x) || float.IsInfinity(position.x) ||
			    float.IsNaN(position.y) || float.IsInfinity(position.y) ||
			    float.IsNaN(position.z) || float.IsInfinity(position.z) ||
			    float.IsNaN(diameter) || float.IsInfinity(diameter)) return;
			MagnetCompressionVisual.Spawn(position, diameter);
		}

		private void ApplyCompressState(int id, bool accepted)
		{
			// Ignores replies for any id but the current pending compress.
			if (!MagnetLocal || id == 0 || id != localCompressId) return;
			// Success clears the auto gate. A rejected auto attempt waits 0.75 before trying
			// again, and stamina is refunded only on rejection.
			if (accepted) localAutoCompressRetryAt = 0.0;
			else if (localCompressAuto) localAutoCompressRetryAt = MagnetNow + 0.75;
			ClearLocalCompress(!accepted);
		}

		private void ClearLocalCompress(bool refund)
		{
			if (refund && localCompressReserved > 0f) RefundMagnetStamina(localCompressReserved);
			localCompressId = localCompressAttempts = 0;
			localCompressReserved = 0f;
			localCompressMasterActor = 0;
			localCompressRetryAt = 0.0;
			localCompressAuto = false;
			localAutoTargetOrder = localAutoTargetViewId = 0;
		}

		/// <summary>
		/// Resends the pending request every 0.75 until 8 attempts in all; the first send counts as
		/// attempt 1.
		/// </summary>
		private void TickMagnetCompress()
		{
			if (localCompressId == 0 || localCompressAttempts >= 8 || MagnetNow < localCompressRetryAt || !CanSendMagnet) return;
			++localCompressAttempts;
			localCompressRetryAt = MagnetNow + 0.75;
			SendCompressRequest();
		}

		private void ResetMagnetCompress()
		{
			localAutoCompressRetryAt = 0.0;
			ClearLocalCompress(true);
		}

		private static ItemValuableBox FindHaulerBox(Component source)
		{
			var vehicle = source.GetComponentInParent<ItemVehicle>();
			return vehicle == null ? null : vehicle.GetComponentInChildren<ItemValuableBox>();
		}

		/// <summary>
		/// Cargo goes above the hauler's box checker. Its height is the mean of the two hatch
		/// heights plus half the hull height plus 0.12. Hatches at 1.0 and 1.2 with a half height
		/// of 0.15 give 1.37. Items that are not enemy valuables must be Small.
		/// </summary>
		private bool TryHaulerPoint(PhysGrabObject cargo, ItemValuableBox hauler, out Vector3 point)
		{
			point = default;
			if (cargo == null || !hauler.isActiveAndEnabled || hauler.boxChecker == null ||
			    hauler.hatch1Transform == null || hauler.hatch2Transform == null ||
			    !MagnetPullPath.TryHull(cargo, out Bounds hull, out int points)) return false;
			bool enemy = cargo.GetComponentInParent<EnemyValuable>() != null;
			if (!enemy && MagnetTargeting.Size(cargo) != MagnetItemSize.Small) return false;
			point = hauler.boxChecker.transform.position;
			float hatchY = (hauler.hatch1Transform.position.y + hauler.hatch2Transform.position.y) * 0.5f;
			point.y = hatchY + hull.extents.y + 0.12f;
			return pullPath.FitsAt(cargo, point);
		}

		private bool CanDeliverToRecipient(PlayerAvatar recipient)
		{ return recipient != avatar && Alive(recipient); }

		private bool TryRecipientPoint(PhysGrabObject cargo, PlayerAvatar recipient,
			out Vector3 point)
		{
			point = default;
			if (!CanDeliverToRecipient(recipient)) return false;
			// The eye is the camera override transform, else the vision transform. Reach comes
			// from the recipient's grab range, or 2.5 when they have no grabber.
			Transform eye = recipient.localCamera != null ?
				recipient.localCamera.GetOverrideTransform() : null;
			if (eye == null && recipient.PlayerVisionTarget != null)
				eye = recipient.PlayerVisionTarget.VisionTransform;
			float reach = recipient.physGrabber != null ? EffectiveGrabRange(recipient.physGrabber) : 2.5f;
			return eye != null && pullPath.TryPlayerDeliveryPoint(cargo, eye, reach,
				true, out point);
		}

		private bool TickHostDelivery(PhysGrabObject cargo, Transform aim,
			float reach, Vector3 center, float step)
		{
			// The `when` checks use Unity's null test, so a destroyed target matches no case and
			// the method returns false.
			switch (hostDelivery)
			{
				case PhysGrabCart cart when cart != null:
					TickHostCartDelivery(cargo, aim, reach, center, step);
					return true;
				case ItemValuableBox hauler when hauler != null:
					if (TryHaulerPoint(cargo, hauler, out Vector3 haulerPoint) &&
					    InDeliveryRange(aim, haulerPoint))
					{
						Rigidbody haulerBody = hauler.GetComponentInParent<Rigidbody>();
						Vector3 haulerVelocity = haulerBody == null ? Vector3.zero :
							Vector3.ClampMagnitude(haulerBody.GetPointVelocity(haulerPoint), 5f);
						MoveToDeliveryPoint(cargo, aim, reach, center, haulerPoint,
							step, true, haulerVelocity);
					}
					else BrakeHostCartDelivery(cargo.rb, step);
					return true;
				case PlayerAvatar recipient when recipient != null:
					TickHostRecipientDelivery(cargo, aim, reach, center, recipient, step);
					return true;
			}
			return false;
		}

		/// <summary>
		/// Three phases for a player: approach, hover for 5 after arriving, then lower from the
		/// hover spot for at most 5 before release.
		/// </summary>
		private void TickHostRecipientDelivery(PhysGrabObject cargo, Transform aim,
			float reach, Vector3 center, PlayerAvatar recipient, float step)
		{
			if (hostRecipientLowerUntil > 0.0)
			{
				LowerRecipientCargo(cargo, center, step);
				return;
			}
			if (hostRecipientHoverUntil > 0.0 && MagnetNow >= hostRecipientHoverUntil)
			{
				hostRecipientLowerPoint = center;
				hostRecipientLowerUntil = MagnetNow + 5.0;
				LowerRecipientCargo(cargo, center, step);
				return;
			}
			if (!TryRecipientPoint(cargo, recipient, out Vector3 goal) ||
			    !InDeliveryRange(aim, goal))
			{ BrakeHostCartDelivery(cargo.rb, step); return; }
			MoveToDeliveryPoint(cargo, aim, reach, center, goal, step, false);
		}

		private void MoveToDeliveryPoint(PhysGrabObject cargo, Transform aim, float reach,
			Vector3 center, Vector3 goal, float step, bool release, Vector3 goalVelocity = default)
		{
			// Arrived means within 0.16 of the goal and within 0.65 of its velocity. A hauler then
			// releases at once, while a player delivery starts the hover timer once.
			bool arrived = (goal - center).sqrMagnitude <= 0.16f * 0.16f &&
				(cargo.rb.velocity - goalVelocity).sqrMagnitude <= 0.65f * 0.65f;
			if (arrived && release) { FinishHostPull(); return; }
			if (arrived && hostRecipientHoverUntil == 0.0)
				hostRecipientHoverUntil = MagnetNow + 5.0;
			// The stall check here lets the goal be up to 0.2 away, while carts use 0.16.
			if (!pullPath.TryWaypoint(cargo, aim, reach, goal, out Vector3 waypoint) ||
			    (waypoint - center).sqrMagnitude < 0.0025f &&
			    (goal - center).sqrMagnitude > 0.2f * 0.2f)
			{ BrakeHostCartDelivery(cargo.rb, step); return; }
			hostPullBlockedSince = 0.0;
			Vector3 desired = PullVelocity(cargo, waypoint, center);
			if ((waypoint - goal).sqrMagnitude < 0.1f * 0.1f)
				desired += goalVelocity;
			// While hovering the steer gets no waypoint target.
			SteerHostPull(cargo.rb, desired, step,
				hostRecipientHoverUntil == 0.0 ? (Vector3?)waypoint : null);
		}

		/// <summary>
		/// Lowers straight down from the hover spot at the item's current height. It releases on
		/// timeout or within 0.05 of the ground, and aims one unit down when no ground is found.
		/// </summary>
		private void LowerRecipientCargo(PhysGrabObject cargo, Vector3 center, float step)
		{
			Rigidbody body = cargo.rb;
			Vector3 mark = hostRecipientLowerPoint;
			mark.y = center.y;
			bool grounded = pullPath.TryGroundPoint(cargo, mark, out Vector3 ground);
			if (MagnetNow >= hostRecipientLowerUntil ||
			    grounded && (ground - center).sqrMagnitude <= 0.05f * 0.05f)
			{ FinishHostPull(); return; }
			Vector3 landing = grounded ? ground : mark + Vector3.down;
			if (!pullPath.ClearPath(cargo, center, landing))
			{ SteerHostPull(body, Vector3.zero, step, null); return; }
			Vector3 desired = PullVelocity(cargo, landing, center);
			// Vertical speed is limited to 0 to -0.55, so the item can only sink.
			desired.y = Mathf.Clamp(desired.y, -0.55f, 0f);
			SteerHostPull(body, desired, step, landing);
		}

		/// <summary>
		/// Compares squared distances, so the range must be squared too.
		/// </summary>
		private static bool InDeliveryRange(Transform aim, Vector3 point)
		{ return (aim.position - point).sqrMagnitude <= MagnetTargeting.Range * MagnetTargeting.Range; }

		private void ResetRecipientDelivery()
		{
			hostRecipientHoverUntil = 0.0;
			hostRecipientLowerUntil = 0.0;
			hostRecipientLowerPoint = default;
		}
	}
}
