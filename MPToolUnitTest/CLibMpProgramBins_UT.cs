using System.Collections.Generic;
using Belrelin.Common;
using Belrelin.Lib;
using Belrelin.MPTool;
using Xunit;
using Xunit.Sdk;

namespace MPToolUnitTest
{
    /// <summary>
    /// Unit test of Belrelin MP Tool Component Lib
    /// Data prepare
    /// 1. The updated hostlink enough for test
    /// 2. config.json
    /// after running Preconditions_For_UT.py
    ///    "dev_id": 12321,
    ///    "test_file": "%base_path%/hostlink-v1.6.6.3/scripts/images/stack_vos_mtb2_mpublink_dtm_sub_img.bin"
    /// </summary>
    public class CLibMpProgramBins_UT
    {
        //A fix config name to get data from config for ut
        private const string CONFIG_PATH = "CLibMpProgramBins";

        /// <summary>
        /// Description: 
        /// Check load fast via Belrelin MP Tool Component Lib
        /// </summary>
        [Fact]
        public void run_MpProgramBins_fast_load()
        {
            // This test needs a connected board whose id matches "dev_id", and it writes the image
            // to that board.
            TestConfig cfg = new TestConfig(CONFIG_PATH);
            ushort dev_Id = cfg.get_ushort("dev_id");
            string test_file = cfg.get_string("test_file");

            uint base_address = cfg.get_uint("base_address");
            uint bin_address = cfg.get_uint("bin_address");
            uint region_start = cfg.get_uint("region_start");
            uint region_size = cfg.get_uint("region_size");
            string write_type = cfg.get_string("write_type");

            // Loggers and the native log callback are set up first so that messages from board
            // enumeration reach this device's log.
            LogManagerHelper.init(dev_Id);
            // init boards
            AtmMeasure.PrisaRenBoardEnum();
            byte dummy_com_port = 0;
            // The port is passed by ref and may be changed by the call; its value is not used
            // afterwards.
            AtmMeasure.PrisaRenBoardComPort(dev_Id, ref dummy_com_port);
            // The two timeouts are 10 s for chip info and 300 s for loading, since loading takes
            // much longer.
            AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            // the first check, if pass, then build the binaries list
            if (!AtmMeasure.AtmChipRomVersion(dev_Id, out Belrelin.Common.ROM_VERSION rom_version_actual, out bool chip_rram_patched, true, false))
            {
                // The chip version check must pass before anything is programmed; on failure it
                // logs under the device id and fails the test.
                MPLoggerService.LOG((int)dev_Id).Error("Get chip info failed.");
                throw new XunitException("Get chip info failed");
            }

            List<ProgramInfo> binInfos = new List<ProgramInfo>();
            // A single image is built entirely from config values, so bin_address, the region and
            // the base must all agree with write_type.
            binInfos.Add(new ProgramInfo()
            {
                bin_addr = bin_address,
                bin_file = test_file,
                bin_name = "TEST",
                region_start = region_start,
                region_size = region_size,
                storage_base_address = base_address,
                write_type = write_type
            });

            bool ret = CLibImp.Inst.MpProgramBins(dev_Id, binInfos, true, true, true, "");
            Assert.True(ret);
        }
    }
}
