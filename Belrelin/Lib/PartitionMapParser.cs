/*
 * Parses key=value lines into a dictionary and converts values starting with "0x" from hex to
 * decimal text.
 */
using System;
using System.Collections.Generic;

namespace Belrelin.Lib
{
    public class PartitionMapParser
    {
        /// <summary>
        /// Lines without exactly one '=' are skipped, and a repeated key keeps its last value. Keys
        /// are kept untrimmed while values are trimmed. Example: "app= 0x1000" gives key "app" and
        /// value "4096". An uppercase "0X" prefix is left as plain text.
        /// </summary>
        public static Dictionary<string, string> to_dict(string input)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();

            string[] lines = input.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // Split by '='
                string[] parts = line.Split('=');
                if (parts.Length == 2)
                {
                    string key = parts[0];
                    string value = parts[1];

                    value = value.Trim();
                    if (value.StartsWith("0x"))
                    {
                        value = Convert.ToUInt32(value, 16).ToString();
                    }

                    dict[key] = value;
                }
            }
            return dict;
        }
    }
}
