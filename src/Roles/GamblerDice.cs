/*
 * Maps a uniform sample to one of twelve die faces, then turns faces into outcomes and
 * multipliers. Roll shrinks the negative half from 50% by a per-level step and picks the group by
 * comparing the sample with that chance. FaceInGroup then picks the face within the group, and
 * RoleOutcome and ValueMultiplier read the resulting face.
 */
using System;
using BepInEx.Configuration;
using HarmonyLib;
using SynoRio;
using SynoRio.Roles;

namespace SynoRio.Roles
{
    // Twelve-faced die: faces 1..6 share the negative chance, faces 7..12 the rest, each group split into six equal segments.
    internal static class GamblerDice
    {
        internal const int FaceCount = 12;
        const int FacesPerGroup = FaceCount / 2;

        /// <summary>
        /// The bool form maps doubled stats onto a multiplier of 2, which takes the larger neutral
        /// step below.
        /// </summary>
        internal static int Roll(double sample, int loadedDiceLevel, bool doubleStats = false) =>
            Roll(sample, loadedDiceLevel, doubleStats ? 2f : 1f);

        internal static int Roll(double sample, int loadedDiceLevel, float bonusMultiplier)
        {
            int level = RoleUpgradeProgression.EffectiveLevel(loadedDiceLevel, 5);
            // Each level moves 3 points from the negative group to the positive one. The step is
            // 1.5 at a multiplier of 0.5 or less and 5 at a multiplier of 2 or more.
            double neutralChance = 3.0;
            if (bonusMultiplier <= 0.5f)
                neutralChance *= 0.5;
            else if (bonusMultiplier >= 2f)
                neutralChance += 2.0;
            // Example: level 2 with multiplier 1 gives (50 - 6) / 100 = 0.44. A sample of 0.3 then
            // lands in the negative group as face 5, and a sample of 0.9 lands in the positive
            // group as face 11.
            double negativeChance = (50.0 - neutralChance * level) / 100.0;
            return sample < negativeChance
                ? 1 + FaceInGroup(sample, 0.0, negativeChance)
                : 7 + FaceInGroup(sample, negativeChance, 1.0 - negativeChance);
        }

        // Index of the equal-width segment, starting at start and spanning chance, that the sample falls in.
        static int FaceInGroup(double sample, double start, double chance)
        {
            double per = chance / FacesPerGroup;
            // Only the first five boundaries are tested, so a sample past them, including one at
            // the very end of the group, falls to the last face.
            for (int face = 1; face < FacesPerGroup; face++)
                if (sample < start + face * per)
                    return face - 1;
            return FacesPerGroup - 1;
        }

        internal static bool IsValidFace(int face) => face >= 1 && face <= FaceCount;

        internal static bool IsPositive(int face) => face > FacesPerGroup;

        /// <summary>
        /// Faces outside 1..12 yield None here instead of throwing as ValueMultiplier does.
        /// </summary>
        internal static GamblerRoll RoleOutcome(int face) => face switch
        {
            1 => GamblerRoll.Death,
            2 => GamblerRoll.DoubleQuota,
            3 => GamblerRoll.ShatterNegative,
            4 => GamblerRoll.HalfStats,
            5 => GamblerRoll.DoubleCooldown,
            6 => GamblerRoll.Reroll,
            7 => GamblerRoll.TeamSpeed,
            8 => GamblerRoll.FullHeal,
            9 => GamblerRoll.ExtraLife,
            10 => GamblerRoll.DoubleStats,
            11 => GamblerRoll.MoneyBag,
            12 => GamblerRoll.Cosmetic,
            _ => GamblerRoll.None,
        };

        // Multiplier for each of the twelve faces; any other face is rejected.
        internal static float ValueMultiplier(int face) => face switch
        {
            1 => 0.1f,
            2 => 0.2f,
            3 => 0.3f,
            4 => 0.4f,
            5 => 0.5f,
            6 => 0.6f,
            7 => 1.1f,
            8 => 1.2f,
            9 => 1.15f,
            10 => 1.5f,
            11 => 2.0f,
            12 => 3.0f,
            _ => throw new ArgumentOutOfRangeException(nameof(face)),
        };
    }
}
