/*
 * Reads an INI-style description file and takes its [files] section. Its entries become absolute
 * paths for the bootloader and app files plus three start addresses. Relative paths are resolved
 * against the description file's own directory, and addresses may be decimal or 0x-prefixed hex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Belrelin.Lib
{
    public class MpBinFileParser
    {
        /// <summary>
        /// Stays false when the file is missing or has no [files] section; the paths are then null
        /// and the addresses 0. Missing keys inside that section do not make it false.
        /// </summary>
        public bool is_valid { get; private set; }

        public string bootloader_file { get; private set; }
        public uint bootloader_start { get; private set; }

        public string app_file { get; private set; }
        public uint app_start { get; private set; }

        public uint nvds_start { get; private set; }

        public MpBinFileParser(string mpbin_path)
        {
            is_valid = false;

            if (!File.Exists(mpbin_path))
            {
                return;
            }

            string mpbin_dir = Path.GetDirectoryName(mpbin_path);

            // Parse INI file manually
            var sections = parse_ini(mpbin_path);

            // parse_ini lowercases section names, so [Files] or [FILES] also match.
            if (!sections.ContainsKey("files"))
            {
                return;
            }

            var section = sections["files"];

            // A missing key yields "", which resolve_path keeps as "" and parse_uint32 turns into
            // 0.
            bootloader_file = resolve_path(mpbin_dir, get_value(section, "bootloader"));
            bootloader_start = parse_uint32(get_value(section, "bootloader_start"));

            app_file = resolve_path(mpbin_dir, get_value(section, "app"));
            app_start = parse_uint32(get_value(section, "app_start"));

            // The default applies only when the key is absent, giving 0x8e800 = 583680. A key that
            // is present with an empty value gives 0.
            nvds_start = parse_uint32(get_value(section, "nvds_start", "0x8e800"));

            is_valid = true;
        }

        // ---------------- Helper Methods ----------------

        private string get_value(Dictionary<string, string> section, string key, string default_val = "")
        {
            return section.ContainsKey(key) ? section[key] : default_val;
        }

        private string resolve_path(string dir, string relative)
        {
            if (string.IsNullOrEmpty(relative))
            {
                return "";
            }

            return Path.GetFullPath(Path.Combine(dir, relative));
        }

        /// <summary>
        /// "0x1000" and "4096" both give 4096. Any other text that is not a valid number throws,
        /// and the exception leaves the constructor.
        /// </summary>
        private uint parse_uint32(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }

            if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ToUInt32(value.Substring(2), 16);
            }
            return uint.Parse(value);
        }

        /// <summary>
        /// Lines before the first section header are ignored. Keys are trimmed and lowercased while
        /// values are trimmed but keep their case. Each line splits at its first '=', so values may
        /// contain '='. A repeated key keeps its last value, and a repeated section header starts
        /// that section over with an empty dictionary.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> parse_ini(string path)
        {
            var result = new Dictionary<string, Dictionary<string, string>>();
            string currentSection = "";

            foreach (var line in File.ReadAllLines(path))
            {
                string trimmed = line.Trim();

                if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                {
                    currentSection = trimmed.Substring(1, trimmed.Length - 2).ToLower();
                    result[currentSection] = new Dictionary<string, string>();
                }
                else if (!string.IsNullOrEmpty(currentSection) && trimmed.Contains("="))
                {
                    int idx = trimmed.IndexOf('=');
                    string key = trimmed.Substring(0, idx).Trim().ToLower();
                    string val = trimmed.Substring(idx + 1).Trim();
                    result[currentSection][key] = val;
                }
            }
            return result;
        }

    }
}
