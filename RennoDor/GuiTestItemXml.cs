/*
 * Describes one step of a GUI test flow and builds the default step lists for each chip family. A
 * step is identified by its name string, with topic and retry_counts as optional attributes.
 * GuiTestIFlowXml wraps these lists, and its ExternalTaskName property reads name and topic.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Xml.Serialization;

namespace RennoDor
{
    public class GuiTestItemXml
    {
        /// <summary>
        /// Matched by exact string; ExternalTaskName, for instance, picks only items named
        /// ExternalProcess.
        /// </summary>
        [XmlAttribute("name")]
        public string name = "";
        /// <summary>
        /// Omitted from the XML when empty because it equals the DefaultValue; a missing attribute
        /// leaves the empty initializer.
        /// </summary>
        [XmlAttribute("topic")]
        [DefaultValue("")]
        public string topic = "";
        /// <summary>
        /// Written only when it is not 2, and an absent attribute keeps the initializer, so files
        /// without it read back as 2.
        /// </summary>
        [XmlAttribute("retry_counts")]
        [DefaultValue(2)]
        public int retry_counts = 2;

        /// <summary>
        /// Fifteen steps, each with empty topic and retry_counts 2. Unlike the ATM33 list it has
        /// BurnTestCode_Atm2, BurnNvmFile and SydneyHwOtpConfig, and lacks BurnSecJrnlFile,
        /// BurnAtm33Otp and WritePrivateKey.
        /// </summary>
        public static List<GuiTestItemXml> get_default_atm2_atm3_test_item()
        {
            List<GuiTestItemXml> item = new List<GuiTestItemXml>();
            item.Add(new GuiTestItemXml { name = "ReadIcInfor" });

            item.Add(new GuiTestItemXml { name = "BurnTestCode_Atm2" });
            item.Add(new GuiTestItemXml { name = "CrystalTrim" });
            item.Add(new GuiTestItemXml { name = "FrequencyOffset" });
            item.Add(new GuiTestItemXml { name = "Tx" });
            item.Add(new GuiTestItemXml { name = "Rx" });
            item.Add(new GuiTestItemXml { name = "PV" });
            item.Add(new GuiTestItemXml { name = "GetExternalNvds" });
            item.Add(new GuiTestItemXml { name = "BurnNvmFile" });
            item.Add(new GuiTestItemXml { name = "BurnFwNvds" });
            item.Add(new GuiTestItemXml { name = "BurnCalData" });
            item.Add(new GuiTestItemXml { name = "ExternalNvdsFinished" });
            item.Add(new GuiTestItemXml { name = "SydneyHwOtpConfig" });
            item.Add(new GuiTestItemXml { name = "CheckBbAddress" });
            item.Add(new GuiTestItemXml { name = "CheckBbAddressAfterBootOn" });
            return item;
        }

        /// <summary>
        /// Sixteen steps; list order is kept as the order of test elements in the written file.
        /// </summary>
        public static List<GuiTestItemXml> get_default_atm33_test_item()
        {
            List<GuiTestItemXml> item = new List<GuiTestItemXml>();
            item.Add(new GuiTestItemXml { name = "ReadIcInfor" });

            item.Add(new GuiTestItemXml { name = "BurnTestCode" });
            item.Add(new GuiTestItemXml { name = "CrystalTrim" });
            item.Add(new GuiTestItemXml { name = "FrequencyOffset" });
            item.Add(new GuiTestItemXml { name = "Tx" });
            item.Add(new GuiTestItemXml { name = "Rx" });
            item.Add(new GuiTestItemXml { name = "PV" });
            item.Add(new GuiTestItemXml { name = "GetExternalNvds" });
            item.Add(new GuiTestItemXml { name = "BurnSecJrnlFile" });
            item.Add(new GuiTestItemXml { name = "BurnFwNvds" });
            item.Add(new GuiTestItemXml { name = "BurnCalData" });
            item.Add(new GuiTestItemXml { name = "BurnAtm33Otp" });
            item.Add(new GuiTestItemXml { name = "ExternalNvdsFinished" });
            item.Add(new GuiTestItemXml { name = "CheckBbAddress" });
            item.Add(new GuiTestItemXml { name = "CheckBbAddressAfterBootOn" });
            item.Add(new GuiTestItemXml { name = "WritePrivateKey" });

            return item;
        }

        /// <summary>
        /// Six steps, each also present in the other two lists and in the same relative order.
        /// </summary>
        public static List<GuiTestItemXml> get_default_atm34_test_item()
        {
            List<GuiTestItemXml> item = new List<GuiTestItemXml>();
            item.Add(new GuiTestItemXml { name = "ReadIcInfor" });
            item.Add(new GuiTestItemXml { name = "GetExternalNvds" });
            item.Add(new GuiTestItemXml { name = "BurnFwNvds" });
            item.Add(new GuiTestItemXml { name = "ExternalNvdsFinished" });
            item.Add(new GuiTestItemXml { name = "CheckBbAddress" });
            item.Add(new GuiTestItemXml { name = "CheckBbAddressAfterBootOn" });

            return item;
        }
    }
}
