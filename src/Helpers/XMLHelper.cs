using System;
using System.Globalization;
using System.Xml;

namespace Ixmebex.Helpers
{
    /// <summary>
    /// Saves values as XML attributes and reads them back.
    /// </summary>
    public static class XMLHelper
    {
        public static void SaveAttribute<T>(ref XmlDocument doc, ref XmlElement e, string sName, T value)
        {
            e.SetAttribute(sName, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Reads an attribute as the default's type; the default where it is absent or unreadable.
        /// </summary>
        public static T LoadAttribute<T>(XmlElement e, string sName, T defaultValue)
        {
            if (e.HasAttribute(sName))
            {
                try
                {
                    return (T)Convert.ChangeType(e.GetAttribute(sName), typeof(T), CultureInfo.InvariantCulture);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
                {
                }
            }
            return defaultValue;
        }
    }
}
