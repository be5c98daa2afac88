/*
 * Declares the relay's per-instance bookkeeping and its nested data holders, and runs the Tank
 * shield as a host-authoritative lease. The owning client sends timestamped pulses. On the host,
 * AcceptTankShieldPulse checks each pulse, extends tankShieldUntil by TankShieldLease and
 * broadcasts the new expiry together with the current revision and an increasing sequence number.
 * Clients apply DortedorTankShieldStateRPC only for that revision and a newer sequence.
 * TickTankShield expires the lease when its time passes or when the avatar is no longer the Tank,
 * and ResetTankShield clears all of this state, optionally broadcasting the stop first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using ExitGames.Client.Photon;

namespace SynoRio.Roles;

internal sealed partial class RoleGameplayRelay : MonoBehaviourPunCallbacks
{
    private readonly Dictionary<int, (float Amount, Action<bool> Result)> pendingMeleePayments = new();
    private readonly Dictionary<int, PlayerController> meleeReservations = new();
    private readonly Cargo[] cargoSlots = new Cargo[3];
    private readonly Dictionary<int, (float Chance, float Multiplier, int Face, double Time)> pendingGamblerValues = new();
    private readonly Dictionary<PhysGrabObject, (int Face, double Started)> rollingGamblerValues = new();
    private readonly Dictionary<int, (int Face, double Started, bool Live)> pendingGamblerStarts = new();
    /// <summary>
    /// Time stamp of the last accepted pulse; NegativeInfinity lets the first pulse pass the
    /// spacing check.
    /// </summary>
    private double lastTankShieldSentAt = double.NegativeInfinity;
    private readonly HashSet<int> pendingMageHeals = new();
    private double lastMageHealSentAt = double.NegativeInfinity;
    private readonly HashSet<int> pendingMageShouts = new();
    private readonly Queue<double> mageShoutImpacts = new();
    private readonly MagnetPullPath pullPath = new();
    private readonly List<PhysGrabObject> magnetOutlineCache = new(4);
    private int localFrontReleaseRevision = -1;
    private readonly MagnetPullPath retrievePath = new();
    private readonly List<PendingHostShot> pendingHostShots = new();
    private readonly MagnetSlots magnetSlots = new();
    private readonly Dictionary<int, StoredTopPhysics> storedTopPhysics = new();
    private readonly Dictionary<int, StoredTopMotion> storedTopMotion = new();
    private readonly Dictionary<int, PhysGrabObject> localStoredItems = new();
    private readonly HashSet<EnemyParent> rushContacts = new();
    private readonly List<TankItem> tankItems = new();

    private enum PullStage { Front, Slot }

    /// <summary>
    /// Per-slot record in which only Item can change, so the captured view id, mass, price and
    /// rotation stay fixed while the object reference is replaced.
    /// </summary>
    private sealed class Cargo
    {
        internal readonly int ViewId;
        internal readonly float Mass;
        internal readonly int Price;
        internal readonly Quaternion Rotation;
        internal PhysGrabObject Item;

        internal Cargo(PhysGrabObject item, int viewId, float mass, int price, Quaternion rotation)
        {
            Item = item;
            ViewId = viewId;
            Mass = mass;
            Price = price;
            Rotation = rotation;
        }
    }

    private sealed class MagnetShotTarget
    {
        internal int Id;
        internal Enemy Enemy;
        internal PlayerAvatar Player;
        internal PhysGrabObject Item;
    }

    private sealed class PendingHostShot
    {
        internal int Key;
        internal MagnetBallKind Ball;
        internal int DirectDamage;
        internal Vector3 Position;
        internal Vector3 Direction;
        internal float Remaining;
        internal float Radius;
        internal PlayerAvatar Shooter;
    }

    private readonly struct IgnoredHeadPair
    {
        internal readonly Collider Head;
        internal readonly Collider Carrier;

        internal IgnoredHeadPair(Collider head, Collider carrier)
        {
            Head = head;
            Carrier = carrier;
        }
    }

    /// <summary>
    /// Settings captured for an item in a top slot, with the head/carrier collider pairs listed in
    /// IgnoredPairs so they can be matched up later.
    /// </summary>
    private sealed class StoredTopPhysics
    {
        internal float Mass;
        internal bool UseGravity;
        internal bool IsKinematic;
        internal bool DeathHead;
        internal bool HeadPairsApplied;
        internal Collider[] Colliders = Array.Empty<Collider>();
        internal Collider[] CarrierColliders = Array.Empty<Collider>();
        internal LayerMask[] ExcludeLayers = Array.Empty<LayerMask>();
        internal readonly List<IgnoredHeadPair> IgnoredPairs = new();
    }

    private sealed class StoredTopMotion
    {
        internal Vector3 LocalAnchor;
        internal Vector3 CapturedPosition;
        internal Vector3 EntryOffset;
        internal Quaternion BaseRotation = Quaternion.identity;
        internal bool EntryCaptured;
        internal float StoredAt;
        internal float StoredArcYaw;
        internal float Phase;
        internal float SpinSpeed;
        internal Vector3 SpinAxis = Vector3.up;
        internal float SwayAmplitude;
        internal float SwayLift;
        internal float SwayDepth;
        internal float BlockedSince;
    }

    private sealed class ShopRunRoles
    {
        internal Scene Scene;
        internal HashSet<RoleId> Pool;
        internal readonly Dictionary<int, RoleId> Assigned = new();
    }

    private sealed class TankItem
    {
        internal int ViewId;
        internal PhysGrabObject Object;
    }

    private void AcceptTankShieldPulse(double sentAt)
    {
        double now = TankShieldTime;
        // The pulse is accepted only on the host's Tank relay. Its stamp must be finite, no more
        // than 0.1 s ahead of now, no more than 0.75 s old, and at least 0.065 s after the last
        // accepted stamp. Example: with now = 10.0 and last = 9.95, a stamp of 10.0 fails the
        // spacing check (gap 0.05), while 10.02 passes (gap 0.07).
        if (!Host || ForRole(avatar, RoleId.Tank) != this || !TankShieldVisual.Available ||
            double.IsNaN(sentAt) || double.IsInfinity(sentAt) || sentAt > now + 0.1 ||
            now - sentAt > 0.75 ||
            sentAt - lastTankShieldSentAt < 0.065)
        {
            return;
        }

        // Read before the lease is extended, so the cue plays only when the shield was off and not
        // on every refresh pulse.
        bool started = tankShieldUntil <= now;
        lastTankShieldSentAt = sentAt;
        // Each accepted pulse moves the expiry to now plus the lease, so the shield stays up only
        // while pulses keep arriving.
        tankShieldUntil = now + TankShieldLease;
        ShowTankShield();
        SendTankShieldState();
        if (started) PlayCueOnHost(avatar, RoleCue.TankShield);
    }

    private void StopTankShieldOnHost()
    {
        // A following release from an older press must not read as a new press.
        lastTankShieldSentAt = double.NegativeInfinity;
        // The shield is already stopped, so the visual stop and the broadcast are skipped.
        if (tankShieldUntil <= 0) return;
        tankShieldUntil = 0;
        TankShieldVisual.Stop(avatar);
        SendTankShieldState();
    }

    private void ShowTankShield()
    {
        if (!TankShieldActive) return;
        // On the local avatar the visual shows only while the shield is held; on remote avatars it
        // shows whenever the lease is active.
        if (!avatar.isLocal || tankShieldHeld)
        {
            // Passes the remaining lease in seconds.
            TankShieldVisual.Show(avatar, (float)(tankShieldUntil - TankShieldTime));
        }
    }

    private void SendTankShieldState(Player target = null)
    {
        if (!Host || !Networked || photonView.ViewID <= 0) return;
        // The sequence rises before every send, so receivers can drop reordered or repeated
        // states.
        int sequence = ++tankShieldStateSequence;
        if (target != null)
        {
            photonView.RPC(nameof(DortedorTankShieldStateRPC), target, tankShieldUntil, receivedRevision, sequence);
        }
        else
        {
            photonView.RPC(nameof(DortedorTankShieldStateRPC), RpcTarget.Others, tankShieldUntil, receivedRevision, sequence);
        }
    }

    [PunRPC]
    public void DortedorTankShieldStateRPC(double until, int revision, int sequence, PhotonMessageInfo info)
    {
        if (!FromHost(info)) return;
        EnsureScene();
        // Drops states from another revision, older or repeated sequences, non-finite times, and
        // expiries more than one lease plus 0.1 s in the future.
        if (revision != receivedRevision || sequence <= receivedTankShieldState ||
            double.IsNaN(until) || double.IsInfinity(until) ||
            until > TankShieldTime + TankShieldLease + 0.1)
        {
            return;
        }
        receivedTankShieldState = sequence;
        // The lease is kept only if this relay is the Tank and the expiry is still ahead. The
        // local avatar must also be sending, so it ignores host updates while it is not.
        bool local = ForRole(avatar, RoleId.Tank) == this && until > TankShieldTime &&
                     (!avatar.isLocal || tankShieldSending);
        tankShieldUntil = local ? until : 0;
        if (tankShieldUntil > 0) ShowTankShield();
        else TankShieldVisual.Stop(avatar);
    }

    private void TickTankShield()
    {
        if (ForRole(avatar, RoleId.Tank) != this)
        {
            // Passing Host means only the host broadcasts the stop.
            ResetTankShield(Host);
            return;
        }
        if (tankShieldUntil > 0 && TankShieldTime >= tankShieldUntil)
        {
            // The host stops and broadcasts; a client only clears its own copy and waits for the
            // host's state.
            if (Host) StopTankShieldOnHost();
            else
            {
                tankShieldUntil = 0;
                TankShieldVisual.Stop(avatar);
            }
        }
    }

    private void ResetTankShield(bool broadcast = false)
    {
        // Broadcasts before the fields are cleared, because StopTankShieldOnHost returns early
        // once tankShieldUntil is already 0.
        if (broadcast) StopTankShieldOnHost();
        tankShieldUntil = 0;
        tankShieldHeld = false;
        tankShieldSending = false;
        nextTankShieldPulse = 0;
        lastTankShieldRequest = 0;
        // Zeroing the received sequence lets the next host state through after a reset.
        receivedTankShieldState = 0;
        lastTankShieldSentAt = double.NegativeInfinity;
        if (avatar != null) TankShieldVisual.Stop(avatar);
    }
}
