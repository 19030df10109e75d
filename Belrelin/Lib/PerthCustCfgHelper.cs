/*
 * Wraps a perth_cust_cfg struct whose last 8 bytes hold three optional fields, in order:
 * pbr_offset (2), rtt_offset (2) and pmu_top_pmu2 (4). Loading records which of these fields the
 * input length covers. cust_cfg_bytes then cuts the serialized struct back to the longest length
 * those flags allow. Instances come only from the two static factories.
 */
using Belrelin.Common;
using System;

namespace Belrelin.Lib
{
    public class PerthCustCfgHelper
    {
        public bool is_has_pbr_offset { get; set; } = false;
        public bool is_has_rtt_offset { get; set; } = false;
        public bool is_has_pmu_top_pmu2 { get; set; } = false;
        public perth_cust_cfg cust_cfg { get; private set; } = null;
        private PerthCustCfgHelper() { }

        public static PerthCustCfgHelper create_new_cust_cfg()
        {
            PerthCustCfgHelper helper = new PerthCustCfgHelper();
            helper.cust_cfg = new perth_cust_cfg();
            return helper;
        }

        private static int full_cust_cfg_size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(perth_cust_cfg));
        private static int pbr_offset_size = 2;
        private static int rtt_offset_size = 2;
        private static int pmu_top_pmu2_size = 4;
        public static PerthCustCfgHelper load_cust_cfg_from_bytes(byte[] data)
        {
            var helper = new PerthCustCfgHelper();

            helper.cust_cfg = DataConverter.FromBytes<perth_cust_cfg>(data);

            int data_size = data.Length;
            // With a full size of F, a length of F sets all three flags, F - 4 sets pbr and rtt, F
            // - 6 sets pbr only, and F - 8 or less sets none. A length between thresholds, such as
            // F - 5, counts only the fields it fully covers.
            helper.is_has_pbr_offset = data_size >= (full_cust_cfg_size - pmu_top_pmu2_size - rtt_offset_size);
            helper.is_has_rtt_offset = data_size >= (full_cust_cfg_size - pmu_top_pmu2_size);
            helper.is_has_pmu_top_pmu2 = data_size == (full_cust_cfg_size);

            return helper;
        }

        public byte[] cust_cfg_bytes
        {
            get
            {
                var datas = DataConverter.ToBytes(cust_cfg);

                int byte_count = 0;
                // The highest set flag decides the length, so setting is_has_pmu_top_pmu2 alone
                // still yields the full F bytes whatever the other two flags are.
                if (is_has_pmu_top_pmu2)
                {
                    byte_count = full_cust_cfg_size;
                }
                else if (is_has_rtt_offset)
                {
                    byte_count = full_cust_cfg_size - pmu_top_pmu2_size;
                }
                else if (is_has_pbr_offset)
                {
                    byte_count = full_cust_cfg_size - pmu_top_pmu2_size - rtt_offset_size;
                }
                else
                {
                    byte_count = full_cust_cfg_size - pmu_top_pmu2_size - rtt_offset_size - pbr_offset_size;
                }
                Array.Resize(ref datas, byte_count);
                return datas;
            }
        }
    }
}
