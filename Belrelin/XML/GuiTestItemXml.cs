/*
 * Holds one named step of the GUI test sequence, written to XML as attributes, and offers three
 * factory methods that return default step lists for different chip families. Attributes that
 * carry a DefaultValue are left out of the XML when they equal it, so an item built with only a
 * name is written with just its name. Each factory builds a new list on every call, so a caller
 * can edit the result without changing what later calls return.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Belrelin.XML
{
    public class GuiTestItemXml
    {
        /// <summary>
        /// No DefaultValue is declared here, so name is always written, even when it is empty.
        /// </summary>
        [XmlAttribute("name")]
        public string name = "";
        [XmlAttribute("topic")]
        [System.ComponentModel.DefaultValue("")]
        public string topic = "";
        /// <summary>
        /// This is written only when it differs from 2, and a missing attribute leaves the field at
        /// its initializer value of 2.
        /// </summary>
        [XmlAttribute("retry_counts")]
        [System.ComponentModel.DefaultValue(2)]
        public int retry_counts = 2;
        /// <summary>
        /// Comma-separated log topics of the step; empty means its default topics.
        /// </summary>
        [XmlAttribute("log_topics")]
        [System.ComponentModel.DefaultValue("")]
        public string log_topics = "";

        /// <summary>
        /// Returns 15 steps in the order listed, all with default topic, retry count and log
        /// topics. It uses BurnTestCode_Atm2 and includes BurnNvmFile, BurnCalData and
        /// SydneyHwOtpConfig, which the other two lists lack.
        /// </summary>
        public static List<GuiTestItemXml> get_default_atm2_atm3_test_item()
        {
            List<GuiTestItemXml> res = new List<GuiTestItemXml>();
            res.Add(new GuiTestItemXml() { name = "ReadIcInfor" });
            res.Add(new GuiTestItemXml() { name = "BurnTestCode_Atm2" });
            res.Add(new GuiTestItemXml() { name = "CrystalTrim" });
            res.Add(new GuiTestItemXml() { name = "FrequencyOffset" });
            res.Add(new GuiTestItemXml() { name = "Tx" });
            res.Add(new GuiTestItemXml() { name = "Rx" });
            res.Add(new GuiTestItemXml() { name = "PV" });
            res.Add(new GuiTestItemXml() { name = "GetExternalNvds" });
            res.Add(new GuiTestItemXml() { name = "BurnNvmFile" });
            res.Add(new GuiTestItemXml() { name = "BurnFwNvds" });
            res.Add(new GuiTestItemXml() { name = "BurnCalData" });
            res.Add(new GuiTestItemXml() { name = "ExternalNvdsFinished" });
            res.Add(new GuiTestItemXml() { name = "SydneyHwOtpConfig" });
            res.Add(new GuiTestItemXml() { name = "CheckBbAddress" });
            res.Add(new GuiTestItemXml() { name = "CheckBbAddressAfterBootOn" });
            return res;
        }
        /// <summary>
        /// Returns 16 steps. Compared with the list above, it uses BurnTestCode, replaces those
        /// steps with BurnSecJrnlFile, BurnSecJrnlData and BurnHwOtp, and ends with
        /// WritePrivateKey.
        /// </summary>
        public static List<GuiTestItemXml> get_default_atm33_test_item()
        {
            List<GuiTestItemXml> res = new List<GuiTestItemXml>();
            res.Add(new GuiTestItemXml() { name = "ReadIcInfor" });
            res.Add(new GuiTestItemXml() { name = "BurnTestCode" });
            res.Add(new GuiTestItemXml() { name = "CrystalTrim" });
            res.Add(new GuiTestItemXml() { name = "FrequencyOffset" });
            res.Add(new GuiTestItemXml() { name = "Tx" });
            res.Add(new GuiTestItemXml() { name = "Rx" });
            res.Add(new GuiTestItemXml() { name = "PV" });
            res.Add(new GuiTestItemXml() { name = "GetExternalNvds" });
            res.Add(new GuiTestItemXml() { name = "BurnSecJrnlFile" });
            res.Add(new GuiTestItemXml() { name = "BurnFwNvds" });
            res.Add(new GuiTestItemXml() { name = "BurnSecJrnlData" });
            res.Add(new GuiTestItemXml() { name = "BurnHwOtp" });
            res.Add(new GuiTestItemXml() { name = "ExternalNvdsFinished" });
            res.Add(new GuiTestItemXml() { name = "CheckBbAddress" });
            res.Add(new GuiTestItemXml() { name = "CheckBbAddressAfterBootOn" });
            res.Add(new GuiTestItemXml() { name = "WritePrivateKey" });
            return res;
        }
        /// <summary>
        /// Returns 12 steps. It adds ReadLnaTiaCaliResult after BurnTestCode and drops PV,
        /// BurnSecJrnlFile, both CheckBbAddress steps and WritePrivateKey from the 16-step list.
        /// </summary>
        public static List<GuiTestItemXml> get_default_atm34_test_item()
        {
            List<GuiTestItemXml> res = new List<GuiTestItemXml>();
            res.Add(new GuiTestItemXml() { name = "ReadIcInfor" });
            res.Add(new GuiTestItemXml() { name = "BurnTestCode" });
            res.Add(new GuiTestItemXml() { name = "ReadLnaTiaCaliResult" });
            res.Add(new GuiTestItemXml() { name = "CrystalTrim" });
            res.Add(new GuiTestItemXml() { name = "FrequencyOffset" });
            res.Add(new GuiTestItemXml() { name = "Tx" });
            res.Add(new GuiTestItemXml() { name = "Rx" });
            res.Add(new GuiTestItemXml() { name = "GetExternalNvds" });
            res.Add(new GuiTestItemXml() { name = "BurnFwNvds" });
            res.Add(new GuiTestItemXml() { name = "BurnSecJrnlData" });
            res.Add(new GuiTestItemXml() { name = "BurnHwOtp" });
            res.Add(new GuiTestItemXml() { name = "ExternalNvdsFinished" });
            return res;
        }
    }
}
