/*
 * Pure formulas behind role upgrades and rolls: climb level, strength and cost from purchased
 * levels, repair size, tier and cargo-size gates read from RoleTuning, cargo capacity checks,
 * dodge rolls and the gambler's ammo cost. Nothing here keeps state.
 */
namespace SynoRio.Roles;

/// <summary>Pure tunable formulas kept out of Unity/Photon lifecycle code.</summary>
internal static class RoleMechanics
{
    /// <summary>
    /// Starts at 2 and adds 1.5 per purchased level, with negative input counting as 0; for
    /// example, 2 levels give 5.
    /// </summary>
    internal static float AthleteTumbleLevel(float purchasedLevels)
        => 2f + 1.5f * System.Math.Max(0f, purchasedLevels);

    /// <summary>
    /// Rises from 16 with no purchases toward a limit of 24; with 2 levels it is 14 + 10 * (1 -
    /// .8^4) ≈ 19.9.
    /// </summary>
    internal static float AthleteClimbStrength(float purchasedLevels)
        => 14 + 10 * (1 - (float)System.Math.Pow(.8f, AthleteTumbleLevel(purchasedLevels) - 1));

    internal static float AthleteClimbCostPerStep(float costMultiplier,
        float purchasedLevels)
    {
        // A fractional step count is spread over the rounded-up count, so the product of all steps
        // is still multiplier^exactSteps; for example, 3.5 steps become 4 steps of
        // multiplier^.875.
        var exactSteps = AthleteTumbleLevel(purchasedLevels) - 1;
        var wholeSteps = System.Math.Ceiling(exactSteps);
        return wholeSteps != exactSteps
            ? (float)System.Math.Pow(costMultiplier, exactSteps / wholeSteps)
            : costMultiplier;
    }

    internal static int RepairAmount(float originalValue, float currentValue,
        float restorePercent)
    {
        // There is no repair for an unset value, an undamaged item or a percent of zero or less.
        if (originalValue <= 0 || currentValue >= originalValue
            || restorePercent <= 0)
            return 0;

        // The repair is at least one unit, and the small epsilon keeps a product such as 29.99999
        // from flooring to 29. The result is capped at the whole missing value: for value 250 at
        // 10 percent with 240 left, it is min(10, 25) = 10.
        var authoredRepair = System.Math.Max(1, System.Math.Floor(
                                    (double)originalValue * restorePercent / 100d + .0001));
        return (int)System.Math.Min(
            System.Math.Floor(originalValue - currentValue), authoredRepair);
    }

    internal static bool CanRushTier(int tier, int level)
        => tier == 0
            || (tier == 1 && level >= RoleTuning.RushMediumLevel.IntValue)
            || (tier == 2 && level >= RoleTuning.RushHeavyLevel.IntValue);

    /// <summary>
    /// Size 2 passes at the medium level, and every size of 2 or more passes at the any-size level.
    /// </summary>
    internal static bool CanStoreCargoSize(int size, int level)
        => size switch
        {
            < 0 => false,
            0 or 1 => true,
            2 when level >= RoleTuning.CargoMediumLevel.IntValue => true,
            _ => level >= RoleTuning.CargoAnySizeLevel.IntValue
        };

    /// <summary>
    /// The sum is taken in double with a small tolerance, so a load that exactly fills capacity
    /// still fits.
    /// </summary>
    internal static bool CargoFits(float stored, float mass, float capacity)
        => stored >= 0 && mass > 0 && capacity > 0 && !float.IsInfinity(capacity)
            && (double)stored + mass <= capacity + .000001;

    /// <summary>
    /// roll is a fraction: chance 25 with roll .2 gives 20 &lt; 25, a dodge; a chance of 100 or
    /// more always dodges and 0 or less never does.
    /// </summary>
    internal static bool Dodges(float chancePercent, float roll)
        => chancePercent >= 100
            || (chancePercent > 0 && roll * 100f < chancePercent);

    internal static float GoodChance(float baseChance, float bonus)
        => System.Math.Max(0, System.Math.Min(100, baseChance + bonus));

    /// <summary>
    /// The bonus raises the free-shot chance and lowers the double-cost chance, which is capped so
    /// both fit within 100. If the tuned chances were 10 free and 20 double with bonus 5, free
    /// becomes 15 and double 15, so roll .05 costs 0, .2 costs 2 and .5 costs 1.
    /// </summary>
    internal static int GamblerAmmoCost(float roll, float bonus)
    {
        var free = GoodChance(RoleTuning.GamblerFreeShotChance.Value, bonus);
        if (free >= 100) return 0;
        var double_ = System.Math.Min(100 - free,
            System.Math.Max(0, RoleTuning.GamblerDoubleAmmoChance.Value - bonus));
        // The clamp keeps a roll of 1 just below 100.
        var value = System.Math.Min(99.99999f,
            System.Math.Max(0, roll * 100f));
        return value < free ? 0 : value < free + double_ ? 2 : 1;
    }
}
