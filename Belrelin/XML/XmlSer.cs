using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;

namespace Belrelin.XML
{

    /// <summary>
    /// This class wraps two functions: `Serialize` and `DeSerialize`.
    /// The functions will offer a method to serialize a Class instance to a XML string and DeSerialize to convert the XML string back to a class instance again.
    /// 
    /// An `XmlSerializerNamespaces` item is used to control the namespace in output XML format.
    /// </summary>
    public class XmlSer
    {
        private static XmlSer g_instance;
        public XmlSer()
        {
        }
        /// <summary>
        /// Created on first access and then shared by every caller of Inst.
        /// </summary>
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
        /// Serialize <para>input</para> into XML.
        /// </summary>
        /// <param name="filename"> File will output. </param>
        /// <param name="input"> The object wait for serialize </param>
        public virtual void SerializeObject(string filename, object input)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(input.GetType());
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // An empty prefix mapped to an empty namespace keeps the serializer from adding
            // xmlns:xsi and xmlns:xsd to the root element.
            ns.Add("", "");
            // FileMode.Create overwrites an existing file, so the old content is lost before
            // serialization starts.
            Stream fileStream = new FileStream(filename, FileMode.Create);

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.OmitXmlDeclaration = true;
            settings.Indent = true;
            settings.NewLineOnAttributes = true;
            settings.Encoding = Encoding.UTF8;

            // Disposing the XmlTextWriter also closes fileStream.
            using (var writer = new XmlTextWriter(fileStream, Encoding.UTF8) { Formatting = Formatting.Indented })
            {
                xmlSerializer.Serialize(writer, input, ns);
            }
        }

        public virtual string Serialize(object input)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(input.GetType());
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            // A plain StringWriter reports UTF-16, which would be written into the XML
            // declaration; this subclass makes the declaration say utf-8.
            using (var writer = new Utf8StringWrite())
            {
                xmlSerializer.Serialize(writer, input, ns);
                return writer.ToString();
            }
        }

        public virtual XmlNode SerializeToXmlNode(object input)
        {
            XmlDocument xmlDoc = new XmlDocument();
            XmlSerializer xmlSerializer = new XmlSerializer(input.GetType());

            using (MemoryStream xmlStream = new MemoryStream())
            {
                xmlSerializer.Serialize(xmlStream, input);
                // Rewind before loading, otherwise Load starts reading at the end of the stream.
                xmlStream.Position = 0;
                xmlDoc.Load(xmlStream);
                // Namespaces are not suppressed here, so the root element carries the default xsi
                // and xsd declarations.
                return xmlDoc.DocumentElement;
            }
        }

        public virtual T DeserializeFile<T>(string filename)
        {
            return (T)DeserializeObject(filename, typeof(T));
        }

        public virtual object DeserializeObject(string filename, System.Type input_type)
        {
            // FileShare.ReadWrite lets the file be read while another process still has it open
            // for writing.
            using (Stream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = System.Xml.XmlReader.Create(fileStream))
            {
                // Move the reader to the first element node
                while (reader.NodeType != System.Xml.XmlNodeType.Element)
                {
                    reader.Read(); // Skips over the XML declaration, comments, etc.
                }
                // The reader now sits on the root element, whose name Deserialize uses as the
                // expected root.
                return Deserialize(reader, input_type);
            }
        }

        /// <summary>
        /// Deserialize a Xml text into a Object reference.
        /// 
        /// </summary>
        /// <param name="xml">Xml text</param>
        /// <param name="input_type">the target type, eg: typeof(Device) </param>
        /// <returns></returns>
        public virtual object Deserialize(string xml, System.Type input_type)
        {
            XmlSerializer xmlSerializer = new XmlSerializer(input_type);
            object retval = null;
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(xml);
            using (var reader = new StringReader(xml))
            {
                retval = xmlSerializer.Deserialize(reader);
            }
            // Runs the after-deserialization hook on the result, as the XmlReader overload also
            // does.
            DeserializationHelper.InvokeAfterXmlDeserialized(retval);
            return retval;
        }

        public virtual object Deserialize(XmlReader reader, System.Type input_type)
        {
            // Define the XML root element
            var root = new System.Xml.Serialization.XmlRootAttribute(reader.LocalName)
            { Namespace = "" };

            // The root attribute is named after the element actually read, so a file's root name
            // need not match the type's default root name.
            XmlSerializer xmlSerializer = new XmlSerializer(input_type, root);
            var retval = xmlSerializer.Deserialize(reader);
            DeserializationHelper.InvokeAfterXmlDeserialized(retval);
            return retval;
        }

        #region Private menber

        private class Utf8StringWrite : StringWriter
        {
            public override Encoding Encoding
            {
                get { return Encoding.UTF8; }
            }
        }

        #endregion
    }
}
