/*
 * Integration test that loads a bootloader and an application onto a device through
 * CLib.Inst.ProgramHciVendorBins. Setup matches the MP program test: settings are read, logging
 * and the device list are prepared, names are registered with AtmMeasure, and the chip ROM version
 * is read, a failure there aborting the test. The two images are then passed together with the
 * baud rate and the tx, rx, cts and rts values from the settings.
 */
using System.Collections.Generic;
using Xunit;
using Belrelin.Common;
using Belrelin.Lib;
using Belrelin.Test;

namespace Belrelin.DevIntTest
{
    public class CLibProgramHciVendorBins_UT
    {
        private const string CONFIG_PATH = "CLibProgramHciVendorBins";

        [Fact]
        public void run_ProgramHciVendorBins_fast_load()
        {
            TestConfig test_cfg = new TestConfig(CONFIG_PATH);
            ushort dev_id = test_cfg.get_ushort("dev_id");
            // Each image's address from the settings is used both as its bin_addr and as its
            // region_start below.
            uint bootloader_addr = test_cfg.get_uint("bootloader_addr");
            string bootloader_file = test_cfg.get_string("bootloader_file");
            uint app_addr = test_cfg.get_uint("app_addr");
            string app_file = test_cfg.get_string("app_file");
            uint baudrate = test_cfg.get_uint("baudrate");
            byte tx = test_cfg.get_byte("tx");
            byte rx = test_cfg.get_byte("rx");
            byte cts = test_cfg.get_byte("cts");
            byte rts = test_cfg.get_byte("rts");

            LogManagerHelper.init(new ushort[] { dev_id });

            AtmMeasure.refresh_device_list();
            byte chans = 0;
            AtmMeasure.PrisaRenBoardComPort(dev_id, ref chans);

            AtmMeasure.atm_add_exclude_proc("get_chip_info", 10 * 1000);
            // mp_hci_vendor_bins takes the place of the name registered in the MP test, with the
            // same value of 300 * 1000.
            AtmMeasure.atm_add_exclude_proc("mp_hci_vendor_bins", 300 * 1000);

            ROM_VERSION rom_ver;
            bool overlay_enabled;
            if (!AtmMeasure.AtmChipRomVersion(dev_id, out rom_ver, out overlay_enabled, true, false)) {
                MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new Xunit.Sdk.XunitException("Get chip info failed");
            }

            // The list holds OpenocdInfo while ProgramInfo objects are added to it, so ProgramInfo
            // must be assignable to OpenocdInfo for this to compile.
            List<OpenocdInfo> progs = new List<OpenocdInfo>();
            // The bootloader is added first and the app second, so the call receives them in that
            // order; both set region_size and storage_base_address to 0 and use the write type
            // "Rram".
            progs.Add(new ProgramInfo()
            {
                bin_addr = bootloader_addr,
                bin_file = bootloader_file,
                bin_name = "BOOTLOADER",
                region_start = bootloader_addr,
                region_size = 0,
                storage_base_address = 0,
                write_type = "Rram"
            });
            progs.Add(new ProgramInfo()
            {
                bin_addr = app_addr,
                bin_file = app_file,
                bin_name = "APP",
                region_start = app_addr,
                region_size = 0,
                storage_base_address = 0,
                write_type = "Rram"
            });
            // Besides the list, the call receives the baud rate and the four byte values read from
            // the settings; a false result fails the test.
            var ret = CLib.Inst.ProgramHciVendorBins(dev_id, progs, true, true, baudrate, tx, rx, cts, rts);
            Assert.True(ret);
        }
    }
}
