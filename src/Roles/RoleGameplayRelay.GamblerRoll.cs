/*
 * Runs the Gambler role's dice roll: the host rolls, shows the result after a delay, resolves what
 * it does, and sends the roll and its flags to the other clients. The host decides every outcome.
 * Clients copy its state through the RPCs here and apply live results on their own avatar. The
 * per-player state covers stat effects, extra lives kept in StatsManager, team speed, upgrade use
 * and reroll payment. TickGambler drives all of it, resolving once GamblerTime reaches the reveal
 * time and then flushing cues, stat effects and pending values. Every incoming RPC first checks
 * the sender, that play is running and the revision, and drops stale or malformed data.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using System.Linq;
using SynoRio.Roles.Patches;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SynoRio.Roles;

internal sealed partial class RoleGameplayRelay : MonoBehaviourPunCallbacks
{
    /// <summary>
    /// Starts showing a roll from a rolled face. The outcome comes from GamblerDice.RoleOutcome,
    /// and the result stays unresolved until the host reaches revealAt. animateAudio false marks a
    /// catch-up snapshot: it plays no dice sound and no later outcome cue.
    /// </summary>
    private void BeginGamblerRoll(int rollNumber, int face, double revealAt, int reward,
        bool animateAudio = true)
    {
        gamblerShowId = rollNumber;
        gamblerFace = face;
        gamblerRoll = GamblerDice.RoleOutcome(face);
        gamblerResolved = false;
        gamblerRevealAt = revealAt;
        gamblerReward = reward;
        // The HUD animation and reveal timing use unscaled time, so they are not affected by time
        // scale.
        gamblerHudStartedAt = Time.unscaledTime;
        gamblerOutcomeCuePending = animateAudio;
        if (gamblerOutcomeCuePending)
            RoleAudio.PlayAt(avatar, RoleCue.GamblerDice);
    }

    private void TickGambler()
    {
        // Leaving play drops any roll, stat roll or stat effect still in place, so no effect
        // carries past the end of play.
        if (!InPlay)
        {
            if (gamblerRoll != GamblerRoll.None || gamblerStatRoll != GamblerRoll.None ||
                gamblerStats != null) ClearGamblerRoll();
            return;
        }
        if (gamblerRoll == GamblerRoll.None)
        {
            // With no roll showing, only buffered value results are flushed.
            SendPendingGamblerValues();
            return;
        }
        // A solo death outcome sets gamblerRestartAt. The level restarts once that display delay
        // has passed, and nothing else runs on that call.
        if (Host && gamblerRestartAt > 0 && GamblerTime >= gamblerRestartAt)
        {
            gamblerRestartAt = 0;
            RestartGamblerLevel();
            return;
        }
        if (Host && gamblerRerollPending)
        {
            // A paid reroll starts a new roll only if the same show is still current and the
            // avatar is still this relay's living Gambler. A successful start returns early, so
            // the resolve step below does not run on that call.
            if (gamblerRerollPaid && gamblerRerollAt > 0 && GamblerTime >= gamblerRerollAt)
            {
                int showId = gamblerRerollShowId;
                ClearGamblerRerollPending();
                if (showId == gamblerShowId &&
                    ReferenceEquals(ForRole(avatar, RoleId.Gambler), this) &&
                    Alive(avatar) && InPlay && GamblerWorld.CanRoll &&
                    StartGamblerRoll(false))
                {
                    SendGamblerFlags();
                    return;
                }
                SendGamblerFlags();
            }
            else if (!gamblerRerollPaid && gamblerRerollDeadline > 0 &&
                GamblerTime >= gamblerRerollDeadline)
            {
                ClearGamblerRerollPending();
                SendGamblerFlags();
            }
        }
        // Resolution happens only on the host, and only once per roll, because gamblerResolved is
        // set first. The order matters: the outcome is decided, then sent, then world effects are
        // applied, then the local effect.
        if (Host && !gamblerResolved && GamblerTime >= gamblerRevealAt)
        {
            MarkGamblerResolved();
            ResolveGamblerOutcomeOnHost();
            SendGamblerRoll();
            SendGamblerFlags();
            ApplyGamblerWorldOnHost();
            ApplyGamblerRoll();
        }
        PlayGamblerOutcomeIfReady();
        RefreshGamblerStats();
        SendPendingGamblerValues();
    }

    /// <summary>
    /// Turns the host's resolved roll into state. For Death and MoneyBag, gamblerReward is reused:
    /// Death stores a GamblerDeathOutcome cast to int, and MoneyBag stores the bag value.
    /// SendGamblerRoll then sends that value to clients.
    /// </summary>
    private void ResolveGamblerOutcomeOnHost()
    {
        switch (gamblerRoll)
        {
            case GamblerRoll.HalfStats:
            case GamblerRoll.DoubleStats:
                SetGamblerStatRoll(gamblerRoll);
                break;
            case GamblerRoll.ShatterNegative:
                gamblerShatterNegative = true;
                break;
            case GamblerRoll.DoubleCooldown:
                // The flag guard means a second DoubleCooldown roll does not extend the value
                // cooldown again.
                if (!gamblerDoubleValueCooldown)
                {
                    gamblerDoubleValueCooldown = true;
                    ExtendGamblerValueCooldown();
                }
                break;
            case GamblerRoll.Death:
                gamblerReward = (int)ResolveGamblerDeath();
                break;
            case GamblerRoll.MoneyBag:
                gamblerReward = GamblerWorld.MoneyBagValue;
                break;
            case GamblerRoll.Reroll:
                PrepareGamblerRerollOnHost();
                break;
        }
    }

    /// <summary>
    /// Opens a reroll window that lasts until GamblerTime + 2. If the host is itself the Gambler,
    /// it pays the health cost right away. Otherwise the window waits for the owner's
    /// acknowledgement RPC.
    /// </summary>
    private void PrepareGamblerRerollOnHost()
    {
        gamblerRerollPending = true;
        gamblerRerollShowId = gamblerShowId;
        gamblerRerollPaid = false;
        gamblerRerollAt = 0;
        gamblerRerollDeadline = GamblerTime + 2;
        if (!avatar.isLocal) return;
        bool paid = GamblerWorld.PayRerollHealth(avatar);
        if (!paid || !InPlay || !ReferenceEquals(ForRole(avatar, RoleId.Gambler), this) ||
            !Alive(avatar) || !GamblerWorld.CanRoll)
        {
            ClearGamblerRerollPending();
            return;
        }
        gamblerRerollPaid = true;
        // Once paid, the deadline is cleared and the new roll waits for the retry display time
        // instead.
        gamblerRerollAt = GamblerTime + GamblerRetryResultDisplay;
        gamblerRerollDeadline = 0;
    }

    private void ClearGamblerRerollPending()
    {
        gamblerRerollPending = false;
        gamblerRerollShowId = 0;
        gamblerRerollPaid = false;
        gamblerRerollAt = 0;
        gamblerRerollDeadline = 0;
    }

    /// <summary>
    /// The Gambler's owner answers a Reroll result with this RPC after trying to pay. Duplicate or
    /// late acks fail the checks: wrong show, roll no longer Reroll, window closed, or already
    /// paid.
    /// </summary>
    [PunRPC]
    public void DortedorGamblerRerollAckRPC(int showId, int revision, bool paid, PhotonMessageInfo info)
    {
        if (!Host || !IsOwner(info) || !InPlay) return;
        EnsureScene();
        if (revision != receivedRevision || showId != gamblerRerollShowId ||
            gamblerShowId != showId || gamblerRoll != GamblerRoll.Reroll ||
            !gamblerRerollPending || gamblerRerollPaid) return;
        if (!paid || !Alive(avatar) || !ReferenceEquals(ForRole(avatar, RoleId.Gambler), this) ||
            !GamblerWorld.CanRoll)
        {
            ClearGamblerRerollPending();
            SendGamblerFlags();
            return;
        }
        gamblerRerollPaid = true;
        gamblerRerollAt = GamblerTime + GamblerRetryResultDisplay;
        gamblerRerollDeadline = 0;
        SendGamblerFlags();
    }

    /// <summary>
    /// Applies the resolved roll's effects to the world and the team; only the host calls this. The
    /// extra-life branch stops at int.MaxValue, so the count cannot overflow.
    /// </summary>
    private void ApplyGamblerWorldOnHost()
    {
        if (gamblerRoll is GamblerRoll.DoubleQuota or GamblerRoll.MoneyBag or
            GamblerRoll.Cosmetic)
            GamblerWorld.ApplyWorldRoll(avatar, gamblerRoll, gamblerReward);
        switch (gamblerRoll)
        {
            case GamblerRoll.TeamSpeed:
                ActivateGamblerTeamSpeed();
                break;
            case GamblerRoll.FullHeal:
                GamblerWorld.HealTeam();
                break;
            case GamblerRoll.ExtraLife:
                if (GamblerExtraLives < int.MaxValue)
                    SetGamblerExtraLives(GamblerExtraLives + 1);
                break;
        }
    }

    private void MarkGamblerResolved()
    {
        gamblerResolved = true;
        // The reveal never comes before the roll animation ends. For example, a roll shown at 10.0
        // with a 2.0 animation that resolves at 10.5 is revealed at 12.0; if it resolves at 13.0,
        // it is revealed at 13.0.
        gamblerHudRevealedAt = Math.Max(
            Time.unscaledTime,
            gamblerHudStartedAt + GamblerRollAnimation);
        PlayGamblerOutcomeIfReady();
    }

    /// <summary>
    /// Plays the outcome sound at most once per roll, and only after the HUD reveal time. Money
    /// bags get a coin sound, DoubleStats and ExtraLife get an upgrade sound, and everything else
    /// gets the oops sound.
    /// </summary>
    private void PlayGamblerOutcomeIfReady()
    {
        if (!gamblerOutcomeCuePending || !gamblerResolved ||
            Time.unscaledTime < gamblerHudRevealedAt) return;
        gamblerOutcomeCuePending = false;
        RoleAudio.PlayAt(avatar,
            gamblerRoll switch
            {
                GamblerRoll.MoneyBag => RoleCue.GamblerCoin,
                GamblerRoll.DoubleStats or GamblerRoll.ExtraLife => RoleCue.Upgrade,
                _ => RoleCue.GamblerOops
            });
    }

    /// <summary>
    /// Applies a resolved roll to this avatar. The host calls it from TickGambler, and clients call
    /// it from the roll-state RPC for live messages.
    /// </summary>
    private void ApplyGamblerRoll()
    {
        // A non-host Gambler pays for its own reroll and tells the host whether the payment
        // worked. The host's own Gambler already paid in PrepareGamblerRerollOnHost, which is why
        // Host is excluded here.
        if (gamblerRoll == GamblerRoll.Reroll && avatar.isLocal && !Host)
        {
            bool paid = GamblerWorld.PayRerollHealth(avatar);
            if (Networked && base.photonView != null && base.photonView.ViewID > 0)
                base.photonView.RPC(nameof(DortedorGamblerRerollAckRPC), RpcTarget.MasterClient,
                    gamblerShowId, receivedRevision, paid);
            return;
        }
        if (gamblerRoll != GamblerRoll.Death || !Alive(avatar)) return;
        // gamblerReward holds the death outcome chosen by ResolveGamblerDeath. Revive and Die both
        // reach the default case, where the local player dies. For Revive, TryUseGamblerLife can
        // later bring the player back at the truck.
        switch ((GamblerDeathOutcome)gamblerReward)
        {
            case GamblerDeathOutcome.RestartLevel:
                if (Host) gamblerRestartAt = GamblerTime + GamblerRetryResultDisplay;
                break;
            case GamblerDeathOutcome.SpendLifeInPlace:
                if (Host) SpendGamblerLifeInPlace();
                break;
            default:
                if (avatar.isLocal) avatar.PlayerDeath(-1);
                break;
        }
    }

    /// <summary>
    /// Broadcasts send live = true, so receivers apply the effects. A send to one recipient is a
    /// catch-up snapshot with live = false, so that player only sees the state, and effects that
    /// already happened are not applied again.
    /// </summary>
    private void SendGamblerRoll(Player recipient = null)
    {
        if (!Networked || base.photonView.ViewID <= 0 || gamblerRoll == GamblerRoll.None) return;
        if (recipient == null)
            base.photonView.RPC(nameof(DortedorGamblerRollStateRPC), RpcTarget.Others,
                gamblerShowId, gamblerFace, gamblerRevealAt, gamblerReward,
                gamblerResolved, (int)gamblerStatRoll, true, receivedRevision);
        else
            base.photonView.RPC(nameof(DortedorGamblerRollStateRPC), recipient,
                gamblerShowId, gamblerFace, gamblerRevealAt, gamblerReward,
                gamblerResolved, (int)gamblerStatRoll, false, receivedRevision);
    }

    [PunRPC]
    public void DortedorGamblerRollStateRPC(
        int rollNumber, int face, double revealAt, int reward, bool resolved,
        int statResult, bool live, int revision, PhotonMessageInfo info)
    {
        var statRoll = (GamblerRoll)statResult;
        // Rejects messages not from the host, bad faces, non-finite reveal times, negative
        // rewards, non-positive show ids, and stat results other than None, HalfStats or
        // DoubleStats.
        if (!FromHost(info) || !InPlay || !GamblerDice.IsValidFace(face) ||
            double.IsNaN(revealAt) || double.IsInfinity(revealAt) || reward < 0 || rollNumber <= 0 ||
            statRoll is not (GamblerRoll.None or GamblerRoll.HalfStats or GamblerRoll.DoubleStats))
            return;
        EnsureScene();
        if (revision != receivedRevision) return;
        // Show ids only move forward: an older roll is ignored, and a newer one replaces the
        // current roll.
        if (rollNumber < gamblerShowId) return;
        if (rollNumber > gamblerShowId)
        {
            BeginGamblerRoll(rollNumber, face, revealAt, reward, live && !resolved);
            SetGamblerStatRoll(statRoll);
        }
        // The resolution is taken only if it matches the face and reveal time of the roll being
        // shown. For example, a snapshot of resolved show 5 first begins show 5 as unresolved,
        // then resolves it here without applying it, because live is false.
        if (resolved && !gamblerResolved && gamblerFace == face && gamblerRevealAt == revealAt)
        {
            gamblerReward = reward;
            MarkGamblerResolved();
            SetGamblerStatRoll(statRoll);
            if (live)
            {
                ApplyGamblerRoll();
                gamblerAppliedLiveShowId = rollNumber;
            }
            RefreshGamblerStats();
        }
        else if (live && resolved && rollNumber > gamblerAppliedLiveShowId &&
                 gamblerFace == face && gamblerRevealAt == revealAt)
        {
            ApplyGamblerRoll();
            gamblerAppliedLiveShowId = rollNumber;
        }
    }

    private void SendGamblerFlags(Player recipient = null)
    {
        if (!Host || !Networked || base.photonView == null ||
            base.photonView.ViewID <= 0)
            return;
        if (recipient == null)
            base.photonView.RPC(nameof(DortedorGamblerFlagsStateRPC), RpcTarget.Others,
                gamblerShatterNegative, gamblerDoubleValueCooldown,
                gamblerRerollPending, gamblerRolls, gamblerShowId, receivedRevision);
        else
            base.photonView.RPC(nameof(DortedorGamblerFlagsStateRPC), recipient,
                gamblerShatterNegative, gamblerDoubleValueCooldown,
                gamblerRerollPending, gamblerRolls, gamblerShowId, receivedRevision);
    }

    [PunRPC]
    public void DortedorGamblerFlagsStateRPC(bool shatter, bool cooldown, bool rerollPending,
        int manualRolls, int showId, int revision, PhotonMessageInfo info)
    {
        // The manual roll count must be between zero and the tuned roll limit. Flags tagged with
        // another show id are dropped, so they cannot overwrite the current roll.
        if (!FromHost(info) || !InPlay ||
            manualRolls < 0 || manualRolls > RoleTuning.GamblerRollLimit.IntValue) return;
        EnsureScene();
        if (revision != receivedRevision || showId != gamblerShowId) return;
        gamblerShatterNegative = shatter;
        gamblerDoubleValueCooldown = cooldown;
        gamblerRerollPending = rerollPending;
        gamblerRolls = manualRolls;
    }

    /// <summary>
    /// Brings one player up to date with everything the Gambler tracks; extra lives are only sent
    /// while this relay's role is Gambler.
    /// </summary>
    private void SendGamblerSnapshot(Player recipient, bool includeWorld = false)
    {
        SendGamblerRoll(recipient);
        SendGamblerFlags(recipient);
        SendGamblerTeamSpeedSnapshot(recipient);
        SendGamblerValueSnapshot(recipient, includeWorld);
        if (role == RoleId.Gambler)
            SendGamblerLivesState(recipient);
    }

    /// <summary>
    /// The HUD shows the roll for 7 unscaled seconds after the reveal. Before the reveal, it shows
    /// for 7 seconds from the start of the roll, even if the host has not resolved it yet.
    /// </summary>
    internal bool TryGetGamblerHud(out int face, out GamblerRoll result, out int reward,
        out float elapsed, out bool revealed)
    {
        face = gamblerFace;
        result = gamblerRoll;
        reward = gamblerReward;
        elapsed = Time.unscaledTime - gamblerHudStartedAt;
        revealed = gamblerResolved && Time.unscaledTime >= gamblerHudRevealedAt;
        return InPlay && SceneManager.GetActiveScene() == scene &&
               result != GamblerRoll.None &&
               (gamblerResolved ? Time.unscaledTime - gamblerHudRevealedAt < 7 :
                elapsed < 7);
    }

    internal float GamblerHudTimeSinceReveal =>
        Math.Max(0, Time.unscaledTime - gamblerHudRevealedAt);

    /// <summary>
    /// Any current stat effect is removed before the roll changes. RefreshGamblerStats then builds
    /// the new effect on its next call.
    /// </summary>
    private void SetGamblerStatRoll(GamblerRoll roll)
    {
        if (gamblerStatRoll == roll) return;
        SuspendGamblerStats();
        gamblerStatRoll = roll;
    }

    /// <summary>
    /// Creates the stat effect when first needed and refreshes it after that. If TryApply returns
    /// null, the next call tries again. Health is published only when Refresh or Remove reports a
    /// change.
    /// </summary>
    internal void RefreshGamblerStats()
    {
        if (!InPlay || SceneManager.GetActiveScene() != scene ||
            gamblerStatRoll == GamblerRoll.None) return;
        if (gamblerStats != null)
        {
            if (gamblerStats.Refresh()) gamblerStats.PublishHealth();
            return;
        }
        gamblerStats = GamblerStatEffect.TryApply(avatar, gamblerStatRoll);
        if (gamblerStats?.Refresh() == true)
            gamblerStats.PublishHealth();
    }

    /// <summary>
    /// The field is cleared before Remove runs, so the effect is never left half-attached. The
    /// return value says whether an effect existed.
    /// </summary>
    internal bool SuspendGamblerStats()
    {
        var effect = gamblerStats;
        gamblerStats = null;
        if (effect == null) return false;
        if (effect.Remove()) effect.PublishHealth();
        return true;
    }

    internal float GamblerStrengthBonus => gamblerStats?.StrengthBonus ?? 0f;
    /// <summary>
    /// Outside the scene this relay belongs to, health passes through unchanged.
    /// </summary>
    internal int GamblerSavedHealth(int health) =>
        SceneManager.GetActiveScene() != scene
            ? health
            : gamblerStats?.SavedHealth(health) ?? health;

    /// <summary>
    /// Resets all roll, stat, flag, reroll, restart and cue state; TickGambler calls it when play
    /// stops.
    /// </summary>
    private void ClearGamblerRoll()
    {
        SuspendGamblerStats();
        gamblerRoll = GamblerRoll.None;
        gamblerFace = 0;
        gamblerStatRoll = GamblerRoll.None;
        gamblerRolls = 0;
        gamblerShowId = 0;
        gamblerAppliedLiveShowId = 0;
        gamblerRerollPending = false;
        ClearGamblerRerollPending();
        gamblerShatterNegative = false;
        gamblerDoubleValueCooldown = false;
        gamblerRestartAt = 0;
        gamblerResolved = false;
        gamblerOutcomeCuePending = false;
    }


    /// <summary>
    /// Reads this player's lives by Steam id from the shared stats dictionaries. A missing entry
    /// reads as 0, and a stored negative value is clamped to 0.
    /// </summary>
    internal int GamblerExtraLives
    {
        get
        {
            var dict = GamblerLifeDictionary();
            return dict != null && dict.TryGetValue(avatar.steamID, out int lives)
                ? Math.Max(0, lives) : 0;
        }
    }

    /// <summary>
    /// Returns null if there is no StatsManager or no Steam id. Otherwise it creates the lives
    /// dictionary the first time it is needed, so later writes are kept with the run's stats.
    /// </summary>
    private Dictionary<string, int> GamblerLifeDictionary()
    {
        if (!StatsManager.instance || string.IsNullOrEmpty(avatar.steamID)) return null;
        if (!StatsManager.instance.dictionaryOfDictionaries.TryGetValue(
                GamblerLifeStatKey, out var dict))
        {
            dict = new Dictionary<string, int>();
            StatsManager.instance.dictionaryOfDictionaries.Add(GamblerLifeStatKey, dict);
        }
        return dict;
    }

    /// <summary>
    /// A session counts as solo offline, or when exactly one room player is active. With no current
    /// room, the comparison fails and the session is not solo.
    /// </summary>
    private static bool SoloSession => !Networked ||
        PhotonNetwork.CurrentRoom?.Players.Values.Count(player => !player.IsInactive) == 1;

    /// <summary>
    /// Solo players with a life keep it in place, and solo players without one restart the level.
    /// In multiplayer, a life means a revive, and otherwise the player dies.
    /// </summary>
    private GamblerDeathOutcome ResolveGamblerDeath()
    {
        if (GamblerExtraLives > 0)
            return SoloSession ? GamblerDeathOutcome.SpendLifeInPlace : GamblerDeathOutcome.Revive;
        return SoloSession ? GamblerDeathOutcome.RestartLevel : GamblerDeathOutcome.Die;
    }

    /// <summary>
    /// Passes health 1 and the max health to UpdateHealthRPC (to all clients when networked,
    /// otherwise directly), then reloads the level.
    /// </summary>
    private void RestartGamblerLevel()
    {
        var health = avatar.playerHealth;
        if (Networked)
            health.photonView.RPC(nameof(PlayerHealth.UpdateHealthRPC),
                RpcTarget.All, 1, health.maxHealth, false, false);
        else health.UpdateHealthRPC(1, health.maxHealth, false, false, new PhotonMessageInfo());
        RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
    }

    /// <summary>
    /// Host-only. It spends one life and heals to full at the current position, and returns false
    /// if any role, setting, alive, health or lives check fails.
    /// </summary>
    internal bool SpendGamblerLifeInPlace()
    {
        if (!Host || !InPlay || role != RoleId.Gambler ||
            !SynoRioPlugin.Settings.IsRoleEnabled((int)RoleId.Gambler) ||
            !Alive(avatar) || avatar.playerHealth == null) return false;
        int lives = GamblerExtraLives;
        if (lives <= 0) return false;
        SetGamblerExtraLives(lives - 1);
        var health = avatar.playerHealth;
        if (health.health < health.maxHealth)
            health.HealOther(health.maxHealth - health.health, false);
        return true;
    }

    /// <summary>
    /// Revives a dead Gambler at the truck spawn point. The host revives its own copy first, using
    /// a locally built message info. It broadcasts and takes a life only if the avatar ended up
    /// alive and enabled.
    /// </summary>
    internal void TryUseGamblerLife()
    {
        if (!Host || !InPlay || !avatar.deadSet || !avatar.isDisabled ||
            avatar.playerDeathHead == null || avatar.playerDeathHead.physGrabObject == null ||
            TruckSafetySpawnPoint.instance == null || (Networked && base.photonView.ViewID <= 0))
            return;
        EnsureScene();
        if (role != RoleId.Gambler ||
            !SynoRioPlugin.Settings.IsRoleEnabled((int)RoleId.Gambler)) return;
        int lives = GamblerExtraLives;
        if (lives == 0) return;
        Vector3 position = TruckSafetySpawnPoint.instance.transform.position;
        PhotonMessageInfo info = Networked
            ? new PhotonMessageInfo(PhotonNetwork.LocalPlayer, PhotonNetwork.ServerTimestamp, base.photonView)
            : new PhotonMessageInfo();
        ReviveGamblerAt(position, info);
        if (avatar.deadSet || avatar.isDisabled) return;
        if (Networked)
            base.photonView.RPC(nameof(DortedorGamblerReviveRPC), RpcTarget.Others, position);
        SetGamblerExtraLives(lives - 1);
    }

    [PunRPC]
    public void DortedorGamblerReviveRPC(Vector3 position, PhotonMessageInfo info)
    {
        if (FromHost(info) && InPlay) ReviveGamblerAt(position, info);
    }

    /// <summary>
    /// The death head is placed 0.25 above the spawn point before ReviveRPC, so the player returns
    /// there. The HUD is picked before the revive and shown again afterwards if hidden, but only
    /// for the local player during the main game state.
    /// </summary>
    private void ReviveGamblerAt(Vector3 position, PhotonMessageInfo info)
    {
        if (!avatar.deadSet || avatar.playerDeathHead == null ||
            avatar.playerDeathHead.physGrabObject == null) return;
        var hud = avatar.isLocal && GameDirector.instance != null &&
                  GameDirector.instance.currentState == GameDirector.gameState.Main
            ? HUD.instance : null;
        avatar.playerDeathHead.physGrabObject.centerPoint = position + Vector3.up * 0.25f;
        avatar.ReviveRPC(false, info);
        if (!avatar.isLocal || avatar.deadSet || avatar.isDisabled) return;
        var health = avatar.playerHealth;
        health.Heal(health.maxHealth - health.health, false);
        if (hud != null && hud.hidden) hud.Show();
    }

    /// <summary>
    /// Does nothing without a lives dictionary. Otherwise it stores the count and sends it to other
    /// clients.
    /// </summary>
    private void SetGamblerExtraLives(int lives)
    {
        var dict = GamblerLifeDictionary();
        if (dict == null) return;
        dict[avatar.steamID] = lives;
        SendGamblerLivesState();
    }

    private void SendGamblerLivesState(Player recipient = null)
    {
        if (!Networked || base.photonView.ViewID <= 0 || !InPlay) return;
        if (recipient == null)
            base.photonView.RPC(nameof(DortedorGamblerLivesStateRPC), RpcTarget.Others, GamblerExtraLives);
        else
            base.photonView.RPC(nameof(DortedorGamblerLivesStateRPC), recipient, GamblerExtraLives);
    }

    [PunRPC]
    public void DortedorGamblerLivesStateRPC(int lives, PhotonMessageInfo info)
    {
        // Clients copy the host's life count, and negative counts are dropped.
        if (!FromHost(info) || !InPlay || lives < 0) return;
        var dict = GamblerLifeDictionary();
        if (dict != null) dict[avatar.steamID] = lives;
    }

    /// <summary>
    /// Team speed is tied to the active scene by name. Receivers whose active scene has a different
    /// name ignore the message, so a late one cannot carry into another level.
    /// </summary>
    private void ActivateGamblerTeamSpeed()
    {
        if (!Host || !InPlay) return;
        EnsureScene();
        Scene active = SceneManager.GetActiveScene();
        if (!GamblerTeamSpeed.Activate(active)) return;
        if (Networked && base.photonView != null && base.photonView.ViewID > 0)
            base.photonView.RPC(nameof(DortedorGamblerTeamSpeedStateRPC), RpcTarget.Others,
                true, active.name);
    }

    /// <summary>
    /// Sent only to a joining active player, and only if speed is already active in this scene.
    /// </summary>
    private void SendGamblerTeamSpeedSnapshot(Player recipient)
    {
        if (!Host || recipient == null || recipient.IsInactive || !InPlay) return;
        EnsureScene();
        Scene active = SceneManager.GetActiveScene();
        if (!GamblerTeamSpeed.IsActiveFor(active)) return;
        if (Networked && base.photonView != null && base.photonView.ViewID > 0)
            base.photonView.RPC(nameof(DortedorGamblerTeamSpeedStateRPC), recipient,
                true, active.name);
    }

    [PunRPC]
    public void DortedorGamblerTeamSpeedStateRPC(bool active, string sceneName,
        PhotonMessageInfo info)
    {
        if (!FromHost(info) || !InPlay || string.IsNullOrEmpty(sceneName) ||
            SceneManager.GetActiveScene().name != sceneName) return;
        EnsureScene();
        GamblerTeamSpeed.ApplyFromHost(active, sceneName);
    }

    /// <summary>
    /// Called on the owning client. The host handles the request directly, and other clients send
    /// it with their revision, which the host checks against receivedRevision.
    /// </summary>
    internal void RequestGamblerUpgrade(ItemToggle toggle)
    {
        if (!Networked || !CanRequestGambler() || !base.photonView.IsMine ||
            base.photonView.ViewID <= 0)
            return;
        var itemView = toggle.GetComponent<PhotonView>();
        if (itemView == null || itemView.ViewID <= 0) return;
        if (Host)
            ConsumeGamblerUpgradeOnHost(itemView);
        else
            base.photonView.RPC(nameof(DortedorGamblerUpgradeRequestRPC), RpcTarget.MasterClient,
                sentRevision, itemView.ViewID);
    }

    [PunRPC]
    public void DortedorGamblerUpgradeRequestRPC(int revision, int itemId, PhotonMessageInfo info)
    {
        if (!Host || !IsOwner(info) || itemId <= 0) return;
        EnsureScene();
        if (revision != receivedRevision) return;
        var itemView = PhotonView.Find(itemId);
        if (itemView != null) ConsumeGamblerUpgradeOnHost(itemView);
    }

    /// <summary>
    /// Before an upgrade is used, the host checks that the item is an unused player upgrade toggle
    /// allowed for this avatar. The avatar must also be grabbing it or have it equipped. Other
    /// clients receive the rolled level count before the host consumes the item itself.
    /// </summary>
    private void ConsumeGamblerUpgradeOnHost(PhotonView itemView)
    {
        if (!ReferenceEquals(ForRole(avatar, RoleId.Gambler), this)) return;
        var toggle = itemView.GetComponent<ItemToggle>();
        var script = itemView.GetComponent<ItemUpgrade>();
        var item = itemView.GetComponent<PhysGrabObject>();
        if (toggle == null || toggle.toggleState || toggle.disabled || !toggle.enabled ||
            script == null || !script.isPlayerUpgrade || script.upgradeDone ||
            item == null || item.dead ||
            !RoleUpgradeAccess.CanUse(toggle, avatar)) return;
        var equippable = itemView.GetComponent<ItemEquippable>();
        if (!item.playerGrabbing.Contains(avatar.physGrabber) &&
            (equippable == null || !equippable.IsEquipped() ||
             equippable.GetOwnerPlayerAvatar() != avatar)) return;
        int levels = RoleTuning.RollUpgradeLevels(UnityEngine.Random.value,
            GamblerLuck(avatar));
        base.photonView.RPC(nameof(DortedorGamblerUpgradeUseRPC), RpcTarget.Others,
            itemView.ViewID, levels);
        GamblerUpgradePatches.Consume(script, toggle, base.photonView.ViewID, levels);
    }

    [PunRPC]
    public void DortedorGamblerUpgradeUseRPC(int itemId, int levels, PhotonMessageInfo info)
    {
        // Accepts 0 to 2 levels, during play or in the shop. The item must be in the active scene
        // and still not used, so a repeated message does nothing.
        if (!FromHost(info) || itemId <= 0 || levels < 0 || levels > 2 ||
            (!InPlay && !SemiFunc.RunIsShop())) return;
        var itemView = PhotonView.Find(itemId);
        if (itemView == null || itemView.gameObject == null ||
            itemView.gameObject.scene != SceneManager.GetActiveScene()) return;
        var script = itemView.GetComponent<ItemUpgrade>();
        var toggle = itemView.GetComponent<ItemToggle>();
        if (script != null && script.isPlayerUpgrade && !script.upgradeDone &&
            toggle != null && !toggle.toggleState)
            GamblerUpgradePatches.Consume(script, toggle, base.photonView.ViewID, levels);
    }

    /// <summary>
    /// Luck is the loaded-dice upgrade bonus multiplied by the relay's multiplier. If there is no
    /// player or relay, the multiplier is 1.
    /// </summary>
    internal static float GamblerLuck(PlayerAvatar player)
    {
        float bonus = RoleUpgradeSettings.Bonus(player, "SyvoLorLoadedDice");
        var relay = player
            ? player.GetComponent<RoleGameplayRelay>()
            : null;
        return bonus *
               (relay?.GamblerUpgradeBonusMultiplier ?? 1f);
    }

    /// <summary>
    /// Never negative; 0 means the value gamble is ready.
    /// </summary>
    internal double GamblerValueCooldownRemaining =>
        Math.Max(0, gamblerValueReadyAt - GamblerTime);

    internal bool CanGambleHeldValue => CanRequestGambler() &&
        GamblerValueCooldownRemaining <= 0 &&
        CanGambleValue(avatar.physGrabber?.grabbedPhysGrabObject);

    /// <summary>
    /// An item can be gambled only if it is a live valuable that this avatar is holding and whose
    /// dollar value is set and passes ValidGambledValue. Money bags are excluded unless the setting
    /// allows them. The item must not already be used or reserved as a gambled valuable; an item
    /// without that component passes.
    /// </summary>
    private bool CanGambleValue(PhysGrabObject item)
    {
        var script = item ? item.GetComponent<ValuableObject>() : null;
        return item != null && !item.dead && item.gameObject.activeInHierarchy &&
               (!Networked || base.photonView.ViewID > 0 &&
                item.photonView != null && item.photonView.ViewID > 0) &&
               item.playerGrabbing.Contains(avatar.physGrabber) && script != null &&
               script.dollarValueSet && (RoleTuning.GamblerAllowMoneyBag.BoolValue ||
                item.GetComponentInChildren<SurplusValuable>() == null &&
                item.GetComponentInParent<SurplusValuable>() == null) &&
               ValidGambledValue(script.dollarValueOriginal,
                   script.dollarValueCurrent) &&
               item.GetComponent<GambledValuable>() is not { Used: true } and not { Reserved: true };
    }
}
