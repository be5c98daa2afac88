/*
 * Builds rich-text HUD hint lines: Line colours a bracketed key and name and can append a
 * rounded-up countdown, and GnomeSummonLine feeds it a count/limit label.
 */
namespace SynoRio;

using System;
using System.Globalization;

internal static class AbilityHudText
{
    internal static string GnomeSummonLine(string key, string name, int count, int limit, bool available, bool active)
    {
        // Fewer than five left counts as spent: count 16 of limit 20 leaves 4, so the line turns
        // red and is never shown as active.
        bool exhausted = limit - count < 5;
        return Line(
            key,
            string.Format("{0} {1}/{2}", name, count, limit),
            0,
            available && !exhausted,
            "s",
            active && !exhausted);
    }

    internal static string Line(
        string key,
        string name,
        double remaining = 0.0,
        bool available = true,
        string seconds = "s",
        bool active = false)
    {
        bool rest = remaining > 0.0;
        string color = active ? "FFFFFF" : rest || !available ? "FF5555" : "66FF66";
        string suffix = rest ? " " + Math.Ceiling(remaining).ToString("0", CultureInfo.InvariantCulture) + " " + seconds : string.Empty;
        return "<color=#" + color + ">[" + key + "] <size=90%>" + name + suffix + "</size></color>";
    }
}
