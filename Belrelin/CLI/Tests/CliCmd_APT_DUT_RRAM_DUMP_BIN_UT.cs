/*
 * Unit tests checking that the RRAM binary dump command reports Success when the router's
 * dump_rram returns true and Fail when it returns false. The constructor registers a new fake
 * router with DIMgr before each test. Each test stubs dump_rram before creating the command.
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
    public class CliCmd_APT_DUT_RRAM_DUMP_BIN_UT
    {
        private ProgrammingRouter _router;

        public CliCmd_APT_DUT_RRAM_DUMP_BIN_UT()
        {
            _router = A.Fake<ProgrammingRouter>();
            DIMgr.register_service_by_instance<ProgrammingRouter>(_router);
        }

        [Fact]
        public void DUMP_BIN_dump_rram_success_returns_Success()
        {
            A.CallTo(() => _router.dump_rram(A<ushort>._, A<string>._, A<uint>._, A<uint>._)).Returns(true);
            var cmd = new CliCmd_APT_DUT_RRAM_DUMP_BIN();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Success, result.ret);
        }

        [Fact]
        public void DUMP_BIN_dump_rram_fail_returns_Fail()
        {
            // Only the stubbed return value differs from the success test, and the command is run
            // with no options set in either case.
            A.CallTo(() => _router.dump_rram(A<ushort>._, A<string>._, A<uint>._, A<uint>._)).Returns(false);
            var cmd = new CliCmd_APT_DUT_RRAM_DUMP_BIN();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Fail, result.ret);
        }
    }
}
