/*
 * Holds one port's settings (name, data and control port numbers, type, trigger position, trigger
 * association and baud rate) and round-trips them through an XML "Port" element. An instance is
 * built either from such an element, which goes through Load, or from explicit values passed to
 * the other constructor. Save appends a new Port child to a given parent and writes each field as
 * an attribute. Load reads the same attribute names back, so the names in the two methods must
 * stay in step.
 */
using System;
using System.Xml;
using Ixmebex;
using Ixmebex.Helpers;

namespace Ixmebex.NSH
{
    /// <summary>
    /// A port definition.
    /// </summary>
    public class NCUPortDescriptor
    {
        /// <summary>
        /// Both constructors assign every field, so these initial values are replaced before a
        /// caller ever sees the instance.
        /// </summary>
        private string m_sPorName = String.Empty; 
        private int m_nDataPort = Int32.MinValue;
        private int m_nControlPort = Int32.MinValue;
        private string m_sType = String.Empty;
        private string m_sTriggerPos = String.Empty;
        private int m_nTriggerAssoc = Int32.MinValue;
        private int m_nBaudRate = 9600;

        #region Constructors
        /// <summary>
        /// Create using an Xml port element
        /// </summary>
        public NCUPortDescriptor(XmlElement e)
        {
            // Every field is set from the element, using the fallbacks passed to
            // XMLHelper.LoadAttribute in Load rather than the field initializers.
            this.Load(e);
        }

        /// <summary>
        /// Values pass through the property setters, which store them unchecked, so null names or
        /// out-of-range port numbers are kept as given.
        /// </summary>
        public NCUPortDescriptor(String sName, Int32 nDataPort, Int32 nControlPort, String sType, String sTriggerPosition, Int32 nTriggerAssociation, Int32 nBaudRate)
        {
            this.Name = sName;
            this.DataPort = nDataPort;
            this.ControlPort = nControlPort;
            this.PortType = sType;

            this.Triggerposition = sTriggerPosition;
            this.TriggerPortAssociation = nTriggerAssociation;
            this.BaudRate = nBaudRate;

        }

       /// <summary>
        /// Data Port number
        /// </summary>
        public Int32 DataPort
        {
            get { return m_nDataPort; }
            set { m_nDataPort = value; }
        }
        /// <summary>
        /// Control Port number
        /// </summary>
        public Int32 ControlPort
        {
            get { return m_nControlPort; }
            set { m_nControlPort = value; }
        }
        /// <summary>
        /// Name of Port: PORTA etc
        /// </summary>
        public String Name
        {
            get { return m_sPorName; }
            set { m_sPorName = value; }
        }

        /// <summary>
        /// The port Type: RS422, RS232
        /// </summary>
        public String PortType
        {
            get { return m_sType; }
            set { m_sType = value; }
        }
        /// <summary>
        /// The triggerinformation associated with this port: NORMAL, INVERTED, DISABLED
        /// </summary>
        public String Triggerposition
        {
            get { return m_sTriggerPos; }
            set { m_sTriggerPos = value; }
        }
        /// <summary>
        /// The port associated with this trigger: Port A = 1 Port B = 2 any other integer disabled
        /// </summary>
        public int TriggerPortAssociation
        {
            get { return m_nTriggerAssoc; }
            set { m_nTriggerAssoc = value; }
        }
 
        /// <summary>
        /// The baud rate associated with this port: eg 9600
        /// </summary>
        public Int32 BaudRate
        {
            get { return m_nBaudRate; }
            set { m_nBaudRate = value;  }
        }
        #endregion Constructors
        #region Save/load method

        public void Save(XmlDocument doc, XmlElement e)
        {
            XmlElement xmle = doc.CreateElement("Port");
          
            // The element is attached to the parent before its attributes are written. Each call
            // adds a fresh Port child, so saving the same descriptor twice under one parent yields
            // two elements.
            e.AppendChild(xmle);
            
            XMLHelper.SaveAttribute(ref doc, ref xmle, "Name", m_sPorName);
            XMLHelper.SaveAttribute(ref doc, ref xmle, "DataPort", m_nDataPort);
            XMLHelper.SaveAttribute(ref doc, ref xmle, "ControlPort", m_nControlPort);
            XMLHelper.SaveAttribute(ref doc, ref xmle, "Type", m_sType);
            XMLHelper.SaveAttribute(ref doc, ref xmle, "TriggerPos", m_sTriggerPos);
            XMLHelper.SaveAttribute(ref doc, ref xmle, "TriggerAssoc", m_nTriggerAssoc);
            XMLHelper.SaveAttribute(ref doc, ref xmle, "BaudRate", m_nBaudRate);

        }

        /// <summary>
        /// Load overwrites all seven fields, so calling it on an existing instance replaces every
        /// setting, not just those present in the element.
        /// </summary>
        public void Load(XmlElement e)
        {
            m_sPorName = XMLHelper.LoadAttribute(e, "Name", "Unknown");
            // The fallback here is 0, unlike the Int32.MinValue initializer, so a loaded
            // descriptor never reports the MinValue marker through these fallbacks.
            m_nDataPort = XMLHelper.LoadAttribute(e, "DataPort", 0);
            m_nControlPort = XMLHelper.LoadAttribute(e, "ControlPort", 0);
            m_sType = XMLHelper.LoadAttribute(e, "Type", "Unknown");
            m_sTriggerPos = XMLHelper.LoadAttribute(e, "TriggerPos", "Unknown");
            m_nTriggerAssoc = XMLHelper.LoadAttribute(e, "TriggerAssoc", 0);
            // The fallback of 9600 matches the field initializer, so the baud rate default is the
            // same on either path.
            m_nBaudRate = XMLHelper.LoadAttribute(e, "BaudRate",9600);
        }

        #endregion save/load methods

    }
}
