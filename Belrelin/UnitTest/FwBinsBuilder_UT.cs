/*
 * Checks which firmware bins FwBinsBuilder.build copies from a hand-built ProgramDeviceContext
 * into the OpenocdInfo list, and which flags it sets on FwBinsBuilderOutput. The cases are a
 * bare-metal .atm, a Zephyr .atm, an mpbin (no AtmFile), extra bins queued in bins_pending_burn,
 * and a user-bin settings file that does not exist. Every test builds a fresh context, an empty
 * infos list and a fresh builder, then calls build once. The constructor registers a faked CLib in
 * DIMgr before any of this runs.
 */
using System;
using System.Collections.Generic;
using Belrelin;
using Belrelin.DI;
using Belrelin.GUI;
using Belrelin.Lib;
using FakeItEasy;
using Xunit;

namespace Belrelin.UnitTest
{
    public class FwBinsBuilder_UT
    {
        /// <summary>
        /// Holds the faked CLib; it is read only when it is registered in the constructor.
        /// </summary>
        private CLib _clib;

        /// <summary>
        /// xUnit creates a new class instance for each test method, so every test starts with a
        /// newly registered FakeItEasy fake, which answers any call with default values.
        /// </summary>
        public FwBinsBuilder_UT()
        {
            _clib = A.Fake<CLib>();
            DIMgr.register_service_by_instance<CLib>(_clib);
        }

        [Fact]
        public void build_atm_bare_metal_excludes_nvds_slot_adds_fw_bins()
        {
            // Arrange: The BMA file typically contains BOOTLOADER, APP and an NVDS region.
            var rawBins = new List<ProgramInfo>
            {
                new ProgramInfo { bin_name = "BOOTLOADER", write_type = "Rram", bin_file = "boot.bin", bin_addr = 0x10000 },
                new ProgramInfo { bin_name = "APP", write_type = "Rram", bin_file = "app.bin", bin_addr = 0x15000 },
                new ProgramInfo { bin_name = "NVDS", write_type = "Rram", bin_file = "nvds.bin", bin_addr = 0x8E000 } // detected NVDS
            };

            // The NVDS entry is also passed as the bare metal NVDS slot.
            var nvdsSlot = rawBins.Find(x => x.bin_name == "NVDS");

            // bare_metal_nvds_slot is the same ProgramInfo instance as the NVDS entry in raw_bins;
            // the test expects that entry to be left out of the output.
            var context = new ProgramDeviceContext
            {
                fw_file_path = "test.atm",
                raw_bins = rawBins,
                bare_metal_nvds_slot = nvdsSlot,
                dev_data_type = VolatileDeviceDataType.BareMetal_NVDS,
                atm_file_info = new AtmFile { is_zephyr = false }, // Bare metal !!
                bins_pending_burn = new List<ProgramInfo>(),
                user_bin_from = UserBinFileFrom.Atm
            };

            // infos starts empty, so after build its Count equals exactly the number of entries
            // build added.
            var infos = new List<OpenocdInfo>();
            var outputInfo = new FwBinsBuilderOutput();
            var builder = new FwBinsBuilder();

            // Act
            var error = builder.build(context, infos, output: outputInfo);

            // Assert
            Assert.True(error.is_pass);
            // With a non-null atm_file_info, the test expects the output to report an .atm source
            // (is_atm true, is_mpbin false) and to show that firmware was added.
            Assert.True(outputInfo.is_fw_added);
            Assert.True(outputInfo.is_atm);
            Assert.False(outputInfo.is_mpbin);
            // Expected to have items: BOOTLOADER and APP, without NVDS.
            Assert.Equal(2, infos.Count); 
            // infos holds OpenocdInfo, so the pattern match narrows to ProgramInfo before
            // comparing bin_name; the three raw bins minus the NVDS slot leave the two counted
            // above.
            Assert.DoesNotContain(infos, x => x is ProgramInfo pi && pi.bin_name == "NVDS");
        }

        [Fact]
        public void build_atm_zephyr_excludes_factory_data_slot()
        {
            // Arrange: The Zephyr .atm package typically contains APP and FACTORY_DATA.
            var rawBins = new List<ProgramInfo>
            {
                new ProgramInfo { bin_name = "APP", write_type = "Rram", bin_file = "app.bin", bin_addr = 0x15000 },
                new ProgramInfo { bin_name = "FACTORY_DATA", write_type = "Rram", bin_file = "fd.bin", bin_addr = 0x80000 } // detected FACTORY_DATA
            };

            // The FACTORY_DATA entry is also passed as the Zephyr factory data slot.
            var factorySlot = rawBins.Find(x => x.bin_name == "FACTORY_DATA");

            // This mirrors the bare-metal case, but the excluded entry comes from
            // zephyr_factory_data_slot and is_zephyr is true; no bare-metal NVDS slot is set.
            var context = new ProgramDeviceContext
            {
                fw_file_path = "zephyr.atm",
                raw_bins = rawBins,
                zephyr_factory_data_slot = factorySlot,
                dev_data_type = VolatileDeviceDataType.Zephyr_NVS,
                atm_file_info = new AtmFile { is_zephyr = true }, // Zephyr !!
                bins_pending_burn = new List<ProgramInfo>(),
                user_bin_from = UserBinFileFrom.Atm
            };

            var infos = new List<OpenocdInfo>();
            var outputInfo = new FwBinsBuilderOutput();
            var builder = new FwBinsBuilder();

            // Act
            var error = builder.build(context, infos, output: outputInfo);

            // Assert
            Assert.True(error.is_pass);
            // Expected to have items: APP, without FACTORY_DATA.
            Assert.Single(infos);
            // Two raw bins minus the FACTORY_DATA slot leaves one, which is why Assert.Single is
            // used above.
            Assert.DoesNotContain(infos, x => x is ProgramInfo pi && pi.bin_name == "FACTORY_DATA");
        }

