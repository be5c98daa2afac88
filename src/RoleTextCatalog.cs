/*
 * Loads Russian and English role names and descriptions from embedded text resources into
 * dictionaries keyed by role id. Roles are looked up by index through LobbyRoleChoice.Names. Both
 * dictionaries load when the class is first used, so a missing resource or malformed text throws
 * then.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Text;

namespace SynoRio
{
    internal sealed class RoleText
    {
        internal string Name { get; }
        internal string Description { get; }

        internal RoleText(string name, string description)
        {
            Name = name;
            Description = description;
        }
    }

    internal static class RoleTextCatalog
    {
        private static readonly Dictionary<string, RoleText> russian = Load("ru");
        private static readonly Dictionary<string, RoleText> english = Load("en");

        /// <summary>
        /// Returns false with text null when the index is outside Names, the id is absent for that
        /// language, or the entry is null. Russian is the default.
        /// </summary>
        internal static bool TryGet(int role, out RoleText text, bool isRussian = true)
        {
            text = null;
            RoleText value;
            if (role < 0 || role >= LobbyRoleChoice.Names.Length || !(isRussian ? russian : english).TryGetValue(LobbyRoleChoice.Names[role], out value) || value == null) return false;
            text = value;
            return true;
        }

        private static Dictionary<string, RoleText> Load(string language)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SyvoLor.RoleDescriptions." + language + ".txt"))
            {
                // Thrown from a static initializer, this surfaces as a TypeInitializationException
                // on the catalog's first use.
                if (stream == null) throw new InvalidOperationException("Missing embedded role descriptions: " + language);
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    return Parse(reader);
                }
            }
        }

        /// <summary>
        /// A line like "=== [id] ===" starts a section. The first non-blank line after it is the
        /// name, and every later line up to the next header is the body. Lines before the first
        /// header are skipped.
        /// </summary>
        internal static Dictionary<string, RoleText> Parse(TextReader reader)
        {
            Dictionary<string, RoleText> result = new Dictionary<string, RoleText>(StringComparer.Ordinal);
            StringBuilder body = new StringBuilder();
            string id = null, name = null;

            void Finish()
            {
                if (id == null) return;
                // Runs at each header and at end of input, and rejects a blank name, a blank body
                // or a repeated id.
                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(body.ToString()) || result.ContainsKey(id))
                    throw new FormatException("Incomplete or duplicate role text: " + id);
                // AppendLine adds Environment.NewLine, so CRLF is folded to LF after trimming
                // leading and trailing blank lines.
                result.Add(id, new RoleText(name, body.ToString().Trim().Replace("\r\n", "\n")));
            }

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                Match header = Regex.Match(line, @"^=+\s*\[([^\]]+)\]\s*=+\s*$");
                if (header.Success)
                {
                    Finish();
                    id = header.Groups[1].Value;
                    // Ids that LobbyRoleChoice does not know fail immediately rather than being
                    // stored.
                    if (!LobbyRoleChoice.IsKnown(id)) throw new FormatException("Unknown role text: " + id);
                    name = null;
                    body.Clear();
                    continue;
                }
                if (id == null) continue;
                if (name == null)
                {
                    if (!string.IsNullOrWhiteSpace(line)) name = line.Trim();
                }
                else
                {
                    body.AppendLine(line);
                }
            }
            Finish();
            return result;
        }
    }
}
