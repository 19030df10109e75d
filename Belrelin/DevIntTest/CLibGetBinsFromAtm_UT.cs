/*
 * Checks that CLib.Inst.GetBinsFromAtm turns the strings test_atm33 and test_atm2 from the JSON
 * settings into the expected lists of ProgramInfo entries. Both tests load the same settings
 * through TestConfig.LoadJsonConfig and pass the input string to the parser. Each then requires a
 * true result and an equal count, and compares every returned entry with the expected entry at the
 * same index. Expected numbers are stored as strings and parsed to uint only when a comparison
 * reads them, so a value that won't parse fails the test with an exception rather than a mismatch.
 */
using System;
using System.Collections.Generic;
using Xunit;
using Belrelin.Test;
using Belrelin.Common;
using Belrelin.Lib;

namespace Belrelin.DevIntTest
{
    public class CLibGetBinsFromAtm_UT
    {
        /// <summary>
        /// Both tests load from this one name, so a single settings file holds the inputs and
        /// expected results for both cases.
        /// </summary>
        private const string CONFIG_PATH = "CLibGetBinsFromAtm";

        /// <summary>
        /// Each input string is paired with a list of the entries GetBinsFromAtm should return for
        /// it, in the same order.
        /// </summary>
        public class SettingFile
        {
            public string test_atm33;
            public List<Atm33Content> test_atm33_contents;

            public string test_atm2;
            public List<Atm2Content> test_atm2_contents;

            /// <summary>
            /// Expected entry for test_atm33; only bin_addr and storage_base_address are compared
            /// as numbers, and region fields are not checked in this case.
            /// </summary>
            public class Atm33Content
            {
                public string bin_name;
                public string write_type;
                public string storage_base_address;
                public string bin_addr;

                /// <summary>
                /// Each read parses the string again; if DataConverter.StrToUInt32 reports failure
                /// the getter throws, and the message names the field that failed.
                /// </summary>
                public uint uint_storage_base_address { get { uint v; if (!DataConverter.StrToUInt32(storage_base_address, out v, false)) { throw new Exception("storage_base_address can't convert to uint"); } return v; } }
                public uint uint_bin_addr { get { uint v; if (!DataConverter.StrToUInt32(bin_addr, out v, false)) { throw new Exception("bin_addr can't convert to uint"); } return v; } }
            }
            /// <summary>
            /// Expected entry for test_atm2, which checks region_start and region_size in place of
            /// bin_addr.
            /// </summary>
            public class Atm2Content
            {
                public string bin_name;
                public string write_type;
                public string region_start;
                public string region_size;
                public string storage_base_address;

                public uint uint_region_start { get { uint v; if (!DataConverter.StrToUInt32(region_start, out v, false)) { throw new Exception("region_start can't convert to uint"); } return v; } }
                public uint uint_region_size { get { uint v; if (!DataConverter.StrToUInt32(region_size, out v, false)) { throw new Exception("region_size can't convert to uint"); } return v; } }
                public uint uint_storage_base_address { get { uint v; if (!DataConverter.StrToUInt32(storage_base_address, out v, false)) { throw new Exception("storage_base_address can't convert to uint"); } return v; } }
            }
        }

        [Fact]
        public void run_GetBinsFromAtm_atm33()
        {
            SettingFile test_cfg = TestConfig.LoadJsonConfig<SettingFile>(CONFIG_PATH);
            string atm = test_cfg.test_atm33;
            List<SettingFile.Atm33Content> atm33_contents = test_cfg.test_atm33_contents;
            List<ProgramInfo> bins;
            var ret = CLib.Inst.GetBinsFromAtm(out bins, atm);
            Assert.True(ret);
            // Checking the count first means the loop below, bounded by bins.Count, can index the
            // expected list without running past its end.
            Assert.Equal(atm33_contents.Count, bins.Count);
            for(var i = 0; i < bins.Count; i++)
            {
                AssertInLoop.Equal(i, atm33_contents[i].bin_name, bins[i].bin_name);
                AssertInLoop.Equal(i, atm33_contents[i].write_type, bins[i].write_type);
                // Compares numbers, not text, so the expected string only has to parse to the same
                // value as bin_addr.
                AssertInLoop.Equal(i, atm33_contents[i].uint_bin_addr, bins[i].bin_addr);
                AssertInLoop.Equal(i, atm33_contents[i].uint_storage_base_address, bins[i].storage_base_address);
            }
        }

        [Fact]
        public void run_GetBinsFromAtm_atm2()
        {
            SettingFile test_cfg = TestConfig.LoadJsonConfig<SettingFile>(CONFIG_PATH);
            string atm = test_cfg.test_atm2;
            List<SettingFile.Atm2Content> contents = test_cfg.test_atm2_contents;
            List<ProgramInfo> bins;
            var ret = CLib.Inst.GetBinsFromAtm(out bins, atm);
            Assert.True(ret);
            Assert.Equal(contents.Count, bins.Count);
            for (var i = 0; i < bins.Count; i++)
            {
                AssertInLoop.Equal(i, contents[i].bin_name, bins[i].bin_name);
                AssertInLoop.Equal(i, contents[i].write_type, bins[i].write_type);
                // Region start and size are checked only in this case, against region_start and
                // region_size of each returned ProgramInfo.
                AssertInLoop.Equal(i, contents[i].uint_region_start, bins[i].region_start);
                AssertInLoop.Equal(i, contents[i].uint_region_size, bins[i].region_size);
                AssertInLoop.Equal(i, contents[i].uint_storage_base_address, bins[i].storage_base_address);
            }
        }
    }
}
