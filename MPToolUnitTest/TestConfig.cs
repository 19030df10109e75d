using Microsoft.Extensions.Configuration;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;

namespace MPToolUnitTest
{
    public class TestConfig
    {
        private IConfiguration config; 
#if !DEVELOP_IN_LINUX
        private const string TEST_CONFIG_DIR = "TestConfigFiles";
#else
        private const string TEST_CONFIG_DIR = "TestConfigFiles_Docker";
#endif
        public TestConfig(string path)
        {
            path = Path.Combine(TEST_CONFIG_DIR, path + ".json");
            if (!File.Exists(path)) {
                throw new FileNotFoundException($"Can't find config file \"{path}\"");
            }
            var builder = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .AddJsonFile(path, false, true);
            this.config =  builder.Build();
        }
        public uint get_uint(string key)
        {
            string value = this.config[key];
            uint result;
            if (value.StartsWith("0x")) {
                if (!uint.TryParse(value.Substring(2), NumberStyles.HexNumber, null, out result)) {
                    return 0;
                }
            }
            else {
                if (!uint.TryParse(value, out result)) {
                    return 0;
                }
            }
            return result;
        }
        public ushort get_ushort(string key)
        {
            string value = this.config[key];
            ushort result;
            if (value.StartsWith("0x")) {
                if (!ushort.TryParse(value.Substring(2), NumberStyles.HexNumber, null, out result)) {
                    return 0;
                }
            }
            else {
                if (!ushort.TryParse(value, out result)) {
                    return 0;
                }
            }
            return result;
        }
        public string get_string(string key){
            return this.config[key];
        }
    }
}
