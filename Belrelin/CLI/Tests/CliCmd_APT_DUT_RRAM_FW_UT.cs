/*
 * Unit tests checking that the RRAM firmware command, set to its ATM mode, reports Success or Fail
 * according to the router's program_bins result. The constructor registers fresh CLib and
 * ProgrammingRouter fakes with DIMgr and replaces the CliGlobalValue singleton, so each test
 * starts from new shared state. Tests stub the CLib file calls and program_bins, then build the
 * command through make_atm_sut.
 */
using Autofac;
using FakeItEasy;

using System;
using System.Collections.Generic;
using System.Reflection;

using Belrelin;
using Belrelin.CLI;
using Belrelin.CLI.Tests;
using Belrelin.DI;
using Belrelin.Lib;
using Belrelin.XML;

using Xunit;


namespace Belrelin.CLI.Tests
{
    public class CliCmd_APT_DUT_RRAM_FW_UT
    {
        private CLib _clib;
        private ProgrammingRouter _router;

        public CliCmd_APT_DUT_RRAM_FW_UT()
        {
            _clib = A.Fake<CLib>();
            DIMgr.register_service_by_instance<CLib>(_clib);
            _router = A.Fake<ProgrammingRouter>();
            DIMgr.register_service_by_instance<ProgrammingRouter>(_router);

            // Reset CliGlobalValue singleton
            var instanceType = typeof(CliGlobalValue);
            // g_instance is the private static field holding the singleton; if it is renamed,
            // GetField returns null and SetValue below throws, failing every test at construction.
            var instanceField = instanceType.GetField("g_instance", BindingFlags.NonPublic | BindingFlags.Static);
            // Passing true lets Activator use a non-public constructor, so a new instance replaces
            // one that earlier tests may have changed.
            var newInstance = (CliGlobalValue)Activator.CreateInstance(instanceType, true);
            instanceField.SetValue(null, newInstance);
        }

        /// <summary>
        /// Builds the command and sets its private bin_type field to BinType.Atm by reflection, so
        /// both tests exercise the ATM setting.
        /// </summary>
        private CliCmd_APT_DUT_RRAM_FW make_atm_sut()
        {
            var sut = new CliCmd_APT_DUT_RRAM_FW();
            // Set bin_type to ATM via private field
            var binTypeField = typeof(CliCmd_APT_DUT_RRAM_FW).GetField("bin_type", BindingFlags.NonPublic | BindingFlags.Instance);
            binTypeField.SetValue(sut, CliCmd_APT_DUT_RRAM_FW.BinType.Atm);
            return sut;
        }

        [Fact]
        public void RRAM_FW_ATM_program_bins_success_returns_Success()
        {
            var out_bins = new List<ProgramInfo>();
            A.CallTo(() => _clib.GetAtmFileInfor(A<string>._)).Returns(new AtmFile { name = "ATM33XX" });
            // The out argument in the call spec is not used for matching;
            // AssignsOutAndRefParameters hands the caller an empty ProgramInfo list alongside the
            // true result.
            A.CallTo(() => _clib.GetBinsFromAtm(out out_bins, A<string>._)).Returns(true).AssignsOutAndRefParameters(new List<ProgramInfo>());
            A.CallTo(() => _router.program_bins(A<ushort>._, A<List<ProgramInfo>>._, A<bool>._, A<bool>._, A<bool>._, A<string>._, A<bool>._, A<bool>._)).Returns(true);
            var cmd = make_atm_sut();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Success, result.ret);
        }

        [Fact]
        public void RRAM_FW_ATM_program_bins_fail_returns_Fail()
        {
            var out_bins = new List<ProgramInfo>();
            A.CallTo(() => _clib.GetAtmFileInfor(A<string>._)).Returns(new AtmFile { name = "ATM33XX" });
            A.CallTo(() => _clib.GetBinsFromAtm(out out_bins, A<string>._)).Returns(true).AssignsOutAndRefParameters(new List<ProgramInfo>());
            A.CallTo(() => _router.program_bins(A<ushort>._, A<List<ProgramInfo>>._, A<bool>._, A<bool>._, A<bool>._, A<string>._, A<bool>._, A<bool>._)).Returns(false);
            var cmd = make_atm_sut();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Fail, result.ret);
        }
    }
}
