using System;
using System.Globalization;
using System.Xml.XPath;

namespace CommProt
{
    /// <summary>
    /// Helper methods for reading the Xml device configuration.
    /// </summary>
    public static class XmlHelper
    {
        /// <summary>
        /// Moves to the first node the xpath selects. When the path selects nothing, the given
        /// navigator comes back unchanged, so callers can go on reading (and find nothing).
        /// </summary>
        public static XPathNavigator AdjustNaviIfNeeded(XPathNavigator navi, String xpath)
        {
            XPathNavigator node = navi.SelectSingleNode(xpath);
            if (node == null)
                return navi;

            return node;
        }

        /// <summary>
        /// The attribute of the element that xpath selects; the default when no configuration is
        /// attached yet, the element or the attribute is missing or the attribute is empty.
        /// </summary>
        public static String GetAttributeAsString(XPathNavigator navi, String attrName, String xpath, String defaultValue)
        {
            if (navi == null)
                return defaultValue;
            XPathNavigator node = navi.SelectSingleNode(xpath);
            if (node == null)
                return defaultValue;

            String value = node.GetAttribute(attrName, String.Empty);
            if (String.IsNullOrEmpty(value))
                return defaultValue;

            return value;
        }

        public static Boolean GetAttributeAsBoolean(XPathNavigator navi, String attrName, Boolean defaultValue)
        {
            return GetAttributeAsBoolean(navi, attrName, ".", defaultValue);
        }

        public static Boolean GetAttributeAsBoolean(XPathNavigator navi, String attrName, String xpath, Boolean defaultValue)
        {
            String value = GetAttributeAsString(navi, attrName, xpath, String.Empty);
            if (String.IsNullOrEmpty(value))
                return defaultValue;

            return BoolConverter.Parse(value);
        }

        /// <summary>
        /// Decimal or, with a leading "0x", hexadecimal.
        /// </summary>
        public static Int32 GetAttributeAsInt(XPathNavigator navi, String attrName, Int32 defaultValue)
        {
            return GetAttributeAsInt(navi, attrName, ".", defaultValue);
        }

        /// <summary>
        /// Decimal or, with a leading "0x", hexadecimal.
        /// </summary>
        public static Int32 GetAttributeAsInt(XPathNavigator navi, String attrName, String xpath, Int32 defaultValue)
        {
            String value = GetAttributeAsString(navi, attrName, xpath, String.Empty);
            if (String.IsNullOrEmpty(value))
                return defaultValue;

            return IntConverter.ParseInvariantCulture(value);
        }

        public static UInt32 GetAttributeAsUInt(XPathNavigator navi, String attrName, String xpath, UInt32 defaultValue)
        {
            String value = GetAttributeAsString(navi, attrName, xpath, String.Empty);
            if (String.IsNullOrEmpty(value))
                return defaultValue;

            return UInt32.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Number of child elements with the given name and namespace.
        /// </summary>
        public static Int32? GetChildCount(XPathNavigator navi, String localName, String namespaceURI)
        {
            return navi.SelectChildren(localName, namespaceURI).Count;
        }
    }
}
