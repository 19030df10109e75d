/*
 * Defines the XML shapes for a GUI test flow and for OTP bit settings, plus factories for their
 * defaults. GuiTestIFlowXml wraps an ordered list of GuiTestItemXml entries, and its factories
 * take those lists from GuiTestItemXml's per-family builders. ParisOtpGui describes one OTP field
 * as a list of bit indexes plus either selectable bit patterns, a numeric range with a hint, or
 * neither. Its string properties convert those lists to and from comma-separated attributes while
 * the XML is written or read. GuiXmlSetting stores the default OTP table and later checks each
 * entry's option widths against its bit count.
 */
using Belrelin.MPTool;
using JalraNor.XmlSetting;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;

namespace RennoDor
{
    /// <summary>
    /// Serializes as a sequence of test elements plus one flag attribute; GuiXmlSetting stores it
    /// under test_flows.
    /// </summary>
    public class GuiTestIFlowXml
    {
        /// <summary>
        /// Null until assigned; each factory below sets it, and ExternalTaskName enumerates it
        /// without a null check, so it must be set before that property is read. List order is the
        /// order of the test elements in the file.
        /// </summary>
        [XmlElement("test")]
        public List<GuiTestItemXml> items;
        /// <summary>
        /// Every factory leaves this false; having no DefaultValue, it is written as an attribute
        /// even then.
        /// </summary>
        [XmlAttribute("using_pretest_hook")]
        public bool using_pretest_hook = false;

        /// <summary>
        /// Collects, in list order, the topic of each item whose name is exactly ExternalProcess
        /// (case-sensitive): items ExternalProcess/A, Tx, ExternalProcess/B give [A, B]. No default
        /// flow contains such an item, so the defaults yield an empty array. Being get-only, it is
        /// not serialized.
        /// </summary>
        public string[] ExternalTaskName
        {
            get
            {
                List<string> ret = new List<string>();
                foreach (GuiTestItemXml i in this.items)
                {
                    if (i.name == "ExternalProcess")
                    {
                        ret.Add(i.topic);
                    }
                }

                return ret.ToArray();
            }
        }

        /// <summary>
        /// Returns a flow holding the ATM2/ATM3 default items; the item list is built anew on each
        /// call, so changing it affects only this flow.
        /// </summary>
        public static GuiTestIFlowXml get_default_atm2_atm3_test_flow()
        {
            GuiTestIFlowXml ret = new GuiTestIFlowXml();
            ret.items = GuiTestItemXml.get_default_atm2_atm3_test_item();

            return ret;
        }

        /// <summary>
        /// Same pattern with the sixteen ATM33 default items.
        /// </summary>
        public static GuiTestIFlowXml get_default_atm33_test_flow()
        {
            GuiTestIFlowXml ret = new GuiTestIFlowXml();

            ret.items = GuiTestItemXml.get_default_atm33_test_item();
            return ret;
        }

        /// <summary>
        /// Same pattern with the six ATM34 default items.
        /// </summary>
        public static GuiTestIFlowXml get_default_atm34_test_flow()
        {
            GuiTestIFlowXml ret = new GuiTestIFlowXml();
            ret.items = GuiTestItemXml.get_default_atm34_test_item();

            return ret;
        }
    }

