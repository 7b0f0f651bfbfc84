/*
 * Edits an INI file as a list of text lines instead of through a parser. FindSection finds the
 * first header that matches the name, and FindKey scans from that header to the next one while
 * skipping comment lines. Read loads the whole file on each call, and ReadInt and ReadBool fall
 * back to the default when Read returns nothing. Write replaces the key's line or inserts a new
 * one, then rewrites the whole file under a lock. StationSection and StationId convert between
 * store and terminal numbers and section names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace NordeTia
{
    /// <summary>
    /// Reads and writes keys of the POS INI file in managed code. Section and key names are
    /// case-insensitive. A write changes only its own key line and keeps every other line.
    /// </summary>
    internal static class IniHelper
    {
        private const string StationPrefix = "NordeTia_";
        /// <summary>
        /// Static lock that makes writes from this process happen one at a time.
        /// </summary>
        private static readonly object WriteLock = new object();

        public static string Read(string path, string section, string key, string defaultValue)
        {
            // An empty path or a missing file gives the default without throwing.
            if (String.IsNullOrEmpty(path) || !File.Exists(path)) return defaultValue;
            List<string> lines = new List<string>(File.ReadAllLines(path, Encoding.Default));
            int index = FindKey(lines, section, key);
            if (index < 0) return defaultValue;
            string line = lines[index];
            // The value is the text after the first '=', so "Url=a=b" gives "a=b". A key with an
            // empty value gives "", not the default.
            return line.Substring(line.IndexOf('=') + 1).Trim();
        }

        public static int ReadInt(string path, string section, string key, int defaultValue)
        {
            int value;
            // A missing key makes Read return null, so TryParse fails and the default is used. A
            // value such as "abc" also gives the default.
            return Int32.TryParse(Read(path, section, key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
                ? value : defaultValue;
        }

        public static bool ReadBool(string path, string section, string key, bool defaultValue)
        {
            string value = Read(path, section, key, null);
            if (String.IsNullOrEmpty(value)) return defaultValue;
            // Only "1" or "true" in any case counts as true. Any other text, such as "yes", reads
            // as false.
            return value == "1" || String.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        public static void Write(string path, string section, string key, int value)
        {
            Write(path, section, key, value.ToString(CultureInfo.InvariantCulture));
        }

        public static void WriteBool(string path, string section, string key, bool value)
        {
            Write(path, section, key, value ? "1" : "0");
        }

        public static void Write(string path, string section, string key, string value)
        {
            lock (WriteLock)
            {
                // A missing file starts from an empty list and is created by the write.
                List<string> lines = File.Exists(path)
                    ? new List<string>(File.ReadAllLines(path, Encoding.Default))
                    : new List<string>();
                string entry = key + "=" + (value ?? String.Empty);

                int index = FindKey(lines, section, key);
                if (index >= 0)
                {
                    // The whole line is replaced, so the key's original spelling and any extra
                    // text on the line are lost.
                    lines[index] = entry;
                }
                else
                {
                    int header = FindSection(lines, section);
                    if (header < 0)
                    {
                        // A blank line separates the new section from the content above it.
                        if (lines.Count > 0 && lines[lines.Count - 1].Trim().Length > 0) lines.Add(String.Empty);
                        lines.Add("[" + section + "]");
                        lines.Add(entry);
                    }
                    else
                    {
                        // After the section's last non-blank line, before any blank lines and the next section.
                        int insertAt = header + 1;
                        // The scan stops at the next header. With lines "[S]", "A=1", "", "[T]",
                        // insertAt ends at 2, just after "A=1".
                        for (int i = header + 1; i < lines.Count && !IsSectionHeader(lines[i]); i++)
                            if (lines[i].Trim().Length > 0) insertAt = i + 1;
                        lines.Insert(insertAt, entry);
                    }
                }
                // Every line is written back, including comments and lines this call did not
                // touch.
                File.WriteAllLines(path, lines.ToArray(), Encoding.Default);
            }
        }

        /// <summary>Per-station section name, e.g. NordeTia_1_3 for store 1, terminal 3.</summary>
        public static string StationSection(int storeNumb, int termNumb)
        {
            return StationPrefix + storeNumb.ToString(CultureInfo.InvariantCulture) + "_" + termNumb.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>"store-term" for a station section, else an empty string.</summary>
        public static string StationId(string section)
        {
            // "NordeTia_1_3" gives "1-3". "NordeTia_x" or "NordeTia_1_2_3" gives an empty string.
            if (section == null || !section.StartsWith(StationPrefix, StringComparison.OrdinalIgnoreCase))
                return String.Empty;
            string[] parts = section.Substring(StationPrefix.Length).Split('_');
            int store, term;
            if (parts.Length != 2 || !Int32.TryParse(parts[0], out store) || !Int32.TryParse(parts[1], out term))
                return String.Empty;
            return store + "-" + term;
        }

        private static bool IsSectionHeader(string line)
        {
            string t = line.Trim();
            return t.StartsWith("[") && t.EndsWith("]");
        }

        private static int FindSection(List<string> lines, string section)
        {
            // When the file has duplicate sections, only the first one is found, by both reads and
            // writes.
            for (int i = 0; i < lines.Count; i++)
            {
                string t = lines[i].Trim();
                if (IsSectionHeader(t) &&
                    String.Equals(t.Substring(1, t.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        private static int FindKey(List<string> lines, string section, string key)
        {
            int header = FindSection(lines, section);
            if (header < 0) return -1;
            for (int i = header + 1; i < lines.Count && !IsSectionHeader(lines[i]); i++)
            {
                string t = lines[i].TrimStart();
                if (t.StartsWith(";") || t.StartsWith("#")) continue;
                int eq = t.IndexOf('=');
                // Requiring eq > 0 means a line that starts with '=' never matches. The first
                // matching key in the section wins.
                if (eq > 0 && String.Equals(t.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
