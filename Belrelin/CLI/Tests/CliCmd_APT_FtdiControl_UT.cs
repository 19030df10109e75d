/*
 * Unit tests checking that the FTDI control command returns Success when the FtdiControlRouter's
 * ftdi_pin_control call returns true and Fail when it returns false. The fake registered with
 * DIMgr here is a FtdiControlRouter rather than a ProgrammingRouter, created anew in the
 * constructor for each test.
 */
using Autofac;
using FakeItEasy;


using Belrelin;
using Belrelin.CLI;
using Belrelin.CLI.Tests;
using Belrelin.DI;
using Belrelin.Lib;

using Xunit;


namespace Belrelin.CLI.Tests
{
    public class CliCmd_APT_FtdiControl_UT
    {
        private FtdiControlRouter _ftdi_router;

        public CliCmd_APT_FtdiControl_UT()
        {
            _ftdi_router = A.Fake<FtdiControlRouter>();
            DIMgr.register_service_by_instance<FtdiControlRouter>(_ftdi_router);
        }

        [Fact]
        public void FtdiControl_ftdi_pin_control_success_returns_Success()
        {
            // Any string and boolean match, so the result holds whatever default values the
            // command uses.
            A.CallTo(() => _ftdi_router.ftdi_pin_control(A<ushort>._, A<string>._, A<bool>._)).Returns(true);
            var cmd = new CliCmd_APT_FtdiControl();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Success, result.ret);
        }

        [Fact]
        public void FtdiControl_ftdi_pin_control_fail_returns_Fail()
        {
            A.CallTo(() => _ftdi_router.ftdi_pin_control(A<ushort>._, A<string>._, A<bool>._)).Returns(false);
            var cmd = new CliCmd_APT_FtdiControl();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Fail, result.ret);
        }
    }
}
