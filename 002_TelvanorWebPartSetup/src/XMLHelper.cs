/*
 * Builds XML element trees by appending child elements and attributes through an existing
 * element's owning document. It also turns arbitrary strings into valid element names and undoes
 * entity escaping when values are read back. AddElement passes the child name through CleanElement
 * before creating the element. AddAttribute stores the value pre-escaped, and UnescapeXML later
 * removes that layer.
 */
using System;
using System.Xml;
using System.Security;

namespace Telvanor.WebPart.Setup
{
    public class XMLHelper
    {
        internal static XmlElement AddElement(XmlElement parentElement, string childName)
        {
            // The new node is created by the parent's own document, so it can be appended to that
            // parent.
            var childElement = parentElement.OwnerDocument.CreateElement(CleanElement(childName));

            parentElement.AppendChild(childElement);
            return childElement;
        }

        internal static void AddAttribute(XmlElement parentElement, string attributeName, object attributeObject)
        {
            string attributeValue = null;
            if (attributeObject == null)
            {
                // A null value is stored as the literal text "null", so it reads back the same as
                // the string "null".
                attributeValue = "null";
            }
            else
            {
                attributeValue = attributeObject.ToString();             
            }

            XmlAttribute xmlAttribute = parentElement.OwnerDocument.CreateAttribute(attributeName);

            // The value is escaped here and the XML writer escapes it again when saving, so "a&b"
            // is stored as "a&amp;amp;b"; UnescapeXML removes one layer.
            xmlAttribute.Value = SecurityElement.Escape(attributeValue);

            parentElement.Attributes.Append(xmlAttribute);
        }

        public static string CleanElement(string val)
        {
            // These characters become underscores before EncodeName runs, so they are not turned
            // into _xHHHH_ sequences; for example, "Total (%)" becomes "Total____".
            val = val.Replace(" ", "_");
            val = val.Replace("(", "_");
            val = val.Replace(")", "_");
            val = val.Replace("%", "_");
            val = val.Replace("$", "_");
            val = val.Replace(":", "_");
            val = val.Replace("/", "_");

            // EncodeName escapes any other characters that are not allowed in a name, such as a
            // leading digit.
            val = XmlConvert.EncodeName(val);                      

            // A null input has already thrown at the first Replace, so only an empty input gets
            // this placeholder name.
            if (string.IsNullOrEmpty(val))
            {
                val = "nullOrEmpty";
            }

            return val;
        }

        public static string UnescapeXML(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return s;
            }
            string returnString = s;
            returnString = returnString.Replace("&apos;", "'");
            returnString = returnString.Replace("&quot;", "\"");
            returnString = returnString.Replace("&gt;", ">");
            returnString = returnString.Replace("&lt;", "<");
            // &amp; is replaced last so that text like "&amp;lt;" becomes "&lt;" rather than "<";
            // reordering would unescape twice.
            returnString = returnString.Replace("&amp;", "&");
            return returnString;
        }
    }
}
