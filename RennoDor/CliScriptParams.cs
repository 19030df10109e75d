using Belrelin.MPTool;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace RennoDor
{
    //https://docs.microsoft.com/en-us/dotnet/api/system.xml.serialization.ixmlserializable.readxml?view=netcore-3.1
    public class CliScriptParams :
        Dictionary<string, string>, IXmlSerializable
    {
        public XmlSchema GetSchema()
        {
            // Just return null
            //Impilmented by the call to WriteXmlSchema
            // XsdSchemaExporter Class
            //https://docs.microsoft.com/en-us/dotnet/api/system.xml.serialization.xsdschemaexporter?view=netcore-3.1
            return null;
        }

        public void ReadXml(XmlReader reader)
        {
            // An empty wrapper such as <Params/> has no end tag, so it is consumed here and nothing more is read.
            if (reader.IsEmptyElement)
            {
                reader.Read();
                return;
            }
            // Consumes the wrapper start tag.
            reader.ReadStartElement();
            while (reader.IsStartElement())
            {
                string elementName = reader.Name;
                string value = reader.ReadElementContentAsString();
                // A key that appears twice throws from Dictionary.Add.
                this.Add(elementName, value);
            }

            // Read the end tag.This is an XmlNodeType.EndElement.
            reader.ReadEndElement();
        }

        /// <summary>
        /// The framework writes the wrapper element itself, so only the children are written here.
        /// </summary>
        public void WriteXml(XmlWriter writer)
        {
            //https://stackoverflow.com/questions/17473626/net-xmlserializer-force-namespace-with-empty-prefix-to-be-defined

            // write the Element and the value
            foreach (var param in this)
            {
                writer.WriteElementString(param.Key, param.Value);
            }
        }
    }

}
