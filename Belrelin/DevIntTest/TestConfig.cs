/*
 * Loads a suite's JSON settings from TestConfigFiles under the current directory and reads typed
 * values from them. The numeric getters accept decimal or lowercase 0x hex and return 0 for
 * anything they cannot parse. A static helper deserializes a whole JSON file with Newtonsoft. The
 * static constructor runs once, before the first use of TestConfig.
 */
using Belrelin.GUI;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.IO;

namespace Belrelin.DevIntTest
{
    public class TestConfig
    {
        /// <summary>
        /// Built once in the constructor and read by every getter.
        /// </summary>
        IConfiguration config;
        const string TEST_CONFIG_DIR = "TestConfigFiles";

        /// <summary>
        /// Each run gives the board stand-in (stubs/board) a fresh state folder before any board call.
        /// </summary>
        static TestConfig()
        {
            // Only the variable is set here; the directory is not created. Path.GetRandomFileName
            // gives a new name each time the process starts.
            Environment.SetEnvironmentVariable("MPTOOL_BOARD_DIR", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            // The services the program registers at start (CLib among them), whichever test runs first.
            Belrelin.DI.SetupDependencyInjection.setup();
        }

        public TestConfig(string path)
        {
            string BaseDirectory = Directory.GetCurrentDirectory();
            // A missing file fails here with the full path in the message.
            path = Path.Combine(BaseDirectory, TEST_CONFIG_DIR, path + ".json");
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Can't find config file \"" + path + "\"");
            }
            var builder = new ConfigurationBuilder()
                                .SetBasePath(Directory.GetCurrentDirectory())
                                .AddJsonFile(path, false, true);
            config = builder.Build();
        }

        /// <summary>
        /// Does not check that the file exists, so a missing file throws from File.ReadAllText. The
        /// content is mapped onto T by Newtonsoft's default rules.
        /// </summary>
        public static T LoadJsonConfig<T>(string json_file_name)
        {
            string BaseDirectory = Directory.GetCurrentDirectory();
            var path = Path.Combine(BaseDirectory, TEST_CONFIG_DIR, json_file_name + ".json");
            var json = File.ReadAllText(path);
            return JsonConvert.DeserializeObject<T>(json);
        }

        public uint get_uint(string key)
        {
            var value = config[key];
            // config[key] is null for an absent key, so this line throws before any parsing.
            // "0x1F" gives 31, while "0X1F" skips this branch, fails the decimal parse and gives
            // 0.
            if (value.StartsWith("0x"))
            {
                if (!uint.TryParse(value.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out uint ret))
                {
                    return 0;
                }
                return ret;
            }
            if (!uint.TryParse(value, out uint ret_d))
            {
                return 0;
            }
            return ret_d;
        }

        public ushort get_ushort(string key)
        {
            var value = config[key];
            // Values above 65535, such as "0x10000" or "70000", fail TryParse and give 0, just
            // like malformed text.
            if (value.StartsWith("0x"))
            {
                if (!ushort.TryParse(value.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out ushort ret))
                {
                    return 0;
                }
                return ret;
            }
            if (!ushort.TryParse(value, out ushort ret_d))
            {
                return 0;
            }
            return ret_d;
        }

        public byte get_byte(string key)
        {
            var value = config[key];
            // "0xFF" gives 255, while "0x100" and "256" both give 0.
            if (value.StartsWith("0x"))
            {
                if (!byte.TryParse(value.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out byte ret))
                {
                    return 0;
                }
                return ret;
            }
            if (!byte.TryParse(value, out byte ret_d))
            {
                return 0;
            }
            return ret_d;
        }

        public string get_string(string key)
        {
            // Returns null for an absent key and does no parsing or trimming.
            return config[key];
        }
    }
}
