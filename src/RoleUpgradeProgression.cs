/*
 * Holds upgrade ids, stat keys, caps and per-level coefficients for role upgrades, plus level and
 * armor arithmetic. EffectiveLevel clamps a saved level into 0..cap, NextLevel steps one level
 * toward the cap, and DamageAfterArmor applies a percentage reduction derived from the clamped
 * level.
 */
using System;

namespace SynoRio;

internal static class RoleUpgradeProgression
{
    internal const int LevelCap = 5;
    internal const int ArmorStartingPercent = 10;
    internal const int ArmorPercentPerLevel = 5;
    internal const string ArmorId = "SyvoLorTankArmor";
    internal const string ArmorStatKey = "playerUpgradeSyvoLorTankArmor";
    internal const string ArmorAssetName = "Tank Armor Upgrade";
    internal const string DiceId = "SyvoLorLoadedDice";
    internal const int DiceMaximumLevel = 5;
    internal const int DiceChancePointsPerLevel = 3;
    internal const int DiceDoubleStatsPointsPerLevel = 2;
    internal const string DiceStatKey = "playerUpgradeSyvoLorLoadedDice";
    internal const string DiceAssetName = "Loaded Dice Upgrade";
    internal const string ManaId = "ManaRegeneration";
    internal const string ScoutId = "ScoutCooldownReduction";
    internal const string DodgeId = "SyvoLorRunnerDodge";
    internal const int DodgeStartingPercent = 20;
    internal const string LoaderId = "SyvoLorStrongmanLoader";
    internal const string LoaderAssetName = "Loader Upgrade";
    internal const int LoaderMaximumLevel = 10;
    internal const float LoaderBaseCapacity = 2f;
    internal const float LoaderCapacityPerLevel = 1f;
    internal const string RushId = "SyvoLorAthleteRush";
    internal const int RushMaximumLevel = 10;
    internal const int RushBaseDamage = 20;
    internal const int RushPowerPerLevel = 5;
    internal const float RushKnockbackPerLevel = 10f;
    internal const float RushStunPerLevel = 0.2f;
    internal const string RepairId = "SyvoLorEngineerRepair";
    internal const string ChargingId = "SyvoLorEngineerCharging";
    internal const string MagnetPowerId = "SyvoLorMagnetPower";
    internal const int MagnetPowerMaximumLevel = 10;
    internal const string MagnetEfficiencyId = "SyvoLorMagnetEfficiency";

    internal static string StatKey(string upgradeId)
    {
        return "playerUpgrade" + upgradeId;
    }

    internal static int EffectiveLevel(int savedLevel, int maximumLevel = LevelCap)
    {
        // A negative cap counts as 0. Example: saved 7 with the default cap of 5 gives 5, and
        // saved -2 gives 0.
        return Math.Min(Math.Max(0, savedLevel), Math.Max(0, maximumLevel));
    }

    internal static int NextLevel(int savedLevel, int maximumLevel)
    {
        int cap = Math.Max(0, maximumLevel);
        // A level at or above the cap is returned unchanged; a negative level with a positive cap
        // becomes 1.
        return savedLevel < cap ? Math.Min(cap, Math.Max(0, savedLevel) + 1) : savedLevel;
    }

    internal static int DamageAfterArmor(int damage, int level, bool healthTransfer,
        float perLevel = 5f, int maximum = LevelCap,
        float startingPercent = ArmorStartingPercent)
    {
        // Non-positive damage and health transfers pass through untouched.
        if (damage <= 0 || healthTransfer) return damage;
        double reduction = Math.Min(100d,
            startingPercent + (double)EffectiveLevel(level, maximum) * perLevel);
        if (reduction >= 100d) return 0;
        // Rounds half up and always leaves at least 1 damage below 100%. Example: 30 damage at
        // level 3 with defaults is 10 + 15 = 25%, mitigated floor(7.5 + 0.5) = 8, result 22.
        int mitigated = (int)Math.Floor(damage * reduction / 100d + 0.5d);
        return Math.Max(1, damage - mitigated);
    }
}
