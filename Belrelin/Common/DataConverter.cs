using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Belrelin.Common
{
    /// <summary>
    /// The members of DataConverter that the older file (DataConverter.Unsigned.cs)
    /// lacks: hex text, signed and flagged parsing, and struct/byte conversions.
    /// </summary>
    public static partial class DataConverter
    {
        /// <summary>
        /// Upper-case hex digits without separators; null gives an empty string.
        /// </summary>
        public static string ByteArrayToHexString(byte[] bytes)
        {
            if (bytes == null)
            {
                return "";
            }
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// True for a non-empty, even-length string of hex digits.
        /// </summary>
        public static bool IsHexString(string str)
        {
            return !string.IsNullOrEmpty(str) && str.Length % 2 == 0 && str.All(Uri.IsHexDigit);
        }

        public static bool HexStringToByteArray(string hex_string, out byte[] output)
        {
            try
            {
                output = HexStringToByteArray(hex_string);
            }
            catch
            {
                output = null;
                return false;
            }
            return true;
        }

        /// <summary>
        /// With is_hex, text without the "0x" prefix is read as hex too; otherwise it is decimal.
        /// </summary>
        public static uint StrToUInt32(string str, bool is_hex)
        {
            if (is_hex && str != null && !str.ToUpper().StartsWith("0X"))
            {
                str = "0x" + str;
            }
            return StrToUInt32(str);
        }

        public static bool StrToUInt32(string str, out UInt32 output, bool is_hex)
        {
            try
            {
                output = StrToUInt32(str, is_hex);
            }
            catch
            {
                output = 0;
                return false;
            }
            return true;
        }

        public static int StrToInt32(string str)
        {
            return StrToInt32(str, false);
        }

        public static int StrToInt32(string str, bool is_hex)
        {
            try
            {
                if (str.ToUpper().StartsWith("0X"))
                {
                    return Int32.Parse(str.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                if (is_hex)
                {
                    return Int32.Parse(str, System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                return Int32.Parse(str);
            }
            catch (Exception)
            {
                throw new Exception(str + " : wrong format, please use 0x[0-9a-zA-z]* for hex, and [0-9]* for decimal.");
            }
        }

        /// <summary>
        /// Lays the bytes over a struct with sequential layout; a shorter array fills the leading
        /// fields and leaves the rest zero.
        /// </summary>
        public static T FromBytes<T>(byte[] data)
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] buffer = new byte[size];
            Array.Copy(data, buffer, Math.Min(data.Length, size));
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.Copy(buffer, 0, ptr, size);
                return (T)Marshal.PtrToStructure(ptr, typeof(T));
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
        }

        public static byte[] ToBytes<T>(T value)
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] buffer = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(value, ptr, false);
                Marshal.Copy(ptr, buffer, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return buffer;
        }
    }
}
