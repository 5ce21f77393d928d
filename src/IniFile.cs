using System;
using System.Collections.Generic;
using System.IO;

namespace vPilot_PrineZa
{
    /// <summary>
    /// Reads [Section] and key=value lines with names compared case-insensitively and values trimmed;
    /// lines starting with ; are skipped, and a file that doesn't exist reads as empty.
    /// </summary>
    internal class IniFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public IniFile(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }

            string section = "";
            foreach (string rawLine in File.ReadAllLines(path))
            {
                string line = rawLine.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                }
                else if (equals > 0 && !line.StartsWith(";"))
                {
                    values[section + "]" + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public bool KeyExists(string key, string section)
        {
            return values.ContainsKey(section + "]" + key);
        }

        public string Read(string key, string section)
        {
            return values.TryGetValue(section + "]" + key, out string value) ? value : "";
        }
    }
}
