using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

namespace Belrelin.XML {
    /// <summary>
    /// EN: To create custom hooks on ROM or NDS.<br/>
    /// ZH: 自定义hook ROM或NDS中的data
    /// </summary>
    public class CustomBinHookInputXml {
        [XmlAttribute("index")]
        public string index;
        /// <summary>
        /// Each element name maps to one subclass, so actions keep the order and mix of element
        /// kinds written in the file; an unlisted element name is not read into the list.
        /// </summary>
        [XmlElement("WriteToRram", typeof(WriteToRram))]
        [XmlElement("EraseRram", typeof(EraseRram))]
        [XmlElement("WriteToFlash", typeof(WriteToFlash))]
        [XmlElement("EraseFlash", typeof(EraseFlash))]
        public List<BinActionBase> actions = new List<BinActionBase>();
    }

    /// <summary>
    /// EN: The base class for all bin actions.<br/>
    /// ZH: All bin actions的基类
    /// </summary>
    public abstract class BinActionBase {
        /// <summary>
        /// bin_name and offset are kept as raw strings; parsing and range checks happen wherever
        /// the actions are run.
        /// </summary>
        [XmlAttribute("bin_name")]
        public string bin_name;
        [XmlAttribute("offset")]
        public string offset;
    }

    /// <summary>
    /// EN: Write data to RRAM.<br/>
    /// ZH: Load bin的方式是RWRITE，写入RRAM
    /// </summary>
    public class WriteToRram : BinActionBase {
        [XmlAttribute("path")]
        public string path;
    }

    /// <summary>
    /// EN: Erase RRAM.<br/>
    /// ZH: Load bin的方式是RERASE，擦除RRAM
    /// </summary>
    public class EraseRram : BinActionBase {
        /// <summary>
        /// size is also a raw string; nothing here checks it against offset or the bin size.
        /// </summary>
        [XmlAttribute("size")]
        public string size;
    }

    /// <summary>
    /// EN: Write data to flash.<br/>
    /// ZH: Load bin的方式是FWRITE，写入flash
    /// </summary>
    public class WriteToFlash : BinActionBase {
        [XmlAttribute("path")]
        public string path;
        /// <summary>
        /// Flash actions carry sector_size while RRAM actions do not, so only flash writes and
        /// erases are sector-based.
        /// </summary>
        [XmlAttribute("sector_size")]
        public string sector_size;
    }

    /// <summary>
    /// EN: Erase flash.<br/>
    /// ZH: Load bin的方式是FERASE,擦除flash
    /// </summary>
    public class EraseFlash : BinActionBase {
        [XmlAttribute("sector_size")]
        public string sector_size;
    }
}
