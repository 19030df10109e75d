/*
 * Helpers for the tool: RSSI and packet error rate statistics, Bluetooth address and hex
 * conversions, enum descriptions, resource lookup, and property grid changes. The grid changes
 * work by writing private fields of the DisplayName, ReadOnly and Browsable attribute objects
 * through reflection. Those objects come from TypeDescriptor's data for a type, so a change
 * applies to the type as a whole. always_hide_item records type and member pairs that SetRrowsable
 * will not change again.
 */
using Belrelin.Common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace Belrelin.MPTool
{
    public static class MPUtil
    {
        /// <summary>
        /// Packet error rate is 1 - rcnt/tcnt, so tcnt 100 and rcnt 95 give 0.05, and tcnt 0 gives
        /// 1.0. The RSSI result is the median of the entries before the first zero. That prefix is
        /// sorted inside the caller's own array.
        /// </summary>
        public static void CalRssiPer(sbyte[] rssi, ushort tcnt, ushort rcnt, out int rssiavr, out double per)
        {
            per = 1.0 - ((tcnt != 0) ? ((double)rcnt / tcnt) : 0.0);
            int i = 0;
            for (i = 0; i < rssi.Length; i++)
            {
                if (rssi[i] == 0)
                {
                    break;
                }
            }

            if (i > 0)
            {
                Array.Sort(rssi, 0, i);
                sbyte[] temp = new sbyte[i];
                Array.Copy(rssi, 0, temp, 0, i);
                // For example, {-60, -50, -70, 0} gives i = 3, sorted {-70, -60, -50}, and temp[1]
                // = -60. With an even count it takes the upper of the two middle values.
                rssiavr = temp[i / 2];
            }
            else
            {
                rssiavr = 0;
            }
        }

        /// <summary>
        /// Needs at least 6 bytes. Returns default_name for null or six zero bytes. Otherwise bytes
        /// are printed in reverse, so {0x46,0x45,0x44,0x43,0x42,0x41} gives "41:42:43:44:45:46".
        /// </summary>
        public static string BDADDR2String(byte[] bdr, string default_name = "")
        {
            if (bdr == null)
                return default_name;

            int i = 0;
            for (i = 0; i < 6; i++)
            {
                if (bdr[i] != 0)
                {
                    break;
                }
            }
            if (i == 6)
                return default_name;

            return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
                    bdr[5], bdr[4], bdr[3], bdr[2], bdr[1], bdr[0]);
        }

        /// <summary>
        /// Returns the DescriptionAttribute text of the enum member, or ToString() when the member
        /// has no such attribute or the value matches no single named member.
        /// </summary>
        public static string GetDescription(this Enum GenericEnum)
        {
            Type genericEnumType = GenericEnum.GetType();
            System.Reflection.MemberInfo[] memberInfo = genericEnumType.GetMember(GenericEnum.ToString());
            if ((memberInfo != null && memberInfo.Length > 0))
            {
                var _Attribs = memberInfo[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false);
                if ((_Attribs != null && _Attribs.Count() > 0))
                {
                    return ((System.ComponentModel.DescriptionAttribute)_Attribs.ElementAt(0)).Description;
                }
            }
            return GenericEnum.ToString();
        }

        public static string GetResourceString(string str)
        {
            // When the resources object is null, the null-conditional call gives null, so this
            // method logs an error and returns null just as it does for a missing key.
            string output = MPFactory.resources?.GetString(str);
            if (output == null)
                MPLoggerService.LOG("main").Error("==> " + str + " <== not found, please add in resource files");
            return output;
        }

        public static void change_property_display_name(Type parent, string member_name, string display_name)
        {
            PropertyDescriptorCollection keys = TypeDescriptor.GetProperties(parent);
            foreach (System.ComponentModel.PropertyDescriptor key in keys)
            {
                if (key.Name != member_name) continue;
                // This finds the property by name and overwrites its display name in place.
                DisplayNameAttribute displayNameAttr = (DisplayNameAttribute)key.Attributes[typeof(DisplayNameAttribute)];
                System.Reflection.FieldInfo fi = displayNameAttr.GetType().GetField("_displayName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                fi.SetValue(displayNameAttr, display_name);
            }
        }

        /// <summary>
        /// Each browsable property's display name is set from the resource key
        /// "&lt;TypeName&gt;_&lt;PropertyName&gt;", for example "MPSetting_LogDirectory". When that
        /// key is missing, the property's own name is used and an error is logged.
        /// </summary>
        public static void PropertyNameFilled(Type component_type)
        {
            PropertyDescriptorCollection keys = TypeDescriptor.GetProperties(component_type);
            foreach (System.ComponentModel.PropertyDescriptor key in keys)
            {
                DisplayNameAttribute displayNameAttr = (DisplayNameAttribute)key.Attributes[typeof(DisplayNameAttribute)];
                System.Reflection.FieldInfo fi = displayNameAttr.GetType().GetField("_displayName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                // Hidden properties, such as MPSetting's ConfigFile and isOnLoad, keep their
                // display name.
                if (!key.IsBrowsable) continue;
                var str = GetResourceString(component_type.Name + "_" + key.Name);
                if (str != null)
                {
                    fi.SetValue(displayNameAttr, str);
                }
                else
                    fi.SetValue(displayNameAttr, key.Name);
            }
        }

        public static void SetReadOnly(Type component_type, bool isreadonly, string name = "")
        {
            PropertyDescriptorCollection keys = TypeDescriptor.GetProperties(component_type);
            foreach (System.ComponentModel.PropertyDescriptor key in keys)
            {
                // An empty name applies the change to every property of the type; otherwise only
                // the matching property changes.
                if (name != "" && name != key.Name) { continue; }
                var readonlyAttr = (ReadOnlyAttribute)key.Attributes[typeof(ReadOnlyAttribute)];
                System.Reflection.FieldInfo fi = readonlyAttr.GetType().GetField("isReadOnly", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                fi.SetValue(readonlyAttr, isreadonly);
            }
        }
        /// <summary>
        /// always hide this item prevent any chagne visible
        /// </summary>
        private static Dictionary<Type, List<string>> always_hide_item = new Dictionary<Type, List<string>>();
        public static void add_always_hide_item(Type parent_type, string member_name)
        {
            // force set false
            SetRrowsable(parent_type, false, member_name);
            if (!always_hide_item.ContainsKey(parent_type))
            {
                always_hide_item.Add(parent_type, new List<string>());
            }
            always_hide_item[parent_type].Add(member_name);
        }
        private static bool is_always_hide_item(Type parent_type, string member_name)
        {
            if (!always_hide_item.ContainsKey(parent_type))
            {
                return false;
            }
            if (!always_hide_item[parent_type].Contains(member_name))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// use for property grid to hide shown for those item
        /// </summary>
        /// <param name="component_type">class type self</param>
        /// <param name="isbrowsable">is show  on (true)  or off (false)</param>
        /// <param name="name">member name</param>
        public static void SetRrowsable(Type component_type, bool isbrowsable, string name = "")
        {
            // A recorded type and name pair returns without any change, so it can never be shown
            // again through this method.
            if (is_always_hide_item(component_type, name)) return;
            PropertyDescriptorCollection keys = TypeDescriptor.GetProperties(component_type);
            foreach (System.ComponentModel.PropertyDescriptor key in keys)
            {
                if (name != "" && name != key.Name) { continue; }
                ChangeBrowsable(isbrowsable, key);
            }
        }

        private static void ChangeBrowsable(bool isbrowsable, PropertyDescriptor desc)
        {
            System.Attribute browsableAttr = null;
            foreach (var attr in desc.Attributes)
            {
                if (attr is BrowsableAttribute)
                {
                    browsableAttr = attr as System.Attribute;
                    break;
                }
            }
            if (browsableAttr == null)
            {
                // Changing visibility needs a BrowsableAttribute already on the property, because
                // this method rewrites that attribute object and does not add a new one.
                throw new Exception("If you want to change browsable to " + desc.ComponentType.FullName + "." + desc.Name + ", please set BrowsableAttriable first");
            }

            System.Reflection.FieldInfo fi = browsableAttr.GetType().GetField("browsable", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            fi.SetValue(browsableAttr, isbrowsable);
        }

        /// <summary>
        /// Changes every property except name, and does not check the always-hidden list.
        /// </summary>
        public static void SetRrowsableExcept(Type component_type, bool isbrowsable, string name)
        {
            PropertyDescriptorCollection keys = TypeDescriptor.GetProperties(component_type);
            foreach (System.ComponentModel.PropertyDescriptor key in keys)
            {
                if (name != key.Name)
                {
                    ChangeBrowsable(isbrowsable, key);
                }
            }
        }

        // 41:42:43:44:45:46
        public static byte[] String2BDADDR(string str)
        {
            var bdr = new byte[6];
            // The text must be exactly 17 characters with ':' at positions 2, 5, 8, 11 and 14;
            // anything else gives null. A pair that is not hex makes byte.Parse throw.
            if (str == null || str == "" || str.Length != 17) return null;
            for (int i = 0; i < 5; i++)
            {
                if (str[i * 3 + 2] != ':') return null;
            }
            for (int i = 0; i < 6; i++)
                bdr[5 - i] = byte.Parse(str.Substring(i * 3, 2), System.Globalization.NumberStyles.HexNumber);
            return bdr;
        }

        public static byte[] String2Array(string str)
        {
            byte[] byteArray;
            try
            {
                // Reads two hex digits at each even offset, so "0A1B" gives {0x0A, 0x1B} and ""
                // gives an empty array. Odd length, non-hex text or null throws inside the try and
                // returns null.
                byteArray = Enumerable.Range(0, str.Length).Where(x => x % 2 == 0).Select(x => Convert.ToByte(str.Substring(x, 2), 16)).ToArray();
            }
            catch
            {
                byteArray = null;
            }
            return byteArray;
        }

        /// <summary>
        /// Each method sets one bit in a 4-byte array with OR, so other bits are kept; arrays of
        /// any other length are left unchanged.
        /// </summary>
        public sealed class OtpHwBit
        {
            private static byte Dis_Xtal32 = 0b1000_0000; // Required Disabling XTAL32K Oscillation
            private static byte Dis_Swd = 0b0000_0001; // Reserved -- SWD pin used as GPIO disabling SWD Debug
            public static void Disable_Xtal32(byte[] hwbits)
            {
                if (hwbits.Length != 4)
                    return;
                hwbits[3] |= Dis_Xtal32;
            }

            public static void Disable_Swd(byte[] hwbits)
            {
                if (hwbits.Length != 4)
                    return;
                hwbits[0] |= Dis_Swd;
            }
        }
    }
}
