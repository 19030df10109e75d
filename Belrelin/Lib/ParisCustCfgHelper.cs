/*
 * Wraps a paris_cust_cfg struct and tracks whether its trailing 4-byte pmu_top_pmu2 part is
 * present, so bytes read without that part are written back without it. Instances come only from
 * the two static factories.
 */
using Belrelin.Common;
using System;

namespace Belrelin.Lib
{
    public class ParisCustCfgHelper
    {
        public bool is_has_pmu_top_pmu2 { get; set; } = false;
        public paris_cust_cfg cust_cfg { get; private set; } = null;
        private ParisCustCfgHelper() { }

        public static ParisCustCfgHelper create_new_cust_cfg()
        {
            ParisCustCfgHelper helper = new ParisCustCfgHelper();
            helper.cust_cfg = new paris_cust_cfg();
            return helper;
        }

        private static int full_cust_cfg_size = System.Runtime.InteropServices.Marshal.SizeOf(typeof(paris_cust_cfg));
        private static int pmu_top_pmu2_size = 4;
        public static ParisCustCfgHelper load_cust_cfg_from_bytes(byte[] data)
        {
            var helper = new ParisCustCfgHelper();

            helper.cust_cfg = DataConverter.FromBytes<paris_cust_cfg>(data);
            // Only an input of exactly the full marshalled size counts as having the part; any
            // shorter length sets the flag false.
            helper.is_has_pmu_top_pmu2 = data.Length == full_cust_cfg_size;
            return helper;
        }

        public byte[] cust_cfg_bytes
        {
            get
            {
                var datas = DataConverter.ToBytes(cust_cfg);

                // When the flag is false, the last 4 bytes are cut off, so with a full size of N
                // the result is N - 4 bytes.
                int byte_count = is_has_pmu_top_pmu2 ? full_cust_cfg_size : (full_cust_cfg_size - pmu_top_pmu2_size);
                Array.Resize(ref datas, byte_count);
                return datas;
            }
        }
    }
}
