/*
 * Unit tests checking that the RRAM erase command maps the router's program_rram_erase result to
 * its status: true gives Success, false gives Fail. A new fake router is registered with DIMgr in
 * the constructor before each test.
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
    public class CliCmd_APT_DUT_RRAM_ERASE_UT
    {
        private ProgrammingRouter _router;

        public CliCmd_APT_DUT_RRAM_ERASE_UT()
        {
            _router = A.Fake<ProgrammingRouter>();
            DIMgr.register_service_by_instance<ProgrammingRouter>(_router);
        }

        [Fact]
        public void RRAM_ERASE_program_rram_erase_success_returns_Success()
        {
            // Wildcards on both uint arguments make the outcome independent of the values the
            // command passes by default.
            A.CallTo(() => _router.program_rram_erase(A<ushort>._, A<uint>._, A<uint>._)).Returns(true);
            var cmd = new CliCmd_APT_DUT_RRAM_ERASE();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Success, result.ret);
        }

        [Fact]
        public void RRAM_ERASE_program_rram_erase_fail_returns_Fail()
        {
            A.CallTo(() => _router.program_rram_erase(A<ushort>._, A<uint>._, A<uint>._)).Returns(false);
            var cmd = new CliCmd_APT_DUT_RRAM_ERASE();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Fail, result.ret);
        }
    }
}
