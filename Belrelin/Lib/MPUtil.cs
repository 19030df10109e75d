/*
 * Static helpers for the MP tool. They cover radio test statistics (packet error rate and a median
 * RSSI), conversion between six-byte device addresses and colon-separated hex text, hex string
 * parsing, and resource string lookup. They also make runtime changes to the display name,
 * read-only and browsable attributes that property grids read through TypeDescriptor, and set bits
 * in a four-byte OTP hardware-bit array.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Belrelin.Lib
{
    public static class MPUtil
    {
        public static string X0X_TCL_FOLDER = @"C:\BelrelinMP\openocd\ATM22xx-x0x";
        public static bool is_debug_mode = false;
        /// <summary>
        /// per is the lost fraction: tcnt 100 and rcnt 95 give 0.05, and tcnt 0 gives 1. RSSI
        /// samples are read up to the first zero; that prefix is sorted in place in the caller's
        /// array and the element at i/2 is taken. So {-60,-70,-65,0} sorts to -70,-65,-60 and
        /// yields -65. With no leading samples rssiavr is 0.
        /// </summary>
        public static void CalRssiPer(SByte[] rssi, UInt16 tcnt, UInt16 rcnt, out int rssiavr, out double per)
        {
            per = 1 - (tcnt != 0 ? (double)rcnt / (double)tcnt : 0);
            int i = 0;
            for (i = 0; i < rssi.Length; i++)
                if (rssi[i] == 0)
                    break;

            if (i > 0)
            {
                Array.Sort(rssi, 0, i);
                SByte[] prssi = new SByte[i];
                Array.Copy(rssi, 0, prssi, 0, i);

                rssiavr = prssi[i / 2];
            }
            else
            {
                rssiavr = 0;
            }
        }

        /// <summary>
        /// A null or all-zero address gives default_name; otherwise bytes are printed last first,
        /// so {01,02,03,04,05,06} becomes "06:05:04:03:02:01".
        /// </summary>
        public static string BDADDR2String(byte[] bdr, string default_name = "")
        {
            if (bdr == null) return default_name;
            int i = 0;
            for (i = 0; i < 6; i++)
            {
                if (bdr[i] != 0) break;
            }

            if (i == 6) return default_name;
            return string.Format("{0:X2}:{1:X2}:{2:X2}:{3:X2}:{4:X2}:{5:X2}",
            bdr[5], bdr[4], bdr[3], bdr[2], bdr[1], bdr[0]);
        }

        public static string GetResourceString(string str)
        {
            // Returns null both when the key is missing and when no resource manager is set,
            // logging the key in either case so it can be added.
            var res = GUI.MPFactory.resources?.GetString(str);
            if (null == res)
                Common.MPLoggerService.LOG("main").Error("==> " + str + " <== not found, please add in resource files");

            return res;
        }

        /** 
         * https://stackoverflow.com/questions/1177580/changing-the-display-name-for-the-properties-of-a-c-sharp-class-type
         * https://stackoverflow.com/questions/13535029/class-definition-for-displaynameattribute
         */
        public static void change_property_display_name(Type parent, string member_name, string display_name)
        {
            foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(parent))
            {
                if (descriptor.Name != member_name)
                    continue;

                DisplayNameAttribute attribute = (DisplayNameAttribute)descriptor.Attributes[typeof(DisplayNameAttribute)];
                // DisplayName has no setter, so the attribute's private field is written by
                // reflection, trying the .NET Framework field name first and Mono's backing field
                // second.
                FieldInfo fieldInfo = attribute.GetType().GetField("_displayName", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? attribute.GetType().GetField("<DisplayNameValue>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic); // Mono's name

                fieldInfo.SetValue(attribute, display_name);
            }
        }

        public static void PropertyNameFilled(Type component_type)
        {
            foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(component_type))
            {
                DisplayNameAttribute attribute = (DisplayNameAttribute)descriptor.Attributes[typeof(DisplayNameAttribute)];
                FieldInfo fieldInfo = attribute.GetType().GetField("_displayName", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? attribute.GetType().GetField("<DisplayNameValue>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic); // Mono's name

                if (descriptor.IsBrowsable)
                {
                    // Only browsable properties are renamed. The key is the type name and property
                    // name joined by an underscore, e.g. "Foo_Bar"; without a resource string the
                    // raw property name is shown.
                    var key = component_type.Name + "_" + descriptor.Name;
                    var display_name = GetResourceString(key);
                    if (null != display_name)
                    {
                        fieldInfo.SetValue(attribute, display_name);
                    }
                    else fieldInfo.SetValue(attribute, descriptor.Name);
                }
            }
        }

        public static void SetReadOnly(Type component_type, bool isreadonly, string name = "")
        {
            foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(component_type))
            {
                // An empty name applies the flag to every property of the type.
                if ("" != name && name != descriptor.Name) continue;
                ReadOnlyAttribute attribute = (ReadOnlyAttribute)descriptor.Attributes[typeof(ReadOnlyAttribute)];
                FieldInfo fieldInfo = attribute.GetType().GetField("isReadOnly", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? attribute.GetType().GetField("<IsReadOnly>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic); // Mono's name

                fieldInfo.SetValue(attribute, isreadonly);
            }
        }

        /// <summary>
        /// Per type, the members registered through add_always_hide_item; SetRrowsable returns
        /// early when asked to change one of them by name.
        /// </summary>
        static Dictionary<Type, List<string>> always_hide_item = new Dictionary<Type, List<string>>();

        /**
        * sometimes I will temporary refresh properties
        * and property hidden will be overwrite
        * therefor I provide this function
        */
        public static void add_always_hide_item(Type parent_type, string member_name)
        {
            // Hides first, then registers: once the name is listed SetRrowsable returns early for
            // it, so reversing these steps would leave the member visible.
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

        public static void SetRrowsable(Type component_type, bool isbrowsable, string name = "")
        {
            // With an empty name every property is changed; otherwise only the matching one.
            if (is_always_hide_item(component_type, name))
            {
                return;
            }

            foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(component_type))
            {
                if ("" == name || name == descriptor.Name)
                {
                    ChangeBrowsable(isbrowsable, descriptor);
                }
            }
        }

        private static void ChangeBrowsable(bool isbrowsable, PropertyDescriptor desc)
        {
            Attribute fie = null;
            foreach (var v in desc.Attributes)
            {
                if (v is BrowsableAttribute)
                {
                    fie = v as Attribute;
                    break;
                }
            }

            // Only an existing BrowsableAttribute can be rewritten, so properties without one
            // raise an exception naming the property.
            if (fie == null)
            {
                throw new Exception("If you want to change browsable to " + desc.ComponentType.FullName + "." + desc.Name + ", please set BrowsableAttriable first");
            }

            FieldInfo fieldInfo = fie.GetType().GetField("browsable", BindingFlags.Instance | BindingFlags.NonPublic)
                ?? fie.GetType().GetField("<Browsable>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic); // Mono's name

            fieldInfo.SetValue(fie, isbrowsable);
        }

        /// <summary>
        /// Changes every property of the type except the one named.
        /// </summary>
        public static void SetRrowsableExcept(Type component_type, bool isbrowsable, string name)
        {
            foreach (PropertyDescriptor descriptor in TypeDescriptor.GetProperties(component_type))
            {
                if (name != descriptor.Name)
                {
                    ChangeBrowsable(isbrowsable, descriptor);
                }
            }
        }

        /// <summary>
        /// Inverse of BDADDR2String: needs 17 characters with ':' at positions 2, 5, 8, 11 and 14,
        /// otherwise returns null. "06:05:04:03:02:01" becomes {01,02,03,04,05,06}, and a non-hex
        /// pair makes Byte.Parse throw.
        /// </summary>
        public static byte[] String2BDADDR(string str)
        {
            byte[] bda = new byte[6];

            if (str == null || str == "" || str.Length != 17) return null;
            for (int i = 0; i < 5; i++)
            {
                if (str[i * 3 + 2] != ':') return null;
            }
            for (int i = 0; i < 6; i++)
                bda[5 - i] = Byte.Parse(str.Substring(i * 3, 2), System.Globalization.NumberStyles.HexNumber);
            return bda;
        }

        public static byte[] String2Array(string str)
        {
            byte[] ret;
            try
            {
                // Reads two hex digits per byte: "0A1B" gives {0x0A,0x1B}. An odd length, non-hex
                // digits or a null string end in the catch and return null.
                ret = Enumerable.Range(0, str.Length)
            .Where(x => x % 2 == 0)
            .Select(x => Convert.ToByte(str.Substring(x, 2), 16))
            .ToArray();
            }
            catch
            {
                ret = null;
            }

            return ret;
        }

        /// <summary>
        /// OR-ing sets a flag bit while leaving the other bits as they were, and arrays not exactly
        /// four bytes long are left untouched.
        /// </summary>
        public sealed class OtpHwBit
        {
            private static byte Dis_Xtal32 = 0x80;
            private static byte Dis_Swd = 0x01;

            public static void Disable_Xtal32(byte[] hwbits)
            {
                if (hwbits.Length != 4) return;
                hwbits[3] |= Dis_Xtal32;
            }

            public static void Disable_Swd(byte[] hwbits)
            {
                if (hwbits.Length != 4) return;
                hwbits[0] |= Dis_Swd;
            }
        }
    }

}
