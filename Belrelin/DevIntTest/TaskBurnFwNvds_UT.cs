/*
 * Integration tests that run the firmware-and-NVDS programming task on a connected device chosen
 * by dev_id from TaskBurnFwNvds.json, and expect it to end at 100 percent progress with pass
 * status. Each test reads its paths from the config and builds an MPItem whose positional Param
 * array holds the report callback, a bin path, an XML path or empty string, an integer and an
 * MPStStorage. It then queries the device through AtmMeasure and builds an MPItemCollection from
 * the results, with a pending NVDS file holding one DEVNAME tag. Finally it runs
 * running_programming_fw_nvds through running_function_base_task.
 */
using Belrelin.Common;
using Belrelin.DI;
using static Belrelin.DI.SysFunc;
using Belrelin.GUI;
using Belrelin.Lib;
using Belrelin.Test;
using Belrelin.UnitTest;
using FakeItEasy;
using NLog;
using System;
using System.IO;
using Xunit;
using Xunit.Sdk;

namespace Belrelin.DevIntTest
{
    /// <summary>
    /// The tests differ only in the config keys they read, the Param integer and the FlashNvdsTags
    /// settings. xUnit makes a new instance for each test, so the constructor's registrations run
    /// again before every one.
    /// </summary>
    public class TaskBurnFwNvds_UT
    {
        /// <summary>
        /// Handed to TestConfig, which resolves it to TestConfigFiles/TaskBurnFwNvds.json under the
        /// current directory and throws FileNotFoundException if that file is absent.
        /// </summary>
        private const string CONFIG_PATH = "TaskBurnFwNvds";

        /// <summary>
        /// Registers what the programming path and its runner resolve through DIMgr, as the program
        /// does at start (XmlSer, file functions, task registry); no message templates are needed.
        /// </summary>
        public TaskBurnFwNvds_UT()
        {
            // The base registrations go first, so the registry and resolver below are added on top
            // of them.
            SetupDependencyInjection.setup();
            // init runs before registration, so anything that resolves MpTaskRegistry from DIMgr
            // gets an instance that has already been initialised.
            var registry = new MpTaskRegistry();
            registry.init();
            DIMgr.register_service_by_instance<MpTaskRegistry>(registry);
            // A new ErrorMessageResolver is made for each test instance, so tests do not share one
            // resolver object.
            DIMgr.register_service_by_instance<ErrorMessageResolver>(new ErrorMessageResolver());
        }
        /// <summary>
        /// Programs the bin from test_atm_userbin with an empty XML path and Param integer 0,
        /// leaving FlashNvdsTags at the values of a new MPStStorage.
        /// </summary>
        [Fact]
        public void burn_atm_with_USERBIN()
        {
            // CLib is registered inside each test instead of in the constructor, and always before
            // the first AtmMeasure call.
            DIMgr.register_service_by_instance<CLib>(CLib.Inst);
            TestConfig test_cf = new TestConfig(CONFIG_PATH);
            // dev_id may be decimal or 0x-prefixed hex in the JSON. An unparsable value comes back
            // as 0, and that 0 is then used as the id in every call below.
            ushort dev_id = test_cf.get_ushort("dev_id");
            string test_atm_userbin = test_cf.get_string("test_atm_userbin");
            // Logging is set up for this single id before MPLoggerService.LOG(dev_id) is used on
            // the error path and in the shared context.
            LogManagerHelper.init(new ushort[] { dev_id });
            // report_func goes into Param as a TaskItemReport delegate. The progress and sts it
            // records are the values the assertions read at the end.
            MockMPItemCollectionReport item_report = new MockMPItemCollectionReport();
            // Param is positional: report delegate, bin path, XML path (empty here), integer,
            // storage. This MPStStorage is a different object from the one later assigned to
            // item_col.st_storage, so settings made there do not change this one.
            MPItem item = new MPItem(dev_id,
                0, ExecuteSituation.Always)
            {
                Param = new object[] {
                    new TaskItemReport(item_report.report_func),
                    test_atm_userbin,
                    "",
                    0,
                    new MPStStorage(),
                }
            };

            // Refreshed first, ahead of every per-device AtmMeasure call in the test.
            AtmMeasure.refresh_device_list();
            // This stays 0 if PrisaRenBoardComPort does not write to it. The collection then gets
            // port 0.
            Byte com_port = 0;
            AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            // Both named entries and their numbers are added before the chip query, and all eight
            // tests add the same pair.
            AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            // A failed chip read is logged for this device and turned into a test failure, so
            // programming never starts without a rom_version.
            if (!AtmMeasure.AtmChipRomVersion(dev_id, out ROM_VERSION rom_version, out bool is_a0))
            {
                MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new XunitException("Get chip info failed");
            }
            // Board type is queried here and the COM port comes from above.
            // AtmMeasure.PrisaRenBoardCheckType runs while the initializer is evaluated, after the
            // chip query has succeeded.
            MPItemCollection item_col = new MPItemCollection
            {
                Index = 0,
                DevId = dev_id,
                com_port = com_port,
                boardtype = AtmMeasure.PrisaRenBoardCheckType(dev_id),
                st_others = new MPStOthers(),
                shared_context = new SharedContext(MPLoggerService.LOG(dev_id),
                                                                A.Fake<ISharedContextNotifier>())
            };
            // Reached only when AtmChipRomVersion returned true, so this is the value it wrote to
            // its out parameter.
            item_col.RomVersion = rom_version;
            // A new NVDSFile becomes the pending burn file and gets one DEVNAME TLV built from the
            // tag, the number 6 and a fixed byte array. Every test here uses the same tag.
            item_col.shared_context.nvds_pending_burn = new NVDSFile();
            item_col.shared_context.nvds_pending_burn.OverwriteTag(new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6D, 0x6F, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }));

