/*
 * Runs the firmware and NVDS programming path for the board picked by dev_id, in eight scenarios
 * built the same way. Each test registers the CLib service, reads the device id and image paths
 * from the shared test configuration, and sets up logging. It then enumerates boards, looks up the
 * com port and reads the chip ROM version. Next it fills an MPItemCollection, adds one MPItem and
 * calls running_programming_fw_nvds(0). The MPItem's Param array is untyped and carries, in order:
 * a report delegate, an image path, an XML path or empty string, an integer, and an
 * MPSettingCustomize. Results come back only through that delegate into a ReportCatcher, whose
 * progress and sts are asserted at the end.
 */
using Xunit;

namespace MPToolUnitTest
{
    public class TaskBurnFwNvds_UT
    {
        /// <summary>
        /// The single TestConfig source for every test: dev_id, test_atm_userbin, testbin_xml,
        /// zephyr_no_FACTORY_DATA and zephyr_has_FACTORY_DATA are all read from it.
        /// </summary>
        const string CONFIG_PATH = "TaskBurnFwNvds";

        /// <summary>
        /// Baseline case: user bin path, empty XML path and integer 0, with no factory data or
        /// flash NVDS tag options on the collection. Each of the other three user-bin tests changes
        /// only the XML path, the integer, or both, starting from this setup.
        /// </summary>
        [Fact]
        public void burn_atm_with_USERBIN()
        {
            // Registered inside every test rather than once for the class, because xUnit does not
            // fix the order of facts. Each test therefore stands up its own CLib service before
            // any MPTool call and still works when run alone.
            Belrelin.DI.ServiceMgr.register_service_by_instance<Belrelin.Lib.CLib>(Belrelin.Lib.CLibImp.Inst);

            TestConfig tc = new TestConfig(CONFIG_PATH);
            // The same dev_id goes to logging, the report item, board lookup, the ROM read and the
            // collection, so all of them refer to one device.
            ushort dev_id = tc.get_ushort("dev_id");
            string userbin = tc.get_string("test_atm_userbin");

            // Initialized for exactly the one device under test. It comes before the board calls
            // and the run, which all receive dev_id, and before any LOG(dev_id) call in this test.
            LogManagerHelper.init(new ushort[] { dev_id });

            // The run can reach rc only through the delegate wrapped around report_func in Param,
            // so the two assertions at the end see nothing except what is reported through it.
            ReportCatcher rc = new ReportCatcher();
            // Param is an object array, so its order and element types are the whole contract and
            // the compiler will not catch a swapped entry. Here it holds the delegate, the user
            // bin path, string.Empty for the XML path, the integer 0 boxed as int, and a default
            // MPSettingCustomize.
            var mpi = new Belrelin.MPTool.MPItem(dev_id, 0, Belrelin.MPTool.ExecuteSituation.RunNow)
            {
                Param = new object[]{new Belrelin.MPTool.TaskItemReport(rc.report_func), userbin, string.Empty, 0, new Belrelin.MPTool.MPSettingCustomize()},
            };
            // Boards must be enumerated first. The com port lookup and PrisaRenBoardCheckType below
            // both depend on this scan.
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardEnum();
            // Starts at 0 and is updated by reference. Whatever value is left here is the one
            // copied into the collection's com_port.
            byte com_port = 0;
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            // Both registrations are repeated in every test with the same names and numbers, and
            // they come before the ROM read and the programming run.
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            // A false result throws before RomVersion is assigned, so the run never starts with an
            // unfilled rom_version. The error is logged for dev_id first, so it shows in the
            // device log as well as in the test failure.
            if (!Belrelin.MPTool.AtmMeasure.AtmChipRomVersion(dev_id, out Belrelin.Common.ROM_VERSION rom_version, out bool version_from_ram, true, false))
            {
                Belrelin.MPTool.MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new Xunit.Sdk.XunitException("Get chip info failed");
            }
            // The collection carries the per-device context for the run: id, port and board type
            // here, then the ROM version, NVDS file and global settings assigned below, all before
            // the item is added.
            var MP_Item = new Belrelin.MPTool.MPItemCollection() { Index = 0, DevId = dev_id, com_port = com_port, boardtype = Belrelin.MPTool.AtmMeasure.PrisaRenBoardCheckType(dev_id) };
            MP_Item.RomVersion = rom_version;
            // A fresh NVDSFile is seeded with a single DEVNAME tag, so the run starts from a
            // non-null file that already holds a device-name entry. The tag arguments and the
            // trailing false are the same in all eight tests.
            MP_Item.TempNvdsFile = new Belrelin.MPTool.NVDSFile();
            MP_Item.TempNvdsFile.OverwriteTag(new Belrelin.MPTool.TLV(Belrelin.MPTool.NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6d, 0x6f, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }), false);
            MP_Item.MpSettingGlobal = new Belrelin.MPTool.MPSettingGlobal();
            // Set explicitly rather than left at whatever MPSettingGlobal starts with, so the
            // programming settings match across every test.
            MP_Item.MpSettingGlobal.programming.secure_debug_status = Belrelin.MPTool.MPSettingGlobal_Programming.SecureDebugType.Default;
            // Added last, after every collection property above has been assigned.
            MP_Item.Add(mpi);

