using System.Collections.Generic;
using Belrelin.Lib;
using Xunit;

namespace MPToolUnitTest
{
    /// <summary>
    /// Unit test of Belrelin MP Tool Component Lib
    /// Data prepare
    /// 1. ATM33(config is in atm33.ini) and ATM2(config is in atm2.ini) atm file in config.json(CLibGetBinsFromAtm)
    /// 2. The order of address in ATM33 file config.json is bad
    /// 3. config.json
    ///     "test_atm33": "%base_path%/atm33CErr/0.1.0/hostlink/atm210-v0.1.0-21iel-all-patched.atm",
    ///     "test_atm2": "%base_path%/atm2CErrfast/0.1.0/hostlink/atm210-v0.1.0-21iel-all-patched.atm"
    /// </summary>
    public class CLibGetBinsFromAtm_UT
    {
        //A fix config name to get data from config for ut
        private const string CONFIG_PATH = "CLibGetBinsFromAtm";

        /// <summary>
        /// Requirements : 
        /// [R-AF] ATM33/34-compliant format support
        /// Description: 
        /// Check load atm33 file via Belrelin MP Tool Component Lib
        /// </summary>
        [Fact]
        public void run_GetBinsFromAtm_atm33()
        {
            // Settings come from the "CLibGetBinsFromAtm" section of the test config; "test_atm33"
            // must name an ATM33 file present on disk.
            TestConfig cfg = new TestConfig(CONFIG_PATH);
            string atm_in = cfg.get_string("test_atm33");
            bool ret = CLibImp.Inst.GetBinsFromAtm(out List<ProgramInfo> binInfos, atm_in);
            Assert.True(ret);
            // The list keeps the order in which images appear in the file, not address order: APP
            // at 0x15000 comes before BOOTLOADER at 0x10000.
            Assert.Equal(3, binInfos.Count);
            Assert.Equal((uint)0x15000, binInfos[0].bin_addr);
            Assert.Equal("APP", binInfos[0].bin_name);
            Assert.Equal("Rram", binInfos[0].write_type);
            // For Rram images the storage base is zero, so bin_addr alone gives the write
            // location.
            Assert.Equal((uint)0x00000000, binInfos[0].storage_base_address);

            Assert.Equal((uint)0x10000, binInfos[1].bin_addr);
            Assert.Equal("BOOTLOADER", binInfos[1].bin_name);
            Assert.Equal("Rram", binInfos[1].write_type);
            Assert.Equal((uint)0x00000000, binInfos[1].storage_base_address);

            // NVDS sits at 0x8E800, above both APP and BOOTLOADER, yet it is still listed last.
            Assert.Equal((uint)0x08E800, binInfos[2].bin_addr);
            Assert.Equal("NVDS", binInfos[2].bin_name);
            Assert.Equal("Rram", binInfos[2].write_type);
            Assert.Equal((uint)0x00000000, binInfos[2].storage_base_address);
        }

        /// <summary>
        /// Description: 
        /// Check load atm2 file via Belrelin MP Tool Component Lib
        /// </summary>
        [Fact]
        public void run_GetBinsFromAtm_atm2()
        {
            TestConfig cfg = new TestConfig(CONFIG_PATH);
            string atm_in = cfg.get_string("test_atm2");
            // The ATM2 file is read through the same call; only the format decides whether Flash
            // regions or Rram addresses come back.
            bool ret = CLibImp.Inst.GetBinsFromAtm(out List<ProgramInfo> binInfos, atm_in);
            Assert.True(ret);
            Assert.Equal(2, binInfos.Count);

            Assert.Equal("APP", binInfos[0].bin_name);
            Assert.Equal("Flash", binInfos[0].write_type);
            // Flash images are described by a region (start and size) plus a storage base, and
            // bin_addr is not checked here.
            Assert.Equal((uint)0x00000000, binInfos[0].region_start);
            Assert.Equal((uint)0x00078000, binInfos[0].region_size);
            // Both regions share the base 0x10000000, so APP spans offsets 0x0 to 0x78000 from it.
            Assert.Equal((uint)0x10000000, binInfos[0].storage_base_address);

            Assert.Equal("NVDS", binInfos[1].bin_name);
            Assert.Equal("Flash", binInfos[1].write_type);
            // NVDS starts exactly where APP ends (0x0 + 0x78000), and with size 0x8000 the pair
            // fills 0x80000 bytes with no gap.
            Assert.Equal((uint)0x00078000, binInfos[1].region_start);
            Assert.Equal((uint)0x00008000, binInfos[1].region_size);
            Assert.Equal((uint)0x10000000, binInfos[1].storage_base_address);
        }
    }
}
