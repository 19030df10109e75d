/*
 * Tests how HwOtpBuilder.build turns the hardware OTP settings and the battery setting of a
 * ProgramDeviceContext into ProgramHwOtpBits entries. Each test starts with an empty OpenocdInfo
 * list and a fresh HwOtpBuilderOutput. It calls build once, then checks the tags appended to the
 * list and the is_hw_otp_added and is_battery_otp_added flags. Most tests also check is_pass on
 * the returned result. The battery cases show which BatterySetting values emit a battery OTP tag.
 */
using System;
using System.Collections.Generic;
using Belrelin.Common;
using Belrelin.DI;
using Belrelin.GUI;
using Belrelin.Lib;
using FakeItEasy;
using Xunit;

namespace Belrelin.UnitTest
{
    public class HwOtpBuilder_UT
    {
        public HwOtpBuilder_UT()
        {
            // xUnit builds a new instance of the class for each test, so a FakeItEasy fake of CLib
            // is registered with DIMgr again before every test.
            DIMgr.register_service_by_instance(A.Fake<CLib>());
        }

        [Fact]
        public void build_with_no_otp_adds_nothing()
        {
            // OTP is disabled with an empty index list, and LE1_8V_VBATLI is used as a battery
            // setting expected to emit nothing.
            var ctx = new ProgramDeviceContext
            {
                hw_otp_enabled = false,
                hw_otp_indexes = new List<int>(),
                battery_setting = BatterySetting.LE1_8V_VBATLI
            };
            var tags = new List<OpenocdInfo>();
            var output = new HwOtpBuilderOutput();

            var builder = new HwOtpBuilder();
            var result = builder.build(ctx, tags, output);

            Assert.True(result.is_pass);
            Assert.Empty(tags);
            // Both flags are checked, so neither the OTP path nor the battery path may report an
            // addition.
            Assert.False(output.is_hw_otp_added);
            Assert.False(output.is_battery_otp_added);
        }

        [Fact]
        public void build_with_hw_otp_indexes_adds_program_hw_otp_bits()
        {
            var ctx = new ProgramDeviceContext
            {
                hw_otp_enabled = true,
                hw_otp_indexes = new List<int> { 24, 25 },
                battery_setting = BatterySetting.LE1_8V_VBATLI
            };
            var tags = new List<OpenocdInfo>();
            var output = new HwOtpBuilderOutput();

            var builder = new HwOtpBuilder();
            var result = builder.build(ctx, tags, output);

            Assert.True(result.is_pass);
            Assert.True(output.is_hw_otp_added);
            // Two indexes still give exactly one tag, so all requested bits travel together in a
            // single ProgramHwOtpBits.
            Assert.Single(tags);
            // The cast throws if build appended some other OpenocdInfo subtype, which fails the
            // test.
            var otpTag = (ProgramHwOtpBits)tags[0];
            Assert.Contains((byte)24, otpTag.indexes);
            Assert.Contains((byte)25, otpTag.indexes);
        }

        [Fact]
        public void build_with_battery_le1_8v_recharge_adds_bit25()
        {
            var ctx = new ProgramDeviceContext
            {
                hw_otp_enabled = false,
                hw_otp_indexes = new List<int>(),
                battery_setting = BatterySetting.LE1_8V_RECHARGE_VBAT
            };
            var tags = new List<OpenocdInfo>();
            var output = new HwOtpBuilderOutput();

            var builder = new HwOtpBuilder();
            var result = builder.build(ctx, tags, output);

            Assert.True(result.is_pass);
            Assert.True(output.is_battery_otp_added);
            Assert.Single(tags);
            var otpTag = (ProgramHwOtpBits)tags[0];
            Assert.DoesNotContain((byte)24, otpTag.indexes);
            Assert.Contains((byte)25, otpTag.indexes);
            Assert.DoesNotContain((byte)26, otpTag.indexes);
        }

        [Fact]
        public void build_with_battery_experiment_adds_nothing()
        {
            var ctx = new ProgramDeviceContext
            {
                hw_otp_enabled = false,
                hw_otp_indexes = new List<int>(),
                battery_setting = BatterySetting.EXPERIMENT
            };
            var tags = new List<OpenocdInfo>();
            var output = new HwOtpBuilderOutput();

            var builder = new HwOtpBuilder();
            // The result is not checked here, only that EXPERIMENT appends nothing and leaves the
            // battery flag false.
            builder.build(ctx, tags, output);

            Assert.Empty(tags);
            Assert.False(output.is_battery_otp_added);
        }
        [Fact]
        public void build_battery_otp_not_emitted_when_not_atm_route()
        {
            var ctx = new ProgramDeviceContext
            {
                hw_otp_enabled = false,
                hw_otp_indexes = new List<int>(),
                battery_setting = BatterySetting.NOT_SELECT
            };
            var tags = new List<OpenocdInfo>();
            var output = new HwOtpBuilderOutput();

            var builder = new HwOtpBuilder();
            builder.build(ctx, tags, output);

            Assert.False(output.is_battery_otp_added);
            Assert.Empty(tags);
        }

        [Fact]
        public void build_battery_otp_emitted_when_atm_route()
        {
            var ctx = new ProgramDeviceContext
            {
                hw_otp_enabled = false,
                hw_otp_indexes = new List<int>(),
                battery_setting = BatterySetting.G1_8V_VBATLI
            };
            var tags = new List<OpenocdInfo>();
            var output = new HwOtpBuilderOutput();

            var builder = new HwOtpBuilder();
            builder.build(ctx, tags, output);

            Assert.True(output.is_battery_otp_added);
            Assert.Single(tags);
        }
    }
}
