/*
 * Converts key=value text into a dictionary with hex values rewritten as decimal strings, and
 * defines a generic holder pairing a result with a message.
 */
using System;
using System.Collections.Generic;

using Belrelin.Lib;

namespace Belrelin.MPTool
{
    public class PartitionMapParser
    {

        public static Dictionary<string, string> to_dict(string input)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            string[] lines = input.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string[] parts = line.Split(new[] { '=' });
                // Lines without exactly one '=' are skipped.
                if (parts.Length == 2)
                {
                    string key = parts[0];
                    string value = parts[1];
                    value = value.Trim();
                    if (value.StartsWith("0x"))
                    {
                        // For example, "0x1000" becomes "4096"; a value that is not valid hex
                        // throws.
                        value = Convert.ToUInt32(value, 16).ToString();
                    }
                    // A repeated key keeps its last value.
                    result[key] = value;
                }
            }
            return result;
        }
        
    }

    public class ReturnVar<T>
    {
        public T ret;
        public string msg;
    }

}
