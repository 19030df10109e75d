/*
 * Reads a list of binary images from XML, each with a name, a path and three 32-bit numbers stored
 * as hex text. It keeps the folder of the loaded file so that relative image paths resolve against
 * it.
 */
using Belrelin.Common;
using Belrelin.MPTool;
using System.Xml.Serialization;
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;

namespace JalraNor
{
    [System.Xml.Serialization.XmlRoot("Bins")]
    public class UserBins
    {
        /// <summary>
        /// The serializer skips private fields anyway; until Load replaces it, this holds the
        /// application directory.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        private string xml_base_folder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Path.Combine returns path unchanged when it is already absolute; a null path throws
        /// ArgumentNullException.
        /// </summary>
        public string get_absolute_path_inner_xml(string path)
        {
            return System.IO.Path.Combine(xml_base_folder, path);
        }

        public static UserBins Load(string xml_path)
        {
            UserBins ub = 
                (UserBins)XmlSer.Inst.DeserializeObject(xml_path, typeof(UserBins));
            
            // Set after deserialization so relative paths resolve against the XML file's folder:
            // loading cfg\bins.xml with path fw\a.bin gives cfg\fw\a.bin.
            ub.xml_base_folder = System.IO.Path.GetDirectoryName(xml_path);
            return ub;
        }
        
        [System.Xml.Serialization.XmlElement("Bin")]
        public List<Bin> bins = new List<Bin>();
    }

    public class Bin
    {
        [System.Xml.Serialization.XmlElement("Name")]
        public string name = "";

        [System.Xml.Serialization.XmlElement("Path")]
        public string path;

        [System.Xml.Serialization.XmlIgnore]
        public UInt32 address = 0;

        /// <summary>
        /// Only this text form appears in the XML. The getter writes lowercase hex with a 0x
        /// prefix, so address 4096 is saved as 0x1000, and the setter passes the text to
        /// DataConverter.StrToUInt32.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Address")]
        public string str_address
        {
            get
            {
                return "0x" + this.address.ToString("x");
            }
            set
            {
                this.address = DataConverter.StrToUInt32(value);
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public UInt32 region_start = 0;

        /// <summary>
        /// Uses the same hex round trip as str_address, here for region_start.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Region_start")]
        public string str_region_start
        {
            get
            {
                return "0x" + this.region_start.ToString("x");
            }
            set
            {
                this.region_start = DataConverter.StrToUInt32(value);
            }
        }

        [System.Xml.Serialization.XmlIgnore]
        public UInt32 region_size = 0;

        /// <summary>
        /// Uses the same hex round trip as str_address, here for region_size.
        /// </summary>
        [System.Xml.Serialization.XmlElement("Region_size")]
        public string str_region_size
        {
            get
            {
                return "0x" + this.region_size.ToString("x");
            }
            set
            {
                this.region_size = DataConverter.StrToUInt32(value);
            }
        }
    }
}
