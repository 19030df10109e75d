using System;
using System.Runtime.InteropServices;

namespace Belrelin.Lib
{
    /// <summary>
    /// CUST_CFG tag (189) of ATM33: 8 bytes, or 12 with PMU_TOP_PMU2, which holds the 32 kHz CAP.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class paris_cust_cfg
    {
        public ushort version;
        public ushort Cap;
        public uint reserved;
        public uint PMU_TOP_PMU2;

        public ushort Cap32K
        {
            get { return (ushort)(PMU_TOP_PMU2 & 0xffff); }
            set { PMU_TOP_PMU2 = (PMU_TOP_PMU2 & 0xffff0000u) | value; }
        }
    }

    /// <summary>
    /// CUST_CFG tag (189) of ATM34: 52 bytes, 54 with pbr_offset, 56 with rtt_offset, 60 with
    /// PMU_TOP_PMU2, which holds the 32 kHz CAP.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class perth_cust_cfg
    {
        public byte version;
        public byte external_pa_gain;
        public ushort cust;
        public uint lna_tia_lw_dccal_dc0;
        public uint lna_tia_lw_dccal_dc1;
        public uint lna_tia_lw_dccal_dc2;
        public uint lna_tia_lw_dccal_dc3;
        public uint lna_tia_md_dccal_dc0;
        public uint lna_tia_md_dccal_dc1;
        public uint lna_tia_md_dccal_dc2;
        public uint lna_tia_md_dccal_dc3;
        public uint lna_tia_hg_dccal_dc0;
        public uint lna_tia_hg_dccal_dc1;
        public uint lna_tia_hg_dccal_dc2;
        public uint lna_tia_hg_dccal_dc3;
        public ushort pbr_offset;
        public ushort rtt_offset;
        public uint PMU_TOP_PMU2;

        public ushort Cap32K
        {
            get { return (ushort)(PMU_TOP_PMU2 & 0xffff); }
            set { PMU_TOP_PMU2 = (PMU_TOP_PMU2 & 0xffff0000u) | value; }
        }

        /// <summary>
        /// Takes the 48-byte LNA/TIA DC calibration result: 12 little-endian words, low, middle
        /// and high gain, DC0 to DC3 each.
        /// </summary>
        public void SetLnaTiaData(byte[] data)
        {
            uint[] v = new uint[12];
            for (int i = 0; i < 12; i++)
            {
                v[i] = BitConverter.ToUInt32(data, i * 4);
            }
            lna_tia_lw_dccal_dc0 = v[0];
            lna_tia_lw_dccal_dc1 = v[1];
            lna_tia_lw_dccal_dc2 = v[2];
            lna_tia_lw_dccal_dc3 = v[3];
            lna_tia_md_dccal_dc0 = v[4];
            lna_tia_md_dccal_dc1 = v[5];
            lna_tia_md_dccal_dc2 = v[6];
            lna_tia_md_dccal_dc3 = v[7];
            lna_tia_hg_dccal_dc0 = v[8];
            lna_tia_hg_dccal_dc1 = v[9];
            lna_tia_hg_dccal_dc2 = v[10];
            lna_tia_hg_dccal_dc3 = v[11];
        }
    }
}
