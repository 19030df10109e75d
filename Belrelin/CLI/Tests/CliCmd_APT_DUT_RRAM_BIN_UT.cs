/*
 * Unit tests checking that the RRAM binary command maps the router's program_bins result to its
 * status: Success for true and Fail for false. The constructor registers a new fake
 * ProgrammingRouter with DIMgr before each test. Each test then stubs program_bins before building
 * and running the command.
 */
using Autofac;
using FakeItEasy;

using System.Collections.Generic;

using Belrelin;
using Belrelin.CLI;
using Belrelin.CLI.Tests;
using Belrelin.DI;
using Belrelin.Lib;
using Belrelin.XML;

using Xunit;


namespace Belrelin.CLI.Tests
{
    public class CliCmd_APT_DUT_RRAM_BIN_UT
    {
        private ProgrammingRouter _router;

        public CliCmd_APT_DUT_RRAM_BIN_UT()
        {
            _router = A.Fake<ProgrammingRouter>();
            DIMgr.register_service_by_instance<ProgrammingRouter>(_router);
        }

        [Fact]
        public void RRAM_BIN_program_bins_success_returns_Success()
        {
            // All eight parameters use wildcards, including the ProgramInfo list, so the stub
            // applies no matter which list the command passes.
            A.CallTo(() => _router.program_bins(A<ushort>._, A<List<ProgramInfo>>._, A<bool>._, A<bool>._, A<bool>._, A<string>._, A<bool>._, A<bool>._)).Returns(true);
            var cmd = new CliCmd_APT_DUT_RRAM_BIN();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Success, result.ret);
        }

        [Fact]
        public void RRAM_BIN_program_bins_fail_returns_Fail()
        {
            A.CallTo(() => _router.program_bins(A<ushort>._, A<List<ProgramInfo>>._, A<bool>._, A<bool>._, A<bool>._, A<string>._, A<bool>._, A<bool>._)).Returns(false);
            var cmd = new CliCmd_APT_DUT_RRAM_BIN();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Fail, result.ret);
        }
    }
}
