using System;
using System.Globalization;
using System.Xml;

namespace GalnoBex.Xml
{
    /// <summary>
    /// Reads typed values from XML nodes; a missing node or a value that does not parse gives the
    /// default.
    /// </summary>
    public static class XmlHelper
    {
        public static string NodeValue(XmlNode node)
        {
            return node == null ? "" : node.InnerText;
        }

        public static int NodeInt(XmlNode node, int defaultValue = 0)
        {
            int value;
            return int.TryParse(NodeValue(node), out value) ? value : defaultValue;
        }

        public static long NodeLong(XmlNode node, long defaultValue)
        {
            long value;
            return long.TryParse(NodeValue(node), out value) ? value : defaultValue;
        }

        public static bool NodeBool(XmlNode node, bool defaultValue = false)
        {
            bool value;
            return bool.TryParse(NodeValue(node), out value) ? value : defaultValue;
        }

        public static DateTime NodeDate(XmlNode node, string format = null)
        {
            DateTime value;
            bool parsed = format == null
                ? DateTime.TryParse(NodeValue(node), CultureInfo.InvariantCulture, DateTimeStyles.None, out value)
                : DateTime.TryParseExact(NodeValue(node), format, CultureInfo.InvariantCulture, DateTimeStyles.None, out value);
            return parsed ? value : DateTime.MinValue;
        }

        /// <summary>
        /// Sets the text of the child element named name, adding it when missing.
        /// </summary>
        public static void AddSetValue(XmlNode parent, string name, string value)
        {
            XmlNode node = parent.SelectSingleNode(name);
            if (node == null)
            {
                node = parent.OwnerDocument.CreateElement(name);
                parent.AppendChild(node);
            }
            node.InnerText = value;
        }
    }
}