            // The 0 here matches Index = 0 on the collection and the second MPItem constructor
            // argument, and every test keeps the three equal. The assertions follow with no wait,
            // so the test relies on reporting being complete when this call returns.
            MP_Item.running_programming_fw_nvds(0);

            // Progress must be exactly 100 and status must be Pass, and either mismatch fails the
            // test. If nothing is reported through the delegate, both values stay at whatever
            // ReportCatcher starts with.
            Assert.Equal(100, rc.progress);
            Assert.Equal(Belrelin.MPTool.ItemStatus.Pass, rc.sts);
        }

        /// <summary>
        /// Identical to burn_atm_with_USERBIN except that the Param integer is 3 instead of 0. The
        /// user bin path is still read and passed, so the only input that differs is that integer.
        /// </summary>
        [Fact]
        public void burn_atm_ignore_USERBIN()
        {
            Belrelin.DI.ServiceMgr.register_service_by_instance<Belrelin.Lib.CLib>(Belrelin.Lib.CLibImp.Inst);

            TestConfig tc = new TestConfig(CONFIG_PATH);
            ushort dev_id = tc.get_ushort("dev_id");
            string userbin = tc.get_string("test_atm_userbin");

            LogManagerHelper.init(new ushort[] { dev_id });

            ReportCatcher rc = new ReportCatcher();
            // Only the fourth Param entry changes from the first test; it is 3 here, still boxed
            // as int.
            var mpi = new Belrelin.MPTool.MPItem(dev_id, 0, Belrelin.MPTool.ExecuteSituation.RunNow)
            {
                Param = new object[]{new Belrelin.MPTool.TaskItemReport(rc.report_func), userbin, string.Empty, 3, new Belrelin.MPTool.MPSettingCustomize()},
            };
            // Enumeration, com port lookup and the exclusion registrations are repeated here
            // rather than shared, so this test does not depend on state left by an earlier fact.
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardEnum();
            byte com_port = 0;
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            if (!Belrelin.MPTool.AtmMeasure.AtmChipRomVersion(dev_id, out Belrelin.Common.ROM_VERSION rom_version, out bool version_from_ram, true, false))
            {
                Belrelin.MPTool.MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new Xunit.Sdk.XunitException("Get chip info failed");
            }
            var MP_Item = new Belrelin.MPTool.MPItemCollection() { Index = 0, DevId = dev_id, com_port = com_port, boardtype = Belrelin.MPTool.AtmMeasure.PrisaRenBoardCheckType(dev_id) };
            MP_Item.RomVersion = rom_version;
            MP_Item.TempNvdsFile = new Belrelin.MPTool.NVDSFile();
            MP_Item.TempNvdsFile.OverwriteTag(new Belrelin.MPTool.TLV(Belrelin.MPTool.NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6d, 0x6f, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }), false);
            MP_Item.MpSettingGlobal = new Belrelin.MPTool.MPSettingGlobal();
            MP_Item.MpSettingGlobal.programming.secure_debug_status = Belrelin.MPTool.MPSettingGlobal_Programming.SecureDebugType.Default;
            MP_Item.Add(mpi);

            // Same run call and assertions as the first test, so this case is also expected to
            // reach 100 and Pass with the integer set to 3.
            MP_Item.running_programming_fw_nvds(0);

