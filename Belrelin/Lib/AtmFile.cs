using Belrelin.Common;
using System.Collections.Generic;

namespace Belrelin.Lib
{
    /// <summary>
    /// Package details of an .atm file, filled by CLib.GetAtmFileInfor.
    /// </summary>
    public class AtmFile
    {
        public string family;
        public string name;
        public string reversion;
        public string sdk_ver;
        public Dictionary<string, string> partition_map;
        public uint flash_address;
        /// <summary>
        /// the start address of the whole flash, do not use it for programing flash
        /// </summary>
        public uint flash_start;
        public uint flash_size;
        public bool has_nvds;
        public uint nvds_root_address;
        public uint nvds_start;
        public uint nvds_size;
        public bool has_otp_nvds;
        public uint mp_region_start;
        public uint mp_region_size;
        public uint mp_region_lock_size;
        public bool has_rram;
        public class RRam
        {
            public string name;
            public uint rram_address;
            public uint start;
            public uint size;
        }
        public class Flash
        {
            public string name;
            public uint address;
            public uint start;
            public uint size;
        }
        public bool has_flash;
        public bool is_using_secure_debug;
        public string md5_of_secure_debug_pem;
        /// <summary>
        /// Derived from name by substring match, in this order. It throws
        /// NullReferenceException if name was never set by GetAtmFileInfor.
        /// </summary>
        public ROM_VERSION chip_type
        {
            get
            {
                // Unlike AtmChipRomVersion, this also maps ATM2XE3C to X0X, and any 34XX
                // rather than only 34XX-5. 33XX-3 has no ROM_VERSION and counts as unknown.
                if (name.ToString().ToUpper().Contains("X0X") ||
                    name.ToString().ToUpper().Contains("ATM2XE3C"))
                {
                    return ROM_VERSION.Sydney2_2;
                }
                else if (name.ToString().ToUpper().Contains("X1X"))
                {
                    return ROM_VERSION.Sydney2_3;
                }
                else if (name.ToUpper().Contains("33XX-5"))
                {
                    return ROM_VERSION.Paris_B0;
                }
                else if (name.ToUpper().Contains("34XX"))
                {
                    return ROM_VERSION.Perth;
                }
                else
                {
                    return ROM_VERSION.ROM_not_CHECK;
                }
            }
        }
        public bool is_zephyr = false;
        public List<RRam> rrams = new List<RRam>();
        public List<Flash> flashs = new List<Flash>();
    }
}
