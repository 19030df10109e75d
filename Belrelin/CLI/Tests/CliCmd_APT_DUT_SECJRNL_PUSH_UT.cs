/*
 * Unit tests checking that the security journal push command maps the router's push_sec_jrnl
 * result to Success for true and Fail for false. The constructor registers a new fake router with
 * DIMgr, which xUnit repeats for each test.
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
    public class CliCmd_APT_DUT_SECJRNL_PUSH_UT
    {
        private ProgrammingRouter _router;

        public CliCmd_APT_DUT_SECJRNL_PUSH_UT()
        {
            _router = A.Fake<ProgrammingRouter>();
            DIMgr.register_service_by_instance<ProgrammingRouter>(_router);
        }

        [Fact]
        public void SECJRNL_PUSH_push_sec_jrnl_success_returns_Success()
        {
            // The string and int arguments are wildcards, so the stub does not depend on the
            // values the command passes.
            A.CallTo(() => _router.push_sec_jrnl(A<ushort>._, A<string>._, A<int>._)).Returns(true);
            var cmd = new CliCmd_APT_DUT_SECJRNL_PUSH();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Success, result.ret);
        }

        [Fact]
        public void SECJRNL_PUSH_push_sec_jrnl_fail_returns_Fail()
        {
            A.CallTo(() => _router.push_sec_jrnl(A<ushort>._, A<string>._, A<int>._)).Returns(false);
            var cmd = new CliCmd_APT_DUT_SECJRNL_PUSH();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Fail, result.ret);
        }
    }
}