    /// <summary>
    /// One OTP field as shown in the GUI: the bits it covers and how a value for them is chosen.
    /// Options lists named bit patterns and Range bounds a numeric value; single-bit entries use
    /// neither, and check_paris_otp_valid rejects options on them.
    /// </summary>
    public class ParisOtpGui
    {
        [XmlAttribute("title")]
        public string title = "title";
        /// <summary>
        /// Holds the real bit list; XmlIgnore keeps it out of the XML, where bit_indexs_str carries
        /// it as the bits attribute.
        /// </summary>
        [XmlIgnore] 
        public List<int> bit_indexs;
        [XmlAttribute("bits")]
        public string bit_indexs_str
        {
            get
            {
                if (bit_indexs == null)
                {
                    return "";
                }
                // Joins the indexes with commas and no spaces, so [61, 60] becomes 61,60; a null
                // list gives an empty string.
                return String.Join(",", bit_indexs.ConvertAll<string>(delegate (int i)
                {
                    return i.ToString();
                }).ToArray());
            }

            set
            {
                // Runs while the serializer reads the bits attribute. An empty attribute splits
                // into one empty piece, which fails parsing below and throws.
                string[] strs = value.Split(',');
                // An existing list is cleared and reused, so assigning the string replaces the
                // bits instead of appending to earlier ones.
                if (bit_indexs == null)
                {
                    bit_indexs = new List<int>();
                }
                else
                {
                    bit_indexs.Clear();
                }

                foreach (string i in strs)
                {
                    int j = 0;
                    // int.TryParse with default styles accepts surrounding spaces and a sign, so "
                    // 61" and "-1" pass while "a" or "0x3E" fail.
                    if (!int.TryParse(i, out j))
                    {
                        string error_message = $"Load \"{GuiXmlSetting.XML_NAME_ATM33}\" is an invalid value for XML setting ParisOTP.bits";
                        // Logged before throwing so the failure is recorded even if a caller
                        // handles the FormatException.
                        MPLoggerService.Main.Error(error_message);

                        throw new FormatException(error_message);
                    }

                    bit_indexs.Add(j);

                }
            }
        }
        /// <summary>
        /// Null when the entry offers no patterns; check_paris_otp_valid treats null and an empty
        /// list alike.
        /// </summary>
        [XmlElement("option")]
        public List<Options> options = null;
        /// <summary>
        /// Null when no numeric bounds apply; among the defaults only the VBat brownout and Vbat
        /// Good entries set it.
        /// </summary>
        [XmlElement("range")]
        public Range range = null;
        /// <summary>
        /// DefaultValue("") makes the serializer omit the hint element when it is empty.
        /// </summary>
        [XmlElement("hint")]
        [DefaultValue("")]
        public string hint = "";

        /// <summary>
        /// Bounds for a numeric value, written as min and max attributes; ToString gives text such
        /// as min=0, max=127.
        /// </summary>
        public class Range
        {
            [XmlAttribute("min")]
            public uint min = 0;
            [XmlAttribute("max")]
            public uint max = 0;
            public override string ToString()
            {
                return string.Format("min={0}, max={1}", min, max);
            }
        }

        /// <summary>
        /// One selectable bit pattern with its label. check_paris_otp_valid requires its value to
        /// have as many digits as the owning entry has bit indexes.
        /// </summary>
        public class Options
        {
            [XmlAttribute("desc")]
            public string desc = "";
            /// <summary>
            /// The pattern as booleans; XmlIgnore hides it and bit_values_str carries it as the
            /// value attribute.
            /// </summary>
            [XmlIgnore]
            public List<bool> bit_values;
            [XmlAttribute("value")]
            public string bit_values_str
            {
                get
                {
                    if (bit_values == null)
                    {
                        return "";
                    }
                    // Writes true as 1 and false as 0, comma-joined: {true, false, true} becomes
                    // 1,0,1.
                    return String.Join(",", bit_values.ConvertAll<string>(delegate (bool i)
                    {
                        return i ? "1" : "0";
                    }).ToArray());
                }

                set
                {
                    // Parsing is strict: each piece must be exactly 0 or 1, so "1, 0", other
                    // digits or an empty attribute throw.
                    string[] strs = value.Split(',');
                    if (bit_values == null)
                    {
                        bit_values = new List<bool>();
                    }
                    else
                    {
                        bit_values.Clear();
                    }

                    foreach (string i in strs)
                    {
                        if (i != "0" && i != "1")
                        {
                            string error_message = $"Load \"{GuiXmlSetting.XML_NAME_ATM33}\" is an invalid value for XML setting ParisOTP.Options.value";
                            MPLoggerService.Main.Error(error_message);

                            throw new FormatException(error_message);
                        }

                        bit_values.Add(i == "1");
                    }
                }
            }

            /// <summary>
            /// Gives text such as 1,0 Authenticated Debug, which appears in validation error
            /// messages.
            /// </summary>
            public override string ToString()
            {
                return this.bit_values_str + " " + this.desc;
            }
        }

        /// <summary>
        /// Gives text such as 61,60 Secure Debug, which check_paris_otp_valid embeds in its error
        /// messages.
        /// </summary>
        public override string ToString()
        {
            return this.bit_indexs_str + " " + this.title;
        }

