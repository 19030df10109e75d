/*
 * Describes hardware OTP bits for a settings GUI: each HwOtpGui names one or more bit indexes and
 * a title, and can add a list of named bit patterns (Options), a numeric Range or a hint. Bit
 * lists are kept as typed lists in memory but travel to and from XML as comma-separated attributes
 * through string wrapper properties. Those wrappers' setters log a bad token and then throw
 * FormatException. Two static factories build the built-in entry lists, one per chip family, with
 * bit indexes written from high to low.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Belrelin.Common;

namespace Belrelin.XML
{
    /// <summary>
    /// title starts as the literal "title" and has no DefaultValue, so it is always written.
    /// </summary>
    public class HwOtpGui
    {
        [XmlAttribute("title")]
        public string title = "title";
        /// <summary>
        /// Holds the bit indexes in memory. It is null until assigned or loaded and is kept out of
        /// the XML because bit_indexs_str carries the same data.
        /// </summary>
        [XmlIgnore]
        public List<Int32> bit_indexs;
        [XmlAttribute("bits")]
        public string bit_indexs_str
        {
            // Joins the indexes with commas and no spaces, so {61, 60} gives "61,60"; a null list
            // gives "".
            get
            {
                if (bit_indexs == null)
                {
                    return "";
                }
                else
                {
                    return String.Join(",", bit_indexs.ConvertAll<String>(i => i.ToString()).ToArray());
                }
            }
            set
            {
                // Splitting "" yields one empty token, which fails TryParse below, so an empty
                // bits attribute throws instead of producing an empty list.
                string[] array_v = value.Split(',');
                // An existing list is cleared and refilled in place, so any other holder of that
                // same list object sees the new indexes.
                if (bit_indexs == null)
                {
                    bit_indexs = new List<Int32>();
                }
                else
                {
                    bit_indexs.Clear();
                }

                foreach (string one_v in array_v)
                {
                    Int32 int_value = 0;
                    // TryParse with default styles accepts surrounding whitespace and a sign, so
                    // "61, 60" loads as {61, 60}. Any other bad token is logged and thrown as
                    // FormatException, leaving the list holding only the tokens parsed before it.
                    if (Int32.TryParse(one_v, out int_value) == false)
                    {
                        String err_info = "Load \"" + GuiXmlSetting.XML_NAME_ATM33 + "\" is an invalid value for XML setting ParisOTP.bits";
                        MPLoggerService.Main.Error(err_info);
                        throw new FormatException(err_info);
                    }
                    bit_indexs.Add(int_value);
                }
            }
        }

        /// <summary>
        /// Both fields stay null unless set, and a null list or range is left out of the XML. Each
        /// option is written as a repeated option element directly under this element, with no
        /// wrapper element.
        /// </summary>
        [XmlElement("option")]
        public List<HwOtpGui.Options> options = null;
        [XmlElement("range")]
        public HwOtpGui.Range range = null;
        /// <summary>
        /// An empty hint equals its DefaultValue and is therefore not written.
        /// </summary>
        [XmlElement("hint")]
        [System.ComponentModel.DefaultValue("")]
        public string hint = "";

        /// <summary>
        /// Shows the bits and then the title, for example "61,60 Secure Debug".
        /// </summary>
        public override string ToString()
        {
            return bit_indexs_str + " " + title;
        }

        /// <summary>
        /// Builds a new list on each call. In multi-bit entries each Options.bit_values list has
        /// one entry per bit index, in the same order, so {false, true} under {61, 60} means bit 61
        /// clear and bit 60 set.
        /// </summary>
        public static List<HwOtpGui> get_default_atm33_otp_list()
        {
            List<HwOtpGui> res = new List<HwOtpGui>();
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 62 }), title = "Burn RRAM JTAG bypass" });
            res.Add(new HwOtpGui()
            {
                bit_indexs = new List<int>(new int[] { 61, 60 }),
                title = "Secure Debug",
                options = new List<Options>()
                {
                    new Options(){bit_values=new List<bool>(new bool[]{false, false}), desc="SWD enable" },
                    new Options(){bit_values=new List<bool>(new bool[]{false, true}), desc="Disable" },
                    new Options(){bit_values=new List<bool>(new bool[]{true, false}), desc="Authenticated Debug" },
                    new Options(){bit_values=new List<bool>(new bool[]{true, true}), desc="Disable" }
                }
            });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 54 }), title = "Disable read/write RRAM private key storage(0x8FF00~0x8FFFF)" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 53 }), title = "Enable secure journal and secure counters(0x8F800~0x8FEFF)" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 51 }), title = "Disable write boot block 3(0x1C000~0x1FFFF)" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 50 }), title = "Disable write boot block 2(0x18000~0x1BFFF)" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 49 }), title = "Disable write boot block 1(0x14000~0x17FFF)" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 48 }), title = "Disable write boot block 0(0x10000~0x13FFF)" });
            // Only five patterns are listed, covering five of the eight values that three bits can
            // hold.
            res.Add(new HwOtpGui()
            {
                bit_indexs = new List<int>(new int[] { 46, 45, 44 }),
                title = "VStore Max",
                options = new List<Options>()
                {
                    new Options(){bit_values=new List<bool>(new bool[]{false, false, false}), desc="(default) 3.3V" },
                    new Options(){bit_values=new List<bool>(new bool[]{true, false, false}), desc="2.5V" },
                    new Options(){bit_values=new List<bool>(new bool[]{true, false,true}), desc="2.7V" },
                    new Options(){bit_values=new List<bool>(new bool[]{true, true, false}), desc="2.9V" },
                    new Options(){bit_values=new List<bool>(new bool[]{true, true, true}), desc="3.1V" }
                }
            });
            // Three of the four two-bit patterns are listed; {true, true} has no option.
            res.Add(new HwOtpGui()
            {
                bit_indexs = new List<int>(new int[] { 38, 37 }),
                title = "MPPT type",
                options = new List<Options>()
                {
                    new Options(){bit_values=new List<bool>(new bool[]{false, false }), desc="Digital MPPT" },
                    new Options(){bit_values=new List<bool>(new bool[]{false, true }), desc="Enable analog MPPT for RF harvesting" },
                    new Options(){bit_values=new List<bool>(new bool[]{true, false }), desc="Disable all MPPT (voltage regulation)" }
                }
            });
            // The max of (1 << 7) - 1 = 127 is the largest value that seven bits can hold,
            // matching the seven indexes from 36 down to 30.
            res.Add(new HwOtpGui()
            {
                bit_indexs = new List<int>(new int[] { 36, 35, 34, 33, 32, 31, 30 }),
                title = "VBat brownout",
                range = new Range() { min = 0, max = (1 << 7) - 1 },
                hint = "If vbat_level = 0 and batt_type >= 1, then control voltage = 0.9 + 0.025 * vbatt_brownout. \r\n" +
                "If vbat_level = 1 and batt_type >= 1, then control voltage = 1.8 + 0.05 * vbatt_brownout.\r\n" +
                "If vbat_level = 1 and batt_type = 0 (Li-ion), then control voltage = 1.4 + 0.05 * vbatt_brownout."
            });
            // There are three bits here, so max is (1 << 3) - 1 = 7.
            res.Add(new HwOtpGui()
            {
                bit_indexs = new List<int>(new int[] { 29, 28, 27 }),
                title = "Vbat Good",
                range = new Range() { min = 0, max = (1 << 3) - 1 },
                hint = "If vbat_level = 0 and batt_type >= 1, then control voltage = 0.9 + 0.025* vbatt_good \r\n" +
                "If vbat_level = 1 and batt_type >= 1, then control voltage = 1.8 + 0.05 * vbatt_good\r\n" +
                "If vbat_level = 1 and batt_type = 0 (Li-ion), then control voltage = 2.4 + 0.1 * vbatt_good"
            });
            // Single-bit entries like these carry neither options nor a range.
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 23 }), title = "Disable VBATLI functionality" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 22 }), title = "Disable internal AVDD1 and DVDD1 generation" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 21 }), title = "Disable internal VDDIO generation" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 19 }), title = "External 32k crystal oscillator is not used" });
            return res;
        }
        /// <summary>
        /// Has the same shape as the ATM33 list but a different bit set. Secure Debug is the single
        /// bit 61 with no options, entries for bits 56 and 52 are added, and the MPPT, battery
        /// voltage, bit 23 and bit 22 entries are absent. VStore Max keeps the same five options.
        /// </summary>
        public static List<HwOtpGui> get_default_atm34_otp_list()
        {
            List<HwOtpGui> res = new List<HwOtpGui>();
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 62 }), title = "Burn RRAM JTAG bypass" });
            res.Add(new HwOtpGui()
            {
                bit_indexs = new List<int>(new int[] { 61 }),
                title = "Secure Debug"
            });
            res.Add(new HwOtpGui()
            {
                bit_indexs = new List<int>(new int[] { 56 }),
                title = "Disable UART1 RX"
            });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 54 }), title = "Disable read/write RRAM private key storage(0x8FF00~0x8FFFF)" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 53 }), title = "Enable secure journal and secure counters(0x8F800~0x8FEFF)" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 52 }), title = "Diable write protected data(0x8F000~0x8F7FF)" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 51 }), title = "Disable write boot block 3(0x1C000~0x1FFFF)" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 50 }), title = "Disable write boot block 2(0x18000~0x1BFFF)" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 49 }), title = "Disable write boot block 1(0x14000~0x17FFF)" });
            res.Add(new HwOtpGui() { bit_indexs = new List<int>(new int[] { 48 }), title = "Disable write boot block 0(0x10000~0x13FFF)" });
            res.Add(new HwOtpGui()
            {
                bit_indexs = new List<int>(new int[] { 46, 45, 44 }),
                title = "VStore Max",
                options = new List<Options>()
                {
                    new Options(){bit_values=new List<bool>(new bool[]{false, false, false}), desc="(default) 3.3V" },
                    new Options(){bit_values=new List<bool>(new bool[]{true, false, false}), desc="2.5V" },
                    new Options(){bit_values=new List<bool>(new bool[]{true, false,true}), desc="2.7V" },
                    new Options(){bit_values=new List<bool>(new bool[]{true, true, false}), desc="2.9V" },
                    new Options(){bit_values=new List<bool>(new bool[]{true, true, true}), desc="3.1V" }
                }
            });
            res.Add(new HwOtpGui()
            {
                bit_indexs = new List<int>(new int[] { 21 }),
                title = "Use external VDDIO"
            });

            res.Add(new HwOtpGui()
            {
                bit_indexs = new List<int>(new int[] { 19 }),
                title = "External 32k crystal is not used"
            });
            return res;
        }

        /// <summary>
        /// Holds numeric bounds as min and max attributes; neither has a DefaultValue, so both are
        /// always written.
        /// </summary>
        public class Range
        {
            [XmlAttribute("min")]
            public uint min = 0;
            [XmlAttribute("max")]
            public uint max = 0;

            /// <summary>
            /// For example, "min=0, max=127".
            /// </summary>
            public override string ToString()
            {
                return String.Format("min={0}, max={1}", min, max);
            }
        }
        /// <summary>
        /// One named bit pattern for the parent's bits, written as an option element with value and
        /// desc attributes.
        /// </summary>
        public class Options
        {
            [XmlIgnore]
            public List<bool> bit_values;
            [XmlAttribute("value")]
            public string bit_values_str
            {
                // Writes each bool as "1" or "0", so {true, false, true} gives "1,0,1"; a null
                // list gives "".
                get
                {
                    if (bit_values == null)
                    {
                        return "";
                    }
                    else
                    {
                        return String.Join(",", bit_values.ConvertAll<String>(i => (i ? "1" : "0")).ToArray());
                    }
                }
                set
                {
                    string[] array_v = value.Split(',');
                    if (bit_values == null)
                    {
                        bit_values = new List<bool>();
                    }
                    else
                    {
                        bit_values.Clear();
                    }

                    foreach (string one_v in array_v)
                    {
                        // Only the exact tokens "0" and "1" pass. Unlike the bits parser, no
                        // whitespace is allowed, so "1, 0" or an empty value throws after logging,
                        // with the earlier tokens already added.
                        if (one_v != "0" && one_v != "1")
                        {
                            String err_info = "Load \"" + GuiXmlSetting.XML_NAME_ATM33 + "\" is an invalid value for XML setting ParisOTP.Options.value";
                            MPLoggerService.Main.Error(err_info);
                            throw new FormatException(err_info);
                        }
                        bit_values.Add(one_v == "1");
                    }
                }
            }
            [XmlAttribute("desc")]
            public string desc = "";

            /// <summary>
            /// For example, "0,1 Disable".
            /// </summary>
            public override string ToString()
            {
                return bit_values_str + " " + desc;
            }
        }
    }
}
