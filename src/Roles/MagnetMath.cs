using System;

namespace SynoRio.Roles;

/// Shared math for the magnet's pull, basket hold, sway and spin, and the hoverboard's stamina cost.
internal static class MagnetMath
{
    internal const float ArcSmoothSeconds = 0.14f;
    internal const float SlotApproachSeconds = 0.45f;
    internal const float HoldBlendSeconds = 0.32f;
    internal const float HoldSwayRampSeconds = 0.9f;
    internal const float CrouchTopSlotLift = 0.10f;
    internal const float HeadSlotBlockedSeconds = 0.75f;

    private const float SpinMinimumDegreesPerSecond = 7f;
    private const float SpinMaximumDegreesPerSecond = 14f;
    private const float TwoPi = 6.2831855f;
    /// <summary>
    /// Enemy type indices 0 through 2 can be tumbled by any ball.
    /// </summary>
    internal const int MediumEnemyTypeIndex = 2;

    /// Heavier loot is slower, while the upgrade trades that mass tax away.
    internal static float PullSpeed(float maxSpeed, float mass, int powerLevel, float massPenaltyPercentPerLevel = 10f)
    {
        // A mass of 2 or less gives 1, a mass of 8 gives 0.5, and the floor of 0.25 is reached at
        // mass 32.
        float base01 = Math.Max(0.25f, 1f / (float)Math.Sqrt(Math.Max(1f, mass / 2f)));
        // A reduction of 1 cancels the mass penalty. With base 0.5 and reduction 0.3, the speed is
        // 0.65 of max.
        return maxSpeed * (base01 + (1f - base01) * MassPenaltyReduction(powerLevel, massPenaltyPercentPerLevel));
    }

    internal static float MassPenaltyReduction(int powerLevel, float percentPerLevel = 10f) =>
        Math.Min(1f, RoleUpgradeProgression.EffectiveLevel(powerLevel, 10) * Math.Max(0f, percentPerLevel) / 100f);

    internal static float EfficiencyCostFactor(float efficiencyPercent)
    {
        // Efficiency is capped at 90, so the cost never drops below 10 percent.
        float cap = Math.Min(90f, Math.Max(0f, efficiencyPercent));
        return 1f - cap / 100f;
    }

    /// Two stamina per second for each 10 km/h (at least two), reduced by Efficiency.
    internal static float HoverboardStaminaPerSecond(float speedKmh, float efficiencyPercent) =>
        2f * Math.Max(1f, speedKmh / 10f) * EfficiencyCostFactor(efficiencyPercent);

    /// A large ball tumbles any enemy; smaller balls only tumble enemies up to the medium type index.
    internal static bool BallTumblesEnemy(MagnetBallKind ball, int enemyTypeIndex) =>
        ball == MagnetBallKind.Large || enemyTypeIndex <= MediumEnemyTypeIndex;

    internal static float WrapDegrees(float degrees)
    {
        // C# % keeps the dividend's sign: -190 stays -190 and then becomes 170. The result lies in
        // [-180, 180].
        float wrapped = degrees % 360f;
        if (wrapped > 180f) return wrapped - 360f;
        if (wrapped < -180f) return wrapped + 360f;
        return wrapped;
    }

    internal static float AngleDelta(float target, float current) => WrapDegrees(target - current);

    internal static float SmoothAngle(float current, float target, float step, float seconds)
    {
        // The negated comparisons also reject NaN, returning current unchanged.
        if (!(step > 0f) || !(seconds > 0f)) return current;
        float blend = 1f - (float)Math.Exp(-step / seconds);
        return WrapDegrees(current + AngleDelta(target, current) * blend);
    }

    /// Smooth step: zero velocity at both the grab and the hold.
    internal static float Progress(float elapsed, float seconds)
    {
        // A zero, negative or NaN duration counts as finished.
        if (!(seconds > 0f)) return 1f;
        float t = elapsed / seconds;
        if (t <= 0f) return 0f;
        if (t >= 1f) return 1f;
        return t * t * (3f - 2f * t);
    }

    /// This final distance scales with size and is clamped.
    internal static float FrontArrivalRadius(float extent) =>
        Math.Min(0.55f, Math.Max(0.25f, 0.22f + extent * 0.28f));

    internal static float SlotArrivalRadius(float extent) =>
        Math.Min(0.30f, Math.Max(0.14f, 0.12f + extent * 0.18f));

    /// Crouching lowers the top basket slot by a fixed amount.
    internal static float TopSlotCrouchLift(bool crouching) => crouching ? CrouchTopSlotLift : 0f;

    internal static float SlotPhase(int viewId, int slot)
    {
        const double golden = 0.61803398874989484820;
        // Golden-ratio offsets spread phases across ViewIDs and slots. Double precision keeps
        // large ViewIDs accurate.
        double value = viewId * golden + slot * (1d - golden);
        // The fractional part maps the phase into [0, 2π).
        return (float)((value - Math.Floor(value)) * 6.2831854820251465);
    }

    /// A compressed basket sphere rolls in place at 7-14 degrees/s.
    /// ViewID rather than RNG state is the input: restoration and peer ownership stay identical.
    internal static float SpinDegreesPerSecond(int viewId)
    {
        const double sqrt2Fraction = 0.4142135623730951;
        double phase = viewId * sqrt2Fraction + 0.2718;
        // unit lies in [0, 1), so the rate ranges from 7 up to, but not including, 14.
        float unit = (float)(phase - Math.Floor(phase));
        return SpinMinimumDegreesPerSecond +
               (SpinMaximumDegreesPerSecond - SpinMinimumDegreesPerSecond) * unit;
    }

    /// Even ViewIDs spin one way and odd ones the other, so peers and save restore agree.
    internal static float SpinDirection(int viewId) => (viewId & 1) == 0 ? 1f : -1f;

    /// <summary>
    /// Smaller items sway wider.
    /// </summary>
    internal static float SlotSwayAmplitude(MagnetItemSize size) => size switch
    {
        MagnetItemSize.Small => 0.065f,
        MagnetItemSize.Medium => 0.050f,
        _ => 0.040f
    };

    internal static float SlotSwayLift(MagnetItemSize size) => size switch
    {
        MagnetItemSize.Small => 0.032f,
        MagnetItemSize.Medium => 0.026f,
        _ => 0.020f
    };

    /// Incommensurate rates keep the sway from repeating.
    internal static float SlotSwayLateral(float elapsed, float phase, float amplitude) =>
        (float)Math.Sin(elapsed * 1.15 + phase) * amplitude;

    internal static float SlotSwayHeight(float elapsed, float phase, float amplitude) =>
        (float)Math.Sin(elapsed * 0.83 + phase * 1.7 + 1.1) * amplitude;

    internal static float SlotSwayDepth(float elapsed, float phase, float amplitude) =>
        (float)Math.Sin(elapsed * 0.61 + phase * 0.6 + 2.3) * amplitude;
}
