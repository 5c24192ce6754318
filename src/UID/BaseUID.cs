using System;
using System.Threading;
using System.Xml;

namespace Ixmebex.UID
{
    /// <summary>
    /// A unique identifier, compared by value.
    /// </summary>
    [Serializable]
    public class BaseUID
    {
        private static long s__nLastValue = DateTime.UtcNow.Ticks;

        private long m_nValue;

        protected BaseUID()
        {
            m_nValue = Interlocked.Increment(ref s__nLastValue);
        }

        public long Value { get { return m_nValue; } }

        public override bool Equals(object obj)
        {
            BaseUID other = obj as BaseUID;
            return other != null && other.m_nValue == m_nValue;
        }

        public override int GetHashCode()
        {
            return m_nValue.GetHashCode();
        }

        public static bool operator ==(BaseUID a, BaseUID b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(BaseUID a, BaseUID b)
        {
            return !(a == b);
        }

        /// <summary>
        /// Writes the UID as a child element of parent, holding its class and value.
        /// </summary>
        public static void SaveUIDToXML(ref XmlDocument doc, ref XmlElement parent, string sName, BaseUID uid)
        {
            XmlElement element = doc.CreateElement(sName);
            element.SetAttribute("Type", uid.GetType().FullName);
            element.SetAttribute("Value", uid.m_nValue.ToString());
            parent.AppendChild(element);
        }

        /// <summary>
        /// Reads a UID written by SaveUIDToXML: an instance of the saved class with the saved value.
        /// </summary>
        public static BaseUID GenerateUIDFromXML(XmlElement element)
        {
            Type type = typeof(BaseUID).Assembly.GetType(element.GetAttribute("Type"), true);
            BaseUID uid = (BaseUID)Activator.CreateInstance(type, true);
            uid.m_nValue = long.Parse(element.GetAttribute("Value"));
            return uid;
        }
    }

    [Serializable]
    public class DeviceUID : BaseUID
    {
    }

    [Serializable]
    public class NavControllerDeviceUID : DeviceUID
    {
    }
}
