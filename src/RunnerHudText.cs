/*
 * Builds two HUD lines that show a player's speed and stamina upgrade levels, read from
 * StatsManager dictionaries keyed by Steam id. The flag passed for each line depends on the other
 * stat's level being above zero.
 */
using System.Collections.Generic;
using SynoRio.Roles.Patches;

namespace SynoRio
{
    internal static class RunnerHudText
    {
        internal static string Format(StatsManager stats, string steamId,
            string speedLabel, string staminaLabel)
        {
            int speedLevel = Level(stats?.playerUpgradeSpeed, steamId);
            int staminaLevel = Level(stats?.playerUpgradeStamina, steamId);
            return AbilityHudText.Line("C", $"- +{speedLabel} {speedLevel}", 0,
                       staminaLevel > 0 && speedLevel >= 0 && speedLevel < int.MaxValue) + "\n" +
                   AbilityHudText.Line("V", $"- +{staminaLabel} {staminaLevel}", 0,
                       speedLevel > 0 && staminaLevel >= 0 && staminaLevel < int.MaxValue);
        }

        /// <summary>
        /// A missing dictionary, an empty id or an absent entry all read as level 0.
        /// </summary>
        static int Level(Dictionary<string, int> levels, string steamId)
            => levels == null || string.IsNullOrEmpty(steamId) ||
               !levels.TryGetValue(steamId, out var value)
                ? 0 : value;
    }
}