        /// <summary>
        /// Builds the default OTP table, which only the ATM33 settings creator uses. Entries run
        /// from bit 62 down to bit 19, and each lists its bits highest first. Options and ranges
        /// are sized to their entry's bit count. When an entry gains or loses a bit index, every
        /// one of its options must change with it, or check_paris_otp_valid throws on load.
        /// </summary>
        public static List<ParisOtpGui> get_default_paris_otp_list()
        {
            List<ParisOtpGui> list = new List<ParisOtpGui>();
            // Single-bit entries carry only a title, the shape check_paris_otp_valid requires when
            // the bit count is 1.
            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 62 },
                title = "Burn RRAM JTAG bypass"
            });


            // Two bits and four options, one for each two-bit pattern, every pattern holding two
            // values to match the two indexes.
            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 61, 60 },
                title = "Secure Debug",
                options = new List<ParisOtpGui.Options>
                {
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{false, false}, desc = "SWD enable"
                    },
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{false, true}, desc = "Disable"
                    },
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{true, false}, desc = "Authenticated Debug"
                    },
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{true, true}, desc = "Disable"
                    },
                }
            });

            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 54 },
                title = "Disable read/write RRAM private key storage(0x8FF00~0x8FFFF)"
            });

            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 53 },
                title = "Enable secure journal and secure counters(0x8F800~0x8FEFF)"
            });

            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 51 },
                title = "Disable write boot block 3(0x1C000~0x1FFFF)"
            });

            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 50 },
                title = "Disable write boot block 2(0x18000~0x1BFFF)"
            });

            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 49 },
                title = "Disable write boot block 1(0x14000~0x17FFF)"
            });

            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 48 },
                title = "Disable write boot block 0(0x10000~0x13FFF)"
            });

            // Three bits, but only five of the eight possible patterns are offered.
            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 46, 45, 44 },
                title = "VStore Max",
                options = new List<ParisOtpGui.Options>
                {
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{false, false, false}, desc = "(default) 3.3V"
                    },
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{true, false, false}, desc = "2.5V"
                    },
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{true, false, true}, desc = "2.7V"
                    },
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{true, true, false}, desc = "2.9V"
                    },
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{true, true, true}, desc = "3.1V"
                    },
                }

            });

            // Three options over two bits; the pattern {true, true} is not offered.
            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 38, 37 },
                title = "MPPT type",
                options = new List<ParisOtpGui.Options>
                {
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{false, false}, desc = "Digital MPPT"
                    },
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{false, true}, desc = "Enable analog MPPT for RF harvesting"
                    },
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{true, false}, desc = "Disable all MPPT (voltage regulation)"
                    },

                }
            });


            // Seven bits hold 0 to 2^7 − 1 = 127, the 0x7f maximum set here. Under the hint's
            // first formula a value of 40 gives 0.9 + 0.025 × 40 = 1.9.
            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 36, 35, 34, 33, 32, 31, 30 },
                title = "VBat brownout",
                range = new ParisOtpGui.Range
                {
                    min = 0,
                    max = 0x7f,
                },
                hint = "If vbat_level = 0 and batt_type >= 1, then control voltage = 0.9 + 0.025 * vbatt_brownout. \r\n" +
                    "If vbat_level = 1 and batt_type >= 1, then control voltage = 1.8 + 0.05 * vbatt_brownout.\r\n" +
                    "If vbat_level = 1 and batt_type = 0 (Li-ion), then control voltage = 1.4 + 0.05 * vbatt_brownout."
            });

            // Three bits hold 0 to 2^3 − 1 = 7, matching max.
            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 29, 28, 27 },
                title = "Vbat Good",
                range = new ParisOtpGui.Range
                {
                    min = 0,
                    max = 7,
                },
                hint = "If vbat_level = 0 and batt_type >= 1, then control voltage = 0.9 + 0.025* vbatt_good \r\n" +
                    "If vbat_level = 1 and batt_type >= 1, then control voltage = 1.8 + 0.05 * vbatt_good\r\n" +
                    "If vbat_level = 1 and batt_type = 0 (Li-ion), then control voltage = 2.4 + 0.1 * vbatt_good"
            });

            // The pattern {true, false} is the one left out here.
            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 26, 25 },
                title = "Batt type",
                options = new List<ParisOtpGui.Options>
                {
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{false, false}, desc = "Battery or a storage device on VBATLI"
                    },
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{false, true}, desc = "Rechargeable battery or rechargeable storage device on VBAT"
                    },
                    new ParisOtpGui.Options
                    {
                        bit_values = new List<bool>{true, true}, desc = "Non-rechargeable battery on VBAT"
                    },

                }
            });

            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 24 },
                title = "VBat level > 1.8V"
            });

            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 23 },
                title = "Disable VBATLI functionality"
            });

            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 22 },
                title = "Disable internal AVDD1 and DVDD1 generation"
            });

            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 21 },
                title = "Disable internal VDDIO generation"
            });

            list.Add(new ParisOtpGui
            {
                bit_indexs = new List<int> { 19 },
                title = "External 32k crystal oscillator is not used"
            });

            return list;
        }
    }
}
