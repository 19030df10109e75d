/*
 * Checks that the burn-test-code command turns the router's programming result into its command
 * status. The constructor registers fakes for CLib, ProgrammingRouter and XmlSer in the DI
 * container. It creates an empty .atm file, and through reflection it installs fresh CliXmlSetting
 * and CliGlobalValue singletons whose test code map points the Paris_B0 ROM version at that file.
 * Each test stubs the chip query to report that chip, makes program_atm return true or false, runs
 * the command and checks for Success or Fail.
 */
using Belrelin;
using Belrelin.DI;
using Belrelin.Lib;
using Belrelin.XML;
using FakeItEasy;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Belrelin.CLI.Tests
{
    public class CliCmd_APT_DUT_BurnTestCode_UT
    {
        /// <summary>
        /// Kept as fields so each test can add its own call setups to the same fakes that the DI
        /// container hands out.
        /// </summary>
        CLib _clib;
        ProgrammingRouter _router;
        string _atm_tmp_path;

        public CliCmd_APT_DUT_BurnTestCode_UT()
        {
            _clib = A.Fake<CLib>();
            DIMgr.register_service_by_instance<CLib>(_clib);

            _router = A.Fake<ProgrammingRouter>();
            DIMgr.register_service_by_instance<ProgrammingRouter>(_router);

            var xml_ser = A.Fake<XmlSer>();
            // Serialization through the fake does nothing, so no settings content is written while
            // the command runs.
            A.CallTo(() => xml_ser.SerializeObject(A<string>._, A<object>._))
                .DoesNothing();
            DIMgr.register_service_by_instance<XmlSer>(xml_ser);

            // GetTempFileName creates a zero-byte .tmp file, and ChangeExtension only changes the
            // path string, so WriteAllBytes creates a separate empty .atm file next to it.
            _atm_tmp_path = Path.ChangeExtension(Path.GetTempFileName(), ".atm");
            File.WriteAllBytes(_atm_tmp_path, new byte[] { });

            // CliXmlSetting has no public constructor, so Activator is called with nonPublic true,
            // and the instance is then written into the static g_instance field, replacing the
            // singleton for later readers.
            var test = Activator.CreateInstance(typeof(CliXmlSetting), true) as CliXmlSetting;
            var dict = typeof(CliXmlSetting).GetProperty("test_code_map")
                        .GetValue(test) as Dictionary<string, TestCodeDescriptor>;
            // The key is the description attribute text of ROM_VERSION.Paris_B0, not the enum
            // name.
            dict[Common.AttributeUtils.GetDescription(Common.ROM_VERSION.Paris_B0)] =
                new CustomTestCodeDescriptor { filepath = _atm_tmp_path };
            typeof(CliXmlSetting).GetField("g_instance",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic
                ).SetValue(null, test);

            // Installing a new CliGlobalValue replaces any global value left behind by an earlier
            // test.
            var gv = Activator.CreateInstance(typeof(CliGlobalValue), true) as CliGlobalValue;
            typeof(CliGlobalValue).GetField("g_instance",
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic
                ).SetValue(null, gv);
        }

        void setup_chip_info_mock()
        {
            bool out_flash = false;
            // The chip answers as an ATM33xx-5, the ROM version whose test code the constructor
            // registers. The out argument is only a placeholder for matching;
            // AssignsOutAndRefParameters decides the value the caller receives, here false.
            A.CallTo(() => _clib.MpChipInfo(
                    A<ushort>._, A<bool>._, A<bool>._, A<System.Text.StringBuilder>._, A<int>._, out out_flash))
                .Invokes(call => call.GetArgument<System.Text.StringBuilder>(3).Append("ATM33XX-5"))
                .Returns(true)
                .AssignsOutAndRefParameters(false);
        }

        [Fact]
        public void BurnTestCode_ATM_program_atm_success_returns_Success()
        {
            setup_chip_info_mock();

            // All twelve arguments are wildcards, so the stubbed result applies whatever paths and
            // flags the command passes.
            A.CallTo(() => _router.program_atm(
                    A<ushort>._, A<string>._, A<string>._, A<UserBinFileFrom>._,
                    A<bool>._, A<bool>._, A<string>._,
                    A<bool>._, A<bool>._, A<string>._,
                    A<bool>._, A<bool>._))
                .Returns(true);

            var cmd = new CliCmd_APT_DUT_BurnTestCode();
            var ret = cmd.Run();
            Assert.Equal(CommandStatus.Success, ret.ret);
        }

        [Fact]
        public void BurnTestCode_ATM_program_atm_fail_returns_Fail()
        {
            setup_chip_info_mock();

            // Same wildcard match as in the success test; only the returned false differs, and it
            // must surface as CommandStatus.Fail.
            A.CallTo(() => _router.program_atm(
                    A<ushort>._, A<string>._, A<string>._, A<UserBinFileFrom>._,
                    A<bool>._, A<bool>._, A<string>._,
                    A<bool>._, A<bool>._, A<string>._,
                    A<bool>._, A<bool>._))
                .Returns(false);

            var cmd = new CliCmd_APT_DUT_BurnTestCode();
            var ret = cmd.Run();
            Assert.Equal(CommandStatus.Fail, ret.ret);
        }
    }
}
