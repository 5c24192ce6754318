/*
 * Drives a networked port unit through two links: an NCUControlPort carrying text commands such as
 * power, baud, bits, parity, stop and break, and a data link that is an NCUDataPort, or a UDPPort
 * for ESH units. Non-ESH payloads are re-encoded into 32-bit words, with an optional schedule
 * timestamp header, while ESH payloads are handed on unchanged. When the control link reports a
 * connection, the cached serial settings are replayed to the unit. Ports whose names carry an NSH
 * slot number share a static per-slot count, so closing one powers its slot down only when no
 * other counted port remains.
 */
using System;
using System.IO.Ports;
using System.Text;
using Ixmebex.Helpers;
using Ixmebex.UID;
using Ixmebex.Communication;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Net;
using Ixmebex.Time;
using System.Threading;
using ns;

namespace Ixmebex.NSH
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another application domain reach one shared
    /// instance through a proxy; the per-slot counts below are static and so are shared by every
    /// instance in the same domain.
    /// </summary>
    [Serializable]
    public class NCUPort : MarshalByRefObject, ICommunicationDevice
    {
        /// <summary>
        /// Extracts the slot number from port names such as NSH\3 in any letter case; the doubled
        /// backslash in the verbatim string is a regex escape for one literal backslash. Names
        /// without this form get no slot bookkeeping and no power switching.
        /// </summary>
        public static Regex m_SlotParser = new Regex(@"NSH\\(?<SlotNumber>\d+)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace | RegexOptions.Multiline | RegexOptions.Singleline);
        /// <summary>
        /// Static count of open ports per slot number. Increments stop at 2 and decrements have no
        /// lower bound; any count of 0 or below lets CanTurnPortPowerOff return true.
        /// </summary>
        private static Dictionary<int, int> s__SlotPowerDictionary = new Dictionary<int, int>();

        private static object LockObject = new object();

        /// <summary>
        /// Latches used by FlashPortVoltage: once a flash for a non-zero voltage succeeds, later
        /// calls for any voltage skip flashing, and a zero-voltage flash is sent at most once.
        /// </summary>
        private bool m_bZeroVoltFlashSent;
        private bool m_bNonZeroVoltageFlashSent;
        private int m_nDataPort = int.MinValue;
        private int m_nCtrlPort = int.MinValue;
        IPAddress m_IPAddress = IPAddress.None;
        /// <summary>
        /// Milliseconds SetPortVoltage waits between the zero-volt command and the new voltage
        /// command when permanent power is not required.
        /// </summary>
        private int m_nVoltageDropOffDelay = 500;
        private bool m_bHighPriority;
        private bool m_bIsESH;
     
        Communication.Connected m_ConnectedEvent;
        private int m_nBaudRate = 9600;
        private int m_nDataBits = 8;
        /// <summary>
        /// Set by every SetPortVoltage call from its override argument; while true,
        /// CanTurnPortPowerOff returns false, which also stops Close from sending the power-off
        /// command.
        /// </summary>
        private bool m_bPermanentpowerOverride = false;
        private Parity m_Parity = Parity.None;
        private StopBits m_StopBits = StopBits.One;
        /// <summary>
        /// Data link for ESH units, while m_NCUDataPort is the data link otherwise; methods pick
        /// between them by m_bIsESH, and this class creates at most one of the two.
        /// </summary>
        UDPPort m_NCUDataPortUDP;

        private NCUDataPort m_NCUDataPort;
        private NCUControlPort m_NCUControlPort;
        private INavigationController m_NavigationController;
        private string m_sNCUPortName = string.Empty;
        private string m_sPortType = string.Empty;

        private int m_nReferenceCount;
        ITimeProvider m_TimeProvider;

        /// <summary>
        /// An ESH port of type Trigger gets no data or control port and takes no slot reference, so
        /// most later calls on it do nothing and return false. Other ports open their data link and
        /// start connecting the control port here; for non-ESH ports a null navigation controller
        /// leaves the data port unset.
        /// </summary>
        public NCUPort(System.Net.IPAddress ipAddress, int nDataPort, int nControlPort, string sName, int nBaudRate, string sPortType, INavigationController iNavController, ITimeProvider itp, bool bHighPriority, bool bIsESH = false)
        {
            m_bHighPriority = bHighPriority;
            m_IPAddress = ipAddress;
            m_nDataPort = nDataPort;
            m_nCtrlPort = nControlPort;
            m_TimeProvider = itp;
            
            m_NavigationController = iNavController;
            m_bIsESH = bIsESH;
            if (sPortType != "Trigger" || !m_bIsESH)
            {
                if (m_bIsESH)
                {
                    m_NCUDataPortUDP = new UDPPort(UDPTransferMode.Unicast, EthernetHelpers.s__sESHIpAddress, nDataPort, UDPTransferMode.Multicast, EthernetHelpers.s__sESHMulticastAddress, nDataPort, m_TimeProvider,"");
                }
                else if (m_NavigationController != null)
                {
                    m_NCUDataPort = new NCUDataPort(ipAddress, nDataPort, true, itp, m_NavigationController.UID, bHighPriority);
                }

                // Only sets the cached value; ConnectedEvent later sends it to the unit through
                // the BaudRate setter, so ESH units start at 115200 and others at 9600.
                m_nBaudRate = m_bIsESH ? 115200 : 9600;

                m_NCUControlPort = new NCUControlPort();
                // Subscribing before Connect means a connection reported during or after Connect
                // reaches ConnectedEvent, which replays the serial settings.
                m_NCUControlPort.SubscribeForIsConnected(new Communication.Connected(ConnectedEvent));
                m_NCUControlPort.Connect(ipAddress, nControlPort,false);
            }
            m_sNCUPortName = sName;
            m_sPortType = sPortType;
            if (sPortType != "Trigger" || !m_bIsESH)
            {
                // Counts this port against its slot so that another port on the same slot closing
                // first does not power the slot down.
                UpdateSlotPowerDictionary(true);
            }
        }

        /// <summary>
        /// Requires a navigation controller; Transmit compares scheduled timestamps against this
        /// value and discards those from another originator.
        /// </summary>
        public long TimestampOriginatorUID
        {
            get { return m_NavigationController.UID.Value; }
        }

        public Communication.ITimeSync TimeSync
        {
            get { return m_NavigationController; }
        }

        public void SyncToTimeMessageNow()
        {
            if (m_NCUControlPort != null)
            {
                m_NCUControlPort.SyncToTimeMessageNow();
            }
        }

        /// <summary>
        /// Called by the control port when it connects. After a 500 ms pause, assigning each serial
        /// property to itself runs its setter, which re-sends the cached baud, bits, stop and
        /// parity commands in that order; trigger defaults follow, then subscribers are told with
        /// this port as sender and null arguments.
        /// </summary>
        void ConnectedEvent(object o, EventArgs e)
        {
            Thread.Sleep(500);


			BaudRate = BaudRate;
			Databits = Databits;
			Stopbits = Stopbits;
			Parity = Parity;
			
            if (m_NCUControlPort != null)
            {
                m_NCUControlPort.SetTriggerDefaults();
            }
            if (m_ConnectedEvent != null)
            {
                m_ConnectedEvent.Invoke(this, null);
            }
        }
        public void SubscribeForIsConnected(Communication.Connected ConnectedHandler)
        {
            m_ConnectedEvent += new Communication.Connected(ConnectedHandler);
        }
        public void UnSubscribeForIsConnected(Communication.Connected ConnectedHandler)
        {
            // Delegate removal matches target and method, so a fresh delegate built from the same
            // handler removes an earlier subscription.
            m_ConnectedEvent -= new Communication.Connected(ConnectedHandler);
        }

        /// <summary>
        /// Reconnects the existing links when a control port exists; otherwise rebuilds the data
        /// link for this unit type and a new control port, then connects both. Returns true only if
        /// no exception was thrown and the active data link, when present, reports Connected.
        /// </summary>
        public bool ReConnect()
        {
            bool bOk = false;
            try
            {
                if (m_NCUControlPort != null)
                {
                    if (m_NCUDataPort != null)
                    {
                        m_NCUDataPort.Reconnect();
                    }
                    if (m_NCUDataPortUDP != null)
                    {
                        m_NCUDataPortUDP.Reconnect();
                    }
                    m_NCUControlPort.Reconnect();
                    bOk = true;
                }
                else
                {

                    if (!m_bIsESH)
                    {
                        m_NCUDataPort = new NCUDataPort(m_IPAddress, m_nDataPort, true, m_TimeProvider, m_NavigationController.UID, false);
                    }
                    else
                    {
                        m_NCUDataPortUDP = new UDPPort(UDPTransferMode.Unicast,EthernetHelpers.s__sESHIpAddress, m_nDataPort, UDPTransferMode.Multicast, EthernetHelpers.s__sESHMulticastAddress,m_nDataPort,m_TimeProvider,"");
                    }
                    m_NCUControlPort = new NCUControlPort();
                    if (m_NCUDataPort != null)
                    {
                        m_NCUDataPort.Connect(m_IPAddress, m_nDataPort, m_bHighPriority);
                    }
                    if (m_NCUDataPortUDP != null)
                    {
                        m_NCUDataPortUDP.Connect();
                    }
                    if (m_NCUControlPort != null)
                    {
                        // Removing before adding keeps ConnectedEvent from being attached twice to
                        // the control port.
                        m_NCUControlPort.UnSubscribeForIsConnected(new Communication.Connected(ConnectedEvent));
                        m_NCUControlPort.SubscribeForIsConnected(new Communication.Connected(ConnectedEvent));
                        m_NCUControlPort.Connect(m_IPAddress, m_nCtrlPort,false);
                    }
                    bOk = true;
                }
            }
            catch (Exception exp)
            {
                WindowsEvent.Log(exp.ToString());
            }


            // The success flag from the block above is downgraded here when the data link for this
            // unit type exists but is not Connected; a null data link leaves it unchanged.
            if (!m_bIsESH)
            {
                if (m_NCUDataPort != null)
                {
                    if (m_NCUDataPort.Connected != ConnectionStatus.Connected)
                    {
                        bOk = false;
                    }
                }
            }
            else
            {
                if (m_NCUDataPortUDP != null)
                {
                    if (m_NCUDataPortUDP.Connected != ConnectionStatus.Connected)
                    {
                        bOk = false;
                    }
                }
            }
            return bOk;
        }

        /// <summary>
        /// Releases this port's slot reference before the check below, so only the last counted
        /// port on a slot sends the zero-volt command. Example: two ports on slot 3 give a count of
        /// 2; the first Close leaves 1 and keeps power, the second leaves 0 and powers off. Always
        /// returns true.
        /// </summary>
        public bool Close()
        {
            if (m_sPortType != "Trigger" || !m_bIsESH)
            {
                UpdateSlotPowerDictionary(false);
            }

            if (m_bIsESH)
            {
                if (m_NCUDataPortUDP != null)
                {
                    m_NCUDataPortUDP.Close();
                }
            }
            else
            {
                if (m_NCUDataPort != null)
                {
                    m_NCUDataPort.Close();
                }
            }

            if (m_NCUControlPort != null)
            {
                if (CanTurnPortPowerOff())
                {
                    m_NCUControlPort.Transmit(Encoding.ASCII.GetBytes(string.Format("power {0}P\r\n", (int)Voltages.Zero)));
                    System.Threading.Thread.Sleep(500);
                    // Flash performs no action and returns true.
                    Flash();
                }
                m_NCUControlPort.Close();
            }
            return true;
        }
        /// <summary>
        /// Flushes the control port, sends break with the length in milliseconds, then blocks for
        /// that length plus 5 ms so the break ends before the caller continues. A length of 0 sends
        /// nothing, still sleeps 5 ms and returns false.
        /// </summary>
        public bool SendBreak(int nBreakLengthMs)
        {
            bool bOk = false;
            Flush();
            try
            {
                if (nBreakLengthMs > 0)
                {
                    bOk = m_NCUControlPort.Transmit(Encoding.ASCII.GetBytes("break " + nBreakLengthMs.ToString() + "\r\n"));
                }
            }
            catch (Exception exp)
            {
                WindowsEvent.Log(exp.ToString());
            }
            System.Threading.Thread.Sleep(nBreakLengthMs + 5);
            return bOk;
        }

        /// <summary>
        /// Empty: breaks are only produced through SendBreak.
        /// </summary>
        public void SetBreakState(bool bOn)
        {
        }


        /// <summary>
        /// False without a navigation controller; otherwise the controller's flag decides which
        /// branch of SetPortVoltage runs.
        /// </summary>
        bool RequiresPermanentPower()
        {
            bool bReqdPermntPower = false;
            if (m_NavigationController != null)
            {
                bReqdPermntPower = m_NavigationController.RequiresPermanentPower;
            }
            return bReqdPermntPower;
        }

        /// <summary>
        /// Adds or removes one reference for the slot in this port's name; names that do not match
        /// or parse change nothing. Adding to a slot already at 2 leaves it at 2, and removing from
        /// an absent slot does nothing.
        /// </summary>
        void UpdateSlotPowerDictionary(bool bAddReference)
        {
            int nSlotNo = 0;
            if (m_SlotParser.IsMatch(m_sNCUPortName))
            {
                string sStringSlot = m_SlotParser.Match(m_sNCUPortName).Groups["SlotNumber"].Value;
                if (int.TryParse(sStringSlot, out nSlotNo))
                {
                    if (bAddReference)
                    {
                        if (!s__SlotPowerDictionary.ContainsKey(nSlotNo))
                        {
                            s__SlotPowerDictionary.Add(nSlotNo, 1);
                        }
                        else
                        {
                            if (s__SlotPowerDictionary[nSlotNo] < 2)
                            {
                                s__SlotPowerDictionary[nSlotNo]++;
                            }
                        }
                    }
                    else
                    {
                        if (s__SlotPowerDictionary.ContainsKey(nSlotNo))
                        {
                            s__SlotPowerDictionary[nSlotNo]--;
                        }
                    }
                }
            }
        }
          
        /// <summary>
        /// Returns 0 when the name has no parsable slot or the slot was never counted.
        /// </summary>
        int ReferenceCountOnSlot()
        {
            int nReferenceCount = 0;
            int nSlotNo = 0;
            string sStringSlot = m_SlotParser.Match(m_sNCUPortName).Groups["SlotNumber"].Value;
            if (int.TryParse(sStringSlot, out nSlotNo))
            {
                if (s__SlotPowerDictionary.ContainsKey(nSlotNo))
                {
                    nReferenceCount = s__SlotPowerDictionary[nSlotNo];
                }
            }           
            return nReferenceCount;
        }

        /// <summary>
        /// Returns false while the permanent-power override is set or when the name has no parsable
        /// slot; otherwise true if the slot has no entry or a count of 0 or less.
        /// </summary>
        bool CanTurnPortPowerOff()
        {
            bool bPowerOff = false;

            if (m_bPermanentpowerOverride)
            {
                return bPowerOff;
            }

            if (m_SlotParser.IsMatch(m_sNCUPortName))
            {
                int nSlotNo = 0;

                string sStringSlot = m_SlotParser.Match(m_sNCUPortName).Groups["SlotNumber"].Value;
                if (int.TryParse(sStringSlot, out nSlotNo))
                {
                    if (!s__SlotPowerDictionary.ContainsKey(nSlotNo))
                    {
                        bPowerOff = true;
                    }
                    else
                    {
                        if (s__SlotPowerDictionary[nSlotNo] <= 0)
                        {
                            bPowerOff = true;
                        }
                    }
                }
            }
            return bPowerOff;
        }

        /// <summary>
        /// Only slots 0 to 5 accept power commands; for other slots and unmatched names
        /// SetPortVoltage sends nothing and returns false.
        /// </summary>
        bool CanSwitchPortPower()
        {
            bool bCanSwitch = false;
            if (m_SlotParser.IsMatch(m_sNCUPortName))
            {
                int nSlotNo = 0;

                string sStringSlot = m_SlotParser.Match(m_sNCUPortName).Groups["SlotNumber"].Value;
                if (int.TryParse(sStringSlot, out nSlotNo))
                {
                    if (nSlotNo <= 5)
                    {
                        bCanSwitch = true;
                    }
                }
            }
            return bCanSwitch;
        }


        /// <summary>
        /// Stores the override flag first, which CanTurnPortPowerOff reads in the zero-voltage
        /// case. With permanent power required, a voltage goes out directly as power NP, and zero
        /// only when the slot may power off. Without it, zero is sent first, then after the
        /// drop-off delay the target voltage. Returns the result of the last command sent, false if
        /// none.
        /// </summary>
        public bool SetPortVoltage(Voltages eVoltage,bool bOverridePermanentPower = false)
        {
           
            bool bOk = false;
            m_bPermanentpowerOverride = bOverridePermanentPower;
            if (m_NCUControlPort != null)
            {
                if (CanSwitchPortPower())
                {
                    try
                    {
                        if (RequiresPermanentPower() && bOverridePermanentPower != false && eVoltage != Voltages.Zero)
                        {
                            bOk = m_NCUControlPort.Transmit(Encoding.ASCII.GetBytes(string.Format("power {0}P\r\n", (int)eVoltage)));
                        }
                        else if (RequiresPermanentPower())
                        {
                            if (eVoltage == Voltages.Zero)
                            {
                                // CanTurnPortPowerOff is false whenever the override is set, so
                                // then only a slot count of 0 or 1 allows switching off.
                                if (CanTurnPortPowerOff() || ReferenceCountOnSlot() <= 1)
                                {
                                    bOk = m_NCUControlPort.Transmit(Encoding.ASCII.GetBytes(string.Format("power {0}P\r\n", (int)eVoltage)));
                                }
                            }
                            else
                            {
                                bOk = m_NCUControlPort.Transmit(Encoding.ASCII.GetBytes(string.Format("power {0}P\r\n", (int)eVoltage)));
                            }
                            // Runs after either voltage in this branch, including when the
                            // zero-volt command was withheld.
                            System.Threading.Thread.Sleep(500);
                        }
                        else
                        {
                            // Only a call with zero volts and the override set skips this block;
                            // it then sends nothing and returns false.
                            if (eVoltage != Voltages.Zero || ((eVoltage == Voltages.Zero) && m_bPermanentpowerOverride == false))
                            {
                                m_NCUControlPort.Transmit(Encoding.ASCII.GetBytes(string.Format("power {0}P\r\n", (int)Voltages.Zero)));
                                System.Threading.Thread.Sleep(m_nVoltageDropOffDelay);
                                // Only this command omits the P suffix; the returned flag reflects
                                // it alone, not the zero-volt command sent before it.
                                bOk = m_NCUControlPort.Transmit(Encoding.ASCII.GetBytes(string.Format("power {0}\r\n", (int)eVoltage)));
                            }
                        }
                    }
                    catch (Exception exp)
                    {
                        WindowsEvent.Log(exp.ToString());
                    }
                }
            }
            return bOk;
        }

        bool FlashPortVoltage(Voltages eVoltage)
        {
            bool bOk;
            if (m_bNonZeroVoltageFlashSent)
            {
                bOk = true;
            }
            else
            {
                if (eVoltage == Voltages.Zero)
                {
                    if (m_bZeroVoltFlashSent)
                    {
                        bOk = true;
                    }
                    else
                    {
                        bOk = Flash();
                        m_bZeroVoltFlashSent = bOk;
                    }
                }
                else
                {
                    bOk = Flash();
                    m_bNonZeroVoltageFlashSent = bOk;
                }
            }
            return bOk;
        }
        bool Flash()
        {
            bool bOk = true;
            return bOk;
        }

        /// <summary>
        /// The timeout is ignored.
        /// </summary>
        public bool Transmit(byte[] bData,int timeout)
        {
            return Transmit(bData);
        }
        /// <summary>
        /// InstrumentTime.MinValue marks an unscheduled send, which skips the timing checks and the
        /// timestamp header.
        /// </summary>
        public bool Transmit(byte[] DataToWrite)
        {
            return Transmit(DataToWrite, InstrumentTime.MinValue);
        }

        /// <summary>
        /// Scheduled sends are dropped and logged when the time provider is not stable or the
        /// timestamp came from another originator. ESH units pass the bytes and time to the UDP
        /// port as they are; others send them encoded by ConvertForTransmission.
        /// </summary>
        public bool Transmit(byte[] DataToWrite, InstrumentTime TransmissionTime)
        {
            bool bOk = false;
            if (TransmissionTime != InstrumentTime.MinValue)
            {
                if (m_TimeProvider.IsTimeStable() == false)
                {
                    WindowsEvent.Log("Discarding Scheduled comms - PTP not synchronised");
                    return bOk;
                }

                if (TransmissionTime.Originator != TimestampOriginatorUID)
                {
                    WindowsEvent.Log("Discarding Scheduled comms - wrong originator timestamp");
                    return bOk;
                }
            }

            if (m_bIsESH)
            {
                if (m_NCUDataPortUDP != null)
                {
                    bOk = m_NCUDataPortUDP.Transmit(DataToWrite, TransmissionTime);
                }
            }
            else
            {
                if (m_NCUDataPort != null)
                {
                    bOk = m_NCUDataPort.Transmit(ConvertForTransmission(DataToWrite, TransmissionTime));
                }
            }
            return bOk;
        }

        public void Flush()
        {
            if (m_NCUControlPort != null)
            {
                m_NCUControlPort.Flush();
            }
        }

        /// <summary>
        /// Encodes each payload byte as a 32-bit word with the byte in the low 8 bits. Unscheduled:
        /// every word has the top bit set, so A (0x41) becomes 80 00 00 41. Scheduled: a 0xFFFFFFFF
        /// marker, the whole seconds of the time, then a fraction word carrying the first byte with
        /// its top bit clear, then the remaining bytes as above, giving Length + 2 words.
        /// </summary>
        public static byte[] ConvertForTransmission(byte[] BytesToTransmit, InstrumentTime TimeofTransmission)
        {
            uint[] uintArray = null;
            int index = 0;
            UInt32 ui;
            byte[] TransmitArray = null;

            string asciiString = System.Text.Encoding.ASCII.GetString(BytesToTransmit);
            try
            {
                if (TimeofTransmission == InstrumentTime.MinValue)
                {
                    // An empty input fails on element 0; the exception is logged and null is
                    // returned.
                    uintArray = new uint[BytesToTransmit.Length];
                    ui = 0x80000000;
                    ui = ui | BytesToTransmit[0];
                    uintArray[index++] = ui;
                }
                else
                {
                    uintArray = new uint[BytesToTransmit.Length + 2];
                    uintArray[index++] = 0xFFFFFFFF;

                    long ticks = TimeofTransmission.Ticks;
                    // Whole seconds, treating Ticks as TimeSpan ticks of 100 ns; the cast keeps
                    // only the low 32 bits.
                    uintArray[index++] = (uint)(ticks / TimeSpan.TicksPerSecond);
                    // Sub-second ticks times 100 give nanoseconds, at most 999,999,900, which
                    // stays below 2^31. Example: 0.25 s left is 2,500,000 ticks, giving
                    // 250,000,000 = 0x0EE6B280.
                    ui = (uint)((ticks - ((long)uintArray[1] * TimeSpan.TicksPerSecond)) * 1000000 / 10000);

                    // Clears the top bit and the low byte to make room for the first payload byte,
                    // dropping 256 ns of resolution: 0x0EE6B280 becomes 0x0EE6B200, and with byte
                    // 0x41 the word is 0x0EE6B241.
                    ui = ui & 0x7FFFFF00;
                    uintArray[index++] = ui | BytesToTransmit[0];

                }

                TransmitArray = new byte[uintArray.Length * 4];
                // Starts at 1 because byte 0 was already merged into the previous word; index
                // continues after the header words.
                for (int i = 1; i != BytesToTransmit.Length; i++)
                {
                    ui = 0x80000000;
                    ui = ui | BytesToTransmit[i];
                    uintArray[index++] = ui;
                }

                int j = -1;
                foreach (uint ui1 in uintArray)
                {
                    // On a little-endian host GetBytes returns the least significant byte first,
                    // so writing bytes 3 down to 0 sends each word most significant byte first.
                    byte[] bytes = BitConverter.GetBytes(ui1);
                    TransmitArray[++j] = bytes[3];
                    TransmitArray[++j] = bytes[2];
                    TransmitArray[++j] = bytes[1];
                    TransmitArray[++j] = bytes[0];
                }

            }
            catch (Exception exp)
            {
                WindowsEvent.Log(exp.ToString());
            }
            return TransmitArray;
        }


        /// <summary>
        /// Both subscription methods act only on the data link for this unit type and return false
        /// when it is absent or the call throws.
        /// </summary>
        public bool UnSubscribeForReception(ReceiveData RXDataHandler)
        {
            bool bOk = false;

            if (m_bIsESH)
            {
                if (m_NCUDataPortUDP != null)
                {
                    try
                    {
                        m_NCUDataPortUDP.UnSubscribeForReception(RXDataHandler);
                        bOk = true;
                    }
                    catch (Exception exp)
                    {
                        WindowsEvent.Log(exp.ToString());
                    }
                }
            }
            else
            {
                if (m_NCUDataPort != null)
                {
                    try
                    {
                        m_NCUDataPort.UnSubscribeForReception(RXDataHandler);
                        bOk = true;
                    }
                    catch (Exception exp)
                    {
                        WindowsEvent.Log(exp.ToString());
                    }
                }
            }
            return bOk;
        }

        public bool SubscribeForReception(ReceiveData RXDataHandler)
        {
            bool bOk = false;
            if (m_bIsESH)
            {
                if (m_NCUDataPortUDP != null)
                {
                    try
                    {

                        m_NCUDataPortUDP.SubscribeForReception(RXDataHandler);
                        bOk = true;
                    }
                    catch (Exception exp)
                    {
                        WindowsEvent.Log(exp.ToString());
                    }
                }
            }
            else
            {
                if (m_NCUDataPort != null)
                {
                    try
                    {
                        m_NCUDataPort.SubscribeForReception(RXDataHandler);
                        bOk = true;
                    }
                    catch (Exception exp)
                    {
                        WindowsEvent.Log(exp.ToString());
                    }
                }
            }
            return bOk;
        }

        public string GetName()
        {
            return m_sNCUPortName;
        }

        public string GetPortType()
        {
            return m_sPortType;
        }

        /// <summary>
        /// A stored value with no link to the per-slot counts; nothing in this class changes it.
        /// </summary>
        public int ReferenceCount
        {
            get
            {
                return m_nReferenceCount;
            }
            set
            {
                m_nReferenceCount = value;
            }
        }

        /// <summary>
        /// Each serial setter stores the value even without a control port, then, if one exists,
        /// sends a lower-cased text command and pauses so the unit can apply it; this setter also
        /// flushes.
        /// </summary>
        public int BaudRate
        {
            get { return m_nBaudRate; }
            set
            {
                m_nBaudRate = value;
                string s = string.Format("baud {0}\r\n", m_nBaudRate);
                if (m_NCUControlPort != null)
                {
                    m_NCUControlPort.Transmit(Encoding.ASCII.GetBytes(s.ToLower()));
                    Flush();
                    System.Threading.Thread.Sleep(100);
                }
            }
        }
        public int Databits
        {
            get { return m_nDataBits; }
            set
            {
                m_nDataBits = value;
                string s = string.Format("bits {0}\r\n", m_nDataBits);
                if (m_NCUControlPort != null)
                {
                    m_NCUControlPort.Transmit(Encoding.ASCII.GetBytes(s.ToLower()));
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        /// <summary>
        /// The enum name is sent, so Parity.Even gives parity even.
        /// </summary>
        public Parity Parity
        {
            get { return m_Parity; }
            set
            {
                m_Parity = value;
                string s = string.Format("parity {0}\r\n", m_Parity);
                if (m_NCUControlPort != null)
                {
                    m_NCUControlPort.Transmit(Encoding.ASCII.GetBytes(s.ToLower()));
                    System.Threading.Thread.Sleep(200);
                }
            }
        }
        /// <summary>
        /// The enum's numeric value is sent, so StopBits.Two gives stop 2 and StopBits.OnePointFive
        /// gives stop 3.
        /// </summary>
        public StopBits Stopbits
        {
            get { return m_StopBits; }
            set
            {
                m_StopBits = value;
                string s = string.Format("stop {0}\r\n", (int)m_StopBits);
                if (m_NCUControlPort != null)
                {
                    m_NCUControlPort.Transmit(Encoding.ASCII.GetBytes(s.ToLower()));
                    System.Threading.Thread.Sleep(200);
                }
            }
        }
        /// <summary>
        /// NotConnected unless the control port and this unit's data link both exist. The control
        /// status gates the result: when Connected, the data link's status is returned; when
        /// Connecting, the control status is read again and returned.
        /// </summary>
        public ConnectionStatus Connected
        {
            get
            {
                ConnectionStatus eStatus = ConnectionStatus.NotConnected;
                if (m_bIsESH)
                {
                    //For the ESH check both the control and the UDP, to aid commands flow through the control port before the data flow through the udpport
                    if (m_NCUControlPort != null && m_NCUDataPortUDP != null)
                    {
                        ConnectionStatus ctrlStatus = m_NCUControlPort.Connected;
                        switch (ctrlStatus)
                        {
                            case ConnectionStatus.NotConnected:
                                eStatus = ConnectionStatus.NotConnected;
                                break;
                            case ConnectionStatus.Connected:
                                eStatus = m_NCUDataPortUDP.Connected;
                                break;
                            case ConnectionStatus.Connecting:
                                eStatus = m_NCUControlPort.Connected;
                                break;
                            default:
                                break;
                        }
                    }
                }
               
                //For the receiver module check control and the tcp connection, because control links to the tcp connection, to make sure we have control
                if (m_NCUControlPort != null && m_NCUDataPort != null)
                {
                    ConnectionStatus ctrlStatus = m_NCUControlPort.Connected;
                    switch (ctrlStatus)
                    {
                        case ConnectionStatus.NotConnected:
                            eStatus = ConnectionStatus.NotConnected;
                            break;
                        case ConnectionStatus.Connected:
                            eStatus = m_NCUDataPort.Connected;
                            break;
                        case ConnectionStatus.Connecting:
                            eStatus = m_NCUControlPort.Connected;
                            break;
                        default:
                            break;
                    }
                }

                return eStatus;
            }
        }
        public bool SetTriggerType(bool bPositive)
        {
            bool bOk = false;
            if (m_NCUControlPort != null)
            {
                bOk = m_NCUControlPort.SetTriggerType(bPositive);
            }
            return bOk;
        }

        public void SetPortFunction(PortFunction ePortFunction)
        {

            if (m_NCUControlPort != null)
            {
                m_NCUControlPort.SetPortFunction(ePortFunction);
            }
        }

        public bool SetTriggerPortAssociation(string sName)
        {
            bool bOk = false;
            if (m_NCUControlPort != null)
            {
                bOk = m_NCUControlPort.SetTriggerPortAssociation(sName);
            }
            return bOk;
        }

        public bool SetTriggerLength(int nLengthMicroseconds)
        {
            bool bOk = false;
            if (m_NCUControlPort != null)
            {
                bOk = m_NCUControlPort.SetTriggerLength(nLengthMicroseconds);
            }
            return bOk;
        }

        /// <summary>
        /// These data-port features apply only to non-ESH ports; ESH ports ignore the calls and
        /// report a raw byte count of 0.
        /// </summary>
        public void DontFixDuplicateBytes()
        {
            if (!m_bIsESH)
            {
                if (m_NCUDataPort != null)
                {
                    m_NCUDataPort.DontFixDuplicateBytes();
                }
            }
        }
        public void ResetRawByteCount()
        {
            if (!m_bIsESH)
            {
                if (m_NCUDataPort != null)
                {
                    m_NCUDataPort.ResetRawByteCount();
                }
            }
        }
        public UInt64 RawByteCount
        {
            get
            {
                if (!m_bIsESH)
                {
                    if (m_NCUDataPort != null)
                    {
                        return m_NCUDataPort.RawByteCount;
                    }
                }
                return 0;
            }
        }

        public bool CanProvideTime
        {
            get { return !m_bIsESH; }
        }
        /// <summary>
        /// Message ID and validity time are ignored; only the transmission time is used.
        /// </summary>
        public bool Transmit(byte[] bData, InstrumentTime TransmitTime, int nMessageID, InstrumentTime ValidityTime)
        {
            return Transmit(bData, TransmitTime);
        }

        /// <summary>
        /// Unlike ReConnect, only reconnects links that already exist, creates nothing and reports
        /// no status.
        /// </summary>
        public void Reconnect()  
        {
            if (m_NCUDataPort != null)
            {
                m_NCUDataPort.Reconnect();
            }
            if (m_NCUDataPortUDP != null)
            {
                m_NCUDataPortUDP.Reconnect();
            }
            if (m_NCUControlPort != null)
            {
                m_NCUControlPort.Reconnect();
            }
        }

        /// <summary>
        /// ICommunication implementation
        /// </summary>
        /// <param name="eHandShake"></param>
        public void SetHandshaking(Handshake eHandShake)
        {
        }
        /// <summary>
        /// ICommunication implementation
        /// </summary>
        public Handshake FlowControl
        {
            get
            {
                return Handshake.None;
            }
            set
            {
            }
        }
        /// <summary>
        /// ICommunication implementation
        /// </summary>
        /// <returns></returns>
        public bool CanSchedule()
        {
            return true;
        }
        /// <summary>
        /// ICommunication implementation
        /// </summary>
        public DataParityStop DataParityStop
        {
            get
            {
                return PortSettings.CombineDataParityStop(Databits, Parity, Stopbits);


            }
            // Splits the combined value and assigns through each setter, so the unit receives
            // bits, parity and stop commands in that order.
            set
            {
                int nDataBits = 8;
                Parity eParity = Parity.None;
                StopBits eStopBits = StopBits.None;
                PortSettings.SplitDataParityStop(value, out nDataBits, out eParity, out eStopBits);
                this.Databits = nDataBits;
                this.Parity = eParity;
                this.Stopbits = eStopBits;
            }
        }

        public void RtsEnable(bool bOn)
        {
            
        }

        /// <summary>
        /// Plain stored values, separate from the address the links were built with.
        /// </summary>
        public IPAddress IpAddress
        {
            get;
            set;
        }

        public long MacAddress
        {
            get;
            set;
        }
    }

}
