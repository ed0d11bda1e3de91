using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DORMETRO.Utilities.Xml
{
    /// <summary>
    /// This is because serialization of XML elements with CDATA nodes cannot be serialized otherwise.
    /// Use this class instead of the string and this custom serialization of fields will be correctly done
    /// </summary>
    [System.Serializable]
    public class CDATA : IXmlSerializable
    {
        /// <summary>
        /// XmlSerializer needs a parameterless constructor to create the instance before calling
        /// ReadXml.
        /// </summary>
        public CDATA()
        {
        }

        public CDATA(string text)
        {
            this.InnerText = text;
        }

        public string InnerText { get; private set; }

        XmlSchema IXmlSerializable.GetSchema()
        {
            // Returning null is the expected result for IXmlSerializable.GetSchema.
            return null;
        }

        void IXmlSerializable.ReadXml(System.Xml.XmlReader reader)
        {
            this.InnerText = reader.ReadString();
            // Moves past the end tag so the serializer continues with the next node.
            reader.Read();
        }

        void IXmlSerializable.WriteXml(System.Xml.XmlWriter writer)
        {
            // A null InnerText writes an empty CDATA block. Text containing "]]>" makes WriteCData
            // throw ArgumentException.
            writer.WriteCData(this.InnerText);
        }
    }
}
