/*
 * Checks ProgrammingRouter on its CLib route the same way: a FakeItEasy fake of CLib is registered
 * in DI.DIMgr, the router is built and set to ProgrammingRouterType.CLib, and each operation is
 * tested once with the fake returning true and once returning false. Every stub matches all
 * arguments with A<T>._, so the tests pin down only that the router hands back the fake's boolean,
 * not which arguments reach it. xUnit creates a new class instance per test, so the fake and its
 * registration are redone for each test.
 */
using FakeItEasy;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace Belrelin.Lib.Tests
{
    public class ProgrammingRouter_UT_CLib
    {
        private CLib _clib;
        private ProgrammingRouter _sut;

        /// <summary>
        /// Builds a fresh fake for each test and puts it in DI.DIMgr under CLib before creating the
        /// router, then picks the CLib route with set_router_type.
        /// </summary>
        public ProgrammingRouter_UT_CLib()
        {
            _clib = A.Fake<CLib>();
            DI.DIMgr.register_service_by_instance<CLib>(_clib);
            _sut = new ProgrammingRouter();
            _sut.set_router_type(ProgrammingRouterType.CLib);
        }

        [Fact]
        public void program_bins_CLib_returns_true()
        {
            A.CallTo(() => _clib.MpProgramBins(
                A<ushort>._, A<List<ProgramInfo>>._, A<bool>._, A<bool>._, A<bool>._,
                A<string>._, A<bool>._, A<bool>._)).Returns(true);
            // An empty ProgramInfo list and a null string argument are enough here, because the
            // matchers in the stub accept any value, including null.
            Assert.True(_sut.program_bins(0, new List<ProgramInfo>(), false, false, false, null, false, false));
        }

        [Fact]
        public void program_bins_CLib_returns_false()
        {
            A.CallTo(() => _clib.MpProgramBins(
                A<ushort>._, A<List<ProgramInfo>>._, A<bool>._, A<bool>._, A<bool>._,
                A<string>._, A<bool>._, A<bool>._)).Returns(false);
            Assert.False(_sut.program_bins(0, new List<ProgramInfo>(), false, false, false, null, false, false));
        }

        [Fact]
        public void program_rram_erase_CLib_returns_true()
        {
            A.CallTo(() => _clib.MpProgramRRamErase(A<ushort>._, A<uint>._, A<uint>._)).Returns(true);
            Assert.True(_sut.program_rram_erase(0, 0, 0));
        }

        [Fact]
        public void program_rram_erase_CLib_returns_false()
        {
            A.CallTo(() => _clib.MpProgramRRamErase(A<ushort>._, A<uint>._, A<uint>._)).Returns(false);
            Assert.False(_sut.program_rram_erase(0, 0, 0));
        }

        [Fact]
        public void dump_rram_CLib_returns_true()
        {
            A.CallTo(() => _clib.MpDumpRram(A<ushort>._, A<string>._, A<uint>._, A<uint>._)).Returns(true);
            // out.bin is only an argument value; the faked MpDumpRram returns its configured
            // result without touching the path, so no file is expected to appear.
            Assert.True(_sut.dump_rram(0, "out.bin", 0, 0));
        }

        [Fact]
        public void dump_rram_CLib_returns_false()
        {
            A.CallTo(() => _clib.MpDumpRram(A<ushort>._, A<string>._, A<uint>._, A<uint>._)).Returns(false);
            Assert.False(_sut.dump_rram(0, "out.bin", 0, 0));
        }

        [Fact]
        public void dump_sec_jrnl_CLib_returns_true()
        {
            A.CallTo(() => _clib.MpDumpSecJrnl(A<ushort>._, A<string>._, A<StringBuilder>._)).Returns(true);
            // The StringBuilder passed in is not inspected afterwards; only the boolean result is
            // asserted.
            Assert.True(_sut.dump_sec_jrnl(0, "out.bin", new StringBuilder()));
        }

        [Fact]
        public void dump_sec_jrnl_CLib_returns_false()
        {
            A.CallTo(() => _clib.MpDumpSecJrnl(A<ushort>._, A<string>._, A<StringBuilder>._)).Returns(false);
            Assert.False(_sut.dump_sec_jrnl(0, "out.bin", new StringBuilder()));
        }

        [Fact]
        public void push_sec_jrnl_CLib_returns_true()
        {
            A.CallTo(() => _clib.MpPushSecJrnl(A<ushort>._, A<string>._, A<int>._)).Returns(true);
            Assert.True(_sut.push_sec_jrnl(0, "jrnl.bin", 0));
        }

        [Fact]
        public void push_sec_jrnl_CLib_returns_false()
        {
            A.CallTo(() => _clib.MpPushSecJrnl(A<ushort>._, A<string>._, A<int>._)).Returns(false);
            Assert.False(_sut.push_sec_jrnl(0, "jrnl.bin", 0));
        }

        [Fact]
        public void set_otp_atm33_CLib_returns_true()
        {
            // The byte[] matcher accepts the empty array passed below, and the byte matcher
            // accepts 0.
            A.CallTo(() => _clib.MpSetOtpAtm33(A<ushort>._, A<bool>._, A<bool>._, A<bool>._,
                A<byte[]>._, A<byte>._)).Returns(true);
            Assert.True(_sut.set_otp_atm33(0, false, false, false, new byte[0], 0));
        }

        [Fact]
        public void set_otp_atm33_CLib_returns_false()
        {
            A.CallTo(() => _clib.MpSetOtpAtm33(A<ushort>._, A<bool>._, A<bool>._, A<bool>._,
                A<byte[]>._, A<byte>._)).Returns(false);
            Assert.False(_sut.set_otp_atm33(0, false, false, false, new byte[0], 0));
        }

        [Fact]
        public void program_atm_CLib_returns_true()
        {
            // MpProgramAtm takes twelve parameters, so the stub lists one matcher for each, and
            // the router call below also passes twelve values.
            A.CallTo(() => _clib.MpProgramAtm(A<ushort>._, A<string>._, A<string>._,
                A<UserBinFileFrom>._, A<bool>._, A<bool>._, A<string>._, A<bool>._, A<bool>._,
                A<string>._, A<bool>._, A<bool>._)).Returns(true);
            // Null strings and UserBinFileFrom.Atm pass because every parameter is matched
            // with A<T>._.
            Assert.True(_sut.program_atm(0, "fw.atm", null, UserBinFileFrom.Atm, false, false,
                null, false, false, null, false, false));
        }

        [Fact]
        public void program_atm_CLib_returns_false()
        {
            A.CallTo(() => _clib.MpProgramAtm(A<ushort>._, A<string>._, A<string>._,
                A<UserBinFileFrom>._, A<bool>._, A<bool>._, A<string>._, A<bool>._, A<bool>._,
                A<string>._, A<bool>._, A<bool>._)).Returns(false);
            // Same call as the true case; only the stubbed result differs, so a router that
            // ignored the fake and returned a constant would fail one of the pair.
            Assert.False(_sut.program_atm(0, "fw.atm", null, UserBinFileFrom.Atm, false, false,
                null, false, false, null, false, false));
        }
    }
}
