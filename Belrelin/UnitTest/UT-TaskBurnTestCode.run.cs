/*
 * Tests for TaskBurnTestCode.run. The constructor fakes CLib and MpTaskRegistry in DIMgr and swaps
 * in a GuiXmlSetting singleton by reflection. It stubs GetBinsFromAtm to report one APP bin, and
 * stubs ProgramHciVendorBins to capture its OpenocdInfo list and then fail. Each test builds a
 * task with make_task_with_is_save, choosing the LNA save flag and the secure journal, calls run,
 * and inspects the captured list for ProgramSecureJournalTag entries.
 */
using NLog;
using System;
using Xunit;
using Autofac;
using System.Reflection;
using Belrelin.DI;
using Belrelin.XML;
using Belrelin.Common;
using Belrelin.GUI;
using Belrelin.Lib;
using System.Collections.Generic;
using FakeItEasy;
using FakeItEasy.Core;
using System.Linq;

namespace Belrelin.UnitTest
{

    public class TaskBurnTestCode_run_UT : IDisposable
    {
        private CLib _clib;
        /// <summary>
        /// Set by the ProgramHciVendorBins stub; stays null if run never reaches that call.
        /// </summary>
        private List<OpenocdInfo> _captured_infos;
        private const ushort TEST_DEV_ID = 1;

