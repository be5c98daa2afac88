/*
 * Supplies the role color palette and turns plain role description text into TextMeshPro rich
 * text. Known section headings in Russian or English become sized, tinted bold lines. Short
 * bracketed tokens are colored with KeyColor.
 */
using System.Text.RegularExpressions;
using System;
using System.Globalization;

namespace SynoRio
{
    internal static class RoleInfoFormatting
    {
        private static readonly string[] colors =
        {
            "#FFB347", "#69DDAD", "#72BCFF", "#FFAB71", "#FFCF70", "#58D9E5",
            "#95E37C", "#C49AFF", "#F07DA1", "#73DEBA", "#C5D2E3", "#F6BE63"
        };
        internal const string KeyColor = "#FFD166";

        internal static string RoleColor(int id)
        {
            // An id outside 0..11 falls back to the first color, so RoleColor(12) and
            // RoleColor(-1) both return "#FFB347".
            return colors[id >= 0 && id < colors.Length ? id : 0];
        }

        internal static string Format(string source, int headingSize = 20)
        {
            string[] lines = source.Replace("\r\n", "\n").Split('\n');
            for (int index = 0; index < lines.Length; index++)
            {
                // Bold tags and a trailing colon are stripped before matching, so "<b>Stats:</b>"
                // matches "Stats" and is rewritten without its colon.
                string line = Regex.Replace(lines[index].Trim(), "</?b>", string.Empty).TrimEnd(':');
                if (line == "Характеристики" || line == "Пассивные способности" || line == "Характеристики и пассивные способности" || line == "Активные способности" || line == "Улучшения" || line == "Stats" || line == "Passive abilities" || line == "Stats and passives" || line == "Stats and passive abilities" || line == "Abilities" || line == "Active abilities" || line == "Upgrades")
                {
                    lines[index] = "<size=" + headingSize.ToString(CultureInfo.InvariantCulture) + "><color=#DCE6F5><b>" + line + "</b></color></size>";
                }
            }
            // Matches 1 to 28 characters in square brackets that contain no brackets, angle
            // brackets or line breaks, so "[Q]" is colored but a bracket spanning two lines is
            // not.
            return Regex.Replace(string.Join("\n", lines), @"\[[^\[\]\r\n<>]{1,28}\]", match => "<color=" + KeyColor + ">" + match.Value + "</color>");
        }
    }
}