            Assert.Equal(100, rc.progress);
            Assert.Equal(Belrelin.MPTool.ItemStatus.Pass, rc.sts);
        }

        /// <summary>
        /// Supplies the testbin_xml path as the third Param entry together with the integer 2.
        /// Everything else matches the first test, including the user bin path.
        /// </summary>
        [Fact]
        public void burn_atm_with_USERBIN_merge_test_bin_xml()
        {
            Belrelin.DI.ServiceMgr.register_service_by_instance<Belrelin.Lib.CLib>(Belrelin.Lib.CLibImp.Inst);

            TestConfig tc = new TestConfig(CONFIG_PATH);
            ushort dev_id = tc.get_ushort("dev_id");
            string userbin = tc.get_string("test_atm_userbin");
            // The only extra configuration key read by the two XML tests.
            string testbin_xml = tc.get_string("testbin_xml");

            LogManagerHelper.init(new ushort[] { dev_id });

            ReportCatcher rc = new ReportCatcher();
            // The third entry now carries testbin_xml instead of string.Empty, and the integer is
            // 2.
            var mpi = new Belrelin.MPTool.MPItem(dev_id, 0, Belrelin.MPTool.ExecuteSituation.RunNow)
            {
                Param = new object[]{new Belrelin.MPTool.TaskItemReport(rc.report_func), userbin, testbin_xml, 2, new Belrelin.MPTool.MPSettingCustomize()},
            };
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardEnum();
            byte com_port = 0;
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            if (!Belrelin.MPTool.AtmMeasure.AtmChipRomVersion(dev_id, out Belrelin.Common.ROM_VERSION rom_version, out bool version_from_ram, true, false))
            {
                Belrelin.MPTool.MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new Xunit.Sdk.XunitException("Get chip info failed");
            }
            var MP_Item = new Belrelin.MPTool.MPItemCollection() { Index = 0, DevId = dev_id, com_port = com_port, boardtype = Belrelin.MPTool.AtmMeasure.PrisaRenBoardCheckType(dev_id) };
            MP_Item.RomVersion = rom_version;
            MP_Item.TempNvdsFile = new Belrelin.MPTool.NVDSFile();
            MP_Item.TempNvdsFile.OverwriteTag(new Belrelin.MPTool.TLV(Belrelin.MPTool.NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6d, 0x6f, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }), false);
            MP_Item.MpSettingGlobal = new Belrelin.MPTool.MPSettingGlobal();
            MP_Item.MpSettingGlobal.programming.secure_debug_status = Belrelin.MPTool.MPSettingGlobal_Programming.SecureDebugType.Default;
            MP_Item.Add(mpi);

            // Expected to reach 100 and Pass with both the user bin and the XML path supplied.
            MP_Item.running_programming_fw_nvds(0);

            Assert.Equal(100, rc.progress);
            Assert.Equal(Belrelin.MPTool.ItemStatus.Pass, rc.sts);
        }

        /// <summary>
        /// Differs from burn_atm_with_USERBIN_merge_test_bin_xml only in the integer, 1 instead of
        /// 2. It still reads the user bin path and passes it alongside the XML path.
        /// </summary>
        [Fact]
        public void burn_atm_with_test_bin_xml()
        {
            Belrelin.DI.ServiceMgr.register_service_by_instance<Belrelin.Lib.CLib>(Belrelin.Lib.CLibImp.Inst);

            TestConfig tc = new TestConfig(CONFIG_PATH);
            ushort dev_id = tc.get_ushort("dev_id");
            string userbin = tc.get_string("test_atm_userbin");
            string testbin_xml = tc.get_string("testbin_xml");

            LogManagerHelper.init(new ushort[] { dev_id });

            ReportCatcher rc = new ReportCatcher();
            // Same Param shape as the previous test, with 1 as the integer.
            var mpi = new Belrelin.MPTool.MPItem(dev_id, 0, Belrelin.MPTool.ExecuteSituation.RunNow)
            {
                Param = new object[]{new Belrelin.MPTool.TaskItemReport(rc.report_func), userbin, testbin_xml, 1, new Belrelin.MPTool.MPSettingCustomize()},
            };
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardEnum();
            byte com_port = 0;
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            if (!Belrelin.MPTool.AtmMeasure.AtmChipRomVersion(dev_id, out Belrelin.Common.ROM_VERSION rom_version, out bool version_from_ram, true, false))
            {
                Belrelin.MPTool.MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new Xunit.Sdk.XunitException("Get chip info failed");
            }
            var MP_Item = new Belrelin.MPTool.MPItemCollection() { Index = 0, DevId = dev_id, com_port = com_port, boardtype = Belrelin.MPTool.AtmMeasure.PrisaRenBoardCheckType(dev_id) };
            MP_Item.RomVersion = rom_version;
            MP_Item.TempNvdsFile = new Belrelin.MPTool.NVDSFile();
            MP_Item.TempNvdsFile.OverwriteTag(new Belrelin.MPTool.TLV(Belrelin.MPTool.NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6d, 0x6f, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }), false);
            MP_Item.MpSettingGlobal = new Belrelin.MPTool.MPSettingGlobal();
            MP_Item.MpSettingGlobal.programming.secure_debug_status = Belrelin.MPTool.MPSettingGlobal_Programming.SecureDebugType.Default;
            MP_Item.Add(mpi);

            // As in the other user-bin tests, nothing on the collection sets factory data or flash
            // NVDS tag options, so only Param and the seeded NVDS file differ between them.
            MP_Item.running_programming_fw_nvds(0);

            Assert.Equal(100, rc.progress);
            Assert.Equal(Belrelin.MPTool.ItemStatus.Pass, rc.sts);
        }

        /// <summary>
        /// First of four tests that add factory data and flash NVDS tag options to the collection.
        /// This one uses the image from zephyr_no_FACTORY_DATA and asks for the device name to be
        /// written as SampleTestDev.
        /// </summary>
        [Fact]
        public void burn_Zephyr_atm_no_FACTORY_DATA_with_update_device_name()
        {
            Belrelin.DI.ServiceMgr.register_service_by_instance<Belrelin.Lib.CLib>(Belrelin.Lib.CLibImp.Inst);
            // The Zephyr cases route the file-existence check and the text read to the real file
            // system. The Belrelin-only tests never register these functions.
            Belrelin.DI.StaticFuncMgr.register_static_function<Belrelin.DI.SysFunc.File__Exists>(System.IO.File.Exists);
            // Registered per test for the same ordering reason as the CLib service: no earlier
            // fact can be relied on to have done it.
            Belrelin.DI.StaticFuncMgr.register_static_function<Belrelin.DI.SysFunc.File__ReadAllText>(System.IO.File.ReadAllText);

            TestConfig tc = new TestConfig(CONFIG_PATH);
            ushort dev_id = tc.get_ushort("dev_id");
            // This image path takes the place of the user bin. The XML path is empty and the
            // integer is 0, the same as in the first test.
            string zephyrbin = tc.get_string("zephyr_no_FACTORY_DATA");

            LogManagerHelper.init(new ushort[] { dev_id });

            ReportCatcher rc = new ReportCatcher();
            var mpi = new Belrelin.MPTool.MPItem(dev_id, 0, Belrelin.MPTool.ExecuteSituation.RunNow)
            {
                Param = new object[]{new Belrelin.MPTool.TaskItemReport(rc.report_func), zephyrbin, string.Empty, 0, new Belrelin.MPTool.MPSettingCustomize()},
            };
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardEnum();
            byte com_port = 0;
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            if (!Belrelin.MPTool.AtmMeasure.AtmChipRomVersion(dev_id, out Belrelin.Common.ROM_VERSION rom_version, out bool version_from_ram, true, false))
            {
                Belrelin.MPTool.MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new Xunit.Sdk.XunitException("Get chip info failed");
            }
            var MP_Item = new Belrelin.MPTool.MPItemCollection() { Index = 0, DevId = dev_id, com_port = com_port, boardtype = Belrelin.MPTool.AtmMeasure.PrisaRenBoardCheckType(dev_id) };
            MP_Item.RomVersion = rom_version;
            // Built with the logger for dev_id, after LogManagerHelper.init like every other
            // LOG(dev_id) call here. The first four tests never assign factory_data.
            MP_Item.factory_data = new Belrelin.MPTool.FactoryDataFile(Belrelin.MPTool.MPLoggerService.LOG(dev_id));
            MP_Item.TempNvdsFile = new Belrelin.MPTool.NVDSFile();
            MP_Item.TempNvdsFile.OverwriteTag(new Belrelin.MPTool.TLV(Belrelin.MPTool.NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6d, 0x6f, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }), false);
            MP_Item.MpSettingGlobal = new Belrelin.MPTool.MPSettingGlobal();
            MP_Item.MpSettingGlobal.programming.secure_debug_status = Belrelin.MPTool.MPSettingGlobal_Programming.SecureDebugType.Default;
            // A second MPSettingCustomize, separate from the default instance placed in Param.
            // Only this collection-level instance gets flash NVDS tag options, and changing one
            // does not change the other.
            MP_Item.MpSettingCusto = new Belrelin.MPTool.MPSettingCustomize();
            // ParseFromFlash is set in all four of these tests. Only IsWriteDevname, Devname_02
            // and the image key vary between them.
            MP_Item.MpSettingCusto.FlashNvdsTags.Method = Belrelin.MPTool.GetInforMethod.ParseFromFlash;
            // With IsWriteDevname true, a name is supplied in Devname_02, while the DEVNAME tag
            // seeded into TempNvdsFile above is still present. Both sources of a device name are
            // therefore set in this case.
            MP_Item.MpSettingCusto.FlashNvdsTags.IsWriteDevname = true;
            MP_Item.MpSettingCusto.FlashNvdsTags.Devname_02 = "SampleTestDev";

            MP_Item.Add(mpi);

            MP_Item.running_programming_fw_nvds(0);

            Assert.Equal(100, rc.progress);
            Assert.Equal(Belrelin.MPTool.ItemStatus.Pass, rc.sts);
        }

        /// <summary>
        /// Same image key as the previous test, but IsWriteDevname is false and Devname_02 is never
        /// assigned. That leaves the seeded DEVNAME tag and the flash options as the only
        /// name-related settings.
        /// </summary>
        [Fact]
        public void burn_Zephyr_atm_no_FACTORY_DATA_with_no_device_name()
        {
            Belrelin.DI.ServiceMgr.register_service_by_instance<Belrelin.Lib.CLib>(Belrelin.Lib.CLibImp.Inst);
            Belrelin.DI.StaticFuncMgr.register_static_function<Belrelin.DI.SysFunc.File__Exists>(System.IO.File.Exists);
            Belrelin.DI.StaticFuncMgr.register_static_function<Belrelin.DI.SysFunc.File__ReadAllText>(System.IO.File.ReadAllText);

            TestConfig tc = new TestConfig(CONFIG_PATH);
            ushort dev_id = tc.get_ushort("dev_id");
            string zephyrbin = tc.get_string("zephyr_no_FACTORY_DATA");

            LogManagerHelper.init(new ushort[] { dev_id });

            ReportCatcher rc = new ReportCatcher();
            var mpi = new Belrelin.MPTool.MPItem(dev_id, 0, Belrelin.MPTool.ExecuteSituation.RunNow)
            {
                Param = new object[]{new Belrelin.MPTool.TaskItemReport(rc.report_func), zephyrbin, string.Empty, 0, new Belrelin.MPTool.MPSettingCustomize()},
            };
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardEnum();
            byte com_port = 0;
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            if (!Belrelin.MPTool.AtmMeasure.AtmChipRomVersion(dev_id, out Belrelin.Common.ROM_VERSION rom_version, out bool version_from_ram, true, false))
            {
                Belrelin.MPTool.MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new Xunit.Sdk.XunitException("Get chip info failed");
            }
            var MP_Item = new Belrelin.MPTool.MPItemCollection() { Index = 0, DevId = dev_id, com_port = com_port, boardtype = Belrelin.MPTool.AtmMeasure.PrisaRenBoardCheckType(dev_id) };
            MP_Item.RomVersion = rom_version;
            MP_Item.factory_data = new Belrelin.MPTool.FactoryDataFile(Belrelin.MPTool.MPLoggerService.LOG(dev_id));
            MP_Item.TempNvdsFile = new Belrelin.MPTool.NVDSFile();
            MP_Item.TempNvdsFile.OverwriteTag(new Belrelin.MPTool.TLV(Belrelin.MPTool.NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6d, 0x6f, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }), false);
            MP_Item.MpSettingGlobal = new Belrelin.MPTool.MPSettingGlobal();
            MP_Item.MpSettingGlobal.programming.secure_debug_status = Belrelin.MPTool.MPSettingGlobal_Programming.SecureDebugType.Default;
            MP_Item.MpSettingCusto = new Belrelin.MPTool.MPSettingCustomize();
            MP_Item.MpSettingCusto.FlashNvdsTags.Method = Belrelin.MPTool.GetInforMethod.ParseFromFlash;
            // Set to false explicitly rather than relying on the MPSettingCustomize default.
            MP_Item.MpSettingCusto.FlashNvdsTags.IsWriteDevname = false;
            MP_Item.Add(mpi);

            // Expected to reach 100 and Pass without a device-name override.
            MP_Item.running_programming_fw_nvds(0);

            Assert.Equal(100, rc.progress);
            Assert.Equal(Belrelin.MPTool.ItemStatus.Pass, rc.sts);
        }

        /// <summary>
        /// Uses the image from zephyr_has_FACTORY_DATA with the device name written. Apart from
        /// that key, it matches burn_Zephyr_atm_no_FACTORY_DATA_with_update_device_name line for
        /// line.
        /// </summary>
        [Fact]
        public void burn_Zephyr_atm_has_FACTORY_DATA_with_update_device_name()
        {
            Belrelin.DI.ServiceMgr.register_service_by_instance<Belrelin.Lib.CLib>(Belrelin.Lib.CLibImp.Inst);
            Belrelin.DI.StaticFuncMgr.register_static_function<Belrelin.DI.SysFunc.File__Exists>(System.IO.File.Exists);
            Belrelin.DI.StaticFuncMgr.register_static_function<Belrelin.DI.SysFunc.File__ReadAllText>(System.IO.File.ReadAllText);

            TestConfig tc = new TestConfig(CONFIG_PATH);
            ushort dev_id = tc.get_ushort("dev_id");
            // The only change from the no-factory-data variant is this configuration key.
            string zephyrbin = tc.get_string("zephyr_has_FACTORY_DATA");

            LogManagerHelper.init(new ushort[] { dev_id });

            ReportCatcher rc = new ReportCatcher();
            var mpi = new Belrelin.MPTool.MPItem(dev_id, 0, Belrelin.MPTool.ExecuteSituation.RunNow)
            {
                Param = new object[]{new Belrelin.MPTool.TaskItemReport(rc.report_func), zephyrbin, string.Empty, 0, new Belrelin.MPTool.MPSettingCustomize()},
            };
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardEnum();
            byte com_port = 0;
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            if (!Belrelin.MPTool.AtmMeasure.AtmChipRomVersion(dev_id, out Belrelin.Common.ROM_VERSION rom_version, out bool version_from_ram, true, false))
            {
                Belrelin.MPTool.MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new Xunit.Sdk.XunitException("Get chip info failed");
            }
            var MP_Item = new Belrelin.MPTool.MPItemCollection() { Index = 0, DevId = dev_id, com_port = com_port, boardtype = Belrelin.MPTool.AtmMeasure.PrisaRenBoardCheckType(dev_id) };
            MP_Item.RomVersion = rom_version;
            MP_Item.factory_data = new Belrelin.MPTool.FactoryDataFile(Belrelin.MPTool.MPLoggerService.LOG(dev_id));
            MP_Item.TempNvdsFile = new Belrelin.MPTool.NVDSFile();
            MP_Item.TempNvdsFile.OverwriteTag(new Belrelin.MPTool.TLV(Belrelin.MPTool.NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6d, 0x6f, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }), false);
            MP_Item.MpSettingGlobal = new Belrelin.MPTool.MPSettingGlobal();
            MP_Item.MpSettingGlobal.programming.secure_debug_status = Belrelin.MPTool.MPSettingGlobal_Programming.SecureDebugType.Default;
            MP_Item.MpSettingCusto = new Belrelin.MPTool.MPSettingCustomize();
            MP_Item.MpSettingCusto.FlashNvdsTags.Method = Belrelin.MPTool.GetInforMethod.ParseFromFlash;
            MP_Item.MpSettingCusto.FlashNvdsTags.IsWriteDevname = true;
            // The same name value as in the case without factory data.
            MP_Item.MpSettingCusto.FlashNvdsTags.Devname_02 = "SampleTestDev";

            MP_Item.Add(mpi);

            MP_Item.running_programming_fw_nvds(0);

            Assert.Equal(100, rc.progress);
            Assert.Equal(Belrelin.MPTool.ItemStatus.Pass, rc.sts);
        }

        /// <summary>
        /// Completes the two-by-two grid of image (zephyr_no_FACTORY_DATA or
        /// zephyr_has_FACTORY_DATA) and device-name write (on or off). Here the image is
        /// zephyr_has_FACTORY_DATA and IsWriteDevname is false.
        /// </summary>
        [Fact]
        public void burn_Zephyr_atm_has_FACTORY_DATA_with_no_device_name()
        {
            Belrelin.DI.ServiceMgr.register_service_by_instance<Belrelin.Lib.CLib>(Belrelin.Lib.CLibImp.Inst);
            Belrelin.DI.StaticFuncMgr.register_static_function<Belrelin.DI.SysFunc.File__Exists>(System.IO.File.Exists);
            Belrelin.DI.StaticFuncMgr.register_static_function<Belrelin.DI.SysFunc.File__ReadAllText>(System.IO.File.ReadAllText);

            TestConfig tc = new TestConfig(CONFIG_PATH);
            ushort dev_id = tc.get_ushort("dev_id");
            // Same key as the previous test; only the name-write options below differ.
            string zephyrbin = tc.get_string("zephyr_has_FACTORY_DATA");

            LogManagerHelper.init(new ushort[] { dev_id });

            ReportCatcher rc = new ReportCatcher();
            var mpi = new Belrelin.MPTool.MPItem(dev_id, 0, Belrelin.MPTool.ExecuteSituation.RunNow)
            {
                Param = new object[]{new Belrelin.MPTool.TaskItemReport(rc.report_func), zephyrbin, string.Empty, 0, new Belrelin.MPTool.MPSettingCustomize()},
            };
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardEnum();
            byte com_port = 0;
            Belrelin.MPTool.AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            Belrelin.MPTool.AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            if (!Belrelin.MPTool.AtmMeasure.AtmChipRomVersion(dev_id, out Belrelin.Common.ROM_VERSION rom_version, out bool version_from_ram, true, false))
            {
                Belrelin.MPTool.MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new Xunit.Sdk.XunitException("Get chip info failed");
            }
            var MP_Item = new Belrelin.MPTool.MPItemCollection() { Index = 0, DevId = dev_id, com_port = com_port, boardtype = Belrelin.MPTool.AtmMeasure.PrisaRenBoardCheckType(dev_id) };
            MP_Item.RomVersion = rom_version;
            MP_Item.factory_data = new Belrelin.MPTool.FactoryDataFile(Belrelin.MPTool.MPLoggerService.LOG(dev_id));
            MP_Item.TempNvdsFile = new Belrelin.MPTool.NVDSFile();
            MP_Item.TempNvdsFile.OverwriteTag(new Belrelin.MPTool.TLV(Belrelin.MPTool.NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6d, 0x6f, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }), false);
            MP_Item.MpSettingGlobal = new Belrelin.MPTool.MPSettingGlobal();
            MP_Item.MpSettingGlobal.programming.secure_debug_status = Belrelin.MPTool.MPSettingGlobal_Programming.SecureDebugType.Default;
            MP_Item.MpSettingCusto = new Belrelin.MPTool.MPSettingCustomize();
            MP_Item.MpSettingCusto.FlashNvdsTags.Method = Belrelin.MPTool.GetInforMethod.ParseFromFlash;
            // No Devname_02 is assigned in this case, matching
            // burn_Zephyr_atm_no_FACTORY_DATA_with_no_device_name.
            MP_Item.MpSettingCusto.FlashNvdsTags.IsWriteDevname = false;

            MP_Item.Add(mpi);

            // The same single run call used by every test, with the index kept at 0.
            MP_Item.running_programming_fw_nvds(0);

            // Like every other case, this test passes only if the run reports progress 100 and
            // status Pass through the delegate.
            Assert.Equal(100, rc.progress);
            Assert.Equal(Belrelin.MPTool.ItemStatus.Pass, rc.sts);
        }
    }
}
