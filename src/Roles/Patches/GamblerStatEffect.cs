/*
 * Scales a gambler's upgrade-driven stats by 0.5 or 2 and can later take exactly that change back
 * out. TryApply builds an effect for a HalfStats or DoubleStats roll. Refresh then reads each
 * upgrade level from StatsManager and turns it into a desired offset. A per-stat Stat tracker
 * moves the live field from its previous offset to the new one, so repeated Refresh calls do not
 * stack. Remove subtracts each tracked offset, while SavedHealth and the SetPlayerHealth prefix
 * keep saved health measured against the maximum without the bonus.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace SynoRio.Roles.Patches;

[HarmonyPatch]
internal sealed class GamblerStatEffect
{
    /// <summary>
    /// Remembers how much of one stat's current value came from this effect, so the offset can be
    /// replaced or removed without knowing the base value.
    /// </summary>
    private struct Stat
    {
        internal double Applied;

        /// <summary>
        /// Moves value from carrying Applied to carrying desired. Applied grows by the change that
        /// really landed after clamping, not by desired, so Remove undoes only what was added.
        /// Example: value 12 holding Applied 2 with desired 4 gives candidate 14, and Applied
        /// becomes 4.
        /// </summary>
        internal void Apply(ref float value, double desired)
        {
            // Double math guards against overflow when the result is narrowed back to float.
            double candidate = value + desired - Applied;
            double clamped = Math.Max(-float.MaxValue, Math.Min(float.MaxValue, candidate));
            float updated = (float)clamped;
            Applied += (double)updated - value;
            value = updated;
        }

        /// <summary>
        /// Integer form: the result stays between minimum and int.MaxValue, and the cast truncates
        /// any fraction of the desired offset toward zero.
        /// </summary>
        internal void Apply(ref int value, double desired, int minimum)
        {
            double candidate = value + desired - Applied;
            double clamped = Math.Max(minimum, Math.Min(int.MaxValue, candidate));
            int updated = (int)clamped;
            // The difference is taken in long so a swing between extreme ints cannot overflow.
            Applied += (long)updated - value;
            value = updated;
        }

        /// <summary>
        /// Subtracts the whole tracked offset, clamps to the float range and forgets it; a second
        /// call changes nothing since Applied is then zero.
        /// </summary>
        internal void Remove(ref float value)
        {
            value = (float)Math.Max(-float.MaxValue, Math.Min(float.MaxValue, value - Applied));
            Applied = 0.0;
        }

        /// <summary>
        /// Same as the float form, with the result held at or above minimum.
        /// </summary>
        internal void Remove(ref int value, int minimum = int.MinValue)
        {
            value = (int)Math.Max(minimum, Math.Min(int.MaxValue, value - Applied));
            Applied = 0.0;
        }
    }

    private readonly PlayerAvatar player;
    /// <summary>
    /// Set only for the local player; TryApply passes null for everyone else, which limits Refresh
    /// and Remove to the grabber, tumble and avatar fields.
    /// </summary>
    private readonly PlayerController controller;
    /// <summary>
    /// Taken only when controller exists, so health changes run for the local player alone.
    /// </summary>
    private readonly PlayerHealth health;
    private readonly PhysGrabber grabber;
    private readonly PlayerTumble tumble;
    /// <summary>
    /// 0.5 for HalfStats, 2 for DoubleStats.
    /// </summary>
    private readonly float multiplier;
    /// <summary>
    /// One tracker per patched field; sprint and originalSprint are separate because both sprint
    /// fields receive the same offset.
    /// </summary>
    private Stat strength, range, throwing, launch, map, climb, wings, battery, crouch;
    private Stat sprint, originalSprint, jumps, stamina, maximumHealth;

    /// <summary>
    /// The offset currently added to grab strength, negative on a halving roll.
    /// </summary>
    internal float StrengthBonus => (float)strength.Applied;

    private GamblerStatEffect(PlayerAvatar target, PlayerController targetController, float scale)
    {
        player = target;
        controller = targetController;
        grabber = target.physGrabber;
        tumble = target.tumble;
        health = controller != null ? target.playerHealth : null;
        multiplier = scale;
    }

    /// <summary>
    /// Returns null for a missing player, grabber, StatsManager or steam ID, for a local player
    /// whose controller and health are not yet set up, and for any roll other than HalfStats or
    /// DoubleStats.
    /// </summary>
    internal static GamblerStatEffect TryApply(PlayerAvatar player, GamblerRoll result)
    {
        if (player == null || player.physGrabber == null || StatsManager.instance == null ||
            string.IsNullOrEmpty(player.steamID))
            return null;

        PlayerController controller = player.isLocal ? PlayerController.instance : null;
        bool loaded = controller != null && controller.playerAvatarScript == player &&
            controller.playerOriginalSprintSpeed > 0f;
        if (player.isLocal && (!loaded || player.playerHealth == null || !player.playerHealth.healthSet))
            return null;
        if (result != GamblerRoll.HalfStats && result != GamblerRoll.DoubleStats)
            return null;
        return new GamblerStatEffect(player, controller,
            result == GamblerRoll.HalfStats ? 0.5f : 2f);
    }

    /// <summary>
    /// Missing dictionaries, unknown players and negative counts all read as level 0.
    /// </summary>
    private int Level(Dictionary<string, int> levels)
    {
        return levels != null && levels.TryGetValue(player.steamID, out int raw)
            ? Mathf.Max(0, raw)
            : 0;
    }

    /// <summary>
    /// Extra amount the levels give at this multiplier: level 3 at 0.2 per level gives +0.6 when
    /// doubled and -0.3 when halved.
    /// </summary>
    private double UpgradeBonus(Dictionary<string, int> levels, float perLevel)
    {
        return (double)Level(levels) * perLevel * (multiplier - 1f);
    }

    private void Apply(ref float value, ref Stat stat, Dictionary<string, int> levels, float perLevel)
    {
        stat.Apply(ref value, UpgradeBonus(levels, perLevel));
    }

    /// <summary>
    /// For counted stats the level count itself is scaled and floored: 3 levels halved gives
    /// floor(1.5) - 3 = -2, and doubled gives +3. The value never drops below 0.
    /// </summary>
    private void ApplyWholeLevels(ref int value, ref Stat stat, Dictionary<string, int> levels)
    {
        int current = Level(levels);
        double desired = Math.Floor(current * (double)multiplier) - current;
        stat.Apply(ref value, desired, 0);
    }

    /// <summary>Applies or reapplies the gambled offset to stats that REPO rebuilds from
    /// upgrade counts. Returns true when the maximum health changed; the caller syncs and
    /// persists it separately.</summary>
    internal bool Refresh()
    {
        if (player == null || grabber == null || StatsManager.instance == null)
            return false;
        StatsManager stats = StatsManager.instance;
        // Each call recomputes the desired offset from the current level, so a level bought since
        // the last Refresh changes the offset instead of adding a second one.
        Apply(ref grabber.grabStrength, ref strength, stats.playerUpgradeStrength, 0.2f);
        Apply(ref grabber.grabRange, ref range, stats.playerUpgradeRange, 1f);
        Apply(ref grabber.throwStrength, ref throwing, stats.playerUpgradeThrow, 0.3f);
        if (tumble != null)
            ApplyWholeLevels(ref tumble.tumbleLaunch, ref launch, stats.playerUpgradeLaunch);
        ApplyWholeLevels(ref player.upgradeMapPlayerCount, ref map,
            stats.playerUpgradeMapPlayerCount);
        Apply(ref player.upgradeTumbleClimb, ref climb, stats.playerUpgradeTumbleClimb, 1f);
        Apply(ref player.upgradeTumbleWings, ref wings, stats.playerUpgradeTumbleWings, 1f);
        Apply(ref player.upgradeDeathHeadBattery, ref battery,
            stats.playerUpgradeDeathHeadBattery, 1f);
        Apply(ref player.upgradeCrouchRest, ref crouch, stats.playerUpgradeCrouchRest, 1f);
        // Remote players stop here; movement, stamina and health fields are handled only on the
        // owning client.
        if (controller == null)
            return false;
        Apply(ref controller.SprintSpeed, ref sprint, stats.playerUpgradeSpeed, 1f);
        Apply(ref controller.playerOriginalSprintSpeed, ref originalSprint,
            stats.playerUpgradeSpeed, 1f);
        ApplyWholeLevels(ref controller.JumpExtra, ref jumps, stats.playerUpgradeExtraJump);
        // Keeps the stamina bar at the same fraction: 50 of 100 with a +20 offset becomes 60 of
        // 120.
        float fillRatio = controller.EnergyStart > 0f
            ? Mathf.Clamp01(controller.EnergyCurrent / controller.EnergyStart)
            : 0f;
        float previousEnergy = controller.EnergyStart;
        Apply(ref controller.EnergyStart, ref stamina,
            stats.playerUpgradeStamina, 10f);
        if (controller.EnergyStart != previousEnergy)
            controller.EnergyCurrent = controller.EnergyStart * fillRatio;
        if (health == null)
            return false;
        int previousMaximum = health.maxHealth;
        // Maximum health uses 20 per level and never falls below 1; current health is rescaled
        // only when the maximum really changed.
        maximumHealth.Apply(ref health.maxHealth,
            UpgradeBonus(stats.playerUpgradeHealth, 20f), 1);
        if (health.maxHealth == previousMaximum)
            return false;
        health.health = RoleHealthMath.RescaleCurrentHealth(
            health.health, previousMaximum, health.maxHealth);
        // True tells the caller it must sync and persist the new health.
        return true;
    }

    /// <summary>Removes every offset this effect applied. Returns true when the maximum
    /// health changed.</summary>
    internal bool Remove()
    {
        // Undoes in the same groups as Refresh, each guarded by the object it touches; trackers
        // that never applied anything subtract zero.
        if (grabber != null)
        {
            strength.Remove(ref grabber.grabStrength);
            range.Remove(ref grabber.grabRange);
            throwing.Remove(ref grabber.throwStrength);
        }
        if (tumble != null) launch.Remove(ref tumble.tumbleLaunch);
        if (player != null)
        {
            map.Remove(ref player.upgradeMapPlayerCount);
            climb.Remove(ref player.upgradeTumbleClimb);
            wings.Remove(ref player.upgradeTumbleWings);
            battery.Remove(ref player.upgradeDeathHeadBattery);
            crouch.Remove(ref player.upgradeCrouchRest);
        }
        if (controller == null)
            return false;
        sprint.Remove(ref controller.SprintSpeed);
        originalSprint.Remove(ref controller.playerOriginalSprintSpeed);
        jumps.Remove(ref controller.JumpExtra);
        float fillRatio = controller.EnergyStart > 0f
            ? Mathf.Clamp01(controller.EnergyCurrent / controller.EnergyStart)
            : 0f;
        float previousEnergy = controller.EnergyStart;
        stamina.Remove(ref controller.EnergyStart);
        if (controller.EnergyStart != previousEnergy)
            controller.EnergyCurrent = controller.EnergyStart * fillRatio;
        // Without a health offset there is nothing to rescale, so the caller is told nothing
        // changed.
        if (health == null || maximumHealth.Applied == 0.0)
            return false;
        int previousMaximum = health.maxHealth;
        maximumHealth.Remove(ref health.maxHealth, 1);
        health.health = RoleHealthMath.RescaleCurrentHealth(
            health.health, previousMaximum, health.maxHealth);
        return true;
    }

    /// <summary>
    /// Converts a current health into the value to save by rescaling it from the live maximum to
    /// the maximum without the gambler bonus. The local player uses the tracked offset; for others,
    /// whose health is not tracked, the bonus is recomputed from upgrade levels. Zero or negative
    /// health is returned unchanged.
    /// </summary>
    internal int SavedHealth(int current)
    {
        if (current <= 0 || player == null || player.playerHealth == null) return current;
        int raw = player.playerHealth.maxHealth;
        // Scale the current health to the maximum without the gambled bonus before saving.
        double live = health != null ? maximumHealth.Applied :
            UpgradeBonus(StatsManager.instance?.playerUpgradeHealth, 20f);
        // Example: maximum 140 with a +40 bonus gives 100; the result is held at 1 or more so the
        // rescale never targets zero.
        int undiced = (int)Math.Max(1d, Math.Min(int.MaxValue, raw - live));
        return RoleHealthMath.RescaleCurrentHealth(current, raw, Mathf.Max(1, undiced));
    }

    /// <summary>Saves the current health and sends it to the other clients.</summary>
    internal void PublishHealth()
    {
        // SetPlayerHealth passes through the prefix below, so the saved value is relative to the
        // unbonused maximum. The RPC sends the live health and maximum, and only from the client
        // that owns the health view.
        if (health == null || player == null) return;
        if (StatsManager.instance != null && RunManager.instance != null &&
            !string.IsNullOrEmpty(player.steamID))
            StatsManager.instance.SetPlayerHealth(player.steamID, health.health, false);
        if (PhotonNetwork.InRoom && health.photonView != null &&
            health.photonView.IsMine && health.photonView.ViewID > 0)
            health.photonView.RPC("UpdateHealthRPC", RpcTarget.Others,
                health.health, health.maxHealth, false, false);
    }

    // Saves health relative to the maximum without the gambler's bonus.
    [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SetPlayerHealth))]
    [HarmonyPrefix]
    private static void SaveHealthWithoutDiceBonus(string __0, ref int __1)
    {
        // Harmony prefix: __0 is the steam ID and __1 the health, changed by ref before the
        // original stores it; players without a relay keep the value as given.
        if (__1 <= 0 || string.IsNullOrEmpty(__0)) return;
        PlayerAvatar target = SemiFunc.PlayerAvatarGetFromSteamID(__0);
        if (target == null) return;
        RoleGameplayRelay relay = target.GetComponent<RoleGameplayRelay>();
        if (relay is not null) __1 = relay.GamblerSavedHealth(__1);
    }
}
