/*
 * Converts hex strings to byte arrays, assembles unsigned integers from little-endian bytes, and
 * parses unsigned integers from text. Every parser follows one pattern: a "0x" or "0X" prefix
 * selects hex, anything else is read as decimal, and any failure is rethrown as a plain Exception
 * with a single format message. Each bool overload wraps its throwing counterpart.
 */
using System;
using System.Collections.Generic;

namespace Belrelin.Common
{
    public static partial class DataConverter
    {
        /// <summary>
        /// Reads each pair of characters as one byte, so "0A1F" gives {0x0A, 0x1F}. A null string
        /// throws at the Length check rather than with a message.
        /// </summary>
        public static byte[] HexStringToByteArray(string hex_string)
        {
            // An odd length is rejected before any parsing, because the last digit would have no
            // partner.
            if (hex_string.Length % 2 != 0)
            {
                throw new Exception(hex_string  + " is not an even-length string");
            }

            List<byte> bytes = new List<byte>();
            for (int i = 0; i < hex_string.Length / 2; i++)
            {
                string sub_str = new string(new char[] { hex_string[i * 2], hex_string[(i * 2 + 1)] });
                // A pair that is not hex makes Convert.ToByte throw a FormatException, which is
                // not wrapped here.
                byte one_byte = Convert.ToByte(sub_str, 16);
                bytes.Add(one_byte);
            }
            return bytes.ToArray();
        }
       
        public static UInt32 BytesToUInt32(byte b0, byte b1, byte b2, byte b3)
        {
            // b0 and b1 form the low half and b2 and b3 the high half, so bytes 01 02 03 04 give
            // 0x04030201.
            return ((UInt32)BytesToUInt16(b0, b1) | ((UInt32)BytesToUInt16(b2, b3) << 16));
        }
        
        public static UInt16 BytesToUInt16(byte b0, byte b1)
        {
            // b0 is the low byte, so (0x34, 0x12) gives 0x1234.
            return (UInt16)(b0 | (b1 << 8));
        }

        public static byte[] UInt32ToBytes(UInt32 value)
        {
            // BitConverter uses the machine's byte order, so this is the inverse of BytesToUInt32
            // only on little-endian hardware.
            return BitConverter.GetBytes(value);
        }
    
        public static byte StrToByte(string str)
        {
            byte t = 0;
            try
            {
                // ToUpper makes the prefix check case-insensitive. For example, "0x1F" becomes
                // "1F", which parses to 31.
                if (str.ToUpper().StartsWith("0X"))
                {
                    t = byte.Parse(str.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                else
                {
                    t = Byte.Parse(str);
                }
            }
            catch (Exception)
            {
                // A null string (from ToUpper), bad digits, and overflow such as "256" or "0x100"
                // all end here with the same message.
                throw new Exception(str + " : wrong format, please use 0x[0-9a-zA-z]* for hex, and [0-9]* for decimal.");
            }
            return t;
        }

        public static bool StrToByte(string str, out byte output)
        {
            try
            {
                // On failure the output is 0 and the result is false, so an output of 0 alone does
                // not signal an error.
                output = StrToByte(str);
            }
            catch
            {
                output = 0;
                return false;
            }
            return true;
        }

        public static ushort StrToUInt16(string str)
        {
            ushort t = 0;
            try
            {
                if (str.ToUpper().StartsWith("0X"))
                {
                    // The hex branch takes digits only, so "0x-1" fails, while the decimal branch
                    // follows the current culture's Parse rules.
                    t = UInt16.Parse(str.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                else
                {
                    t = UInt16.Parse(str);
                }
            }
            catch (Exception)
            {
                throw new Exception(str + " : wrong format, please use 0x[0-9a-zA-z]* for hex, and [0-9]* for decimal.");
            }
            return t;
        }

        public static bool StrToUInt16(string str, out UInt16 output)
        {
            try
            {
                output = StrToUInt16(str);
            }
            catch
            {
                output = 0;
                return false;
            }
            return true;
        }

        public static uint StrToUInt32(string str)
        {
            uint t = 0;
            try
            {
                if (str.ToUpper().StartsWith("0X"))
                {
                    // "0xFFFFFFFF" parses to 4294967295, and one more digit overflows into the
                    // catch below.
                    t = UInt32.Parse(str.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                else
                {
                    t = UInt32.Parse(str);
                }
            }
            catch (Exception)
            {
                throw new Exception(str + " : wrong format, please use 0x[0-9a-zA-z]* for hex, and [0-9]* for decimal.");
            }
            return t;
        }

        public static bool StrToUInt32(string str, out UInt32 output)
        {
            try
            {
                output = StrToUInt32(str);
            }
            catch
            {
                output = 0;
                return false;
            }
            return true;
        }

        public static ulong StrToUInt64(string str)
        {
            ulong t = 0;
            try
            {
                if (str.ToUpper().StartsWith("0X"))
                {
                    // Up to 16 hex digits fit, so "0xFFFFFFFFFFFFFFFF" gives UInt64.MaxValue.
                    t = UInt64.Parse(str.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                else
                {
                    t = UInt64.Parse(str);
                }
            }
            catch (Exception)
            {
                throw new Exception(str + " : wrong format, please use 0x[0-9a-zA-z]* for hex, and [0-9]* for decimal.");
            }
            return t;
        }

        public static bool StrToUInt64(string str, out UInt64 output)
        {
            try
            {
                // The same try pattern as the narrower types: false and 0 on any exception.
                output = StrToUInt64(str);
            }
            catch
            {
                output = 0;
                return false;
            }
            return true;
        }
    }
}
