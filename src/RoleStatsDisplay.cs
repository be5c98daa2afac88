/*
 * Adds temporary strength levels from a gambler bonus and from inspiration to a dictionary of
 * visible upgrade counts, under "playerUpgradeStrength", and only while RoleGameplayRelay.InPlay.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using SynoRio.Roles;

namespace SynoRio
{
    internal static class RoleStatsDisplay
    {
        internal static void AddTemporaryStrength(
            PlayerAvatar player,
            Dictionary<string, int> visible)
        {
            if (player == null || !RoleGameplayRelay.InPlay) return;
            float gamble = player.GetComponent<RoleGameplayRelay>()?.GamblerStrengthBonus ?? 0f;
            // Each 0.2 of bonus is one level, so 0.4 gives 2, plus InspirationStrengthLevels when
            // inspired.
            int gambleLevels = Mathf.RoundToInt(gamble / 0.2f) +
                (RoleGameplayRelay.IsInspired(player) ? RoleGameplayRelay.InspirationStrengthLevels : 0);
            if (gambleLevels == 0) return;
            visible.TryGetValue("playerUpgradeStrength", out int current);
            // A missing key counts as 0 and a negative current value is treated as 0. The sum is
            // done in long and clamped to 0..int.MaxValue.
            visible["playerUpgradeStrength"] = (int)Math.Clamp(
                (long)Mathf.Max(0, current) + gambleLevels,
                0,
                int.MaxValue);
        }
    }
}
