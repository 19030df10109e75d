/*
 * Integration test that writes one binary to a device through CLib.Inst.MpProgramBins. It reads
 * device id, file path, addresses, region and write type from the settings, prepares logging and
 * the device list, and reads the chip ROM version. Only after that succeeds does it build a single
 * ProgramInfo and program it, and a false result fails the test.
 */
using System;
using System.Collections.Generic;
using Xunit;
using Belrelin.Common;
using Belrelin.Lib;
using Belrelin.Test;

namespace Belrelin.DevIntTest
{
    public class CLibMpProgramBins_UT
    {
        private const string CONFIG_PATH = "CLibMpProgramBins";

        [Fact]
        public void run_MpProgramBins_fast_load()
        {
            TestConfig test_cfg = new TestConfig(CONFIG_PATH);
            ushort dev_id = test_cfg.get_ushort("dev_id");
            string test_file = test_cfg.get_string("test_file");
            UInt32 base_address = test_cfg.get_uint("base_address");
            UInt32 bin_address = test_cfg.get_uint("bin_address");
            UInt32 region_start = test_cfg.get_uint("region_start");
            UInt32 region_size = test_cfg.get_uint("region_size");
            string write_type = test_cfg.get_string("write_type");

            // Logging is set up for this one device id before the device calls below, which log
            // through MPLoggerService.LOG(dev_id).
            LogManagerHelper.init(new ushort[] { dev_id });

            // The device list is refreshed before PrisaRenBoardComPort is called for dev_id; chans
            // is passed by ref and its value afterward is not used.
            AtmMeasure.refresh_device_list();
            byte chans = 0;
            AtmMeasure.PrisaRenBoardComPort(dev_id, ref chans);

            // Both names are registered before any device call, the value for mp_load_bins being
            // thirty times that for get_chip_info.
            AtmMeasure.atm_add_exclude_proc("get_chip_info", 10 * 1000);
            AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300 * 1000);

            ROM_VERSION rom_ver;
            bool overlay_enabled;
            // A failed ROM version read stops the test with an explicit xUnit failure before any
            // programming; rom_ver and overlay_enabled are not used afterward.
            if (!AtmMeasure.AtmChipRomVersion(dev_id, out rom_ver, out overlay_enabled, true, false)) {
                MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new Xunit.Sdk.XunitException("Get chip info failed");
            }

            List<ProgramInfo> progs = new List<ProgramInfo>();
            // Only one entry, named TEST; every address and the write type come from the settings,
            // so the test programs whatever layout the config describes.
            progs.Add(new ProgramInfo()
            {
                bin_addr = bin_address,
                bin_file = test_file,
                bin_name = "TEST",
                region_start = region_start,
                region_size = region_size,
                storage_base_address = base_address,
                write_type = write_type
            });
            // The flags and the empty string are fixed values; only the boolean result is checked.
            var ret = CLib.Inst.MpProgramBins(dev_id, progs, true, true, true, "", true, false);
            Assert.True(ret);
        }
    }
}
