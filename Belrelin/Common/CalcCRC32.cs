/*
 * Builds the 256-entry lookup table once, when the class is first used, then folds each byte of a
 * file into a running CRC; the whole file is read into memory first.
 */
using System.IO;

namespace Belrelin.Common
{
    /// <summary>
    /// CRC-32 (IEEE 802.3, reflected polynomial 0xEDB88320) of a file's content.
    /// </summary>
    public class CalcCRC32
    {
        private static readonly uint[] table = make_table();

        private static uint[] make_table()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                }
                t[i] = c;
            }
            return t;
        }

        public ulong FileCRC(string path)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in File.ReadAllBytes(path))
            {
                // The low byte of the running value, mixed with the input byte, picks the table
                // entry, and the rest of the value shifts down eight bits.
                crc = table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            // Undoes the all-ones start value; the result always fits in 32 bits, although it is
            // returned as ulong.
            return crc ^ 0xFFFFFFFF;
        }
    }
}
