using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MagicView.Helpers
{
    /// <summary>
    /// Reads and writes the program's one INI file, %AppData%\MagicView\MagicView.ini. Every call
    /// reads the file again, so all instances and hand edits see the same values. Section and key
    /// names ignore case; a missing file, section or key gives the default.
    /// </summary>
    public class IniFileHelper
    {
        /// <summary>
        /// Writes come from the UI thread and from background tasks, so they are done one at a time.
        /// </summary>
        private static readonly object FileLock = new();

        private static readonly string FilePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MagicView", "MagicView.ini");

        public string ReadString(string section, string key, string defaultValue)
        {
            lock (FileLock)
            {
                var lines = ReadLines();
                int index = FindKey(lines, section, key, out _);
                return index < 0 ? defaultValue : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
            }
        }

        public int ReadInt(string section, string key, int defaultValue)
        {
            return int.TryParse(ReadString(section, key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : defaultValue;
        }

        /// <summary>
        /// Accepts True/False in any case and, for hand edits, 1/0.
        /// </summary>
        public bool ReadBool(string section, string key, bool defaultValue)
        {
            string text = ReadString(section, key, "");
            if (bool.TryParse(text, out bool value))
                return value;
            if (int.TryParse(text, out int number))
                return number != 0;
            return defaultValue;
        }

        /// <summary>
        /// Replaces the key's line, or adds the key at the end of its section (the section at the end
        /// of the file when it is missing).
        /// </summary>
        public void WriteValue<T>(string section, string key, T value)
        {
            string line = key + "=" + Convert.ToString(value, CultureInfo.InvariantCulture);
            lock (FileLock)
            {
                var lines = ReadLines();
                int index = FindKey(lines, section, key, out int sectionEnd);
                if (index >= 0)
                {
                    lines[index] = line;
                }
                else if (sectionEnd >= 0)
                {
                    lines.Insert(sectionEnd, line);
                }
                else
                {
                    lines.Add("[" + section + "]");
                    lines.Add(line);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllLines(FilePath, lines, Encoding.UTF8);
            }
        }

        private static List<string> ReadLines()
        {
            return File.Exists(FilePath) ? new List<string>(File.ReadAllLines(FilePath, Encoding.UTF8)) : new List<string>();
        }

        /// <summary>
        /// Returns the line index of the key in the section, or -1. sectionEnd is the index after the
        /// section's last key (before trailing blank lines), or -1 when the section is missing.
        /// </summary>
        private static int FindKey(List<string> lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string text = lines[i].Trim();
                if (text.StartsWith('[') && text.EndsWith(']'))
                {
                    if (inSection)
                        return -1;
                    inSection = string.Equals(text[1..^1].Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                        sectionEnd = i + 1;
                    continue;
                }
                if (!inSection || text.Length == 0 || text.StartsWith(';') || text.StartsWith('#'))
                    continue;
                sectionEnd = i + 1;
                int eq = text.IndexOf('=');
                if (eq > 0 && string.Equals(text[..eq].Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }
    }
}
