/*
 * Tests that TaskBurnTestCode.set_parameter copies read_lna_tia_cali_result.IsTest into the
 * private field is_save_lna_tia_dc_cal_result. The constructor fakes CLib and MpTaskRegistry in
 * DIMgr and injects a GuiXmlSetting singleton. Each test assigns a SharedContext, calls setup_sut
 * and then set_parameter, and reads the private field back by reflection.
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

namespace Belrelin.UnitTest {

    public class TaskBurnTestCode_set_parameter_UT : IDisposable
    {
        private CLib _clib;
        private const ushort TEST_DEV_ID = 1;

        public TaskBurnTestCode_set_parameter_UT()
        {
            _clib = A.Fake<CLib>();
            DIMgr.register_service_by_instance<CLib>(_clib);

            var task_registry = A.Fake<MpTaskRegistry>();
            // Any class name maps to the BurnTestCode item.
            A.CallTo(() => task_registry.found_test_item_for_class(A<string>._))
                .Returns(GuiTestItemName.BurnTestCode);
            DIMgr.register_service_by_instance<MpTaskRegistry>(task_registry);

            inject_gui_xml_setting();
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Overwrites the private static g_instance with a setting that has no test codes; the
        /// change is not undone in Dispose.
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

        /// <summary>
        /// Sets mp_item and the loggers. Each test assigns shared_context before calling this.
        /// </summary>
        private void setup_sut(TaskBurnTestCode sut)
        {
            sut.mp_item = new MPItem(TEST_DEV_ID, 0, ExecuteSituation.Always);
            sut.set_logger(_logger, _logger);
        }

        /// <summary>
        /// Builds a minimal setting with empty sections; only the device id and the LNA flag are
        /// chosen by the test.
        /// </summary>
        private SettingObjectForParallelTask make_setting(bool read_lna_is_test)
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
            setting.test.read_lna_tia_cali_result.IsTest = read_lna_is_test;
            return setting;
        }

        [Fact]
        public void set_parameter__read_lna_disabled__is_save_is_false()
        {
            var sut = new TaskBurnTestCode();
            sut.shared_context = new SharedContext(null,
                A.Fake<ISharedContextNotifier>());
            setup_sut(sut);

            var setting = make_setting(false);
            sut.set_parameter(setting);

            // The field is private, so it is read by reflection. If the name changes, GetField
            // returns null and the test fails with a NullReferenceException rather than an
            // assertion.
            var field = typeof(TaskBurnTestCode).GetField(
                "is_save_lna_tia_dc_cal_result",
                BindingFlags.NonPublic | BindingFlags.Instance);
            var result = (bool)field.GetValue(sut);
            Assert.False(result);
        }

        [Fact]
        public void set_parameter__read_lna_enabled__is_save_is_true()
        {
            var sut = new TaskBurnTestCode();
            sut.shared_context = new SharedContext(null,
                A.Fake<ISharedContextNotifier>());
            setup_sut(sut);

            var setting = make_setting(true);
            sut.set_parameter(setting);

            var field = typeof(TaskBurnTestCode).GetField(
                "is_save_lna_tia_dc_cal_result",
                BindingFlags.NonPublic | BindingFlags.Instance);
            var result = (bool)field.GetValue(sut);
            Assert.True(result);
        }

        /// <summary>
        /// One static logger is shared by both tests and passed as both loggers to set_logger.
        /// </summary>
        private static readonly Logger _logger = LogManager.GetLogger("test");
    }

}