            // A new storage replaces any default. Secure debug is set to Disabled explicitly so
            // that this setting is fixed for each run.
            item_col.st_storage = new MPStStorage();
            item_col.st_storage.programming.secure_debug_status = MPStStorage_Programming.SecureDebugType.Disabled;

            // The item, and with it the report callback inside Param, is added to the collection
            // before the run is started.
            item_col.Add(item);
            // The object array passes 0 and running_programming_fw_nvds, bound to this collection,
            // as a TaskRunningFunction. The assertions read the report as soon as this call
            // returns, with no wait in between.
            item_col.running_function_base_task(new object[] { 0, new TaskRunningFunction(item_col.running_programming_fw_nvds) });

            // Both values are checked, because a run can finish without reaching 100 percent or
            // reach 100 percent without reporting pass.
            Assert.Equal(100, item_report.progress);
            Assert.Equal(ItemStatus.pass, item_report.sts);
        }

        /// <summary>
        /// Same as burn_atm_with_USERBIN except that the Param integer is 3. The XML path stays
        /// empty.
        /// </summary>
        [Fact]
        public void burn_atm_ignore_USERBIN()
        {
            // Registered again here, before the AtmMeasure calls, as in every test.
            DIMgr.register_service_by_instance<CLib>(CLib.Inst);
            TestConfig test_cf = new TestConfig(CONFIG_PATH);
            ushort dev_id = test_cf.get_ushort("dev_id");
            // Same key as the first test, so both tests program the same bin.
            string test_atm_userbin = test_cf.get_string("test_atm_userbin");
            LogManagerHelper.init(new ushort[] { dev_id });
            MockMPItemCollectionReport item_report = new MockMPItemCollectionReport();
            // The fourth Param entry, 3 instead of 0, is the only difference from
            // burn_atm_with_USERBIN.
            MPItem item = new MPItem(dev_id,
                0, ExecuteSituation.Always)
            {
                Param = new object[] {
                    new TaskItemReport(item_report.report_func),
                    test_atm_userbin,
                    "",
                    3,
                    new MPStStorage(),
                }
            };

            AtmMeasure.refresh_device_list();
            Byte com_port = 0;
            AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            // A failed chip read ends this test before the collection is built.
            if (!AtmMeasure.AtmChipRomVersion(dev_id, out ROM_VERSION rom_version, out bool is_a0))
            {
                MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new XunitException("Get chip info failed");
            }
            // Built the same way as in burn_atm_with_USERBIN, with the port, board type and logger
            // for this dev_id.
            MPItemCollection item_col = new MPItemCollection
            {
                Index = 0,
                DevId = dev_id,
                com_port = com_port,
                boardtype = AtmMeasure.PrisaRenBoardCheckType(dev_id),
                st_others = new MPStOthers(),
                shared_context = new SharedContext(MPLoggerService.LOG(dev_id), A.Fake<ISharedContextNotifier>())
            };
            item_col.RomVersion = rom_version;
            item_col.shared_context.nvds_pending_burn = new NVDSFile();
            // Same DEVNAME TLV as in the other tests.
            item_col.shared_context.nvds_pending_burn.OverwriteTag(new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6D, 0x6F, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }));

            // FlashNvdsTags keeps the values of a new MPStStorage here. Only secure debug is set.
            item_col.st_storage = new MPStStorage();
            item_col.st_storage.programming.secure_debug_status = MPStStorage_Programming.SecureDebugType.Disabled;

            item_col.Add(item);
            // The asserts below come straight after this call.
            item_col.running_function_base_task(new object[] { 0, new TaskRunningFunction(item_col.running_programming_fw_nvds) });

            Assert.Equal(100, item_report.progress);
            Assert.Equal(ItemStatus.pass, item_report.sts);
        }

        /// <summary>
        /// Passes both the bin path and the testbin_xml path, with Param integer 2.
        /// </summary>
        [Fact]
        public void burn_atm_with_USERBIN_merge_test_bin_xml()
        {
            DIMgr.register_service_by_instance<CLib>(CLib.Inst);
            TestConfig test_cf = new TestConfig(CONFIG_PATH);
            ushort dev_id = test_cf.get_ushort("dev_id");
            string test_atm_userbin = test_cf.get_string("test_atm_userbin");
            // A second key supplies the XML path. get_string returns null if the key is absent,
            // and that null would go into Param unchanged.
            string testbin_xml = test_cf.get_string("testbin_xml");
            LogManagerHelper.init(new ushort[] { dev_id });
            MockMPItemCollectionReport item_report = new MockMPItemCollectionReport();
            // The XML path and the integer 2 are the only Param changes from
            // burn_atm_with_USERBIN.
            MPItem item = new MPItem(dev_id,
                0, ExecuteSituation.Always)
            {
                Param = new object[] {
                    new TaskItemReport(item_report.report_func),
                    test_atm_userbin,
                    testbin_xml,
                    2,
                    new MPStStorage(),
                }
            };

            AtmMeasure.refresh_device_list();
            Byte com_port = 0;
            AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            // Same chip query and failure path as the other tests.
            if (!AtmMeasure.AtmChipRomVersion(dev_id, out ROM_VERSION rom_version, out bool is_a0))
            {
                MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new XunitException("Get chip info failed");
            }
            MPItemCollection item_col = new MPItemCollection
            {
                Index = 0,
                DevId = dev_id,
                com_port = com_port,
                boardtype = AtmMeasure.PrisaRenBoardCheckType(dev_id),
                st_others = new MPStOthers(),
                shared_context = new SharedContext(MPLoggerService.LOG(dev_id), A.Fake<ISharedContextNotifier>())
            };
            item_col.RomVersion = rom_version;
            item_col.shared_context.nvds_pending_burn = new NVDSFile();
            // The pending NVDS file holds the same single DEVNAME tag.
            item_col.shared_context.nvds_pending_burn.OverwriteTag(new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6D, 0x6F, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }));

            item_col.st_storage = new MPStStorage();
            item_col.st_storage.programming.secure_debug_status = MPStStorage_Programming.SecureDebugType.Disabled;

            item_col.Add(item);
            // Started the same way, so the result reflects only the different Param entries.
            item_col.running_function_base_task(new object[] { 0, new TaskRunningFunction(item_col.running_programming_fw_nvds) });

            Assert.Equal(100, item_report.progress);
            Assert.Equal(ItemStatus.pass, item_report.sts);
        }

        /// <summary>
        /// Same bin and XML paths as burn_atm_with_USERBIN_merge_test_bin_xml, but with Param
        /// integer 1.
        /// </summary>
        [Fact]
        public void burn_atm_with_test_bin_xml()
        {
            DIMgr.register_service_by_instance<CLib>(CLib.Inst);
            TestConfig test_cf = new TestConfig(CONFIG_PATH);
            ushort dev_id = test_cf.get_ushort("dev_id");
            string test_atm_userbin = test_cf.get_string("test_atm_userbin");
            string testbin_xml = test_cf.get_string("testbin_xml");
            LogManagerHelper.init(new ushort[] { dev_id });
            MockMPItemCollectionReport item_report = new MockMPItemCollectionReport();
            // This item differs from the previous test's only in the integer, 1 instead of 2.
            MPItem item = new MPItem(dev_id,
                0, ExecuteSituation.Always)
            {
                Param = new object[] {
                    new TaskItemReport(item_report.report_func),
                    test_atm_userbin,
                    testbin_xml,
                    1,
                    new MPStStorage(),
                }
            };

            AtmMeasure.refresh_device_list();
            Byte com_port = 0;
            AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            if (!AtmMeasure.AtmChipRomVersion(dev_id, out ROM_VERSION rom_version, out bool is_a0))
            {
                MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new XunitException("Get chip info failed");
            }
            MPItemCollection item_col = new MPItemCollection
            {
                Index = 0,
                DevId = dev_id,
                com_port = com_port,
                boardtype = AtmMeasure.PrisaRenBoardCheckType(dev_id),
                st_others = new MPStOthers(),
                shared_context = new SharedContext(MPLoggerService.LOG(dev_id), A.Fake<ISharedContextNotifier>())
            };
            item_col.RomVersion = rom_version;
            item_col.shared_context.nvds_pending_burn = new NVDSFile();
            item_col.shared_context.nvds_pending_burn.OverwriteTag(new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6D, 0x6F, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }));

            item_col.st_storage = new MPStStorage();
            item_col.st_storage.programming.secure_debug_status = MPStStorage_Programming.SecureDebugType.Disabled;

            item_col.Add(item);
            // The report must end at 100 and pass, as in the other three non-Zephyr tests.
            item_col.running_function_base_task(new object[] { 0, new TaskRunningFunction(item_col.running_programming_fw_nvds) });

            Assert.Equal(100, item_report.progress);
            Assert.Equal(ItemStatus.pass, item_report.sts);
        }

        /// <summary>
        /// Programs the bin from zephyr_no_FACTORY_DATA and turns device-name writing on with
        /// Devname_02 set.
        /// </summary>
        [Fact]
        public void burn_Zephyr_atm_no_FACTORY_DATA_with_update_device_name()
        {
            DIMgr.register_service_by_instance<CLib>(CLib.Inst);
            // File.Exists and File.ReadAllText are registered through DIMgr only in the four
            // Zephyr tests. Code that resolves them there gets the real System.IO methods.
            DIMgr.register_static_function<File__Exists>(File.Exists);
            DIMgr.register_static_function<File__ReadAllText>(File.ReadAllText);

            TestConfig test_cf = new TestConfig(CONFIG_PATH);
            ushort dev_id = test_cf.get_ushort("dev_id");
            // Bin path from the zephyr_no_FACTORY_DATA key. The XML path stays empty and the
            // integer stays 0.
            string zephyr_no_FACTORY_DATA = test_cf.get_string("zephyr_no_FACTORY_DATA");
            
            LogManagerHelper.init(new ushort[] { dev_id });
            MockMPItemCollectionReport item_report = new MockMPItemCollectionReport();
            // Param matches burn_atm_with_USERBIN except for the bin path.
            MPItem item = new MPItem(dev_id,
                0, ExecuteSituation.Always)
            {
                Param = new object[] {
                    new TaskItemReport(item_report.report_func),
                    zephyr_no_FACTORY_DATA,
                    "",
                    0,
                    new MPStStorage(),
                }
            };

            AtmMeasure.refresh_device_list();
            Byte com_port = 0;
            AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            if (!AtmMeasure.AtmChipRomVersion(dev_id, out ROM_VERSION rom_version, out bool is_a0))
            {
                MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new XunitException("Get chip info failed");
            }
            MPItemCollection item_col = new MPItemCollection
            {
                Index = 0,
                DevId = dev_id,
                com_port = com_port,
                boardtype = AtmMeasure.PrisaRenBoardCheckType(dev_id),
                st_others = new MPStOthers(),
                shared_context = new SharedContext(MPLoggerService.LOG(dev_id), A.Fake<ISharedContextNotifier>())
            };
            item_col.RomVersion = rom_version;
            item_col.shared_context.nvds_pending_burn = new NVDSFile();
            item_col.shared_context.nvds_pending_burn.OverwriteTag(new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6D, 0x6F, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }));

            item_col.st_storage = new MPStStorage();
            item_col.st_storage.programming.secure_debug_status = MPStStorage_Programming.SecureDebugType.Disabled;
            // Method is DISABLE while IsWriteDevname is true, so Devname_02 carries the name
            // requested for writing. These settings go on item_col.st_storage, not on the storage
            // inside Param.
            item_col.st_storage.FlashNvdsTags.Method = GetInforMethod.DISABLE;
            item_col.st_storage.FlashNvdsTags.IsWriteDevname = true;
            item_col.st_storage.FlashNvdsTags.Devname_02 = "BelrelinTestDev";

            item_col.Add(item);
            // Runs with the DEVNAME tag already pending in the shared context as well as the
            // FlashNvdsTags name set above.
            item_col.running_function_base_task(new object[] { 0, new TaskRunningFunction(item_col.running_programming_fw_nvds) });

            Assert.Equal(100, item_report.progress);
            Assert.Equal(ItemStatus.pass, item_report.sts);
        }

        /// <summary>
        /// Programs the bin from the zephyr_has_FACTORY_DATA key with IsWriteDevname false and no
        /// Devname_02.
        /// </summary>
        [Fact]
        public void burn_Zephyr_atm_no_FACTORY_DATA_with_no_device_name()
        {
            DIMgr.register_service_by_instance<CLib>(CLib.Inst);
            DIMgr.register_static_function<File__Exists>(File.Exists);
            DIMgr.register_static_function<File__ReadAllText>(File.ReadAllText);

            TestConfig test_cf = new TestConfig(CONFIG_PATH);
            ushort dev_id = test_cf.get_ushort("dev_id");
            // The key read is zephyr_has_FACTORY_DATA.
            string zephyr_no_FACTORY_DATA = test_cf.get_string("zephyr_has_FACTORY_DATA");

            LogManagerHelper.init(new ushort[] { dev_id });
            MockMPItemCollectionReport item_report = new MockMPItemCollectionReport();
            MPItem item = new MPItem(dev_id,
                0, ExecuteSituation.Always)
            {
                Param = new object[] {
                    new TaskItemReport(item_report.report_func),
                    zephyr_no_FACTORY_DATA,
                    "",
                    0,
                    new MPStStorage(),
                }
            };

            AtmMeasure.refresh_device_list();
            Byte com_port = 0;
            AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            if (!AtmMeasure.AtmChipRomVersion(dev_id, out ROM_VERSION rom_version, out bool is_a0))
            {
                MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new XunitException("Get chip info failed");
            }
            MPItemCollection item_col = new MPItemCollection
            {
                Index = 0,
                DevId = dev_id,
                com_port = com_port,
                boardtype = AtmMeasure.PrisaRenBoardCheckType(dev_id),
                st_others = new MPStOthers(),
                shared_context = new SharedContext(MPLoggerService.LOG(dev_id), A.Fake<ISharedContextNotifier>())
            };
            item_col.RomVersion = rom_version;
            item_col.shared_context.nvds_pending_burn = new NVDSFile();
            item_col.shared_context.nvds_pending_burn.OverwriteTag(new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6D, 0x6F, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }));

            item_col.st_storage = new MPStStorage();
            item_col.st_storage.programming.secure_debug_status = MPStStorage_Programming.SecureDebugType.Disabled;
            item_col.st_storage.FlashNvdsTags.Method = GetInforMethod.DISABLE;
            // With IsWriteDevname false, Devname_02 keeps whatever a new MPStStorage holds.
            item_col.st_storage.FlashNvdsTags.IsWriteDevname = false;

            item_col.Add(item);
            item_col.running_function_base_task(new object[] { 0, new TaskRunningFunction(item_col.running_programming_fw_nvds) });

            Assert.Equal(100, item_report.progress);
            Assert.Equal(ItemStatus.pass, item_report.sts);
        }

        /// <summary>
        /// Programs the zephyr_has_FACTORY_DATA bin with device-name writing on and Devname_02 set.
        /// </summary>
        [Fact]
        public void burn_Zephyr_atm_has_FACTORY_DATA_with_update_device_name()
        {
            DIMgr.register_service_by_instance<CLib>(CLib.Inst);
            DIMgr.register_static_function<File__Exists>(File.Exists);
            DIMgr.register_static_function<File__ReadAllText>(File.ReadAllText);

            TestConfig test_cf = new TestConfig(CONFIG_PATH);
            ushort dev_id = test_cf.get_ushort("dev_id");
            // Bin path from the zephyr_has_FACTORY_DATA key.
            string zephyr_no_FACTORY_DATA = test_cf.get_string("zephyr_has_FACTORY_DATA");

            LogManagerHelper.init(new ushort[] { dev_id });
            MockMPItemCollectionReport item_report = new MockMPItemCollectionReport();
            MPItem item = new MPItem(dev_id,
                0, ExecuteSituation.Always)
            {
                Param = new object[] {
                    new TaskItemReport(item_report.report_func),
                    zephyr_no_FACTORY_DATA,
                    "",
                    0,
                    new MPStStorage(),
                }
            };

            AtmMeasure.refresh_device_list();
            Byte com_port = 0;
            AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            if (!AtmMeasure.AtmChipRomVersion(dev_id, out ROM_VERSION rom_version, out bool is_a0))
            {
                MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new XunitException("Get chip info failed");
            }
            MPItemCollection item_col = new MPItemCollection
            {
                Index = 0,
                DevId = dev_id,
                com_port = com_port,
                boardtype = AtmMeasure.PrisaRenBoardCheckType(dev_id),
                st_others = new MPStOthers(),
                shared_context = new SharedContext(MPLoggerService.LOG(dev_id), A.Fake<ISharedContextNotifier>())
            };
            item_col.RomVersion = rom_version;
            item_col.shared_context.nvds_pending_burn = new NVDSFile();
            item_col.shared_context.nvds_pending_burn.OverwriteTag(new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6D, 0x6F, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }));

            item_col.st_storage = new MPStStorage();
            item_col.st_storage.programming.secure_debug_status = MPStStorage_Programming.SecureDebugType.Disabled;
            // Same FlashNvdsTags settings as
            // burn_Zephyr_atm_no_FACTORY_DATA_with_update_device_name. Only the bin differs.
            item_col.st_storage.FlashNvdsTags.Method = GetInforMethod.DISABLE;
            item_col.st_storage.FlashNvdsTags.IsWriteDevname = true;
            item_col.st_storage.FlashNvdsTags.Devname_02 = "BelrelinTestDev";

            item_col.Add(item);
            item_col.running_function_base_task(new object[] { 0, new TaskRunningFunction(item_col.running_programming_fw_nvds) });

            Assert.Equal(100, item_report.progress);
            Assert.Equal(ItemStatus.pass, item_report.sts);
        }

        /// <summary>
        /// Programs the zephyr_has_FACTORY_DATA bin with device-name writing off.
        /// </summary>
        [Fact]
        public void burn_Zephyr_atm_has_FACTORY_DATA_with_no_device_name()
        {
            DIMgr.register_service_by_instance<CLib>(CLib.Inst);
            DIMgr.register_static_function<File__Exists>(File.Exists);
            DIMgr.register_static_function<File__ReadAllText>(File.ReadAllText);

            TestConfig test_cf = new TestConfig(CONFIG_PATH);
            ushort dev_id = test_cf.get_ushort("dev_id");
            // Bin path from the zephyr_has_FACTORY_DATA key.
            string zephyr_no_FACTORY_DATA = test_cf.get_string("zephyr_has_FACTORY_DATA");

            LogManagerHelper.init(new ushort[] { dev_id });
            MockMPItemCollectionReport item_report = new MockMPItemCollectionReport();
            MPItem item = new MPItem(dev_id,
                0, ExecuteSituation.Always)
            {
                Param = new object[] {
                    new TaskItemReport(item_report.report_func),
                    zephyr_no_FACTORY_DATA,
                    "",
                    0,
                    new MPStStorage(),
                }
            };

            AtmMeasure.refresh_device_list();
            Byte com_port = 0;
            AtmMeasure.PrisaRenBoardComPort(dev_id, ref com_port);
            AtmMeasure.atm_add_exclude_proc("get_chip_info", 10000);
            AtmMeasure.atm_add_exclude_proc("mp_load_bins", 300000);
            if (!AtmMeasure.AtmChipRomVersion(dev_id, out ROM_VERSION rom_version, out bool is_a0))
            {
                MPLoggerService.LOG(dev_id).Error("Get chip info failed.");
                throw new XunitException("Get chip info failed");
            }
            MPItemCollection item_col = new MPItemCollection
            {
                Index = 0,
                DevId = dev_id,
                com_port = com_port,
                boardtype = AtmMeasure.PrisaRenBoardCheckType(dev_id),
                st_others = new MPStOthers(),
                shared_context = new SharedContext(MPLoggerService.LOG(dev_id), A.Fake<ISharedContextNotifier>())
            };
            item_col.RomVersion = rom_version;
            item_col.shared_context.nvds_pending_burn = new NVDSFile();
            item_col.shared_context.nvds_pending_burn.OverwriteTag(new TLV(NvdsTags.DEVNAME, 6, new byte[] { 0x41, 0x74, 0x6D, 0x6F, 0x73, 0x69, 0x63, 0x44, 0x65, 0x76 }));

            item_col.st_storage = new MPStStorage();
            item_col.st_storage.programming.secure_debug_status = MPStStorage_Programming.SecureDebugType.Disabled;
            item_col.st_storage.FlashNvdsTags.Method = GetInforMethod.DISABLE;
            // Device-name writing is off, and Devname_02 is not set.
            item_col.st_storage.FlashNvdsTags.IsWriteDevname = false;

            item_col.Add(item);
            item_col.running_function_base_task(new object[] { 0, new TaskRunningFunction(item_col.running_programming_fw_nvds) });

            // The same two assertions as in every other test in this class.
            Assert.Equal(100, item_report.progress);
            Assert.Equal(ItemStatus.pass, item_report.sts);
        }
    }
}
