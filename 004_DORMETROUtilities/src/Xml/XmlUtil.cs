using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace DORMETRO.Utilities.Xml
{
    /// <summary>
    /// Some XML utility methods for wrapping XML for SubmitText and SubmitHtml
    /// </summary>
    public class XmlUtil
    {
        /// <summary>
        /// Method to get a CDATA section from Xml
        /// </summary>
        /// <param name="val">string value.</param>
        /// <returns>CDATA section from Xml.</returns>
        public static System.Xml.XmlCDataSection GetCDATASection(string val)
        {
            if (val == null)
            {
                return null;
            }

            // The section belongs to this throwaway document. Inserting it into another document
            // needs ImportNode, or it throws.
            var xmlDoc = new XmlDocument();

            return xmlDoc.CreateCDataSection(val);
        }


        /// <summary>
        /// Method to get Cdata element.
        /// </summary>
        /// <param name="elementName">element name.</param>
        /// <param name="val">cdata value.</param>
        /// <returns>XmlElement</returns>
        public static System.Xml.XmlElement GetCDataElement(string elementName, string val)
        {
            return GetCDataElement(elementName, val, new AttributeContainer[] {});
        }


        /// <summary>
        /// Method to get Cdata element.
        /// </summary>
        /// <param name="elementName">element name.</param>
        /// <param name="val">cdata value.</param>
        /// <param name="attributes">attribute collection.</param>
        /// <returns>XmlElement.</returns>
        public static System.Xml.XmlElement GetCDataElement(string elementName, string val, AttributeContainer[] attributes)
        {
            // The element belongs to a new document and must be imported before it is added to
            // another one.
            var xmlDoc = new XmlDocument();
            var element = xmlDoc.CreateElement(elementName);

            // A null array throws. Appending a second attribute with the same name replaces the
            // first.
            foreach (AttributeContainer attr in attributes)
            {
                var xmlAttr = xmlDoc.CreateAttribute(attr.Name);
                xmlAttr.Value = attr.Value;
                element.Attributes.Append(xmlAttr);
            }

            // With a null or empty value the element has no child and serializes as an empty
            // element.
            if (!string.IsNullOrEmpty(val))
            {
                XmlCDataSection cDataNode = xmlDoc.CreateCDataSection(val);
                element.AppendChild(cDataNode);
            }

            return element;
        }
        
        /// <summary>
        /// Method that returns translated XPath into upper case.
        /// </summary>
        /// <param name="xpathVal">Xpath value.</param>
        /// <returns>Upper case value.</returns>
        public static string UCaseTranslation(string xpathVal)
        {
            // XPath 1.0 has no upper-case function, and translate maps only ASCII a–z. The
            // argument is inserted verbatim. For example, "@name" gives translate(@name, …).
            return string.Format("translate({0}, 'abcdefghijklmnopqrstuvwxyz', 'ABCDEFGHIJKLMNOPQRSTUVWXYZ')", xpathVal);
        }

        /// <summary>
        /// Method to get String value from the XmlNode
        /// </summary>
        public static string GetNodeStringValue(XmlNode xmlNode)
        {
            if (xmlNode != null)
            {
                return xmlNode.InnerText;
            }

            // A missing node gives the same result as an empty one.
            return string.Empty;
        }

        /// <summary>
        /// Method to get Boolean value from the XmlNode
        /// </summary>
        public static bool GetNodeBoolValue(XmlNode xmlNode, bool defaultValue)
        {
            if ((xmlNode != null) && (xmlNode.InnerText.Trim().Length > 0))
            {
                // Accepts only "true" or "false", ignoring case. Text such as "1" throws
                // FormatException, and blank text returns defaultValue.
                return Convert.ToBoolean(xmlNode.InnerText, CultureInfo.InvariantCulture);
            }

            return defaultValue;
        }
        /// <summary>
        /// Creates a string value for the passed in XML that is well formatted for output display.
        /// This includes indentation and new lines.
        /// </summary>
        /// <param name="xmlNode">The xml node with the XML.</param>
        /// <returns>A string value that is well formatted XML with a linefeed character after every element.</returns>
        public static string GetFormattedXML(XmlNode xmlNode)
        {
            // remove existing formatting from the node (if any).
            // This removes any existing \r\n from the node
            string xmlString = xmlNode.OuterXml.Replace("\r", string.Empty).Replace("\n", string.Empty);

            // load a new document with the XML
            var xmlDoc = new XmlDocument();
            // Removing line breaks first keeps old whitespace from mixing with the new
            // indentation. Line breaks inside text are removed too. The node must form a document
            // with a single root, or LoadXml throws.
            xmlDoc.LoadXml(xmlString);

            // create a writer and set the formatting to indented, which will add \r\n and indentation
            using (var strWriter = new StringWriter())
            {
                using (var xmlTxtWriter = new XmlTextWriter(strWriter))
                {
                    // Indented output uses XmlTextWriter's default of two spaces per level.
                    xmlTxtWriter.Formatting = Formatting.Indented;

                    // write the xml from the new document to the string
                    xmlDoc.WriteTo(xmlTxtWriter);

                    return strWriter.ToString();
                }
            }
        }
    }
}
