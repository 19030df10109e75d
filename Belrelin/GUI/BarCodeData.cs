using Belrelin.Lib;
using System;
using System.Text;

namespace Belrelin.GUI
{
    public class BarCodeData
    {
        public NvdsTags tag;
        public string origin_input;

        // DEVNAME      : characters directly as ascii-code values, not left-filled.
        // ID, BDADDR   : characters converted to Big-Endian Hex, respectively.
        // Chip will apply for read in nvds or download with a big-endian way.
        public byte[] get_byte_array()
        {
            // Example for BDADDR: the hex bytes 11 22 33 come out as 33 22 11 after the reverse
            // below.
            var rlt = tag == NvdsTags.DEVNAME ? Encoding.ASCII.GetBytes(origin_input) : MPUtil.String2Array(origin_input);
            // Byte Reverse
            if (tag == NvdsTags.BDADDR && rlt != null)
            {
                // Only BDADDR is reversed; ID keeps the order String2Array gives, and the null
                // check covers input it cannot convert.
                Array.Reverse(rlt);
            }
            return rlt;
        }
    }

}
