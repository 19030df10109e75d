/*
 * Checks that FtdiControlRouter, switched to its CLib route, hands back the boolean that a
 * FakeItEasy fake of CLib is set to return for power on, power off and pin control. The
 * constructor registers the fake in DI.DIMgr, builds the router and sets its type. xUnit runs the
 * constructor again for each test, so every test starts from a new fake.
 */
using FakeItEasy;
using Xunit;

namespace Belrelin.Lib.Tests
{
    public class FtdiControlRouter_UT_CLib
    {
        private CLib _clib;
        private FtdiControlRouter _sut;

        public FtdiControlRouter_UT_CLib()
        {
            _clib = A.Fake<CLib>();
            DI.DIMgr.register_service_by_instance<CLib>(_clib);
            _sut = new FtdiControlRouter();
            _sut.set_router_type(FtdiControlRouterType.CLib);
        }

        [Fact]
        public void power_on_CLib_calls_FtdiPowerOn_returns_true()
        {
            // Each test stubs one CLib method with A<T>._ matchers, so any arguments match,
            // including the 0 and "reset" values used here. It then asserts that the router's
            // result equals the stubbed value.
            A.CallTo(() => _clib.FtdiPowerOn(A<ushort>._)).Returns(true);
            Assert.True(_sut.power_on(0));
        }

        [Fact]
        public void power_on_CLib_calls_FtdiPowerOn_returns_false()
        {
            A.CallTo(() => _clib.FtdiPowerOn(A<ushort>._)).Returns(false);
            Assert.False(_sut.power_on(0));
        }

        [Fact]
        public void power_off_CLib_calls_FtdiPowerOff_returns_true()
        {
            A.CallTo(() => _clib.FtdiPowerOff(A<ushort>._)).Returns(true);
            Assert.True(_sut.power_off(0));
        }

        [Fact]
        public void power_off_CLib_calls_FtdiPowerOff_returns_false()
        {
            A.CallTo(() => _clib.FtdiPowerOff(A<ushort>._)).Returns(false);
            Assert.False(_sut.power_off(0));
        }

        [Fact]
        public void ftdi_pin_control_CLib_calls_FtdiPinControl_returns_true()
        {
            A.CallTo(() => _clib.FtdiPinControl(A<ushort>._, A<string>._, A<bool>._)).Returns(true);
            Assert.True(_sut.ftdi_pin_control(0, "reset", false));
        }

        [Fact]
        public void ftdi_pin_control_CLib_calls_FtdiPinControl_returns_false()
        {
            A.CallTo(() => _clib.FtdiPinControl(A<ushort>._, A<string>._, A<bool>._)).Returns(false);
            Assert.False(_sut.ftdi_pin_control(0, "reset", false));
        }
    }
}
