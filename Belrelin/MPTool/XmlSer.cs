/*
 * Wraps XmlSerializer in one lazily created shared instance that writes objects to XML files,
 * strings or an XmlNode, and reads them back from files, strings or a positioned XmlReader. Each
 * call builds a new XmlSerializer from the object's runtime type or from the type passed in, so no
 * state is kept between calls. The settings classes save through SerializeObject, load through
 * DeserializeObject, and cast the returned object to their own type.
 */
using Belrelin.MPTool;
using System;
using System.IO;
using System.Text;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Belrelin.MPTool
{
    public class XmlSer
    {
        private XmlSer()
        {
            ;
        }
        private static XmlSer g_instance;
        public static XmlSer Inst
        {
            get
            {
                if (g_instance == null)
                {
                    g_instance = new XmlSer();
                }
                return g_instance;
            }
        }

        /// <summary>
        /// 這個 Serializer 不會輸出沒有 value 的 field，如果空值也想輸出，還是要有 attribute XmlElement("str_RAM_ADDRESS_x1x")
        /// </summary>
        public void SerializeObject(string filename, object input)
        {
            // Uses the runtime type, so a derived object is written with its own members; a null
            // input throws here before the file is opened.
            XmlSerializer serializer = new XmlSerializer(input.GetType());
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            // Mapping an empty prefix to an empty namespace stops the serializer from adding its
            // default xsi and xsd declarations to the root element.
            namespaces.Add("", "");
            // FileMode.Create truncates an existing file, so each save replaces all of the
            // previous content.
            Stream fileStream = new FileStream(filename, FileMode.Create);
            // change XmlWriterSettings 
            System.Xml.XmlWriterSettings writerSettings = new System.Xml.XmlWriterSettings();
            writerSettings.OmitXmlDeclaration = true;
            writerSettings.Indent = true;
            writerSettings.NewLineOnAttributes = true;

            writerSettings.Encoding = Encoding.UTF8; //為了讓 XML 加入 UTF-8 需要以此方法來序列化 File I/O

            // Disposing the XmlTextWriter also closes fileStream, which has no using block of its
            // own.
            using (System.Xml.XmlTextWriter writer = new System.Xml.XmlTextWriter(fileStream, Encoding.UTF8))
            {
                writer.Formatting = System.Xml.Formatting.Indented;
                serializer.Serialize(writer, input, namespaces);
            }
        }

        /// <summary>
        /// 為了讓 XML 加入 UTF-8 需要以此方法來序列化 Memory I/O
        /// </summary>
        public string Serialize(object input)
        {
            XmlSerializer serializer = new XmlSerializer(input.GetType());
            XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
            namespaces.Add("", "");

            // A plain StringWriter reports UTF-16, and the serializer copies that into the XML
            // declaration; the subclass below makes the declaration say utf-8.
            using (StringWriter writer = new Utf8StringWrite())
            {
                serializer.Serialize(writer, input, namespaces);
                return writer.ToString();               
            }                            
        }
        private class Utf8StringWrite : System.IO.StringWriter
        {
            public override Encoding Encoding
            {
                get { return System.Text.Encoding.UTF8; }
            }
        }

        public System.Xml.XmlNode SerializeToXmlNode(object input)
        {
            System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
            System.Xml.Serialization.XmlSerializer serializer =  new XmlSerializer(input.GetType());
            using (MemoryStream ms = new MemoryStream())
            {
                // No namespace map is passed here, so the default xsi and xsd declarations stay on
                // the root element, unlike the two methods above.
                serializer.Serialize(ms, input);
                // Rewinds so Load starts reading at the first byte, not at the end where the
                // serializer left the stream.
                ms.Position = 0;
                xmlDoc.Load(ms);
                // The returned element still belongs to xmlDoc; adding it to another document
                // needs ImportNode.
                return xmlDoc.DocumentElement;
            }                                
        }
        
        public object DeserializeObject(string filename, Type input_type)
        {
            XmlSerializer serializer = new XmlSerializer(input_type);
            object obj;

            // FileShare.ReadWrite allows reading while another handle has the file open for
            // writing; a missing file throws FileNotFoundException.
            using (Stream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                obj = serializer.Deserialize(fileStream);
            }
            return obj;
        }

        /// <summary>
        /// column data type (string, TableType.GetType())
        /// </summary>
        /// <param name="xml">XML string</param>
        /// <param name="input_type">should use string.GetType()</param>
        public object Deserialize(string xml, Type input_type)
        {
            XmlSerializer serializer = new XmlSerializer(input_type);
            object obj;

            using (StringReader reader = new StringReader(xml))
            {
                obj = serializer.Deserialize(reader);
            }
            return obj;
        }

        /// <summary>
        /// https://stackoverflow.com/questions/13691078/xml-deserializing-a-childnode-or-nested-classes
        /// </summary>
        public object Deserialize(System.Xml.XmlReader reader, Type input_type)
        {
            // Takes the root name from the element the reader is on, so a nested element whose
            // name differs from the type's own root can still be read; the reader must already be
            // positioned on that element.
            var root = new XmlRootAttribute(reader.LocalName);
            //Needed to avoid exception when deserializing ... derived from ...
            root.Namespace = "";
            var xmlSerializer = new XmlSerializer(input_type, root);
            return xmlSerializer.Deserialize(reader);
        }
    }
}
