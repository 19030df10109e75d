/*
 * Unit tests checking that the security journal dump command reports Success when the router's
 * dump_sec_jrnl returns true and Fail when it returns false. A fresh fake router is registered
 * with DIMgr before each test.
 */
using Autofac;
using FakeItEasy;

using System.Text;

using Belrelin;
using Belrelin.CLI;
using Belrelin.CLI.Tests;
using Belrelin.DI;
using Belrelin.Lib;
using Belrelin.XML;

using Xunit;


namespace Belrelin.CLI.Tests
{
    public class CliCmd_APT_DUT_SECJRNL_DUMP_UT
    {
        private ProgrammingRouter _router;

        public CliCmd_APT_DUT_SECJRNL_DUMP_UT()
        {
            _router = A.Fake<ProgrammingRouter>();
            DIMgr.register_service_by_instance<ProgrammingRouter>(_router);
        }

        [Fact]
        public void SECJRNL_DUMP_dump_sec_jrnl_success_returns_Success()
        {
            // The StringBuilder argument is matched by wildcard and the stub writes nothing into
            // it, so the two tests differ only in the boolean result.
            A.CallTo(() => _router.dump_sec_jrnl(A<ushort>._, A<string>._, A<StringBuilder>._)).Returns(true);
            var cmd = new CliCmd_APT_DUT_SECJRNL_DUMP();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Success, result.ret);
        }

        [Fact]
        public void SECJRNL_DUMP_dump_sec_jrnl_fail_returns_Fail()
        {
            A.CallTo(() => _router.dump_sec_jrnl(A<ushort>._, A<string>._, A<StringBuilder>._)).Returns(false);
            var cmd = new CliCmd_APT_DUT_SECJRNL_DUMP();
            var result = cmd.Run();
            Assert.Equal(CommandStatus.Fail, result.ret);
        }
    }
}
