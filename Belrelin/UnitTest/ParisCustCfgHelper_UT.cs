/*
 * Tests that the Paris customer-config helper sizes its byte image by the pmu_top_pmu2 flag, 8
 * bytes without it and 12 with it, and sets that flag from the length of the bytes it loads.
 */
using System;
using Belrelin.Common;
using Belrelin.Lib;
using Xunit;

namespace Belrelin.UnitTest
{
    public class ParisCustCfgHelper_UT
    {
        [Fact]
        public void create_new_returns_8_bytes_without_pmu_top_pmu2()
        {
            ParisCustCfgHelper helper = ParisCustCfgHelper.create_new_cust_cfg();
            Assert.False(helper.is_has_pmu_top_pmu2);
            Assert.Equal(8, helper.cust_cfg_bytes.Length);
        }

        [Fact]
        public void load_from_8_bytes_sets_flag_false()
        {
            paris_cust_cfg source = new paris_cust_cfg();
            source.Cap = 0x42;
            // DataConverter yields the full 12-byte structure; copying only its first 8 bytes
            // builds the shorter layout while keeping Cap, which lies in that prefix.
            byte[] buf = DataConverter.ToBytes(source);
            byte[] eight = new byte[8];
            Array.Copy(buf, eight, 8);

            ParisCustCfgHelper helper = ParisCustCfgHelper.load_cust_cfg_from_bytes(eight);
            Assert.False(helper.is_has_pmu_top_pmu2);
            Assert.Equal(0x42, helper.cust_cfg.Cap);
            Assert.Equal(8, helper.cust_cfg_bytes.Length);
        }

        [Fact]
        public void load_from_12_bytes_sets_flag_true()
        {
            paris_cust_cfg source = new paris_cust_cfg();
            source.Cap = 0x10;
            source.Cap32K = 0x1F;

            // The full 12 bytes include Cap32K, so loading them is expected to set the flag and
            // keep Cap32K at 0x1F.
            ParisCustCfgHelper helper = ParisCustCfgHelper.load_cust_cfg_from_bytes(DataConverter.ToBytes(source));
            Assert.True(helper.is_has_pmu_top_pmu2);
            Assert.Equal(0x1F, helper.cust_cfg.Cap32K);
            Assert.Equal(12, helper.cust_cfg_bytes.Length);
        }

        [Fact]
        public void get_bytes_with_flag_true_returns_12_bytes()
        {
            ParisCustCfgHelper helper = ParisCustCfgHelper.create_new_cust_cfg();
            // Turning the flag on after creation is expected to grow cust_cfg_bytes from 8 to 12,
            // so the bytes follow the flag when read.
            helper.is_has_pmu_top_pmu2 = true;
            helper.cust_cfg.Cap32K = 0x05;
            Assert.Equal(12, helper.cust_cfg_bytes.Length);
        }

        [Fact]
        public void cap_value_preserved_in_round_trip()
        {
            ParisCustCfgHelper helper = ParisCustCfgHelper.create_new_cust_cfg();
            helper.cust_cfg.Cap = 0xAB;
            ParisCustCfgHelper restored = ParisCustCfgHelper.load_cust_cfg_from_bytes(helper.cust_cfg_bytes);
            Assert.Equal(0xAB, restored.cust_cfg.Cap);
        }
    }
}
