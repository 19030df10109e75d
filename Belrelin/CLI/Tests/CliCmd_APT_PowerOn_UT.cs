/*
 * Unit tests for the APT power-on command. They mirror the power-off tests: fake CLib and
 * FtdiControlRouter registered in DIMgr, board type stubbed to 1. They check that a true or false
 * from the fake router's power_on becomes CommandStatus.Success or Fail.
 */
using Xunit;
using FakeItEasy;
using Belrelin.Lib;
using Belrelin.DI;

namespace Belrelin.CLI.Tests
{
    public class CliCmd_APT_PowerOn_UT
    {
        private CLib _clib;
        private FtdiControlRouter _ftdi_router;

        /// <summary>
        /// A new instance is built per test, so the fakes registered here are new each time and are
        /// in DIMgr before the command exists.
        /// </summary>
        public CliCmd_APT_PowerOn_UT()
        {
            _clib = A.Fake<CLib>();
            DIMgr.register_service_by_instance<CLib>(_clib);

            _ftdi_router = A.Fake<FtdiControlRouter>();
            DIMgr.register_service_by_instance<FtdiControlRouter>(_ftdi_router);
        }

        [Fact]
        public void PowerOn_non_ATMFG_ftdi_success_returns_Success()
        {
            A.CallTo(() => _clib.GetDutBoardType(A<ushort>._)).Returns(1);
            // Any device id matches, so only the returned boolean varies between the two tests.
            A.CallTo(() => _ftdi_router.power_on(A<ushort>._)).Returns(true);

            var cmd = new CliCmd_APT_PowerOn();
            var ret = cmd.Run();

            Assert.Equal(CommandStatus.Success, ret.ret);
        }

        [Fact]
        public void PowerOn_non_ATMFG_ftdi_fail_returns_Fail()
        {
            A.CallTo(() => _clib.GetDutBoardType(A<ushort>._)).Returns(1);
            A.CallTo(() => _ftdi_router.power_on(A<ushort>._)).Returns(false);

            var cmd = new CliCmd_APT_PowerOn();
            var ret = cmd.Run();

            Assert.Equal(CommandStatus.Fail, ret.ret);
        }
    }
}
