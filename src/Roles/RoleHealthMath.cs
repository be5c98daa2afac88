/*
 * Integer helpers that scale Mage health by a percentage and rescale current health when the
 * maximum changes, keeping any living value at least 1.
 */
using System;

namespace SynoRio.Roles
{
    public static class RoleHealthMath
    {
        public static int MageMaximum(int maximum, float healthPercent = 100f)
        {
            return Math.Max(1, (int)(maximum * (double)healthPercent / 100d));
        }

        public static int MageCurrent(int current, int mageMaximum, float healthPercent = 100f)
        {
            if (current <= 0) return 0;
            // Example: current 50, mageMaximum 40 and 60% give min(40, 30) = 30; a current of zero
            // or less stays 0.
            return Math.Min(Math.Max(1, mageMaximum), MageMaximum(current, healthPercent));
        }

        // Preserve relative health when the maximum changes.
        internal static int RescaleCurrentHealth(int current, int oldMaximum, int newMaximum)
        {
            if (current <= 0) return 0;
            // The ratio is capped at 1; for example 30 of 100 rescaled to a maximum of 150 gives
            // 45.
            double ratio = Math.Min(1.0, current / (double)Math.Max(1, oldMaximum));
            return Math.Max(1, (int)Math.Round(ratio * newMaximum));
        }
    }
}
