/*
 * Runs two role abilities: the Gambler's roll on the value of a held valuable, and the Mage's heal
 * cloud, shout and zero-gravity request. Each follows one pattern: the local owner checks and
 * spends, the host acts at once or a client sends a sequence-numbered request to the master
 * client, and the host sends back results or state that other clients accept only from the host
 * and only for the matching revision. Gambler rolls live in rollingGamblerValues on the host and
 * resolve in TickGamblerValueRolls, while clients buffer incoming starts and results in pending
 * dictionaries until the object's value is set. Mage mana is spent before a request and refunded
 * when the host rejects it or a reset drops outstanding requests.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using SynoRio.Roles.Patches;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine.AI;

namespace SynoRio.Roles
{
    internal sealed partial class RoleGameplayRelay : MonoBehaviourPunCallbacks
    {
        /// <summary>
        /// Acts on the currently grabbed object; the host gambles at once, a client asks the master
        /// client with a fresh sequence number, and every failed check simply returns with no
        /// feedback.
        /// </summary>
        internal void RequestGamblerValue()
        {
            if (!CanGambleHeldValue) return;
            var held = avatar.physGrabber.grabbedPhysGrabObject;
            if (held == null) return;
            if (Host)
            {
                GambleValueOnHost(held);
                return;
            }
            // Both this relay and the held object need allocated view IDs, since the host finds
            // the target by its view ID; otherwise nothing is sent.
            if (Networked && photonView.IsMine && photonView.ViewID > 0 &&
                held.photonView && held.photonView.ViewID > 0)
                photonView.RPC("DortedorGamblerValueRequestRPC", RpcTarget.MasterClient,
                    ++gamblerValueSequence, sentRevision, held.photonView.ViewID);
        }
        /// <summary>
        /// Host handler for a client's gamble request. A sequence must be strictly greater than the
        /// last accepted one, so a re-delivered or older request (e.g. last 3, incoming 3) is
        /// dropped.
        /// </summary>
        [PunRPC]
        public void DortedorGamblerValueRequestRPC(int sequence, int revision, int targetId, PhotonMessageInfo info)
        {
            if (!Host || !IsOwner(info) || targetId <= 0) return;
            EnsureScene();
            if (revision != receivedRevision || sequence <= lastGamblerValueRequest) return;
            // Recorded only after the revision matches, so a request rejected for a stale revision
            // does not use up its sequence number.
            lastGamblerValueRequest = sequence;
            var target = PhotonView.Find(targetId)?.GetComponent<PhysGrabObject>();
            GambleValueOnHost(target);
        }
        /// <summary>
        /// Host-side start of a roll, done only by the relay registered for the Gambler role and
        /// only once the cooldown is over. The item is reserved and the face stored with its start
        /// time; the value itself changes later in TickGamblerValueRolls.
        /// </summary>
        private void GambleValueOnHost(PhysGrabObject item)
        {
            if (ForRole(avatar, RoleId.Gambler) != this || GamblerValueCooldownRemaining > 0 ||
                !CanGambleValue(item)) return;
            int face = RollGamblerDie();
            double startedAt = GamblerTime;
            var gambled = item.GetComponent<GambledValuable>() ?? item.gameObject.AddComponent<GambledValuable>();
            gambled.ReservedBy = this;
            rollingGamblerValues[item] = (face, startedAt);
            // The double-cooldown modifier doubles the tuned cooldown, so a tuning of 30 seconds
            // gives 60.
            float cooldown = RoleTuning.GamblerValueCooldown.Value *
                (GamblerDoubleValueCooldownActive ? 2f : 1f);
            gamblerValueReadyAt = startedAt + cooldown;
            // The final true marks the start as live so receivers play the dice sound; snapshot
            // starts send false.
            if (Networked && item.photonView && item.photonView.ViewID > 0)
                photonView.RPC("DortedorGamblerValueStartRPC", RpcTarget.Others,
                    receivedRevision, item.photonView.ViewID, face, gamblerValueReadyAt, startedAt, true);
            GamblerValueRollEffect.Play(item, face, startedAt);
            RoleAudio.PlayAt(avatar, RoleCue.GamblerDice);
        }
        /// <summary>
        /// Rejects a non-positive or infinite original, a non-positive current, and a current above
        /// the original; NaN fails the greater-than-zero checks as well.
        /// </summary>
        private static bool ValidGambledValue(float original, float current) =>
            original > 0 && !float.IsInfinity(original) && current > 0 && current <= original;
        /// <summary>
        /// Client handler for a roll the host started. The local cooldown is only ever raised,
        /// never lowered, and the start is queued by view ID, so a later start for the same object
        /// replaces the earlier one.
        /// </summary>
        [PunRPC]
        public void DortedorGamblerValueStartRPC(int revision, int targetId, int face,
            double readyAt, double startedAt, bool live, PhotonMessageInfo info)
        {
            if (!FromHost(info) || !InPlay || targetId <= 0 || !GamblerDice.IsValidFace(face) ||
                double.IsNaN(readyAt) || double.IsInfinity(readyAt) || double.IsNaN(startedAt) ||
                double.IsInfinity(startedAt) || startedAt < 0) return;
            EnsureScene();
            if (revision != receivedRevision) return;
            gamblerValueReadyAt = Math.Max(gamblerValueReadyAt, readyAt);
            pendingGamblerStarts[targetId] = (face, startedAt, live);
            SendPendingGamblerValues();
        }
        /// <summary>
        /// Host only. Resolves each roll once its time is up, by shattering or by scaling the
        /// item's value, then broadcasts the final value.
        /// </summary>
        private void TickGamblerValueRolls()
        {
            if (!Host || rollingGamblerValues.Count == 0) return;
            // Iterates a copy because entries are removed inside the loop, which would break
            // enumeration of the dictionary itself.
            foreach (var roll in new List<KeyValuePair<PhysGrabObject, (int Face, double Started)>>(rollingGamblerValues))
            {
                var item = roll.Key;
                // A destroyed, dead or inactive item gets its reservation released, and its roll
                // is dropped without changing any value.
                if (!item || item.dead || !item.gameObject.activeInHierarchy)
                {
                    if (item && item.GetComponent<GambledValuable>() is { } reserved) reserved.ReservedBy = null;
                    rollingGamblerValues.Remove(roll.Key);
                    continue;
                }
                // Rolls resolve 1.75 seconds after their start; clients use the same window to
                // decide whether the dice sound still plays.
                if (GamblerTime < roll.Value.Started + 1.75) continue;
                rollingGamblerValues.Remove(item);
                var gambled = item.GetComponent<GambledValuable>();
                // With the shatter modifier a non-positive face tries to destroy the item; if
                // TryShatter refuses, the roll falls through to the multiplier path below.
                if (GamblerShatterNegativeActive && !GamblerDice.IsPositive(roll.Value.Face) &&
                    TryShatter(item))
                {
                    if (gambled != null)
                    {
                        gambled.Face = roll.Value.Face;
                        gambled.ReservedBy = null;
                    }
                    PlayCueOnHost(avatar, RoleCue.GamblerOops);
                    continue;
                }
                var valuable = item.GetComponent<ValuableObject>();
                // Both values are scaled by one multiplier so the damage ratio is kept; multiplier
                // 2 on original 1000 and current 800 gives 2000 and 1600.
                float multiplier = GamblerDice.ValueMultiplier(roll.Value.Face);
                float original = valuable.dollarValueOriginal * multiplier;
                float current = valuable.dollarValueCurrent * multiplier;
                // A zero or negative product, or an item already used, leaves the value unchanged
                // and only releases the reservation.
                if (!ValidGambledValue(original, current) ||
                    !ApplyGambledValue(item, original, current, roll.Value.Face))
                {
                    item.GetComponent<GambledValuable>().ReservedBy = null;
                    continue;
                }
                // The trailing -1 start time tells receivers the value is final and no roll
                // animation should be replayed.
                if (Networked && item.photonView && item.photonView.ViewID > 0)
                    photonView.RPC("DortedorGamblerValueStateRPC", RpcTarget.Others, receivedRevision,
                        item.photonView.ViewID, original, current, roll.Value.Face, gamblerValueReadyAt, -1d);
                PlayCueOnHost(avatar, GamblerDice.IsPositive(roll.Value.Face)
                    ? RoleCue.GamblerCoin : RoleCue.GamblerOops);
            }
        }
        /// <summary>
        /// Refuses items the impact detector does not treat as valuable, items already being
        /// destroyed, items without a set positive value, protected items, indestructible bags and
        /// money bags; returns true only when the shatter effect was started.
        /// </summary>
        private static bool TryShatter(PhysGrabObject item)
        {
            if (!item || item.dead || !item.gameObject.activeInHierarchy) return false;
            var detector = item.impactDetector;
            var valuable = item.GetComponent<ValuableObject>();
            if (!detector || !detector.isValuable || detector.destroyDisable || !valuable ||
                !valuable.dollarValueSet || valuable.dollarValueOriginal <= 0 ||
                valuable.dollarValueCurrent <= 0 || ItemProtection.IsProtected(item) ||
                GamblerWorld.IsIndestructibleBag(item) ||
                item.GetComponent<GamblerMoneyBag>()) return false;
            GamblerValueRollEffect.Shatter(item);
            return true;
        }
        /// <summary>
        /// Shared by the host's resolution and the client's buffered apply. It writes both dollar
        /// values and the face, clears the reservation and starts particles, and it refuses when
        /// the component already reports Used.
        /// </summary>
        private static bool ApplyGambledValue(PhysGrabObject item, float original, float current, int face)
        {
            var gambled = item.GetComponent<GambledValuable>() ?? item.gameObject.AddComponent<GambledValuable>();
            if (gambled.Used) return false;
            var valuable = item.GetComponent<ValuableObject>();
            valuable.dollarValueOriginal = original;
            valuable.dollarValueCurrent = current;
            gambled.Face = face;
            gambled.ReservedBy = null;
            GamblerValueRollEffect.StartParticles(item, face);
            return true;
        }
        /// <summary>
        /// Client handler for a final value. The start time must be -1 (no animation) or lie
        /// between 0 and the cooldown end; otherwise the message is ignored.
        /// </summary>
        [PunRPC]
        public void DortedorGamblerValueStateRPC(int revision, int targetId, float original,
            float current, int face, double readyAt, double startedAt, PhotonMessageInfo info)
        {
            if (!FromHost(info) || !InPlay || targetId <= 0 ||
                !GamblerDice.IsValidFace(face) || !ValidGambledValue(original, current) ||
                double.IsNaN(readyAt) || double.IsInfinity(readyAt) || double.IsNaN(startedAt) ||
                double.IsInfinity(startedAt) || (startedAt != -1 && (startedAt < 0 || startedAt > readyAt))) return;
            EnsureScene();
            if (revision != receivedRevision) return;
            gamblerValueReadyAt = Math.Max(gamblerValueReadyAt, readyAt);
            pendingGamblerValues[targetId] = (original, current, face, startedAt);
            SendPendingGamblerValues();
        }
        /// <summary>
        /// Applies buffered starts and results locally. The tick call returns at once on clients;
        /// entries whose object is not found or has no set dollar value stay queued for a later
        /// call.
        /// </summary>
        private void SendPendingGamblerValues()
        {
            TickGamblerValueRolls();
            if (pendingGamblerStarts.Count > 0) PlayPendingGamblerStarts();
            if (pendingGamblerValues.Count == 0) return;
            var completed = new List<int>();
            foreach (var kv in pendingGamblerValues)
            {
                var item = PhotonView.Find(kv.Key)?.GetComponent<PhysGrabObject>();
                if (!item || item.GetComponent<ValuableObject>()?.dollarValueSet != true) continue;
                var (original, current, face, startedAt) = kv.Value;
                // The entry counts as completed even when the apply is refused, so an already used
                // item does not stay queued for ever.
                if (ApplyGambledValue(item, original, current, face) && startedAt != -1)
                    GamblerValueRollEffect.Play(item, face, startedAt);
                completed.Add(kv.Key);
            }
            // Removal happens after the loop because changing the dictionary while enumerating it
            // would throw.
            foreach (int id in completed) pendingGamblerValues.Remove(id);
        }
        /// <summary>
        /// Plays queued roll starts. Unresolved objects stay queued, used or already reserved
        /// objects are dropped, and the rest are reserved and animated from the host's start time
        /// so every client shows the same phase of the roll.
        /// </summary>
        private void PlayPendingGamblerStarts()
        {
            foreach (var pending in new List<KeyValuePair<int, (int Face, double Started, bool Live)>>(pendingGamblerStarts))
            {
                var item = PhotonView.Find(pending.Key)?.GetComponent<PhysGrabObject>();
                if (!item || item.GetComponent<ValuableObject>()?.dollarValueSet != true) continue;
                var gambled = item.GetComponent<GambledValuable>() ?? item.gameObject.AddComponent<GambledValuable>();
                if (gambled.Used || gambled.Reserved) { pendingGamblerStarts.Remove(pending.Key); continue; }
                gambled.ReservedBy = this;
                GamblerValueRollEffect.Play(item, pending.Value.Face, pending.Value.Started);
                // Only live starts still inside the 1.75-second window get the dice sound; late or
                // snapshot starts play silently.
                if (pending.Value.Live && GamblerTime < pending.Value.Started + 1.75)
                    RoleAudio.PlayAt(avatar, RoleCue.GamblerDice);
                pendingGamblerStarts.Remove(pending.Key);
            }
        }
        /// <summary>
        /// Brings one recipient up to date: the remaining cooldown, every in-progress roll as a
        /// silent start, and, when includeWorld is set or this avatar is local and play is running,
        /// the final values of all used gambled objects in the scene.
        /// </summary>
        private void SendGamblerValueSnapshot(Player recipient, bool includeWorld = false)
        {
            if (gamblerValueReadyAt > GamblerTime)
                photonView.RPC("DortedorGamblerValueCooldownRPC", recipient, receivedRevision, gamblerValueReadyAt);
            foreach (var roll in rollingGamblerValues)
                if (roll.Key && roll.Key.photonView && roll.Key.photonView.ViewID > 0)
                    photonView.RPC("DortedorGamblerValueStartRPC", recipient, receivedRevision,
                        roll.Key.photonView.ViewID, roll.Value.Face, gamblerValueReadyAt, roll.Value.Started, false);
            // Returns when play is not running, or when neither includeWorld is set nor the avatar
            // is local.
            if (!includeWorld && !avatar.isLocal || !InPlay) return;
            foreach (var gambled in UnityEngine.Object.FindObjectsOfType<GambledValuable>())
            {
                var view = gambled.GetComponent<PhotonView>();
                var valuable = gambled.GetComponent<ValuableObject>();
                if (gambled.Used && view && view.ViewID > 0 && valuable &&
                    ValidGambledValue(valuable.dollarValueOriginal, valuable.dollarValueCurrent))
                    photonView.RPC("DortedorGamblerValueStateRPC", recipient, receivedRevision,
                        view.ViewID, valuable.dollarValueOriginal,
                        valuable.dollarValueCurrent, gambled.Face, gamblerValueReadyAt, -1d);
            }
        }
        /// <summary>
        /// Host only: doubles whatever cooldown is left, so with now 10 and readyAt 16 the new
        /// readyAt is 22; an elapsed cooldown stays as it is.
        /// </summary>
        private void ExtendGamblerValueCooldown()
        {
            if (!Host) return;
            double now = GamblerTime;
            if (gamblerValueReadyAt <= now) return;
            gamblerValueReadyAt = now + (gamblerValueReadyAt - now) * 2;
            if (Networked && photonView && photonView.ViewID > 0)
                photonView.RPC("DortedorGamblerValueCooldownRPC", RpcTarget.Others,
                    receivedRevision, gamblerValueReadyAt);
        }
        /// <summary>
        /// Accepts only host messages for the current revision and only ever raises the local
        /// cooldown.
        /// </summary>
        [PunRPC]
        public void DortedorGamblerValueCooldownRPC(int revision, double readyAt, PhotonMessageInfo info)
        {
            if (!FromHost(info) || !InPlay || double.IsNaN(readyAt) || double.IsInfinity(readyAt)) return;
            EnsureScene();
            if (revision == receivedRevision)
                gamblerValueReadyAt = Math.Max(gamblerValueReadyAt, readyAt);
        }
        /// <summary>
        /// Resets all gambler state, releasing each item's reservation before the rolls are cleared
        /// so no item stays reserved.
        /// </summary>
        private void ClearGamblerValue()
        {
            lastGamblerValueRequest = 0;
            gamblerValueReadyAt = 0;
            pendingGamblerValues.Clear();
            pendingGamblerStarts.Clear();
            foreach (var roll in rollingGamblerValues)
                if (roll.Key && roll.Key.GetComponent<GambledValuable>() is { } reserved) reserved.ReservedBy = null;
            rollingGamblerValues.Clear();
        }
        /// <summary>
        /// Uses the shared Photon clock when networked, so host and client timestamps can be
        /// compared; otherwise local game time.
        /// </summary>
        private static double MageHealTime => Networked ? PhotonNetwork.Time : Time.time;
        /// <summary>
        /// Heal reach is measured from 0.9 units above each player's position, for the caster and
        /// for targets alike.
        /// </summary>
        internal static Vector3 MageHealCenter(PlayerAvatar player) =>
            player.transform.position + Vector3.up * .9f;
        /// <summary>
        /// Called with the current hold state for the local player's own relay. While held, it
        /// spends one pulse of mana every MageHealInterval; if the visual is unavailable or mana
        /// runs out, holding stops.
        /// </summary>
        internal void UpdateMageHealing(bool held)
        {
            EnsureScene();
            if (avatar != PlayerAvatar.instance || !avatar.isLocal) return;
            mageHealHeld = held && HasAssignedRole(avatar, RoleId.Mage) && Alive(avatar) &&
                (!SemiFunc.IsMultiplayer() || (Networked && photonView.ViewID > 0));
            if (!mageHealHeld) { StopLocalMageHealing(); return; }
            if (MageHealTime < nextMageHeal) return;
            var gui = SynoRioPlugin.GUIinstance;
            if (!MageHealCloudVisual.Available || gui == null || !gui.SpendHealCloudMana())
            {
                mageHealHeld = false;
                StopLocalMageHealing();
                return;
            }
            // The next pulse is scheduled before the host answers, so repeated calls while held do
            // not spend mana again inside the interval.
            nextMageHeal = MageHealTime + MageHealInterval;
            mageHealSending = true;
            int request = ++mageHealSequence;
            if (Host)
            {
                // The host refunds at once on failure; a client records the request and waits for
                // the result RPC to learn whether to refund.
                if (!HealCloudOnHost(MageHealTime)) gui.RefundStaffMana(1);
                return;
            }
            pendingMageHeals.Add(request);
            photonView.RPC("DortedorMageHealPulseRPC", RpcTarget.MasterClient, request, sentRevision);
        }
        /// <summary>
        /// Host handler for a client's heal pulse. It uses the message's send time as the pulse
        /// time, so HealCloudOnHost can check its age, and it always answers so the client can
        /// refund a rejection.
        /// </summary>
        [PunRPC]
        public void DortedorMageHealPulseRPC(int request, int revision, PhotonMessageInfo info)
        {
            if (!Host || !IsOwner(info)) return;
            EnsureScene();
            if (request <= lastMageHealRequest || request <= 0) return;
            lastMageHealRequest = request;
            bool accepted = revision == receivedRevision && HealCloudOnHost(info.SentServerTime);
            photonView.RPC("DortedorMageHealResultRPC", info.Sender, request, accepted);
        }
        /// <summary>
        /// Rejects pulses stamped more than 0.1 seconds in the future, older than 0.75 seconds, or
        /// closer to the last accepted pulse than the interval minus one millisecond; with a
        /// 1-second interval and last pulse at 10.0, a pulse at 10.5 fails.
        /// </summary>
        private bool HealCloudOnHost(double sentAt)
        {
            double now = MageHealTime;
            if (!Host || ForRole(avatar, RoleId.Mage) != this || double.IsNaN(sentAt) ||
                double.IsInfinity(sentAt) || sentAt > now + .1 || now - sentAt > .75 ||
                sentAt - lastMageHealSentAt < MageHealInterval - .001 || !MageHealCloudVisual.Available) return false;
            lastMageHealSentAt = sentAt;
            // The cloud lasts one interval plus 0.1 seconds, so steady pulses overlap and keep it
            // shown; TickMageHealing ends it when it expires.
            mageHealUntil = now + MageHealInterval + .1;
            ShowMageHealPulse();
            // The lobby setting is clamped so each pulse heals at least 1.
            int heal = Mathf.Max(1, LobbySettings.Read<int>(SynoRioPlugin.Settings.MageHealAmount));
            Vector3 origin = MageHealCenter(avatar);
            foreach (var player in SemiFunc.PlayerGetAll())
            {
                // A squared distance of 9 means a 3-unit radius between centers; the caster is in
                // range of itself and is healed too.
                if (player == null || player.deadSet || player.isDisabled ||
                    (MageHealCenter(player) - origin).sqrMagnitude > 9) continue;
                // Local or offline players are healed directly; remote players are healed by an
                // RPC to the owner of their own view.
                if (!Networked || player.isLocal) HealMageCloudTarget(player, heal);
                else if (player.photonView is { ViewID: > 0 } view && view.Owner != null)
                    view.RPC("DortedorMageHealTargetRPC", view.Owner, heal);
            }
            SendMageHealState();
            return true;
        }
        /// <summary>
        /// Applies only on the receiving client's own local avatar, where its health can be
        /// changed.
        /// </summary>
        [PunRPC]
        public void DortedorMageHealTargetRPC(int amount, PhotonMessageInfo info)
        {
            if (FromHost(info) && InPlay && avatar == PlayerAvatar.instance && avatar.isLocal)
                HealMageCloudTarget(avatar, amount);
        }
        /// <summary>
        /// Heals no more than is missing: max 100, health 95, amount 10 heals 5; a player at full
        /// health is left alone.
        /// </summary>
        private static void HealMageCloudTarget(PlayerAvatar player, int amount)
        {
            if (!Alive(player)) return;
            int missing = player.playerHealth.maxHealth - player.playerHealth.health;
            if (missing > 0) player.playerHealth.Heal(Mathf.Min(missing, amount), true);
        }
        /// <summary>
        /// Removing the request from the pending set first means an unknown or already refunded
        /// request never refunds twice.
        /// </summary>
        [PunRPC]
        public void DortedorMageHealResultRPC(int request, bool accepted, PhotonMessageInfo info)
        {
            if (!FromHost(info) || avatar != PlayerAvatar.instance || !pendingMageHeals.Remove(request)) return;
            if (!accepted) SynoRioPlugin.GUIinstance?.RefundStaffMana(1);
        }
        /// <summary>
        /// Always hides the local visual, but tells the host to stop only when a pulse was actually
        /// sent during this hold.
        /// </summary>
        private void StopLocalMageHealing()
        {
            MageHealCloudVisual.Stop(avatar);
            if (!mageHealSending) return;
            mageHealSending = false;
            if (Host) { StopMageHealState(); return; }
            if (Networked && photonView.ViewID > 0)
                photonView.RPC("DortedorMageHealStopRPC", RpcTarget.MasterClient, sentRevision);
        }
        [PunRPC]
        public void DortedorMageHealStopRPC(int revision, PhotonMessageInfo info)
        {
            if (Host && IsOwner(info) && revision == receivedRevision) StopMageHealState();
        }
        /// <summary>
        /// Does nothing once stopped, so repeated stops do not resend state.
        /// </summary>
        private void StopMageHealState()
        {
            if (mageHealUntil <= 0) return;
            mageHealUntil = 0;
            MageHealCloudVisual.Stop(avatar);
            SendMageHealState();
        }
        /// <summary>
        /// The local caster sees the pulse only while still holding; everyone else sees it whenever
        /// time remains.
        /// </summary>
        private void ShowMageHealPulse()
        {
            float remaining = (float)Math.Max(0, mageHealUntil - MageHealTime);
            if (remaining > 0 && (!avatar.isLocal || mageHealHeld))
                MageHealCloudVisual.Pulse(avatar, remaining);
        }
        /// <summary>
        /// Host only; sends the cloud's end time to one player when a target is given, otherwise to
        /// all others.
        /// </summary>
        private void SendMageHealState(Player target = null)
        {
            if (!Networked || !Host || photonView.ViewID <= 0) return;
            if (target != null)
                photonView.RPC("DortedorMageHealStateRPC", target, mageHealUntil, receivedRevision);
            else
                photonView.RPC("DortedorMageHealStateRPC", RpcTarget.Others, mageHealUntil, receivedRevision);
        }
        /// <summary>
        /// An end time already past, or more than 1 second ahead of the local clock, is treated as
        /// a stop rather than shown.
        /// </summary>
        [PunRPC]
        public void DortedorMageHealStateRPC(double until, int revision, PhotonMessageInfo info)
        {
            if (!FromHost(info) || revision != receivedRevision) return;
            EnsureScene();
            if (ForRole(avatar, RoleId.Mage) != this || until <= MageHealTime ||
                until > MageHealTime + 1)
            {
                mageHealUntil = 0;
                MageHealCloudVisual.Stop(avatar);
                return;
            }
            mageHealUntil = until;
            ShowMageHealPulse();
        }
        /// <summary>
        /// Returns early when fully idle; if this relay no longer holds the Mage role it resets
        /// (broadcasting only on the host), and an expired cloud is ended.
        /// </summary>
        private void TickMageHealing()
        {
            if (mageHealUntil <= 0 && !mageHealHeld && !mageHealSending && pendingMageHeals.Count == 0) return;
            if (ForRole(avatar, RoleId.Mage) != this) { ResetMageHealing(Host); return; }
            if (mageHealUntil > 0 && MageHealTime >= mageHealUntil)
            {
                if (Host) StopMageHealState();
                else { mageHealUntil = 0; MageHealCloudVisual.Stop(avatar); }
            }
        }
        /// <summary>
        /// Refunds one mana per unanswered pulse on the local avatar. lastMageHealSentAt becomes
        /// negative infinity so the next pulse passes the interval check.
        /// </summary>
        private void ResetMageHealing(bool broadcast = false)
        {
            ResetMageZeroGravityRequest();
            if (broadcast) StopMageHealState();
            mageHealUntil = nextMageHeal = 0;
            mageHealHeld = mageHealSending = false;
            lastMageHealRequest = 0;
            lastMageHealSentAt = double.NegativeInfinity;
            if (avatar != null)
            {
                MageHealCloudVisual.Stop(avatar);
                if (avatar.isLocal && pendingMageHeals.Count > 0)
                    SynoRioPlugin.GUIinstance?.RefundStaffMana(pendingMageHeals.Count);
            }
            pendingMageHeals.Clear();
        }
        /// <summary>
        /// Costs shout mana and refunds 5 if the host cannot shout. A client plays the voice right
        /// away under its request number and stops it if the host rejects the shout.
        /// </summary>
        internal void RequestMageShout()
        {
            EnsureScene();
            if (avatar != PlayerAvatar.instance || !avatar.isLocal || !Alive(avatar) ||
                !HasAssignedRole(avatar, RoleId.Mage) || !MageShoutAudio.Available ||
                !MageShoutImpact.Available || SemiFunc.IsMultiplayer() && (!Networked || photonView.ViewID <= 0)) return;
            var gui = SynoRioPlugin.GUIinstance;
            if (gui == null || !gui.SpendShallNotPassMana()) return;
            int request = ++mageShoutSequence;
            double startedAt = MageHealTime;
            if (Host)
            {
                if (!ShoutOnHost(request, startedAt)) gui.RefundStaffMana(5);
                return;
            }
            MageShoutAudio.Play(avatar, request);
            pendingMageShouts.Add(request);
            photonView.RPC("DortedorMageShoutRequestRPC", RpcTarget.MasterClient, request, sentRevision);
        }
        /// <summary>
        /// Accepts send times up to 0.1 seconds in the future and under 5 seconds old, and uses the
        /// send time so the impact lands 5 seconds after the client started.
        /// </summary>
        [PunRPC]
        public void DortedorMageShoutRequestRPC(int request, int revision, PhotonMessageInfo info)
        {
            if (!Host || !IsOwner(info)) return;
            EnsureScene();
            if (request <= lastMageShoutRequest || request <= 0) return;
            lastMageShoutRequest = request;
            double age = MageHealTime - info.SentServerTime;
            bool accepted = revision == receivedRevision && age >= -.1 && age < 5 &&
                ShoutOnHost(request, info.SentServerTime);
            photonView.RPC("DortedorMageShoutResultRPC", info.Sender, request, accepted);
        }
        /// <summary>
        /// Queues the impact 5 seconds after the start, plays the voice on the host, and tells the
        /// others to play it as well.
        /// </summary>
        private bool ShoutOnHost(int request, double startedAt)
        {
            if (!Host || ForRole(avatar, RoleId.Mage) != this || !MageShoutImpact.Available ||
                !MageShoutAudio.Available) return false;
            mageShoutImpacts.Enqueue(startedAt + 5);
            MageShoutAudio.Play(avatar, request);
            if (Networked && photonView.ViewID > 0)
                photonView.RPC("DortedorMageShoutStateRPC", RpcTarget.Others, request, receivedRevision);
            return true;
        }
        /// <summary>
        /// The newest request number wins; the owner's own client skips the voice because it
        /// already played it when sending the request.
        /// </summary>
        [PunRPC]
        public void DortedorMageShoutStateRPC(int request, int revision, PhotonMessageInfo info)
        {
            if (!FromHost(info)) return;
            EnsureScene();
            if (request <= lastMageShoutState || revision != receivedRevision || !InPlay ||
                !Alive(avatar) || role != RoleId.Mage) return;
            lastMageShoutState = request;
            if (avatar != PlayerAvatar.instance) MageShoutAudio.Play(avatar, request);
        }
        [PunRPC]
        public void DortedorMageShoutResultRPC(int request, bool accepted, PhotonMessageInfo info)
        {
            // Rejected shouts stop the already playing voice and refund the 5 mana.
            if (!FromHost(info) || avatar != PlayerAvatar.instance || !pendingMageShouts.Remove(request)) return;
            if (!accepted)
            {
                MageShoutAudio.Stop(avatar, request);
                SynoRioPlugin.GUIinstance?.RefundStaffMana(5);
            }
        }
        /// <summary>
        /// Clears queued impacts and refunds pending shouts if the role was lost. Only the host
        /// applies impacts, handling every one that is due in a single tick.
        /// </summary>
        private void TickMageShouts()
        {
            if (mageShoutImpacts.Count == 0 && pendingMageShouts.Count == 0) return;
            if (ForRole(avatar, RoleId.Mage) != this) { ResetMageShouts(false); return; }
            double now = MageHealTime;
            while (Host && mageShoutImpacts.Count > 0 && mageShoutImpacts.Peek() <= now)
            {
                mageShoutImpacts.Dequeue();
                ApplyMageShoutImpact();
            }
        }
        /// <summary>
        /// Hits each live enemy within 10 units once, with the HashSet preventing repeats, and then
        /// hurts the caster by SecondWindHealthCost per enemy hit, so 3 hits cost three times that
        /// amount.
        /// </summary>
        private void ApplyMageShoutImpact()
        {
            if (EnemyDirector.instance == null) return;
            Vector3 origin = avatar.transform.position;
            var seen = new HashSet<Enemy>();
            int injured = 0;
            // Iterates a copy so changes to the spawned list during hits cannot break the loop.
            foreach (var parent in EnemyDirector.instance.enemiesSpawned.ToArray())
            {
                if (parent == null || !parent.Spawned || parent.Enemy == null ||
                    parent.Enemy.HasHealth && parent.Enemy.Health.dead || !seen.Add(parent.Enemy)) continue;
                Vector3 offset = EnemyCenter(parent.Enemy) - origin;
                if (offset.sqrMagnitude > 100) continue;
                // When the enemy sits almost exactly at the caster, the caster's forward direction
                // replaces a zero-length offset.
                Vector3 direction = offset.sqrMagnitude > .0001f ? offset.normalized : avatar.transform.forward;
                if (MageShoutImpact.Hit(avatar, parent.Enemy, origin, direction)) injured++;
            }
            if (injured > 0) avatar.playerHealth.HurtOther(injured * SecondWindHealthCost, Vector3.zero, false);
        }
        /// <summary>
        /// Refunds 5 mana per unanswered shout on the local avatar before clearing both queues.
        /// </summary>
        private void ResetMageShouts(bool stopVoice = false)
        {
            if (stopVoice) MageShoutAudio.StopAll(avatar);
            if (avatar != null && avatar.isLocal && pendingMageShouts.Count > 0)
                SynoRioPlugin.GUIinstance?.RefundStaffMana(5 * pendingMageShouts.Count);
            pendingMageShouts.Clear();
            mageShoutImpacts.Clear();
        }
        /// <summary>
        /// True while the zero-gravity end time lies ahead of the shared clock.
        /// </summary>
        internal bool MageZeroGravityActive => mageZeroGravityUntil > MageHealTime;
        /// <summary>
        /// Allows one outstanding request: while pendingMageZeroGravity is non-zero, new requests
        /// are ignored. The host refunds 4 mana at once on failure, and a client records the
        /// request number and sends it to the master client.
        /// </summary>
        internal void RequestMageZeroGravity()
        {
            EnsureScene();
            if (avatar != PlayerAvatar.instance || !avatar.isLocal || !Alive(avatar) ||
                !HasAssignedRole(avatar, RoleId.Mage) || pendingMageZeroGravity != 0 ||
                !MageZeroGravity.Available || SemiFunc.IsMultiplayer() && (!Networked || photonView.ViewID <= 0)) return;
            var gui = SynoRioPlugin.GUIinstance;
            if (gui == null || !gui.SpendZeroGravityMana()) return;
            int request = ++mageZeroGravitySequence;
            if (Host)
            {
                if (!ZeroGravityOnHost(request)) gui.RefundStaffMana(4);
                return;
            }
            pendingMageZeroGravity = request;
            photonView.RPC("DortedorMageZeroGravityRequestRPC", RpcTarget.MasterClient, request, sentRevision);
        }
    }
}
