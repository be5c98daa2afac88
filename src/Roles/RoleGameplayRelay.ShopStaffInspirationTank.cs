/*
 * Runs the host-checked relay logic for several role abilities on each player's role relay. It
 * records which role each player holds during the shop phase and builds a pool of those roles. It
 * handles the Mage staff's mana requests between the host and the owning client, including
 * reservations, refunds and timeouts. It also handles the Strongman's area inspiration buff, the
 * Tank's protected items and the Tank's energy-drained shield. Each networked request carries an
 * increasing sequence number and a revision that the host checks. The host then decides the result
 * and broadcasts state, and receivers accept only values within bounds that come from the host.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using SynoRio.Roles.Patches;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace SynoRio.Roles
{
    internal sealed partial class RoleGameplayRelay : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// The key for the per-run shop role record: the Photon room in multiplayer, or the stats
        /// manager in single player.
        /// </summary>
        private static object ShopRun => SemiFunc.IsMultiplayer() ? PhotonNetwork.CurrentRoom : StatsManager.instance;
        /// <summary>
        /// In single player every lookup uses actor 0. In multiplayer it is null when the avatar
        /// has no view or no owner, and callers then skip the record.
        /// </summary>
        private static int? ShopActor(PlayerAvatar player) => SemiFunc.IsMultiplayer() ? player.photonView?.Owner?.ActorNumber : 0;
        private void RememberShopRole()
        {
            // Records during play, even when the role is None, and during intermission only when a
            // real role is known, so an empty intermission state does not overwrite the role that
            // was played.
            if (!InPlay && (!InIntermission || role == RoleId.None) || ShopRun is not { } run || ShopActor(avatar) is not { } actor) return;
            ShopRoles.GetOrCreateValue(run).Assigned[actor] = role;
        }
        internal static void ClearShopRoles()
        {
            if (ShopRun is { } run) ShopRoles.Remove(run);
        }
        /// <summary>
        /// Returns the set of roles the current players have chosen. In the shop the set is cached
        /// per scene in the run record, so repeated calls return the same instance until the scene
        /// changes.
        /// </summary>
        internal static HashSet<RoleId> GetShopRolePool()
        {
            if (ShopRun is not { } run) return new HashSet<RoleId>();
            var record = ShopRoles.GetOrCreateValue(run);
            bool intermission = SemiFunc.RunIsShop();
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            // The cache is used only in the shop scene it was built in, and outside the shop the
            // pool is rebuilt on every call.
            if (intermission && record.Scene == scene && record.Pool != null) return record.Pool;
            var pool = new HashSet<RoleId>();
            // Selections that LobbyRoleChoice does not recognise add nothing. When a selection
            // maps to None, the player's last assigned role is used in its place. During
            // intermission the resolved role, None included, is written back so that HasShopRole
            // sees it.
            void Add(int actorNumber, string selected)
            {
                if (!LobbyRoleChoice.IsKnown(selected)) return;
                var role = RoleTuning.RoleFromSelection(selected);
                // Random uses the role last assigned in play.
                if (role == RoleId.None) record.Assigned.TryGetValue(actorNumber, out role);
                if (role != RoleId.None) pool.Add(role);
                if (intermission) record.Assigned[actorNumber] = role;
            }
            if (run is Room room)
            {
                foreach (var candidate in room.Players.Values)
                {
                    // Players who have left the room but are still listed as inactive add no role
                    // to the pool.
                    if (candidate.IsInactive) continue;
                    if (candidate == PhotonNetwork.LocalPlayer)
                    {
                        // The local player's choice comes from its own settings and not from
                        // network properties, so it is current even before it has been published.
                        Add(candidate.ActorNumber, SynoRioPlugin.Settings.SelectedRoleChoice);
                    }
                    else if (LobbyRoleNetwork.TryGetRole(candidate, out var current))
                    {
                        Add(candidate.ActorNumber, current);
                    }
                    else Add(candidate.ActorNumber, null);
                }
            }
            else Add(0, SynoRioPlugin.Settings.SelectedRoleChoice);
            if (intermission)
            {
                record.Scene = scene;
                record.Pool = pool;
            }
            return pool;
        }
        internal static bool IsShopGambler(PlayerAvatar player) => HasShopRole(player, RoleId.Gambler);
        /// <summary>
        /// True only in the shop, for a living player, and when the role is enabled in settings.
        /// The recorded assignment wins; without one, only the local player can match, through its
        /// live local role.
        /// </summary>
        internal static bool HasShopRole(PlayerAvatar player, RoleId expected)
        {
            if (!SemiFunc.RunIsShop() || !Alive(player) ||
                !SynoRioPlugin.Settings.IsRoleEnabled((int)expected)) return false;
            if (ShopRun is { } run && ShopRoles.TryGetValue(run, out var record)
                && ShopActor(player) is { } actor && record.Assigned.TryGetValue(actor, out var assigned)) return assigned == expected;
            return player.isLocal && Sender.manager.LocalRole == expected;
        }
        internal static bool TeamHasShopGambler
        {
            get
            {
                // Stops at the first living Gambler found among all players.
                foreach (var player in SemiFunc.PlayerGetAll()) if (IsShopGambler(player)) return true;
                return false;
            }
        }
        /// <summary>
        /// Starts a Mage staff cast. For the local avatar the mana is spent at once. For another
        /// player's avatar (the host path) it asks that player's client to reserve mana first, and
        /// only one request can be pending at a time.
        /// </summary>
        internal void AuthorizeStaffCast(Component staff, bool launch)
        {
            int cost = RoleUpgradeSettings.MageStaffManaCost;
            if (avatar == PlayerAvatar.instance)
            {
                var gui = SynoRioPlugin.GUIinstance;
                if (gui != null && guiManager.isMage)
                {
                    // With too little mana the staff falls back to its battery. Otherwise the mana
                    // is reserved first and refunded if the cast does not fire, so a failed cast
                    // costs nothing.
                    if (guiManager.aviableMana < cost) MageStaffPatches.ExecuteWithBattery(staff, launch);
                    else if (gui.ReserveStaffMana(cost) && !MageStaffPatches.ExecuteWithMana(staff, launch))
                        gui.RefundStaffMana(cost);
                }
                return;
            }
            if (!Networked || pendingStaffRequest != 0 || base.photonView.Owner == null) return;
            var obj = staff.GetComponent<PhysGrabObject>();
            // The request must name the staff by a valid view ID so the owner can find the same
            // object.
            if (obj == null || obj.photonView == null || obj.photonView.ViewID <= 0) return;
            pendingStaffRequest = ++staffRequestSequence;
            pendingStaff = staff;
            pendingLaunch = launch;
            // The request expires after 3 unscaled seconds. CheckStaffCastTimeout then drops it
            // and tells the owner to refund.
            pendingStaffExpires = Time.unscaledTime + 3;
            base.photonView.RPC(nameof(DortedorStaffManaRequestRPC), base.photonView.Owner,
                pendingStaffRequest, obj.photonView.ViewID, cost);
        }
        [PunRPC]
        public void DortedorStaffManaRequestRPC(int request, int staffId, int cost, PhotonMessageInfo info)
        {
            if (!FromHost(info) || avatar != PlayerAvatar.instance || request <= lastManaRequest) return;
            lastManaRequest = request;
            var obj = PhotonView.Find(staffId)?.GetComponent<PhysGrabObject>();
            var gui = SynoRioPlugin.GUIinstance;
            // At most one reservation can be outstanding. The cost must be 1–12, and the player
            // must be a living Mage in play who is holding this exact staff.
            bool valid = reservedManaRequest == 0 && cost > 0 && cost <= 12 && InPlay && Alive(avatar) &&
                Sender.manager.LocalRole == RoleId.Mage && obj != null &&
                avatar.physGrabber.grabbedPhysGrabObject == obj &&
                MageStaffPatches.FindStaff(obj) != null && guiManager.isMage;
            // The insufficient flag tells the host it may use the battery instead. A request that
            // fails validation sends back both flags as false, so nothing fires.
            bool insufficient = valid && gui != null && guiManager.aviableMana < cost;
            bool reserved = valid && !insufficient && gui != null && gui.ReserveStaffMana(cost);
            if (reserved)
            {
                reservedManaRequest = request;
                reservedMana = cost;
            }
            // The answer is sent even when the request is refused, so the host can clear its
            // pending request at once.
            base.photonView.RPC(nameof(DortedorStaffManaResponseRPC), info.Sender,
                request, reserved, insufficient);
        }
        [PunRPC]
        public void DortedorStaffManaResponseRPC(int request, bool paid, bool insufficient, PhotonMessageInfo info)
        {
            if (!Host || !IsOwner(info) || request != pendingStaffRequest || pendingStaffRequest == 0) return;
            var staff = pendingStaff;
            bool launch = pendingLaunch;
            var obj = staff != null ? staff.GetComponent<PhysGrabObject>() : null;
            bool valid = staff != null && Time.unscaledTime <= pendingStaffExpires && InPlay && Alive(avatar) &&
                MageStaffPatches.FindMageCaster(staff) == this && obj != null &&
                obj.impactDetector != null && !obj.impactDetector.inCart;
            // Pending state is cleared before the staff runs, so a second answer with the same ID
            // cannot fire it twice.
            pendingStaffRequest = 0;
            pendingStaff = null;
            bool fired = valid && (paid
                ? MageStaffPatches.ExecuteWithMana(staff, launch)
                : insufficient && MageStaffPatches.ExecuteWithBattery(staff, launch));
            // The result always goes back, so the owner either keeps or refunds the mana it
            // reserved.
            SendStaffResult(info.Sender, request, fired);
        }
        private void SendStaffResult(Player owner, int request, bool fired)
        {
            if (Networked && owner != null && base.photonView.ViewID > 0) base.photonView.RPC(
                nameof(DortedorStaffManaResultRPC), owner, request, fired);
        }
        [PunRPC]
        public void DortedorStaffManaResultRPC(int request, bool fired, PhotonMessageInfo info)
        {
            // Clears the owner's reservation only for the matching request. Mana is refunded when
            // the host reports that nothing fired.
            if (!FromHost(info) || avatar != PlayerAvatar.instance || request != reservedManaRequest || reservedManaRequest == 0) return;
            if (!fired) SynoRioPlugin.GUIinstance?.RefundStaffMana(reservedMana);
            reservedManaRequest = 0;
            reservedMana = 0;
        }
        private void CheckStaffCastTimeout()
        {
            // A pending request is dropped once it expires, or earlier if the caster leaves play
            // or dies. A false result is sent so the owner refunds.
            if (pendingStaffRequest == 0 || (Time.unscaledTime <= pendingStaffExpires && InPlay && Alive(avatar))) return;
            if (base.photonView.Owner != null) SendStaffResult(base.photonView.Owner, pendingStaffRequest, false);
            pendingStaffRequest = 0;
            pendingStaff = null;
        }
        /// <summary>
        /// Resets all staff request state on both sides. Setting lastManaRequest back to 0 lets the
        /// request IDs start again from 1.
        /// </summary>
        private void CancelStaffCast()
        {
            if (reservedManaRequest != 0 && avatar == PlayerAvatar.instance)
                SynoRioPlugin.GUIinstance?.RefundStaffMana(reservedMana);
            lastManaRequest = 0;
            reservedManaRequest = 0;
            reservedMana = 0;
            pendingStaffRequest = 0;
            pendingStaff = null;
        }
        internal static int InspirationStrengthLevels => RoleTuning.InspirationLevels.IntValue;
        /// <summary>
        /// Networked games use Photon's shared server time, so expiry times sent by the host mean
        /// the same on every client.
        /// </summary>
        private static double InspirationTime => Networked ? PhotonNetwork.Time : Time.time;
        internal double InspirationActiveRemaining =>
            InPlay && scene == UnityEngine.SceneManagement.SceneManager.GetActiveScene() ? Math.Max(0d, inspirationCastUntil - InspirationTime) : 0d;
        /// <summary>
        /// Reads 0 while the cast is still active and counts down only after it ends. With duration
        /// 10 and cooldown 30 cast at t=100: at t=105 this is 0 (5 s active), and at t=120 it is
        /// 20.
        /// </summary>
        internal double InspirationCooldownRemaining
        {
            get
            {
                if (!InPlay || scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene() || InspirationTime < inspirationCastUntil) return 0;
                return Math.Max(0d, inspirationReadyAt - InspirationTime);
            }
        }
        internal bool CanUseInspiration => CanRequestStrongman() && InspirationTime >= inspirationReadyAt;
        private bool CanRequestStrongman()
        {
            return avatar == PlayerAvatar.instance && avatar.isLocal && Alive(avatar) && HasAssignedRole(avatar, RoleId.Strongman);
        }
        /// <summary>
        /// Host-side gate for Strongman requests. EnsureScene runs before the checks; the sequence
        /// must increase, the revision must match the last one received, and this relay must be the
        /// avatar's Strongman relay.
        /// </summary>
        private bool AcceptStrongmanRequest(int sequence, int revision, PhotonMessageInfo info)
        {
            if (!Host || !IsOwner(info)) return false;
            EnsureScene();
            if (sequence <= lastStrongmanRequest || revision != receivedRevision || ForRole(avatar, RoleId.Strongman) != this) return false;
            lastStrongmanRequest = sequence;
            return true;
        }
        internal void RequestInspiration()
        {
            if (!CanUseInspiration) return;
            // The host applies the buff directly. Clients ask the master client and send a new
            // sequence number each time.
            if (Host) InspireOnHost();
            else if (Networked && base.photonView.IsMine && base.photonView.ViewID > 0)
                base.photonView.RPC(nameof(DortedorInspirationRequestRPC), RpcTarget.MasterClient, ++strongmanSequence, sentRevision);
        }
        [PunRPC]
        public void DortedorInspirationRequestRPC(int sequence, int revision, PhotonMessageInfo info)
        {
            if (AcceptStrongmanRequest(sequence, revision, info)) InspireOnHost();
        }
        /// <summary>
        /// Applied only on the host. It checks the role and cooldown again, sets the cast window
        /// and cooldown, and buffs every living player whose squared distance is within radius²,
        /// the Strongman included.
        /// </summary>
        private void InspireOnHost()
        {
            if (ForRole(avatar, RoleId.Strongman) != this || InspirationTime < inspirationReadyAt) return;
            var center = avatar.transform.position;
            double until = InspirationTime + RoleTuning.InspirationDuration.Value;
            inspirationCastUntil = until;
            inspirationReadyAt = until + RoleTuning.InspirationCooldown.Value;
            SendInspirationCastState();
            float radius = RoleTuning.InspirationRadius.Value;
            foreach (var player in SemiFunc.PlayerGetAll())
            {
                if (!Alive(player) || (player.transform.position - center).sqrMagnitude > radius * radius) continue;
                var relay = player.GetComponent<RoleGameplayRelay>();
                if (relay == null) continue;
                relay.EnsureScene();
                // Taking the maximum means a shorter cast never cuts off a longer buff that is
                // still running.
                relay.inspirationUntil = Math.Max(relay.inspirationUntil, until);
                if (Networked && relay.photonView.ViewID > 0) relay.photonView.RPC(nameof(DortedorInspirationStateRPC),
                    RpcTarget.Others, until);
            }
            PlayCueOnHost(avatar, RoleCue.StrongmanInspiration);
        }
        [PunRPC]
        public void DortedorInspirationStateRPC(double expires, PhotonMessageInfo info)
        {
            // Only host values are accepted, and they must be finite, in the future and at most
            // one duration (+0.1 s slack) ahead. A far-off expiry is rejected rather than applied.
            if (!FromHost(info) || !InPlay || double.IsNaN(expires) || double.IsInfinity(expires) ||
                expires <= InspirationTime || expires > InspirationTime + RoleTuning.InspirationDuration.Value + 0.1) return;
            EnsureScene();
            inspirationUntil = Math.Max(inspirationUntil, expires);
        }
        internal static bool IsInspired(PlayerAvatar player)
        {
            if (player == null || !InPlay || !Alive(player)) return false;
            var relay = player.GetComponent<RoleGameplayRelay>();
            // The scene check makes any buff left from an earlier scene read as not inspired.
            return relay != null && relay.scene == UnityEngine.SceneManagement.SceneManager.GetActiveScene() && relay.inspirationUntil > InspirationTime;
        }
        /// <summary>
        /// The local player's role comes straight from the manager. A remote player's role comes
        /// from the relay only if that relay belongs to the current scene; otherwise it is None.
        /// </summary>
        private static RoleId PhysicalRole(PlayerAvatar player)
        {
            if (player == null || !InPlay) return RoleId.None;
            if (player.isLocal) return Sender.manager.LocalRole;
            var relay = player.GetComponent<RoleGameplayRelay>();
            return relay != null && relay.scene == UnityEngine.SceneManagement.SceneManager.GetActiveScene() ? relay.role : RoleId.None;
        }
        internal static float InspiredGrabStrength(PhysGrabber grabber)
        {
            float strengthFactor = PhysicalRole(grabber.playerAvatar) switch
            {
                RoleId.Runner => 0.9f,
                RoleId.Reaper => 0.8f,
                _ => 1
            };
            // The inspiration bonus is added after the role factor and is not scaled by it. A
            // Runner with grabStrength 1 and 2 levels gets 1×0.9 + 0.4 = 1.3.
            return grabber.grabStrength * strengthFactor +
                (IsInspired(grabber.playerAvatar) ? 0.2f * InspirationStrengthLevels : 0);
        }
        internal static float EffectiveGrabRange(PhysGrabber grabber)
        {
            float rangeFactor = PhysicalRole(grabber.playerAvatar) is RoleId.Runner or RoleId.Strongman ? 0.9f : 1;
            return grabber.grabRange * rangeFactor;
        }
        /// <summary>
        /// Sends one player the state that is still live: the buff if this avatar is inspired now,
        /// and the cast window while the cooldown has not ended.
        /// </summary>
        private void SendInspirationSnapshot(Player recipient)
        {
            if (IsInspired(avatar)) base.photonView.RPC(nameof(DortedorInspirationStateRPC), recipient, inspirationUntil);
            if (inspirationReadyAt > InspirationTime) SendInspirationCastState(recipient);
        }
        /// <summary>
        /// With no recipient, the state goes to every other client. Only the host sends it.
        /// </summary>
        private void SendInspirationCastState(Player recipient = null)
        {
            if (!Networked || !Host || base.photonView.ViewID <= 0) return;
            if (recipient != null) base.photonView.RPC(nameof(DortedorInspirationCastStateRPC), recipient,
                inspirationCastUntil, inspirationReadyAt);
            else base.photonView.RPC(nameof(DortedorInspirationCastStateRPC), RpcTarget.Others,
                inspirationCastUntil, inspirationReadyAt);
        }
        [PunRPC]
        public void DortedorInspirationCastStateRPC(double activeUntil, double readyAt, PhotonMessageInfo info)
        {
            // Checks that the values are finite and ordered (readyAt ≥ activeUntil), and that each
            // is within one duration or cooldown (+0.1 s) of the current time or of the active
            // end.
            if (!FromHost(info) || !InPlay || double.IsNaN(activeUntil) || double.IsInfinity(activeUntil) ||
                double.IsNaN(readyAt) || double.IsInfinity(readyAt) || readyAt < activeUntil ||
                activeUntil > InspirationTime + RoleTuning.InspirationDuration.Value + 0.1 ||
                readyAt > activeUntil + RoleTuning.InspirationCooldown.Value + 0.1) return;
            EnsureScene();
            // An older cooldown that arrives late is ignored, so out-of-order messages cannot
            // shorten the cooldown.
            if (readyAt < inspirationReadyAt) return;
            inspirationCastUntil = activeUntil;
            inspirationReadyAt = readyAt;
        }
        internal bool TankHeldItemProtected => HasProtectedTankItem(HeldTankItem);
        /// <summary>
        /// Client-side check that mirrors the host's rules before a request is sent: the held
        /// object must be a valuable, not a player, death head or enemy, there must be room left
        /// under the item limit, and no Tank may already protect the item.
        /// </summary>
        internal bool CanProtectHeldTankItem
        {
            get
            {
                var item = HeldTankItem;
                if (item == null || !ItemProtection.TankItemExists(item) || item.GetComponent<ValuableObject>() == null ||
                    item.GetComponent<PlayerTumble>() != null ||
                    item.GetComponent<PlayerDeathHead>() != null || item.GetComponent<EnemyRigidbody>() != null ||
                    tankItems.Count >= RoleTuning.TankProtectedItems.IntValue) return false;
                var protectedItem = item.GetComponent<ItemProtection>();
                return protectedItem == null || !protectedItem.HasTankProtection;
            }
        }
        private PhysGrabObject HeldTankItem => avatar.physGrabber != null && avatar.physGrabber.grabbed
            ? avatar.physGrabber.grabbedPhysGrabObject : null;
        /// <summary>
        /// Only the local living Tank can ask. Clients send the item's view ID, so the item needs a
        /// valid network view.
        /// </summary>
        internal void RequestTankProtection(PhysGrabObject held)
        {
            if (avatar != PlayerAvatar.instance || !avatar.isLocal || !Alive(avatar) ||
                !HasAssignedRole(avatar, RoleId.Tank) || held == null) return;
            if (Host)
            {
                ProtectTankItemOnHost(held);
            }
            else if (Networked && base.photonView.IsMine && base.photonView.ViewID > 0 &&
                held.photonView != null && held.photonView.ViewID > 0)
                base.photonView.RPC(nameof(DortedorTankProtectionRequestRPC), RpcTarget.MasterClient,
                    ++tankSequence, sentRevision, held.photonView.ViewID);
        }
        [PunRPC]
        public void DortedorTankProtectionRequestRPC(int sequence, int revision, int targetId, PhotonMessageInfo info)
        {
            // Host only. The request must come from this avatar's owner, and the sequence must
            // increase with a matching revision, as for the other role requests.
            if (!Host || !IsOwner(info) || targetId <= 0) return;
            EnsureScene();
            if (sequence <= lastTankRequest || revision != receivedRevision) return;
            lastTankRequest = sequence;
            ProtectTankItemOnHost(PhotonView.Find(targetId)?.GetComponent<PhysGrabObject>());
        }
        private void ProtectTankItemOnHost(PhysGrabObject target)
        {
            // The host requires that this player is actually grabbing the target, and that it is
            // a valuable and not a player, a death head or an enemy.
            if (ForRole(avatar, RoleId.Tank) != this || target == null ||
                !ItemProtection.TankItemExists(target) || !target.playerGrabbing.Contains(avatar.physGrabber) ||
                target.GetComponent<PlayerTumble>() != null || target.GetComponent<PlayerDeathHead>() != null ||
                target.GetComponent<EnemyRigidbody>() != null || target.GetComponent<ValuableObject>() == null) return;
            // Stale slots are pruned before the capacity check so that lost items do not block new
            // ones.
            TickTankProtection();
            var protectedItem = target.GetComponent<ItemProtection>();
            if (tankItems.Count >= RoleTuning.TankProtectedItems.IntValue ||
                (protectedItem != null && protectedItem.HasTankProtection)) return;
            // In single player the slot keeps view ID 0. Such slots are left out of the broadcast
            // IDs and are never looked up again.
            int viewId = 0;
            if (Networked)
            {
                if (base.photonView.ViewID <= 0 || target.photonView == null || target.photonView.ViewID <= 0) return;
                viewId = target.photonView.ViewID;
            }
            AddTankItem(target, viewId);
            BroadcastTankProtection();
            PlayCueOnHost(avatar, RoleCue.TankItemLock);
        }
        private bool HasProtectedTankItem(PhysGrabObject item)
        {
            // True only when the item exists and its protection belongs to this relay, not to some
            // other Tank.
            if (!ItemProtection.TankItemExists(item)) return false;
            var protectedItem = item.GetComponent<ItemProtection>();
            return protectedItem != null && protectedItem.IsTankProtectedBy(this);
        }
        private void AddTankItem(PhysGrabObject item, int viewId)
        {
            var slot = new TankItem { ViewId = viewId };
            AttachTankItem(slot, item);
            tankItems.Add(slot);
        }
        /// <summary>
        /// The object may be null when the view was not found yet. The slot is still kept so
        /// TickTankProtection can resolve it later. Only valuables get an ItemProtection component,
        /// which is added if needed.
        /// </summary>
        private void AttachTankItem(TankItem slot, PhysGrabObject item)
        {
            slot.Object = item;
            if (item != null && item.GetComponent<ValuableObject>() != null)
                (item.GetComponent<ItemProtection>() ?? item.gameObject.AddComponent<ItemProtection>())
                    .ProtectForTank(this);
        }
        private void RemoveTankItem(int index)
        {
            var obj = tankItems[index].Object;
            if (obj != null)
            {
                var protectedItem = obj.GetComponent<ItemProtection>();
                // Clears only this relay's protection and leaves any other owner's protection
                // alone.
                if (protectedItem != null) protectedItem.ClearTankProtection(this);
            }
            tankItems.RemoveAt(index);
        }
        private void ClearTankProtection()
        {
            // Goes from the end so RemoveAt does not shift the indices that are still to be
            // visited.
            for (int i = tankItems.Count - 1; i >= 0; i--) RemoveTankItem(i);
        }
        private void TickTankProtection()
        {
            if (tankItems.Count == 0) return;
            // The `is null` test skips Unity's overloaded equality, so it retries only slots that
            // were never resolved.
            foreach (var slot in tankItems)
                if (slot.ViewId > 0 && slot.Object is null)
                    AttachTankItem(slot, PhotonView.Find(slot.ViewId)?.GetComponent<PhysGrabObject>());
            if (!Host) return;
            int before = tankItems.Count;
            // The host drops slots this relay no longer protects, then trims from the end down to
            // the current limit. It broadcasts only if the count changed.
            for (int i = tankItems.Count - 1; i >= 0; i--)
                if (!HasProtectedTankItem(tankItems[i].Object)) RemoveTankItem(i);
            while (tankItems.Count > RoleTuning.TankProtectedItems.IntValue) RemoveTankItem(tankItems.Count - 1);
            if (tankItems.Count != before) BroadcastTankProtection();
        }
        private int[] TankProtectionViewIds() => tankItems
            .Where(slot => slot.ViewId > 0).Select(slot => slot.ViewId).ToArray();
        private void BroadcastTankProtection()
        {
            if (Networked && base.photonView.ViewID > 0) base.photonView.RPC(
                nameof(DortedorTankProtectionStateRPC), RpcTarget.Others, TankProtectionViewIds());
        }
        private void SendTankProtectionSnapshot(Player recipient)
        {
            if (tankItems.Count > 0) base.photonView.RPC(nameof(DortedorTankProtectionStateRPC), recipient,
                TankProtectionViewIds());
        }
        [PunRPC]
        public void DortedorTankProtectionStateRPC(int[] targetIds, PhotonMessageInfo info)
        {
            // Accepts only a host list of positive, distinct IDs whose length the limit accepts.
            // An empty list is checked as length 1, so it is valid and clears every slot.
            if (!FromHost(info) || targetIds == null ||
                !RoleTuning.TankProtectedItems.Accepts(Math.Max(1, targetIds.Length)) ||
                targetIds.Any(id => id <= 0) || targetIds.Distinct().Count() != targetIds.Length) return;
            EnsureScene();
            // The list replaces the whole set. The old protections are removed first, so items
            // missing from the list lose their shield.
            ClearTankProtection();
            foreach (int id in targetIds)
                AddTankItem(PhotonView.Find(id)?.GetComponent<PhysGrabObject>(), id);
        }
        private static double TankShieldTime => Networked ? PhotonNetwork.Time : Time.time;
        /// <summary>
        /// Active only until the host-set expiry, and only while this relay is still the avatar's
        /// Tank relay.
        /// </summary>
        internal bool TankShieldActive => tankShieldUntil > TankShieldTime && ForRole(avatar, RoleId.Tank) == this;
        internal bool TankShieldSustaining => tankShieldSending && tankShieldHeld;
        /// <summary>
        /// Called on the local Tank with the frame time. It drains energy at 10 per second while
        /// the shield is held and sends a keep-alive pulse to the host at most every 0.1 s.
        /// </summary>
        internal void UpdateTankShield(bool held, float elapsed)
        {
            EnsureScene();
            if (avatar != PlayerAvatar.instance || !avatar.isLocal) return;
            var controller = PlayerController.instance;
            // In multiplayer the shield also needs an owned network view that has been set up,
            // since the pulses go through it.
            tankShieldHeld = held && Alive(avatar) && HasAssignedRole(avatar, RoleId.Tank) &&
                controller != null && TankShieldVisual.Available &&
                (!SemiFunc.IsMultiplayer() || (Networked && base.photonView.IsMine && base.photonView.ViewID > 0));
            if (controller == null || !tankShieldHeld || float.IsNaN(elapsed) || float.IsInfinity(elapsed) || elapsed <= 0)
            {
                StopLocalTankShield();
                return;
            }
            // For example, with elapsed 0.016 the cost is 0.16 energy.
            float cost = 10 * elapsed;
            // Starting a new shield needs at least 1 energy; keeping one going only needs this
            // frame's cost.
            if (!tankShieldSending && controller.EnergyCurrent < 1)
            {
                StopLocalTankShield();
                return;
            }
            // When energy cannot cover a full frame, it is set to 0 and the shield stops. The
            // shield never runs on partial energy.
            if (controller.EnergyCurrent < cost)
            {
                controller.EnergyCurrent = 0;
                StopLocalTankShield();
                return;
            }
            controller.EnergyCurrent = Mathf.Max(0, controller.EnergyCurrent - cost);
            if (controller.EnergyCurrent <= 0) { StopLocalTankShield(); return; }
            // Holding the sprint recharge timer at 0.2 or more keeps energy from refilling while
            // the shield drains it.
            controller.sprintRechargeTimer = Mathf.Max(controller.sprintRechargeTimer, 0.2f);
            if (TankShieldTime < nextTankShieldPulse) return;
            nextTankShieldPulse = TankShieldTime + 0.1;
            tankShieldSending = true;
            int seq = ++tankShieldSequence;
            // The host applies its own time. A client sends a new sequence with held set to true,
            // and the host uses the message's server time.
            if (Host) AcceptTankShieldPulse(TankShieldTime);
            else base.photonView.RPC(nameof(DortedorTankShieldRequestRPC), RpcTarget.MasterClient, seq, sentRevision, true);
        }
        /// <summary>
        /// Always hides the visual. The host or a network message is involved only if pulses had
        /// been sent, so repeated calls after a stop do nothing more.
        /// </summary>
        private void StopLocalTankShield()
        {
            tankShieldHeld = false;
            TankShieldVisual.Stop(avatar);
            if (!tankShieldSending) return;
            tankShieldSending = false;
            nextTankShieldPulse = 0;
            if (Host) StopTankShieldOnHost();
            else
            {
                // The client clears its local expiry at once rather than waiting for the host's
                // stop.
                tankShieldUntil = 0;
                if (Networked && base.photonView.ViewID > 0) base.photonView.RPC(nameof(DortedorTankShieldRequestRPC),
                    RpcTarget.MasterClient, ++tankShieldSequence, sentRevision, false);
            }
        }
        [PunRPC]
        public void DortedorTankShieldRequestRPC(int sequence, int revision, bool held, PhotonMessageInfo info)
        {
            if (!Host || !IsOwner(info)) return;
            EnsureScene();
            // Sequences must be positive and increasing, so an old pulse that arrives after a stop
            // cannot restart the shield.
            if (revision != receivedRevision || sequence <= lastTankShieldRequest || sequence <= 0) return;
            lastTankShieldRequest = sequence;
            if (!held) StopTankShieldOnHost();
            else AcceptTankShieldPulse(info.SentServerTime);
        }
    }
}
