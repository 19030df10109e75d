/*
 * Describes the test firmware images that can be chosen: a list of named candidates, each with a
 * type, a file path and a program address, plus the name of the default one. Lookups return the
 * first candidate whose name or path matches, and the default falls back to an empty candidate.
 * Two factory methods build the built-in lists: one of RAM code images with addresses taken from
 * SdkValues, and one of .atm files.
 */
using JalraNor;
using Belrelin.MPTool;
using RennoDor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace JalraNor.XmlSetting
{
    public class TestCode
    {
        /// <summary>
        /// Stays null until the XML supplies candidates or a factory sets the list; both lookups
        /// below dereference it.
        /// </summary>
        [XmlElement("candidate")]
        public List<TestCodePath> test_codes; 

        public TestCodePath get_test_code_by_name(string name)
        {
            // Matches exactly and case-sensitively; returns null when nothing matches.
            return test_codes.Find(x => x.name == name); 
        }
        public TestCodePath get_test_code_by_path(string path)
        {
            return test_codes.Find(x => x.filepath == path);
        }

        [XmlIgnore]
        public TestCodePath default_test_code
        {
            get
            {
                // Never returns null: an unknown or empty default name gives a new TestCodePath
                // with an empty name, a null path and address 0.
                TestCodePath default_one = get_test_code_by_name(this.default_test_code_name);
                    
                return default_one != null ? default_one : new TestCodePath();
            }
        }
        /// <summary>
        /// The XML attribute is spelled deafult, so files must use that spelling to be read; an
        /// empty name is left out of written files.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("deafult")]
        [DefaultValue("")]
        public string default_test_code_name = "";
        
        /// <summary>
        /// Reading SdkValues.Inst here loads SdkValues.xml on first use, and throws if that file
        /// cannot be found.
        /// </summary>
        public static TestCode get_default_atm2_atm3_test_codes()
        {
            TestCode test_code = new TestCode();
            test_code.default_test_code_name = "HCI_vendor";

            test_code.test_codes = new List<TestCodePath>();

            test_code.test_codes.Add(
                new TestCodePath()
                {
                    name = "HCI_vendor",
                    type = TestCodeType.RamCode,
                    filepath = @"C:\BelrelinMP\fw\DTM_x1x.bin",
                    program_address = RennoDor.SdkValues.Inst.RAM_ADDRESS_x1x,
                });
            test_code.test_codes.Add(
                new TestCodePath()
                {
                    name = "HCI_vendor with PV",
                    type = TestCodeType.RamCode,
                    filepath = @"C:\BelrelinMP\fw\DTM_PV_x1x.bin",
                    program_address = RennoDor.SdkValues.Inst.RAM_ADDRESS_PV_x1x,
                });
            return test_code;
        }
        public static TestCode get_default_atm33_test_codes()
        {
            TestCode test_code = new TestCode();
            test_code.default_test_code_name = "HCI_vendor for VBAT";

            test_code.test_codes = new List<TestCodePath>();

            // Atm entries set no program_address, so it stays 0.
            test_code.test_codes.Add(
                new TestCodePath()
                {
                    name = "HCI_vendor for VBAT",
                    type = TestCodeType.Atm,
                    filepath = @"C:\BelrelinMP\fw\HCI_vendor_default.atm",
                });
            test_code.test_codes.Add(
                new TestCodePath()
                {
                    name = "HCI_vendor for VBATLI",
                    type = TestCodeType.Atm,
                    filepath = @"C:\BelrelinMP\fw\HCI_vendor_vbatli.atm",
                });
            return test_code;
        }
    }
    public class TestCodePath
    {
        [System.Xml.Serialization.XmlAttribute("name")]
        public string name = "";

        [System.Xml.Serialization.XmlAttribute("type")]
        public TestCodeType type;

        [System.Xml.Serialization.XmlAttribute("path")]
        public string filepath;
        [System.Xml.Serialization.XmlAttribute("program_address")]
        [DefaultValue(0)]
        public UInt32 program_address = 0;
    }
}
