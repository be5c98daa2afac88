using System;
namespace SynoRio
{
    /// <summary>Pure progression for the Reaper's radius-only upgrade.</summary>
    public static class VampirismAuraProgression
    {
        /// <summary>
        /// This literal is repeated in UpgradePresentation's switches. Changing it here alone makes
        /// those return empty text and RoleId.None.
        /// </summary>
        public const string UpgradeId = "SyvoLorVampirismAura";
        public const string StatKey = "playerUpgradeSyvoLorVampirismAura";
        public const string AssetName = "Vampirism Aura Upgrade";
        public const int LevelCap = 5;
        /// <summary>Effective level for the saved upgrade level and the configured maximum.</summary>
        public static int EffectiveLevel(int savedLevel, int maximumLevel)
            => RoleUpgradeProgression.EffectiveLevel(savedLevel, maximumLevel);

        /// <summary>Visible next level.</summary>
        public static int NextLevel(int savedLevel, int maximumLevel)
            => RoleUpgradeProgression.NextLevel(savedLevel, maximumLevel);
        /// <summary>Effective radius; no bonus while disabled.</summary>
        public static float Radius(float baseRadius, float metresPerLevel, int savedLevel, int maximumLevel, bool enabled)
        {
            // NaN and negative inputs become 0, and the sum is done in double.
            double normalisedBaseRadius = float.IsNaN(baseRadius) ? 0 : Math.Max(0, baseRadius);
            double normalisedMetresPerLevel = float.IsNaN(metresPerLevel) ? 0 : Math.Max(0, metresPerLevel);
            // Disabling drops only the bonus and leaves the saved level untouched. For example, 5
            // m per level at effective level 3 adds 15 m.
            double bonus = enabled ? normalisedMetresPerLevel * EffectiveLevel(savedLevel, maximumLevel) : 0;
            // An infinite radius is capped to float.MaxValue.
            return (float)Math.Min(float.MaxValue, normalisedBaseRadius + bonus);
        }
    }
}
