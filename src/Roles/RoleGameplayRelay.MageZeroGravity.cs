/*
 * Runs the Mage zero-gravity ability as a host-checked request. The owner sends a numbered request
 * with its revision, and the host validates and applies the flight. The host then broadcasts the
 * shared end time to the other peers and answers the requester with an accept or reject result,
 * and a rejected or abandoned request gets its mana back.
 */
using Photon.Pun;
using UnityEngine;

namespace SynoRio.Roles;

internal sealed partial class RoleGameplayRelay
{
	[PunRPC]
	public void DortedorMageZeroGravityRequestRPC(int request, int revision, PhotonMessageInfo info)
	{
		if (!(Host && IsOwner(info))) return;
		EnsureScene();
		// Request ids must be positive and strictly rising, so replays and stale requests are
		// dropped before any work is done.
		if (request <= lastMageZeroGravityRequest || request <= 0) return;
		lastMageZeroGravityRequest = request;
		// The gap between MageHealTime and the send time must be at most 0.75; for example, a
		// request sent at 10.0 passes at 10.6 but fails at 10.9.
		var accepted = revision == receivedRevision && MageHealTime - info.SentServerTime <= .75
			&& ZeroGravityOnHost(request);
		// The result goes back to the sender even when rejected, so it can clear its pending id
		// and refund.
		photonView.RPC("DortedorMageZeroGravityResultRPC", info.Sender, request, accepted);
	}

	private bool ZeroGravityOnHost(int request)
	{
		if (!(Host && ForRole(avatar, RoleId.Mage) == this && MageZeroGravity.Available))
		{
			return false;
		}
		var duration = MageZeroGravity.Duration();
		// An absolute end time is computed once here and sent to every peer, so they all stop at
		// the same moment.
		var endTime = MageHealTime + duration;
		if (!(duration > 0f && ApplyMageFlight(duration, endTime))) return false;
		if (Networked && photonView.ViewID > 0)
		{
			photonView.RPC("DortedorMageZeroGravityStateRPC",
				RpcTarget.Others, request, receivedRevision, duration, endTime);
		}
		return true;
	}

	[PunRPC]
	public void DortedorMageZeroGravityStateRPC(int request, int revision, float duration, double endTime, PhotonMessageInfo info)
	{
		if (!FromHost(info) || request <= lastMageZeroGravityState
			|| revision != receivedRevision || !Alive(avatar) || !(duration > 0f)
			|| !(endTime > MageHealTime)) return;
		lastMageZeroGravityState = request;
		ApplyMageFlight(duration, endTime);
	}

	private bool ApplyMageFlight(float duration, double endTime)
	{
		if (!MageZeroGravity.Apply(avatar, duration, endTime)) return false;
		mageZeroGravityUntil = endTime;
		RoleAudio.PlayAt(avatar, RoleCue.MageFlight);
		return true;
	}

	[PunRPC]
	public void DortedorMageZeroGravityResultRPC(int request, bool accepted, PhotonMessageInfo info)
	{
		if (!FromHost(info) || avatar != PlayerAvatar.instance
			|| request != pendingMageZeroGravity || request == 0) return;
		pendingMageZeroGravity = 0;
		// A rejection refunds the 4 mana spent when the request was made.
		if (!accepted) SynoRioPlugin.GUIinstance?.RefundStaffMana(4);
	}

	private void ResetMageZeroGravityRequest()
	{
		// A request still pending on reset never got a result, so its mana is refunded here.
		if (pendingMageZeroGravity != 0 && avatar != null && avatar.isLocal)
		{
			SynoRioPlugin.GUIinstance?.RefundStaffMana(4);
		}
		pendingMageZeroGravity = 0;
		lastMageZeroGravityRequest = 0;
		lastMageZeroGravityState = 0;
		mageZeroGravityUntil = 0;
	}
}
