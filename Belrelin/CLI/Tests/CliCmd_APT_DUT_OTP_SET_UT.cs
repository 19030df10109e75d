/*
 * Unit tests checking that the OTP set command turns the router's set_otp_atm33 result into its
 * command status: true gives Success, false gives Fail. A fresh fake router is registered with
 * DIMgr in the constructor, which xUnit runs before every test, so each test's stubbing starts
 * clean.
 */
using Autofac;
using FakeItEasy;


using Belrelin;
using Belrelin.CLI;
using Belrelin.CLI.Tests;
using Belrelin.DI;
using Belrelin.Lib;
using Belrelin.XML;

using Xunit;


namespace Belrelin.CLI.Tests
{
    public class CliCmd_APT_DUT_OTP_SET_UT
    {
        private ProgrammingRouter _router;

        public CliCmd_APT_DUT_OTP_SET_UT()
        {
            _router = A.Fake<ProgrammingRouter>();
            DIMgr.register_service_by_instance<ProgrammingRouter>(_router);
        }

        [Fact]
        public void OTP_SET_set_otp_atm33_success_returns_Success()
        {
            // A<T>._ matches any value, so the stub answers whatever arguments the command passes
            // with its default settings.
            A.CallTo(() => _router.set_otp_atm33(A<ushort>._, A<bool>._, A<bool>._, A<bool>._, A<byte[]>._, A<byte>._)).Returns(true);
            var cmd = new CliCmd_APT_DUT_OTP_SET();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Success, result.ret);
        }

        [Fact]
        public void OTP_SET_set_otp_atm33_fail_returns_Fail()
        {
            A.CallTo(() => _router.set_otp_atm33(A<ushort>._, A<bool>._, A<bool>._, A<bool>._, A<byte[]>._, A<byte>._)).Returns(false);
            var cmd = new CliCmd_APT_DUT_OTP_SET();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Fail, result.ret);
        }
    }
}
