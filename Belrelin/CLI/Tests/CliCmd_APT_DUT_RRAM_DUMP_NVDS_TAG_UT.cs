/*
 * A single unit test checking that the NVDS tag dump command returns Fail when the router's
 * dump_rram call reports false. The constructor registers a fresh fake router with DIMgr. The stub
 * matches any arguments, so the command's own default values decide nothing here.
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
    public class CliCmd_APT_DUT_RRAM_DUMP_NVDS_TAG_UT
    {
        private ProgrammingRouter _router;

        public CliCmd_APT_DUT_RRAM_DUMP_NVDS_TAG_UT()
        {
            _router = A.Fake<ProgrammingRouter>();
            DIMgr.register_service_by_instance<ProgrammingRouter>(_router);
        }

        [Fact]
        public void DUMP_NVDS_TAG_dump_rram_fail_returns_Fail()
        {
            A.CallTo(() => _router.dump_rram(A<ushort>._, A<string>._, A<uint>._, A<uint>._)).Returns(false);
            var cmd = new CliCmd_APT_DUT_RRAM_DUMP_NVDS_TAG();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Fail, result.ret);
        }
    }
}