        [Fact]
        public void build_mpbin_sets_is_mpbin_flag_and_excludes_nvds_slot()
        {
            // Arrange: mpbin has no AtmFile (atm_file_info == null) → is_mpbin = true, is_atm = false.
            // Raw bins: BOOTLOADER, APP, NVDS.
            var rawBins = new List<ProgramInfo>
            {
                new ProgramInfo { bin_name = "BOOTLOADER", write_type = "Rram", bin_addr = 0x10000 },
                new ProgramInfo { bin_name = "APP", write_type = "Rram", bin_addr = 0x15000 },
                new ProgramInfo { bin_name = "NVDS", write_type = "Rram", bin_addr = 0x8E000 }
            };
            // These raw bins have no bin_file, yet the test still expects build to pass.
            var nvdsSlot = rawBins.Find(x => x.bin_name == "NVDS");

            // Leaving atm_file_info at null is what the assertions below tie to the mpbin flags;
            // user_bin_from stays Atm even though the path ends in .mpbin.
            var context = new ProgramDeviceContext
            {
                fw_file_path = "test.mpbin",
                raw_bins = rawBins,
                bare_metal_nvds_slot = nvdsSlot,
                dev_data_type = VolatileDeviceDataType.BareMetal_NVDS,
                // atm_file_info intentionally NOT set — null means is_mpbin = true
                bins_pending_burn = new List<ProgramInfo>(),
                user_bin_from = UserBinFileFrom.Atm
            };

            var infos = new List<OpenocdInfo>();
            var outputInfo = new FwBinsBuilderOutput();
            var builder = new FwBinsBuilder();

            // Act
            var error = builder.build(context, infos, output: outputInfo);

            // Assert
            Assert.True(error.is_pass);
            // The flags flip relative to the .atm test: is_mpbin true, is_atm false.
            Assert.True(outputInfo.is_mpbin);
            Assert.False(outputInfo.is_atm);
            // Three raw bins minus the NVDS slot gives 2 entries, as in the bare-metal .atm case.
            Assert.Equal(2, infos.Count);
            Assert.DoesNotContain(infos, x => x is ProgramInfo pi && pi.bin_name == "NVDS");
        }

        [Fact]
        public void build_appends_bins_pending_burn_to_infos()
        {
            // Arrange: context has a non-empty bins_pending_burn list.
            var rawBins = new List<ProgramInfo>
            {
                new ProgramInfo { bin_name = "APP", write_type = "Rram" }
            };
            // extraBin goes only into bins_pending_burn, not raw_bins, so finding it in infos
            // shows the pending list is appended.
            var extraBin = new ProgramInfo { bin_name = "EXTRA", write_type = "Rram" };

            // No NVDS slot is set here, so nothing is excluded: 1 raw bin + 1 pending bin = 2
            // entries expected.
            var context = new ProgramDeviceContext
            {
                fw_file_path = "test.atm",
                raw_bins = rawBins,
                dev_data_type = VolatileDeviceDataType.BareMetal_NVDS,
                atm_file_info = new AtmFile { is_zephyr = false },
                bins_pending_burn = new List<ProgramInfo> { extraBin },
                user_bin_from = UserBinFileFrom.Atm
            };

            var infos = new List<OpenocdInfo>();
            var outputInfo = new FwBinsBuilderOutput();
            var builder = new FwBinsBuilder();

            // Act
            builder.build(context, infos, output: outputInfo);

            // Assert: both FW bins and the extra burn bin appear in the final list.
            Assert.Equal(2, infos.Count);
            // The error value is not checked in this test; only the contents of infos are.
            Assert.Contains(infos, x => x is ProgramInfo pi && pi.bin_name == "EXTRA");
        }

        [Fact]
        public void build_user_bin_not_exist_returns_user_bin_not_exist_error()
        {
            // Arrange: user_bin_from = UserBinSettingFile with a non-existent file path.
            var context = new ProgramDeviceContext
            {
                fw_file_path = "test.atm",
                raw_bins = new List<ProgramInfo>(),
                dev_data_type = VolatileDeviceDataType.BareMetal_NVDS,
                atm_file_info = new AtmFile { is_zephyr = false },
                bins_pending_burn = new List<ProgramInfo>(),
                user_bin_from = UserBinFileFrom.UserBinSettingFile,
                user_bin_file_path = @"C:\nonexistent_userbin_12345.xml"
            };

            // raw_bins is empty, so the only thing that can fail is the user-bin file lookup,
            // which is requested through UserBinSettingFile and a path that is not expected to
            // exist.
            var infos = new List<OpenocdInfo>();
            var outputInfo = new FwBinsBuilderOutput();
            var builder = new FwBinsBuilder();

            // Act
            var error = builder.build(context, infos, output: outputInfo);

            // Assert
            Assert.True(error.is_fail);
            // The test fixes the failure to error_code 2; a change to that code breaks this test.
            Assert.Equal(2, error.error_code);
        }
    }
}
