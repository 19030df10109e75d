/*
 * Checks that the crystal-calibration helper makes and accepts an 8-byte image, and that the Cap
 * field survives conversion between the structure and its bytes.
 */
using Belrelin.Common;
using Belrelin.Lib;
using Xunit;

namespace Belrelin.UnitTest
{
    public class Atm34XtalCalHelper_UT
    {
        [Fact]
        public void create_new_returns_8_bytes()
        {
            Atm34XtalCalHelper helper = Atm34XtalCalHelper.create_new();
            Assert.Equal(8, helper.bytes.Length);
        }

        [Fact]
        public void load_from_bytes_preserves_cap()
        {
            // Build a buffer with a known Cap value
            atm34_xtal_cal source = new atm34_xtal_cal();
            source.Cap = 0x30;
            // DataConverter serialises the structure, so the helper is fed the same byte layout it
            // reads.
            byte[] buf = DataConverter.ToBytes(source);

            Atm34XtalCalHelper helper = Atm34XtalCalHelper.load_from_bytes(buf);
            Assert.Equal(0x30, helper.xtal_cal.Cap);
            Assert.Equal(8, helper.bytes.Length);
        }

        [Fact]
        public void cap_value_preserved_in_round_trip()
        {
            Atm34XtalCalHelper helper = Atm34XtalCalHelper.create_new();
            helper.xtal_cal.Cap = 0x7F;
            // Cap is changed after create_new, so this passes only if bytes is rebuilt from
            // xtal_cal when read.
            Atm34XtalCalHelper restored = Atm34XtalCalHelper.load_from_bytes(helper.bytes);
            Assert.Equal(0x7F, restored.xtal_cal.Cap);
        }
    }
}
