/*
 * Checks how the Perth customer-config helper maps a config's byte length to three optional
 * sections: 52 bytes has none, 54 adds the pbr offset, 56 adds the rtt offset as well, and 60 adds
 * pmu_top_pmu2. The sections stack in that order, so each flag implies the ones before it, and a
 * new config starts at the 52-byte base.
 */
using Belrelin.Common;
using Belrelin.Lib;
using Xunit;

namespace Belrelin.UnitTest
{
    public class PerthCustCfgHelper_UT
    {
        [Fact]
        public void create_new_returns_52_bytes()
        {
            PerthCustCfgHelper helper = PerthCustCfgHelper.create_new_cust_cfg();
            Assert.False(helper.is_has_pbr_offset);
            Assert.False(helper.is_has_rtt_offset);
            Assert.False(helper.is_has_pmu_top_pmu2);
            Assert.Equal(52, helper.cust_cfg_bytes.Length);
        }

        [Fact]
        public void load_from_52_bytes_all_flags_false()
        {
            // Zero-filled buffers serve only to set the length here; the helper is expected to
            // choose its flags from the size alone.
            byte[] buf = new byte[52];
            PerthCustCfgHelper helper = PerthCustCfgHelper.load_cust_cfg_from_bytes(buf);
            Assert.False(helper.is_has_pbr_offset);
            Assert.False(helper.is_has_rtt_offset);
            Assert.False(helper.is_has_pmu_top_pmu2);
            Assert.Equal(52, helper.cust_cfg_bytes.Length);
        }

        [Fact]
        public void load_from_54_bytes_pbr_offset_only()
        {
            // 52 + 2 = 54 bytes is enough for the pbr offset but not for the rtt offset.
            byte[] buf = new byte[54];
            PerthCustCfgHelper helper = PerthCustCfgHelper.load_cust_cfg_from_bytes(buf);
            Assert.True(helper.is_has_pbr_offset);
            Assert.False(helper.is_has_rtt_offset);
            Assert.False(helper.is_has_pmu_top_pmu2);
            Assert.Equal(54, helper.cust_cfg_bytes.Length);
        }

        [Fact]
        public void load_from_56_bytes_rtt_offset_included()
        {
            // 54 + 2 = 56 bytes adds the rtt offset; another 4 bytes would be needed for
            // pmu_top_pmu2.
            byte[] buf = new byte[56];
            PerthCustCfgHelper helper = PerthCustCfgHelper.load_cust_cfg_from_bytes(buf);
            Assert.True(helper.is_has_pbr_offset);
            Assert.True(helper.is_has_rtt_offset);
            Assert.False(helper.is_has_pmu_top_pmu2);
            Assert.Equal(56, helper.cust_cfg_bytes.Length);
        }

        [Fact]
        public void load_from_60_bytes_all_flags_true()
        {
            perth_cust_cfg source = new perth_cust_cfg();
            source.Cap32K = 0x1F;
            byte[] buf = DataConverter.ToBytes(source); // 60 bytes

            PerthCustCfgHelper helper = PerthCustCfgHelper.load_cust_cfg_from_bytes(buf);
            Assert.True(helper.is_has_pbr_offset);
            Assert.True(helper.is_has_rtt_offset);
            Assert.True(helper.is_has_pmu_top_pmu2);
            Assert.Equal(0x1F, helper.cust_cfg.Cap32K);
            Assert.Equal(60, helper.cust_cfg_bytes.Length);
        }

        [Fact]
        public void cap32k_round_trip()
        {
            PerthCustCfgHelper original = PerthCustCfgHelper.create_new_cust_cfg();
            // Only the pmu flag is set, yet the serialised image is expected to be 60 bytes, the
            // full size, so loading it back turns on all three flags and keeps Cap32K.
            original.is_has_pmu_top_pmu2 = true;
            original.cust_cfg.Cap32K = 0x0A;
            PerthCustCfgHelper restored = PerthCustCfgHelper.load_cust_cfg_from_bytes(original.cust_cfg_bytes);
            Assert.Equal(0x0A, restored.cust_cfg.Cap32K);
            Assert.Equal(60, restored.cust_cfg_bytes.Length);
        }
    }
}
