/*
 * Runs the Magnet role's thrown shots and its four storage slots. On the local magnet player a
 * charged shot is requested from the host and retried on a timer until the host answers with a
 * shot state, which clears it and refunds stamina on rejection. The host moves each pending shot
 * by sphere-cast sweeps every frame, applies direct and blast damage through a per-target ledger,
 * and mirrors flight and impact visuals to other clients by RPC. Slot contents are packed by the
 * host into fixed four-entry arrays plus a two-bit-per-slot ball mask, stamped with a revision,
 * and clients keep only newer revisions before reconciling top-slot physics. The host pulls the
 * Front slot item with forces in the physics tick and poses top-slot items in LateUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using HarmonyLib;
using SynoRio.Roles.Patches;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles;

internal sealed partial class RoleGameplayRelay : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Accepts a shot only if origin and direction are finite, the direction's length passes the
    /// shot rule, and the origin lies within the allowed tolerance of this avatar's eye; on success
    /// normalized holds the unit direction.
    /// </summary>
    private bool TryValidateShot(Vector3 origin, Vector3 direction, out Vector3 normalized)
    {
        normalized = default;
        if (!IsFinite(origin) || !IsFinite(direction)) return false;
        float magnitude = direction.magnitude;
        if (!MagnetShotRules.UsableDirectionMagnitude(magnitude)) return false;
        normalized = direction / magnitude;
        // The quotient is checked again so a length the rule accepts cannot still yield a
        // non-finite unit vector.
        if (!IsFinite(normalized)) return false;

        // Falls back to a point 1.2 units above the avatar root when there is no vision transform
        // to read the eye from.
        Vector3 eye = avatar.transform.position + Vector3.up * 1.2f;
        if (avatar.PlayerVisionTarget != null && avatar.PlayerVisionTarget.VisionTransform != null)
            eye = avatar.PlayerVisionTarget.VisionTransform.position;
        // Compares squared distance, so no square root is needed.
        return MagnetShotRules.WithinOriginTolerance((origin - eye).sqrMagnitude);
    }

    /// <summary>
    /// Built on each access; the sweep and the explosion overlap both use it, so a blast reaches
    /// exactly the layers a shot can hit.
    /// </summary>
    private static int ShotLayerMask
        => (int)SemiFunc.LayerMaskGetPhysGrabObject()
            | LayerMask.GetMask("Player", "Default", "Enemy");

    private static bool IsFinite(Vector3 value)
        => !float.IsNaN(value.x) && !float.IsInfinity(value.x)
            && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
            && !float.IsNaN(value.z) && !float.IsInfinity(value.z);

    /// <summary>
    /// Combines this relay's view ID with the per-shot id so visuals from different relays get
    /// separate keys, e.g. ViewID 1001 and id 7 give 1001 * 100003 + 7 = 100103010.
    /// </summary>
    private int ShotVisualKey(int id) => photonView.ViewID * 100003 + id;

    private void TickMagnetShots()
    {
        // A shot still charging but not yet sent is dropped with a stamina refund once the charge
        // can no longer be kept up.
        if (localShotId != 0 && !localShotRequested && !CanMaintainShotCharge())
            ClearLocalShot(true);
        if (localShotId != 0 && localShotRequested) TickShotRequest();
        if (pendingHostShots.Count == 0) return;
        // Off the host or outside play, queued shots are discarded and their projectile visuals
        // are cleared by this relay's view ID (0 when there is no view).
        if (!Host || !InPlay)
        {
            pendingHostShots.Clear();
            MagnetProjectile.ClearFor(photonView != null ? photonView.ViewID : 0);
            return;
        }
        // Shots travel 55 units per second, e.g. about 0.92 units per frame at 60 fps; a zero
        // frame time, as when paused, moves nothing.
        const float speed = 55f;
        float step = speed * Time.deltaTime;
        if (step <= 0f) return;
        // Walks backwards so RemoveAt does not skip the entry after a removed shot.
        for (int i = pendingHostShots.Count - 1; i >= 0; i--)
        {
            var shot = pendingHostShots[i];
            // The last step is clamped to the range left, so a shot never overshoots its maximum
            // distance.
            float distance = Mathf.Min(step, shot.Remaining);
            if (distance <= 0f) continue;
            if (TrySweepSegment(shot, distance, out Vector3 impact, out MagnetShotTarget direct))
            {
                // The shot is removed before damage runs, and damage and visuals sit in separate
                // try blocks, so a throw in one still lets the other run and the shot is not
                // processed again.
                pendingHostShots.RemoveAt(i);
                try { ApplyContact(direct, shot.Ball, shot.DirectDamage, impact, shot.Direction); }
                catch (Exception exception) { SynoRioPlugin.Logger.LogWarning($"Magnet shot damage failed: {exception.Message}"); }
                // A hit with no resolvable target is shown as a wall impact.
                try { StopFlightVisual(shot.Key, impact, true, direct == null); }
                catch (Exception exception) { SynoRioPlugin.Logger.LogWarning($"Magnet shot impact visual failed: {exception.Message}"); }
                continue;
            }
            shot.Position += shot.Direction * distance;
            shot.Remaining -= distance;
            // The small tolerance ends a shot whose remaining range is left as floating-point
            // residue; it stops where it is, with no surface hit.
            if (shot.Remaining <= 0.0001f)
            {
                pendingHostShots.RemoveAt(i);
                try { StopFlightVisual(shot.Key, shot.Position, false, false); }
                catch (Exception exception) { SynoRioPlugin.Logger.LogWarning($"Magnet shot cleanup failed: {exception.Message}"); }
            }
        }
    }

    /// <summary>
    /// Sends at most eight requests through this path, each at least 0.75 seconds after the last,
    /// and only while a shot is outstanding and magnet messages can be sent.
    /// </summary>
    private void TickShotRequest()
    {
        if (localShotId == 0 || !localShotRequested || localShotAttempts >= 8
                || MagnetNow < localShotRetryAt || !CanSendMagnet) return;
        localShotAttempts++;
        localShotRetryAt = MagnetNow + 0.75;
        SendShotRequest();
    }

    /// <summary>
    /// Reports the first blocking contact along this frame's segment, with impact defaulting to the
    /// segment end.
    /// </summary>
    private bool TrySweepSegment(PendingHostShot shot, float distance,
        out Vector3 impact, out MagnetShotTarget direct)
    {
        impact = shot.Position + shot.Direction * distance;
        direct = null;
        RaycastHit[] hits = Physics.SphereCastAll(shot.Position, shot.Radius,
            shot.Direction, distance, ShotLayerMask, QueryTriggerInteraction.Ignore);
        // SphereCastAll gives hits in no set order, so they are sorted nearest first.
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            // The first solid collider that is not the shooter's own ends the shot even when it
            // maps to no target, which makes direct null and marks a wall hit.
            if (hit.collider == null || hit.collider.isTrigger
                || MagnetColliderOwnership.IsShooter(hit.collider, shot.Shooter))
                continue;
            MagnetShotTarget candidate = TargetForCollider(hit.collider);
            // A sweep that starts already overlapping a collider reports a zero point and zero
            // distance, so the impact falls back to a point computed from the distance or to the
            // shot position.
            impact = hit.point != Vector3.zero ? hit.point
                : hit.distance > 0f ? shot.Position + shot.Direction * hit.distance : shot.Position;
            direct = candidate;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Collects each affected target once by instance ID, lets the ledger add up direct and blast
    /// damage per ID, and then applies one hurt per target by kind.
    /// </summary>
    private void ApplyContact(MagnetShotTarget direct, MagnetBallKind ball,
        int directDamage, Vector3 impact, Vector3 direction)
    {
        var targets = new Dictionary<int, MagnetShotTarget>();
        var ledger = new MagnetShotLedger(directDamage);
        if (direct != null)
        {
            targets[direct.Id] = direct;
            ledger.AddDirect(direct.Id);
        }
        // Only ball kinds that the rules say explode add blast victims; the direct target can also
        // appear in the blast and stays a single dictionary entry.
        if (MagnetShotRules.Explodes(ball)) CollectExplosionTargets(impact, ledger, targets);
        foreach (var entry in targets)
        {
            MagnetShotTarget target = entry.Value;
            int total = ledger.TotalFor(entry.Key);
            // Targets whose ledger total is zero or less are skipped.
            if (total <= 0) continue;
            if (target.Enemy != null)
            {
                if (target.Enemy.HasHealth && !target.Enemy.Health.dead)
                {
                    target.Enemy.Health.Hurt(total, direction);
                    // Tumble applies only to the direct target and only if the hit did not kill
                    // it.
                    if (direct != null && target.Id == direct.Id && !target.Enemy.Health.dead)
                        ApplyEnemyTumble(target.Enemy, ball, impact, direction);
                }
            }
            else if (target.Player != null)
            {
                PlayerHealth health = target.Player.playerHealth;
                if (health != null && Alive(target.Player))
                    health.HurtOther(total, Vector3.zero, true);
            }
            else if (target.Item != null)
            {
                // Items take direct and blast damage as two separate breaks, and the second call
                // does nothing once the first has destroyed the item.
                ApplyItemDamage(target.Item, ledger.DirectDamageFor(entry.Key), impact, direction);
                ApplyItemDamage(target.Item, ledger.ExplosionDamageFor(entry.Key), impact, direction);
            }
        }
    }

    /// <summary>
    /// Knocks a tumbling-capable enemy around; it needs a non-kinematic rigidbody, a stun state, or
    /// both, and large balls roughly double every effect (impulse 12 vs 6, torque 4 vs 2, follow
    /// disabled 0.8 s vs 0.45 s, stun 2.5 s vs 1.2 s).
    /// </summary>
    private static void ApplyEnemyTumble(Enemy enemy, MagnetBallKind ball, Vector3 impact, Vector3 direction)
    {
        if (!MagnetMath.BallTumblesEnemy(ball, (int)enemy.Type)) return;
        bool large = ball == MagnetBallKind.Large;
        EnemyStateStunned stunState = enemy.HasStateStunned ? enemy.StateStunned : null;
        bool stateStunned = stunState != null;
        EnemyRigidbody enemyBody = enemy.HasRigidbody ? enemy.Rigidbody : null;
        PhysGrabObject physObject = enemyBody != null ? enemyBody.physGrabObject : null;
        Rigidbody body = physObject != null ? physObject.rb : null;
        bool dynamicBody = body != null && !body.isKinematic;
        if (!dynamicBody && !stateStunned) return;
        if (dynamicBody && body != null && physObject != null && enemyBody != null)
        {
            Vector3 pushDirection = direction.normalized;
            // A zero shot direction falls back to the body's forward so the push still has a
            // direction.
            if (pushDirection.sqrMagnitude <= 0.0001f) pushDirection = physObject.transform.forward;
            float force = large ? 12f : 6f;
            // A quarter-unit upward lift is added before normalizing, so the impulse size stays
            // exactly the chosen force.
            body.AddForceAtPosition((pushDirection + Vector3.up * 0.25f).normalized * force, impact, ForceMode.Impulse);
            body.AddTorque(UnityEngine.Random.insideUnitSphere * (large ? 4f : 2f), ForceMode.Impulse);
            enemyBody.DisableFollowPosition(large ? 0.8f : 0.45f, large ? 8f : 5f);
            enemyBody.DisableFollowRotation(large ? 0.8f : 0.45f, large ? 8f : 5f);
        }
        if (stunState != null) stunState.Set(large ? 2.5f : 1.2f);
    }

    /// <summary>
    /// Adds every live target within the blast radius to the dictionary and the ledger.
    /// </summary>
    private void CollectExplosionTargets(Vector3 center, MagnetShotLedger ledger,
        Dictionary<int, MagnetShotTarget> targets)
    {
        float radius = MagnetExplosionVisual.BangerRadius;
        Collider[] colliders = Physics.OverlapSphere(center, radius,
            ShotLayerMask, QueryTriggerInteraction.Ignore);
        foreach (Collider collider in colliders)
        {
            // Unlike the sweep, this pass does not skip the shooter's own colliders.
            if (collider == null || collider.isTrigger) continue;
            MagnetShotTarget target = TargetForCollider(collider);
            if (target == null) continue;
            // A target with several colliders keeps one dictionary entry but calls AddExplosion
            // once per collider, so how those repeats count is up to the ledger.
            targets[target.Id] = target;
            ledger.AddExplosion(target.Id);
        }
    }

    /// <summary>
    /// Resolves a collider to an enemy first, then a player, then a physics item, trying each
    /// through several parent components; a dead enemy or player yields null rather than being
    /// treated as an item.
    /// </summary>
    private static MagnetShotTarget TargetForCollider(Collider collider)
    {
        Enemy enemy = collider.GetComponentInParent<Enemy>()
            ?? collider.GetComponentInParent<EnemyRigidbody>()?.enemy
            ?? collider.GetComponentInParent<EnemyParent>()?.Enemy;
        if (enemy != null)
        {
            if (!enemy.HasHealth || enemy.Health.dead) return null;
            return new MagnetShotTarget { Id = enemy.GetInstanceID(), Enemy = enemy };
        }
        PlayerAvatar player = collider.GetComponentInParent<PlayerAvatar>();
        if (player == null)
        {
            var tumble = collider.GetComponentInParent<PlayerTumble>();
            if (tumble != null) player = tumble.playerAvatar;
        }
        if (player == null)
        {
            var controller = collider.GetComponentInParent<PlayerController>();
            if (controller != null) player = controller.playerAvatarScript;
        }
        if (player != null)
        {
            if (!Alive(player)) return null;
            return new MagnetShotTarget { Id = player.GetInstanceID(), Player = player };
        }
        PhysGrabObject item = collider.GetComponentInParent<PhysGrabObject>();
        if (item != null && !item.dead)
            return new MagnetShotTarget { Id = item.GetInstanceID(), Item = item };
        return null;
    }

    /// <summary>
    /// Only valuables use the amount as break damage; other items with health take one heavy impact
    /// regardless of amount.
    /// </summary>
    private static void ApplyItemDamage(PhysGrabObject item, int amount, Vector3 point, Vector3 direction)
    {
        if (item == null || item.dead || amount <= 0) return;
        PhysGrabObjectImpactDetector detector = item.impactDetector;
        if (detector != null)
        {
            if (detector.isValuable)
                detector.Break(amount, point, detector.breakLevelHeavy);
            else
            {
                var notValuable = item.GetComponent<NotValuableObject>();
                if (notValuable != null && notValuable.hasHealth)
                    notValuable.Impact(PhysGrabObjectImpactDetector.ImpactState.Heavy);
            }
        }
        // An item destroyed by the break gets no push.
        if (item.dead) return;
        Rigidbody body = item.rb;
        if (body != null && !body.isKinematic)
            body.AddForceAtPosition(direction.normalized * (amount * 0.12f),
                point, ForceMode.Impulse);
    }

    /// <summary>
    /// When the magnet player is local the result is applied directly; otherwise it goes only to an
    /// active recipient along with the last received revision.
    /// </summary>
    private void SendShotState(int id, bool accepted, Player recipient)
    {
        if (MagnetLocal)
        {
            ApplyShotState(id, accepted);
            return;
        }
        if (Networked && photonView != null && recipient != null && !recipient.IsInactive)
            photonView.RPC(nameof(DortedorMagnetShotStateRPC), recipient, id, receivedRevision, accepted);
    }

    [PunRPC]
    public void DortedorMagnetShotStateRPC(int id, int revision, bool accepted, PhotonMessageInfo info)
    {
        // Only messages sent by the host are applied.
        if (FromHost(info)) ApplyShotState(id, accepted);
    }

    private void ApplyShotState(int id, bool accepted)
    {
        // Only an answer for the current outstanding request is used, so stale or repeated answers
        // are ignored.
        if (!MagnetLocal || id == 0 || id != localShotId || !localShotRequested) return;
        // A rejected shot refunds the reserved stamina; an accepted one clears without refund, so
        // the stamina stays spent.
        ClearLocalShot(!accepted);
    }

    /// <summary>
    /// Returns every local shot field to idle; localShotId 0 is the idle marker that the tick and
    /// the state handler check.
    /// </summary>
    private void ClearLocalShot(bool refund)
    {
        if (refund && localShotReserved > 0f) RefundMagnetStamina(localShotReserved);
        MagnetShotAudio.StopCharge();
        localShotId = 0;
        localShotRequested = false;
        localShotChargeAt = 0f;
        localShotReserved = 0f;
        localShotAttempts = 0;
        localShotMasterActor = 0;
        localShotRetryAt = 0d;
        localShotSlotRevision = 0;
        localShotBallOrder = 0;
        localShotBallKind = MagnetBallKind.None;
        localShotOrigin = default;
        localShotDirection = default;
    }

    private void SpawnFlightVisual(int key, Vector3 origin, Vector3 direction, bool large)
    {
        MagnetProjectile.Spawn(key, origin, direction, large);
        // The local visual always spawns; the RPC goes out only when a registered view exists to
        // carry it.
        if (Networked && photonView != null && photonView.ViewID > 0)
            photonView.RPC(nameof(DortedorMagnetShotFlightRPC), RpcTarget.Others,
                key, origin, direction, large);
    }

    [PunRPC]
    public void DortedorMagnetShotFlightRPC(int key, Vector3 origin, Vector3 direction, bool large,
        PhotonMessageInfo info)
    {
        // Receivers drop visuals that are not from the host, that arrive outside play, or that
        // arrive while this relay's scene is not the active one.
        if (!FromHost(info) || !InPlay || scene != SceneManager.GetActiveScene()) return;
        MagnetProjectile.Spawn(key, origin, direction, large);
    }

    private void StopFlightVisual(int key, Vector3 impact, bool hitSurface, bool wall)
    {
        MagnetProjectile.StopAt(key, impact, hitSurface, wall);
        if (Networked && photonView != null && photonView.ViewID > 0)
            photonView.RPC(nameof(DortedorMagnetShotImpactRPC), RpcTarget.Others,
                key, impact, hitSurface, wall);
    }

    [PunRPC]
    public void DortedorMagnetShotImpactRPC(int key, Vector3 impact, bool hitSurface, bool wall,
        PhotonMessageInfo info)
    {
        if (!FromHost(info) || !InPlay || scene != SceneManager.GetActiveScene()) return;
        MagnetProjectile.StopAt(key, impact, hitSurface, wall);
    }

    private void ResetMagnetShots()
    {
        // A shot still charging gets its reservation back; one already sent to the host is dropped
        // without a refund.
        ClearLocalShot(!localShotRequested);
        pendingHostShots.Clear();
        MagnetShotAudio.StopCharge();
        MagnetProjectile.ClearFor(photonView != null ? photonView.ViewID : 0);
    }

    internal IReadOnlyList<MagnetSlotEntry> MagnetSlotSnapshot => magnetSlots.Snapshot();

    /// <summary>
    /// Offline items are keyed by instance ID; networked items by view ID, with 0 meaning the item
    /// cannot be stored.
    /// </summary>
    private int MagnetStoredId(PhysGrabObject item)
    {
        if (!Networked) return item.GetInstanceID();
        int viewId = item.photonView != null ? item.photonView.ViewID : 0;
        return viewId > 0 ? viewId : 0;
    }

    /// <summary>
    /// Scans the static owner map shared by every relay for a live item whose owner is the local
    /// avatar.
    /// </summary>
    internal static bool HasOwnStoredTopCargo
    {
        get
        {
            PlayerAvatar localAvatar = PlayerAvatar.instance;
            if (localAvatar == null) return false;
            foreach (var entry in StoredTopOwners)
                if (entry.Value != null && entry.Value.avatar == localAvatar &&
                        entry.Key != null && !entry.Key.dead)
                    return true;
            return false;
        }
    }

    internal static bool IsOwnStoredTopCollider(Collider collider)
    {
        if (collider == null || PlayerAvatar.instance == null) return false;
        var item = collider.GetComponentInParent<PhysGrabObject>();
        RoleGameplayRelay owner;
        if (item == null || !StoredTopOwners.TryGetValue(item, out owner) ||
                owner.avatar != PlayerAvatar.instance) return false;
        int id = owner.MagnetStoredId(item);
        // The item also has to be in the owner's storedTopPhysics, meaning its physics are
        // currently suppressed in a top slot.
        return id != 0 && owner.storedTopPhysics.ContainsKey(id);
    }

    private PhysGrabObject FindStoredItem(int viewId)
    {
        // Negative IDs are rejected only when networked, because offline instance IDs can be
        // negative.
        if (viewId == 0 || (Networked && viewId < 0)) return null;
        if (Networked)
        {
            PhotonView view = PhotonView.Find(viewId);
            if (view != null) return view.GetComponent<PhysGrabObject>();
        }
        // Also reached when networked and no view is found, so the local map serves as a fallback.
        return localStoredItems.GetValueOrDefault(viewId);
    }

    /// <summary>
    /// Host-only send of the current slots to a single active player.
    /// </summary>
    private void SendMagnetSlots(Player recipient)
    {
        if (!Host || !Networked || photonView == null || photonView.ViewID <= 0 ||
            recipient == null || recipient.IsInactive) return;
        SendMagnetSlotsRpc(recipient);
    }

    private void BroadcastMagnetSlots()
    {
        // The revision advances on every change, even when nothing can be sent.
        magnetSlotRevision++;
        if (!Host || !Networked || photonView == null || photonView.ViewID <= 0) return;
        SendMagnetSlotsRpc(null);
    }

    private void SendMagnetSlotsRpc(Player recipient)
    {
        // A slot set that cannot be packed is not sent at all.
        if (!FillMagnetSlotArrays(out int[] views, out int[] sizes, out int[] orders,
            out int ballMask)) return;
        int retrieveViewId = hostRetrieveId != 0 && hostRetrieveEntry.ViewId > 0
            ? hostRetrieveEntry.ViewId : 0;
        if (recipient != null)
            photonView.RPC(nameof(DortedorMagnetSlotsRPC), recipient,
                magnetSlotRevision,
                views[0], views[1], views[2], views[3],
                sizes[0], sizes[1], sizes[2], sizes[3],
                orders[0], orders[1], orders[2], orders[3], ballMask, retrieveViewId);
        else
            photonView.RPC(nameof(DortedorMagnetSlotsRPC), RpcTarget.Others,
                magnetSlotRevision,
                views[0], views[1], views[2], views[3],
                sizes[0], sizes[1], sizes[2], sizes[3],
                orders[0], orders[1], orders[2], orders[3], ballMask, retrieveViewId);
    }

    /// <summary>
    /// Packs slots into fixed four-entry arrays indexed by slot kind; an item slot needs a positive
    /// view ID, and a ball slot leaves its view at 0 and stores its kind in two bits at index * 2.
    /// </summary>
    private bool FillMagnetSlotArrays(out int[] views, out int[] sizes, out int[] orders,
        out int ballMask)
    {
        views = new int[4];
        sizes = new int[4];
        orders = new int[4];
        ballMask = 0;
        foreach (MagnetSlotEntry entry in magnetSlots.Snapshot())
        {
            int index = (int)entry.Slot;
            if (index < 0 || index >= 4) return false;
            if (entry.IsBall)
            {
                // Each ball kind must fit in two bits to decode intact, e.g. kind 2 in slot 1 and
                // kind 1 in slot 3 give (2 << 2) | (1 << 6) = 72.
                ballMask |= (int)entry.Ball << index * 2;
                sizes[index] = (int)entry.Size;
                orders[index] = entry.Order;
                continue;
            }
            if (entry.ViewId <= 0) return false;
            views[index] = entry.ViewId;
            sizes[index] = (int)entry.Size;
            orders[index] = entry.Order;
        }
        return true;
    }

    [PunRPC]
    public void DortedorMagnetSlotsRPC(int revision, int v0, int v1, int v2, int v3,
        int s0, int s1, int s2, int s3,
        int o0, int o1, int o2, int o3, int ballMask, int retrieveViewId,
        PhotonMessageInfo info)
    {
        // Revisions equal to or older than the one held are dropped, so reordered or repeated
        // broadcasts cannot roll slots back.
        if (!FromHost(info) || revision <= magnetSlotRevision) return;
        EnsureScene();
        // Non-host players who are not magnets keep no slot state and do not advance their
        // revision.
        if (!Host && role != RoleId.Magnet) return;
        // Unpacks two bits per slot, e.g. a mask of 72 gives [0, 2, 0, 1].
        int[] balls = new[] { ballMask & 3, (ballMask >> 2) & 3, (ballMask >> 4) & 3, (ballMask >> 6) & 3 };
        if (!magnetSlots.Replace(new[] { v0, v1, v2, v3 }, new[] { s0, s1, s2, s3 },
                new[] { o0, o1, o2, o3 }, balls)) return;
        // The revision and retrieve target are adopted only if Replace accepts the arrays.
        magnetSlotRevision = revision;
        clientRetrieveViewId = retrieveViewId > 0 ? retrieveViewId : 0;
        ReconcileClientSlotPhysics();
    }

    /// <summary>
    /// Client side: top-slot items that nobody is grabbing keep their physics suppressed every
    /// frame.
    /// </summary>
    private void TickClientMagnetSlots()
    {
        if (magnetSlots.Count == 0) return;
        foreach (MagnetSlotEntry entry in magnetSlots.Snapshot())
        {
            if (entry.IsBall || entry.Slot == MagnetSlotKind.Front) continue;
            PhysGrabObject item = FindStoredItem(entry.ViewId);
            if (item == null || item.dead || item.grabbedLocal || item.playerGrabbing.Count > 0) continue;
            EnsureTopPhysics(item, entry.Slot);
        }
    }

    /// <summary>
    /// Restores physics for items that left the top slots, drops bookkeeping for items that no
    /// longer exist, and then suppresses newly added top items.
    /// </summary>
    private void ReconcileClientSlotPhysics()
    {
        if (Host) return;
        HashSet<int> active = new();
        foreach (MagnetSlotEntry entry in magnetSlots.Snapshot())
            if (!entry.IsBall && entry.Slot != MagnetSlotKind.Front) active.Add(entry.ViewId);
        // The keys are copied first because the else branch removes from storedTopPhysics while
        // looping.
        foreach (int id in new List<int>(storedTopPhysics.Keys))
        {
            if (active.Contains(id)) continue;
            PhysGrabObject item = FindStoredItem(id);
            if (item != null) RestoreTopPhysics(item);
            else { storedTopPhysics.Remove(id); storedTopMotion.Remove(id); }
        }
        foreach (MagnetSlotEntry entry in magnetSlots.Snapshot())
        {
            if (entry.IsBall || entry.Slot == MagnetSlotKind.Front) continue;
            PhysGrabObject item = FindStoredItem(entry.ViewId);
            if (item != null && !storedTopPhysics.ContainsKey(entry.ViewId))
                SuppressTopPhysics(item, entry.Slot);
        }
    }

    private void TickMagnetSlots()
    {
        if (!Host) { TickClientMagnetSlots(); return; }
        // When the magnet cannot act, the host empties every slot at once.
        if (!MagnetHostActive || !InPlay || !Alive(avatar))
        {
            if (magnetSlots.Count != 0) ClearMagnetSlots(true);
            return;
        }
        if (magnetSlots.Count == 0) return;
        foreach (MagnetSlotEntry entry in magnetSlots.Snapshot())
        {
            if (entry.IsBall) continue;
            PhysGrabObject item = FindStoredItem(entry.ViewId);
            // An item that is missing, unusable, grabbed by anyone, or owned by an inactive player
            // is released from its slot.
            if (item == null || !MagnetTargeting.IsStoredUsable(item)
                || item.playerGrabbing.Count > 0 || item.grabbedLocal
                || (item.photonView != null && item.photonView.Owner != null
                    && item.photonView.Owner.IsInactive))
            {
                ReleaseMagnetSlot(entry.Slot, true);
                continue;
            }
            if (entry.Slot != MagnetSlotKind.Front) EnsureTopPhysics(item, entry.Slot);
        }
    }

    /// <summary>
    /// The host holds the Front slot item at a delivery point with acceleration forces that offset
    /// gravity and damp spin.
    /// </summary>
    private void TickMagnetSlotsPhysics()
    {
        if (!Host || !MagnetHostActive || magnetSlots.Count == 0 || !InPlay || !Alive(avatar)) return;
        Transform aim = MagnetAim;
        if (aim == null) return;
        // Without a grabber, the range falls back to SecondWindSpeedMultiplier as it stands.
        float grabRange = MagnetGrabber != null
            ? SynoRio.Roles.Patches.MagnetStats.GrabRange(MagnetGrabber) : SecondWindSpeedMultiplier;
        int power = RoleUpgradeSettings.Level(avatar, "SyvoLorMagnetPower");
        foreach (MagnetSlotEntry entry in magnetSlots.Snapshot())
        {
            if (entry.Slot != MagnetSlotKind.Front) continue;
            PhysGrabObject item = FindStoredItem(entry.ViewId);
            if (item == null || !MagnetTargeting.IsStoredUsable(item)
                || item.rb == null || item.playerGrabbing.Count > 0 || item.grabbedLocal) continue;
            Vector3 center = MagnetPullPath.Center(item);
            Rigidbody body = item.rb;
            float speed = MagnetMath.PullSpeed(RoleTuning.MagnetPullSpeed.Value, body.mass,
                power, RoleUpgradeSettings.Gain("SyvoLorMagnetPower"));
            bool reachable = pullPath.TryPlayerDeliveryPoint(item, aim, grabRange, true, out Vector3 target)
                && pullPath.ClearPath(item, center, target, null);
            // Velocity is 3.75 times the offset, capped at the pull speed, e.g. 2 units off with
            // speed 5 gives 7.5 capped to 5; an unreachable target gives zero, so the item brakes
            // and hovers.
            Vector3 desiredVelocity = reachable ? Vector3.ClampMagnitude((target - center) * 3.75f, speed) : Vector3.zero;
            // The correction is 12 times the velocity error, capped at 22, e.g. (5 - 0) * 12 = 60
            // is capped to 22.
            Vector3 requiredForce = Vector3.ClampMagnitude((desiredVelocity - body.velocity) * 12f, 22f);
            body.AddForce(requiredForce - Physics.gravity, ForceMode.Acceleration);
            body.AddTorque(Vector3.ClampMagnitude(-body.angularVelocity * 4f, 10f), ForceMode.Acceleration);
        }
    }

    /// <summary>
    /// Lays out the top-slot items on the host and draws the ammo visual for everyone.
    /// </summary>
    private void LateUpdateMagnetSlots()
    {
        if (Host && !MagnetHostActive)
        {
            arcYawReady = false;
            MagnetAmmoVisual.Clear(this);
            return;
        }
        UpdateArcYaw(Time.deltaTime);
        bool releaseViewer = InPlay && Alive(avatar)
            && (!Host || magnetSlots.Count != 0);
        if (Host && releaseViewer && magnetSlots.Count != 0)
        {
            // Only the host rewrites gameplay Transform poses.
            float heldYaw = arcYaw;
            foreach (MagnetSlotEntry entry in magnetSlots.Snapshot())
            {
                if (entry.IsBall || entry.Slot == MagnetSlotKind.Front) continue;
                PhysGrabObject item = FindStoredItem(entry.ViewId);
                if (item == null || item.rb == null
                    || !storedTopPhysics.TryGetValue(entry.ViewId, out StoredTopPhysics physics)) continue;

                // Motion is captured on the first frame an item is posed and reused after that.
                if (!storedTopMotion.TryGetValue(entry.ViewId, out StoredTopMotion capturedMotion))
                {
                    capturedMotion = CaptureTopMotion(item, entry.ViewId, entry.Slot);
                    storedTopMotion[entry.ViewId] = capturedMotion;
                }
                float age = Time.time - capturedMotion.StoredAt;
                Vector3 slotPoint = MagnetTargeting.TopSlotPoint(avatar, entry.Slot, item, heldYaw);
                Quaternion rotation = TopSlotRotation(capturedMotion, age, heldYaw);
                // Sway fades in over roughly the first 0.9 seconds of storage.
                Vector3 motionSway = TopSlotSway(capturedMotion, age, heldYaw) * MagnetMath.Progress(age, 0.90f);
                Vector3 position = TopSlotPosition(slotPoint, rotation, capturedMotion.LocalAnchor, motionSway);
                if (!capturedMotion.EntryCaptured)
                {
                    // The offset is taken so that at age zero the blended pose equals where the
                    // item was captured, so it does not jump.
                    capturedMotion.EntryOffset = capturedMotion.CapturedPosition - position;
                    capturedMotion.EntryCaptured = true;
                }
                // The entry offset shrinks as Progress(age, 0.32) rises, until the item sits
                // exactly on its slot pose.
                position += capturedMotion.EntryOffset * (1f - MagnetMath.Progress(age, 0.32f));
                if (physics.DeathHead)
                {
                    Vector3 targetHead = position + rotation * capturedMotion.LocalAnchor;
                    Vector3 currentHead = MagnetPullPath.Center(item);
                    // The && binds before the ||: a head already within 0.01 units settles at
                    // once; otherwise it must fit at the target and have a clear path there.
                    bool canSettle = (targetHead - currentHead).sqrMagnitude <= 0.0001f
                        || pullPath.FitsAt(item, targetHead, avatar, physics.CarrierColliders)
                        && pullPath.ClearPath(item, currentHead, targetHead, avatar, physics.CarrierColliders);
                    if (!canSettle)
                    {
                        if (capturedMotion.BlockedSince <= 0f) capturedMotion.BlockedSince = Time.time;
                        // A head blocked for longer than GamblerRollAnimation seconds is released
                        // from its slot.
                        if (Host && Time.time - capturedMotion.BlockedSince >= GamblerRollAnimation)
                            ReleaseMagnetSlot(entry.Slot, true);
                        continue;
                    }
                    capturedMotion.BlockedSince = 0f;
                }
                item.transform.SetPositionAndRotation(position, rotation);
            }
        }

        // Clients render with releaseViewer true while alive in play, even with no slots.
        MagnetAmmoVisual.Render(this, avatar, magnetSlots.Snapshot(), arcYaw,
            releaseViewer);
    }

    /// <summary>
    /// The rotated anchor is subtracted so the item's anchor point, not its pivot, lands on the
    /// slot point plus sway.
    /// </summary>
    private static Vector3 TopSlotPosition(Vector3 slotPoint, Quaternion rotation,
        Vector3 localAnchor, Vector3 sway)
        => slotPoint + sway - rotation * localAnchor;
}