        public TaskBurnTestCode_run_UT()
        {
            _clib = A.Fake<CLib>();
            DIMgr.register_service_by_instance<CLib>(_clib);

            // Any class name is reported as the BurnTestCode item.
            var task_registry = A.Fake<MpTaskRegistry>();
            A.CallTo(() => task_registry.found_test_item_for_class(A<string>._))
                .Returns(GuiTestItemName.BurnTestCode);
            DIMgr.register_service_by_instance<MpTaskRegistry>(task_registry);

            inject_gui_xml_setting();
            setup_get_bins_from_atm_mock();
            setup_program_hci_vendor_bins_mock();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Replaces the private static g_instance of GuiXmlSetting with a setting whose test_codes
        /// list is empty. It depends on that field name, and nothing in Dispose restores the old
        /// value.
        /// </summary>
        private static void inject_gui_xml_setting()
        {
            var setting = new GuiXmlSetting();
            setting.test_code = new GuiTestCodeConfig();
            setting.test_code.test_codes = new List<TestCodeDescriptor>();

            typeof(GuiXmlSetting)
                .GetField("g_instance",
                    BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, setting);
        }

        private void setup_get_bins_from_atm_mock()
        {
            var bins = new List<ProgramInfo>
            {
                new ProgramInfo { bin_name = "APP", write_type = "Rram" }
            };
            // dummy exists only so the out argument can be written in the expression;
            // AssignsOutAndRefParameters supplies bins as the out value on each call.
            List<ProgramInfo> dummy = null;
            A.CallTo(() => _clib.GetBinsFromAtm(out dummy, A<string>._))
                .Returns(true)
                .AssignsOutAndRefParameters(bins);
        }

        private void setup_program_hci_vendor_bins_mock()
        {
            // Arguments[1] is the List<OpenocdInfo> argument. The stub keeps that reference and
            // returns false, so the tests judge only what was passed in, not what run does after
            // programming.
            A.CallTo(() => _clib.ProgramHciVendorBins(
                    A<ushort>._, A<List<OpenocdInfo>>._, A<bool>._,
                    A<bool>._, A<uint>._, A<byte>._, A<byte>._,
                    A<byte>._, A<byte>._))
                .Invokes((IFakeObjectCall call) =>
                {
                    _captured_infos = (List<OpenocdInfo>)call.Arguments[1];
                })
                .Returns(false);
        }

        private TaskBurnTestCode make_task_with_is_save(
            bool is_save, NVDSFile sec_jrnl = null)
        {
            var setting = new SettingObjectForParallelTask
            {
                test = new MPStTest(),
                storage = new MPStStorage(),
                others = new MPStOthers(),
                runtime = new RuntimeSettings
                {
                    device = new DeviceInfoForTask { device_id = TEST_DEV_ID }
                }
            };
            // This flag is what set_parameter turns into is_save_lna_tia_dc_cal_result, as the
            // set_parameter tests check.
            setting.test.read_lna_tia_cali_result.IsTest = is_save;

            // The journal is set after construction so a test can pass null and leave it unset.
            var ctx = new SharedContext(null, A.Fake<ISharedContextNotifier>());
            ctx.sec_jrnl = sec_jrnl;

            var sut = new TaskBurnTestCode();
            sut.shared_context = ctx;
            // mp_item and runtime.device both use TEST_DEV_ID, so task and setting name the same
            // device.
            sut.mp_item = new MPItem(TEST_DEV_ID, 0, ExecuteSituation.Always);
            sut.set_logger(_logger, _logger);
            sut.set_parameter(setting);
            return sut;
        }

        private static bool has_sec_jrnl_tag(List<OpenocdInfo> infos)
        {
            foreach (var info in infos)
            {
                if (info is ProgramSecureJournalTag)
                {
                    return true;
                }
            }
            return false;
        }

        [Fact]
        public void run__lna_disabled__ProgramHciVendorBins_called_with_no_sec_jrnl_tag()
        {
            var sut = make_task_with_is_save(false);

            sut.run();

            // NotNull first proves the programming call happened before its contents are checked.
            Assert.NotNull(_captured_infos);
            Assert.False(has_sec_jrnl_tag(_captured_infos));
        }

        [Fact]
        public void run__lna_enabled__sec_jrnl_null__returns_CANT_FIND_SECJRNL()
        {
            var sut = make_task_with_is_save(true, null);

            // With saving on and no journal, run must fail with CANT_FIND_SECJRNL; error_code
            // carries the enum as an int.
            var err = sut.run();

            Assert.True(err.is_fail);
            Assert.Equal((int)TaskBurnTestCode.ErrorCode.CANT_FIND_SECJRNL, err.error_code);
        }

        [Fact]
        public void run__lna_enabled__sec_jrnl_has_no_CUST_CFG__no_tag_added()
        {
            // An empty journal holds no CUST_CFG tag, so no journal tag may be added to the
            // programming list.
            var sec_jrnl = new NVDSFile();

            var sut = make_task_with_is_save(true, sec_jrnl);

            sut.run();

            Assert.NotNull(_captured_infos);
            Assert.False(has_sec_jrnl_tag(_captured_infos));
        }

        [Fact]
        public void run__lna_enabled__sec_jrnl_has_CUST_CFG__tag_added_with_zeroed_dc_values()
        {
            // A default perth_cust_cfg serialized to bytes becomes the payload of a CUST_CFG TLV
            // marked NOT_LOCKED_ERASED, written into an otherwise empty journal.
            var cust_cfg = new perth_cust_cfg();
            var raw = DataConverter.ToBytes(cust_cfg);
            var sec_jrnl_tlv = new TLV(
                NvdsTags.CUST_CFG,
                TLV.NOT_LOCKED_ERASED,
                raw);

            var sec_jrnl = new NVDSFile();
            sec_jrnl.OverwriteTag(sec_jrnl_tlv, false);

            var sut = make_task_with_is_save(true, sec_jrnl);

            sut.run();

            Assert.NotNull(_captured_infos);
            var tags = _captured_infos
                .OfType<ProgramSecureJournalTag>()
                .Where(x => x.tag == (uint)NvdsTags.CUST_CFG)
                .ToList();
            // Exactly one CUST_CFG journal tag must be among the programming entries.
            Assert.Single(tags);

            // The tag's payload is decoded back into a cust_cfg. All twelve DC calibration fields
            // (lw, md and hg, dc0 to dc3) must read zero.
            var nvdsHelper = PerthCustCfgHelper.load_cust_cfg_from_bytes(tags[0].data);
            Assert.Equal(0u, nvdsHelper.cust_cfg.lna_tia_lw_dccal_dc0);
            Assert.Equal(0u, nvdsHelper.cust_cfg.lna_tia_lw_dccal_dc1);
            Assert.Equal(0u, nvdsHelper.cust_cfg.lna_tia_lw_dccal_dc2);
            Assert.Equal(0u, nvdsHelper.cust_cfg.lna_tia_lw_dccal_dc3);
            Assert.Equal(0u, nvdsHelper.cust_cfg.lna_tia_md_dccal_dc0);
            Assert.Equal(0u, nvdsHelper.cust_cfg.lna_tia_md_dccal_dc1);
            Assert.Equal(0u, nvdsHelper.cust_cfg.lna_tia_md_dccal_dc2);
            Assert.Equal(0u, nvdsHelper.cust_cfg.lna_tia_md_dccal_dc3);
            Assert.Equal(0u, nvdsHelper.cust_cfg.lna_tia_hg_dccal_dc0);
            Assert.Equal(0u, nvdsHelper.cust_cfg.lna_tia_hg_dccal_dc1);
            Assert.Equal(0u, nvdsHelper.cust_cfg.lna_tia_hg_dccal_dc2);
            Assert.Equal(0u, nvdsHelper.cust_cfg.lna_tia_hg_dccal_dc3);
        }

        /// <summary>
        /// One static logger serves all tests and is passed as both loggers to set_logger.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger("test_run");
    }
}
