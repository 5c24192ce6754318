/*
 * Carries the communication device contract over UDP sockets. The constructor parses the
 * destination and source addresses, builds the transmit endpoint, which is the limited broadcast
 * address in Broadcast mode, and opens the port at once. Open creates the transmit client and, in
 * Multicast mode, joins the group on each suitable IPv4 interface. When a receive port is set,
 * Open also starts an asynchronous receive loop. Each datagram is time-stamped byte by byte and
 * passed to reception subscribers; the loop is then rearmed and the datagram is offered to
 * discovery subscribers. SendBreak sends a wake-on-LAN packet from each local IPv4 address, while
 * the serial, trigger and time-sync members return fixed values or do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using Ixmebex.Helpers;
using System.IO.Ports;
using Ixmebex.Time;

namespace Ixmebex.Communication
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets the port be used across application domain boundaries
    /// by reference rather than by copy.
    /// </summary>
    public class UDPPort: MarshalByRefObject, ICommunicationDevice
    {

        #region Variables
        //Event
        private ReceiveData m_DataReceivedEvent;
        /// <summary>
        /// Invoked only for datagrams that decode as a valid DiscoveredDeviceDetails, after the
        /// data subscribers have run.
        /// </summary>
        private ReceiveDiscoveredData m_DeviceDiscoveredEvent;

        //UDP communication Port object
        private UdpClient m_UDPTransmitObj ;
        /// <summary>
        /// Stays null until StartListening runs, which happens only when the receive port is
        /// non-zero; all four subscribe and unsubscribe methods refuse handlers while it is null.
        /// </summary>
        private UdpClient m_UDPReceiveObj ;

        /// <summary>
        /// In Broadcast mode this address is not the target: Open matches it against local
        /// addresses to choose the adapter to bind, and packets go to 255.255.255.255.
        /// </summary>
        protected IPAddress m_IPDestinationAddress; // mulicast | unicast | broadcast (directed only)
        /// <summary>
        /// The receive socket always binds to any address, so this value only matters as the group
        /// joined in Multicast receive mode and as part of GetName.
        /// </summary>
        protected IPAddress m_IPSourceAddress;   // any      | specific single IP address

        //port numbers
        protected int m_nTxPort = 0;//integer value for port number instrumentTransmitPort
        /// <summary>
        /// A value of 0 disables a direction: a zero Tx port makes Transmit and SendBreak return
        /// false, and a zero Rx port skips listening.
        /// </summary>
        protected int m_nRxPort = 0;//integer value for port number instrumentRecieverPort

        //destination address and port for transmissions
        protected IPEndPoint m_epDestinationAddressInfo;

        //transfer modes
        protected UDPTransferMode m_eUDPTransmitMode = UDPTransferMode.Multicast;
        /// <summary>
        /// Only Multicast changes behaviour here, by joining the group in StartListening and
        /// dropping it in Close.
        /// </summary>
        protected UDPTransferMode m_eUDPReceiveMode;

        private ConnectionStatus m_Connected = ConnectionStatus.NotConnected;

        // Time Provider for this port
        private ITimeProvider m_iTimeProvider;

        /// <summary>
        /// When set, SetPortVoltage sends power commands through it, and the interface Close drives
        /// the voltage to zero.
        /// </summary>
        private NCUControlPort m_NCUControlPort;
        #endregion
        #region Constructors
        /// <summary>
        /// Basic Initialisation of UDP Port.
        /// </summary>
        /// <param name="eUDPTransmitMode"></param>
        /// <param name="sDestinationIPAdress"></param>
        /// <param name="nTxPort"></param>
        /// <param name="eUDPReceiveMode"></param>
        /// <param name="sSourceIPAdress"></param>
        /// <param name="nRxPort"></param>
        public UDPPort(UDPTransferMode eUDPTransmitMode, string sDestinationIPAdress, int nTxPort, 
                       UDPTransferMode eUDPReceiveMode, string sSourceIPAdress, int nRxPort, ITimeProvider itp, string sPowerPort = "")
        {
            m_iTimeProvider = itp;
            m_sNSHPowerPort = sPowerPort ?? string.Empty;

            m_eUDPTransmitMode = eUDPTransmitMode;
            m_eUDPReceiveMode = eUDPReceiveMode;

            // IPAddress.Parse throws on a null or malformed string, so a bad address fails the
            // constructor before Open runs.
            m_IPDestinationAddress = IPAddress.Parse(sDestinationIPAdress);
            // IpAddress is a separate auto-property that starts equal to the destination; changing
            // it later does not move the transmit endpoint.
            IpAddress = m_IPDestinationAddress;
            m_IPSourceAddress = IPAddress.Parse(sSourceIPAdress);

            m_nTxPort = nTxPort;
            m_nRxPort = nRxPort;

            if (m_eUDPTransmitMode == UDPTransferMode.Broadcast)
            {
                m_epDestinationAddressInfo = new IPEndPoint(IPAddress.Broadcast, m_nTxPort);
            }
            else
            {
                m_epDestinationAddressInfo = new IPEndPoint(m_IPDestinationAddress, m_nTxPort);
            }

            // Open catches its own exceptions, so construction completes even when opening fails;
            // callers must check Connected.
            Open();
        }
        #endregion
        #region Properties

        public int ReferenceCount { get; set; }
        public int BaudRate { get => 0; set { } }
        public int Databits { get => 0; set { } }
        public Parity Parity { get => Parity.None; set { } }
        public StopBits Stopbits { get => StopBits.None; set { } }
        public Handshake FlowControl { get => Handshake.None; set { } }
        public DataParityStop DataParityStop { get => DataParityStop.Invalid; set { } }
        /// <summary>
        /// The setter updates the shared endpoint in place, so the next Transmit goes to the new
        /// address without reopening; multicast membership is not changed, and in Broadcast mode
        /// this replaces the broadcast address.
        /// </summary>
        public IPAddress TransmitIPAddress
        {
            get { return m_IPDestinationAddress; }
            set 
            { 
                m_IPDestinationAddress = value;
                m_epDestinationAddressInfo.Address = m_IPDestinationAddress;
            }
        }
        /// <summary>
        /// Only stored; a new receive group is joined at the next Open or Reconnect.
        /// </summary>
        public IPAddress ReceiveIPAddress { get { return m_IPSourceAddress; } set { m_IPSourceAddress = value; } }
        /// <summary>
        /// Takes effect for the next send immediately, but a Broadcast transmit client stays bound
        /// to the old local port until Open runs again.
        /// </summary>
        public int TxPort { get { return m_nTxPort; } set { m_nTxPort = value; m_epDestinationAddressInfo.Port = m_nTxPort; } }
        /// <summary>
        /// The listener keeps its old port until Open or Reconnect starts a new one.
        /// </summary>
        public int RxPort { get { return m_nRxPort; } set { m_nRxPort = value; } }
        /// <summary>
        /// The endpoint built in the constructor is not rebuilt, so switching to or from Broadcast
        /// changes how Open and Close behave but not where packets go.
        /// </summary>
        public UDPTransferMode Mode { get { return m_eUDPTransmitMode; } set { m_eUDPTransmitMode = value; } }
        public ConnectionStatus Connected { get { return m_Connected; } }
        public IPAddress IpAddress { get; set; }
        public long MacAddress { get; set; }
        #endregion
        #region Methods

        /// <summary>
        /// Get the logical port name
        /// </summary>
        /// <returns></returns>
        public virtual string GetName()
        {
            // Built from the current settings on each call, so the name changes when addresses or
            // ports are changed.
            return EthernetHelpers.FormatUDPSettings(m_eUDPTransmitMode, m_IPDestinationAddress.ToString(), m_nTxPort,
                                                          m_eUDPReceiveMode, m_IPSourceAddress.ToString(), m_nRxPort,
                                                          m_sNSHPowerPort);
        }

        public string GetPortType() 
        { 
            return "PC Network" ;
        }

        /// <summary>
        /// Called if the DFL or PTP port is used by power manager, the UDP ports still need to know ASAP.
        /// </summary>
        /// <param name="eVoltage"></param>
        /// <returns></returns>
        public virtual bool SetPortVoltage(Voltages eVoltage, bool bOverridePermanentPower = false)
        {
            // Sends ASCII "power <n>P" followed by CR LF, where n is the enum's integer value; an
            // enum member with value 5 gives "power 5P". Without a control port this returns
            // false.
            bool bSuccess = false;
            if (m_NCUControlPort != null)
            {
                string sSetVoltageCommand = string.Format("power {0}P\r\n", (int)eVoltage);
                bSuccess = m_NCUControlPort.Transmit(Encoding.ASCII.GetBytes(sSetVoltageCommand));
            }
            return bSuccess;
        }

        public bool SendBreak(int nBreakLengthMs)
        {
            bool bResult = false;
            // A zero transmit port means no destination port, so nothing is sent.
            if (m_nTxPort == 0)
            {
                return false;
            }
            try
            {
                // Without a transmit client or a non-zero MAC address nothing is sent and the
                // result stays false.
                if (m_UDPTransmitObj != null && MacAddress != 0L)
                {
                    // Only -1 selects a continuous packet; every other length is treated alike and
                    // is not otherwise used.
                    bool isContinuous = (nBreakLengthMs == -1);
                    // "X12" gives 12 upper-case hex digits padded with zeros, so 0x1A2B3C4D5E6F
                    // becomes "1A2B3C4D5E6F" and 0xABC becomes "000000000ABC".
                    byte[] wolPacket = EthernetHelpers.GetWakeOnLanPacket(MacAddress.ToString("X12"), isContinuous);
                    bResult = TransmitOnAllNetworkInterface(wolPacket);
                }
            }
            catch (Exception e)
            {
                WindowsEvent.Log(e, "Failed to send the magic packet via UDP");
            }
            return bResult;
        }

        // Fix for P14I-2108: Power manager fails to wake up NSH
        // Requirement arose to transmit to all network interfaces because of the following scenario.
        // PC with multiple network card, some sending through one NIC and some through another.
        // This issue was only affecting Magic pakcet send.  Transmit across all the NICs
        private bool TransmitOnAllNetworkInterface(byte[] bData)
        {
            // Takes the addresses DNS returns for the host name and skips non-IPv4 ones; each IPv4
            // address gets its own client bound with port 0, so the OS picks a free port and the
            // packet leaves through that address's interface.
            foreach (IPAddress eachLocalIPAddress in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (eachLocalIPAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    // Socket() family type must be InterNetwork - IPv4 protocol.
                    IPEndPoint localEndPoint = new IPEndPoint(eachLocalIPAddress, 0);

                    using UdpClient udpClient = new UdpClient(localEndPoint);
                    Socket s = udpClient.Client;
                    // DontRoute bypasses the routing table so the packet goes out directly on the
                    // bound interface's network.
                    s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1);
                    // A send exception ends the loop and propagates to SendBreak, which logs it
                    // and returns false, so later interfaces are not tried.
                    udpClient.Send(bData, bData.Length, m_epDestinationAddressInfo);
                    udpClient.Close();
                }
            }
            // Returns true even when no IPv4 address was found and nothing was sent.
            return true;
        }
        public bool Transmit(byte[] bData, InstrumentTime TransmitTime, int nMessageID, InstrumentTime ValidityTime)
        {
            // UDP sends at once; CanSchedule reports false, and only the data is forwarded.
            return Transmit(bData, TransmitTime);
        }

        public bool Transmit(byte[] bData, int timeout)
        {
            return Transmit(bData);
        }
        public bool Transmit(byte[] bData, InstrumentTime TransmitTime)
        {
            bool bResult = false;

            bResult = Transmit(bData);

            return bResult;
        }
        public bool Transmit(byte[] bData)
        {
            bool bResult = false;
            if (m_nTxPort == 0)
            {
                return false;
            }
            try
            {
                // Null or empty data, or a missing client or socket, yields false rather than an
                // exception.
                if (m_UDPTransmitObj != null && bData != null && bData.Length != 0 && m_UDPTransmitObj.Client != null)//P14I-4187
                {
                    // The datagram goes to the endpoint built in the constructor, as changed by
                    // TransmitIPAddress or TxPort; send errors are logged and yield false.
                    m_UDPTransmitObj.Send(bData, bData.Length, m_epDestinationAddressInfo);
                    bResult = true;
                }
            }
            catch (Exception e)
            {
                WindowsEvent.Log(e, ("Failed to send data via UDP"));
            }
            return bResult;
        }
        #region Connecting and Closing

        #region "New Open SON Control or other implementation.  Please retain for the PC problems we had with connectivity."
        public void Open()
        {
            try
            {
                // Connecting holds during setup; Connected is set only after every step succeeds,
                // and any exception sets NotConnected.
                m_Connected = ConnectionStatus.Connecting;

                // The previous client is closed before it is replaced so Reconnect does not leave
                // its socket open.
                if (m_UDPTransmitObj != null)
                {
                    m_UDPTransmitObj.Close();
                }
                // Broadcast binds the transmit client to the local address equal to the
                // destination address and to the Tx port; if no adapter has that address no new
                // client is made, yet the status below still becomes Connected.
                if (m_eUDPTransmitMode == UDPTransferMode.Broadcast)
                {
                    NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
                    foreach (NetworkInterface adapter in adapters)
                    {
                        UnicastIPAddressInformationCollection iPAddresses = adapter.GetIPProperties().UnicastAddresses;
                        foreach (UnicastIPAddressInformation iPAddress in iPAddresses)
                        { 
                            if (iPAddress.Address.Equals(m_IPDestinationAddress))
                            {
                                m_UDPTransmitObj = new UdpClient(new IPEndPoint(iPAddress.Address, m_nTxPort));
                                break;
                            }
                        }
                    }
                }
                else
                {
                    // Unicast and Multicast use an unbound client, so the OS picks the local
                    // address and port at the first send.
                    m_UDPTransmitObj = new UdpClient();
                }

                if (m_eUDPTransmitMode == UDPTransferMode.Multicast)
                {
                    // Added to support multiple NIC multicasting
                    JoinMulticastGroup(m_UDPTransmitObj, m_IPDestinationAddress);
                }

                // With Rx port 0 the port is send-only, and the subscription methods return false.
                if(m_nRxPort != 0)
                {
                    // StartListening rethrows, so a bind failure reaches the catch below and sets
                    // NotConnected while the transmit client stays open.
                    StartListening();
                }

                m_Connected = ConnectionStatus.Connected;
            }
            catch (Exception e)
            {
                m_Connected = ConnectionStatus.NotConnected;
                WindowsEvent.Log(e, "Failed to open UDP port");
            }
        }
        /// <summary>
        /// Tears down both sockets like the interface Close but returns nothing and leaves the port
        /// voltage alone; errors from leaving a group are ignored so the sockets are always closed.
        /// </summary>
        public void Close()
        {
            if (m_UDPTransmitObj != null)
            {
                try
                {
                    if (m_eUDPTransmitMode == UDPTransferMode.Multicast)
                    {
                        m_UDPTransmitObj.DropMulticastGroup(m_IPDestinationAddress);
                    }
                }
                catch
                {
                }
                finally
                {
                    try
                    {
                        m_UDPTransmitObj.Close();
                    }
                    catch (Exception e)
                    {
                        WindowsEvent.Log(e, "Failed to shut down UDP Tx port");
                    }
                }
            }
            if (m_UDPReceiveObj != null)
            {
                try
                {
                    if (m_eUDPReceiveMode == UDPTransferMode.Multicast)
                    {
                        m_UDPReceiveObj.DropMulticastGroup(m_IPSourceAddress);
                    }
                }
                catch
                {
                }
                finally
                {
                    try
                    {
                        m_UDPReceiveObj.Close();
                    }
                    catch (Exception e)
                    {
                        WindowsEvent.Log(e, "Failed to shut down UDP Rx port");
                    }
                }
            }
            m_Connected = ConnectionStatus.NotConnected;
        }

        /// <summary>
        /// Callers holding an ICommunicationDevice reach this explicit implementation, which also
        /// drives the port voltage to zero when a control port exists and always returns true.
        /// </summary>
        bool ICommunicationDevice.Close()
        {
            if (m_UDPTransmitObj != null)
            {
                try
                {
                    if (m_eUDPTransmitMode == UDPTransferMode.Multicast)
                    {
                        m_UDPTransmitObj.DropMulticastGroup(m_IPDestinationAddress);
                    }
                }
                catch
                {
                }
                finally
                {
                    try
                    {
                        m_UDPTransmitObj.Close();
                    }
                    catch (Exception e)
                    {
                        WindowsEvent.Log(e, "Failed to shut down UDP Tx port");
                    }
                }
            }
            if (m_UDPReceiveObj != null)
            {
                try
                {
                    if (m_eUDPReceiveMode == UDPTransferMode.Multicast)
                    {
                        m_UDPReceiveObj.DropMulticastGroup(m_IPSourceAddress);
                    }
                }
                catch
                {
                }
                finally
                {
                    try
                    {
                        m_UDPReceiveObj.Close();
                    }
                    catch (Exception e)
                    {
                        WindowsEvent.Log(e, "Failed to shut down UDP Rx port");
                    }
                }
            }
            m_Connected = ConnectionStatus.NotConnected;

            if(m_NCUControlPort != null)
            {
                SetPortVoltage(Voltages.Zero);
            }
            return true;
        }

        /// <summary>
        /// Each Send writes a whole datagram, so nothing is buffered to flush.
        /// </summary>
        public void Flush()
        {
        }
        #endregion

        /// <summary>
        /// Rebuilds both clients from the current settings, which is how Mode, TxPort bindings,
        /// RxPort and ReceiveIPAddress changes take effect.
        /// </summary>
        public void Reconnect()
        {
            Open();
        }
        /// <summary>
        /// Reopens with the stored settings and reports whether Open reached Connected.
        /// </summary>
        public bool Connect(IPAddress Address, int nPort)
        {
            Open();
            return m_Connected == ConnectionStatus.Connected;
        }
        public bool Connect()
        {
            Open();
            return m_Connected == ConnectionStatus.Connected;
        }

        /// <summary>
        /// Used only to build the name returned by GetName.
        /// </summary>
        private string m_sNSHPowerPort = string.Empty;

        private void StartListening()
        {
            {
                // Closing the old listener ends its pending receive, whose callback then stops on
                // ObjectDisposedException.
                if (m_UDPReceiveObj != null)
                {
                    m_UDPReceiveObj.Close();
                }
                m_UDPReceiveObj = new UdpClient();
                try
                {                
                    if(m_UDPReceiveObj != null)
                    {
						IPEndPoint dataRecieveEndPoint = new IPEndPoint(IPAddress.Any, m_nRxPort);
                        // ReuseAddress and non-exclusive use must be set before Bind so other
                        // sockets on this machine can share the same Rx port.
                        m_UDPReceiveObj.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                        m_UDPReceiveObj.ExclusiveAddressUse = false;
                        // Binding to any address on the Rx port accepts datagrams arriving on any
                        // interface.
                        m_UDPReceiveObj.Client.Bind(dataRecieveEndPoint);

                        if (m_eUDPReceiveMode == UDPTransferMode.Multicast)
                        {
                            // Added to support multiple NIC multicasting
                            JoinMulticastGroup(m_UDPReceiveObj, m_IPSourceAddress);
                        }
                        // Starts the receive loop; each later call passes the same state object on
                        // unchanged.
                        m_UDPReceiveObj.BeginReceive(new AsyncCallback(DataReceived), new Object());
                    }
                }
                catch (Exception e)
                {
                    // Logs and rethrows so Open can record the failure.
                    WindowsEvent.Log(e.Message);
                    throw;
                }
            }
        }
        /// <summary>
        /// Runs on a thread-pool thread for each completed receive and rearms the loop itself.
        /// </summary>
        private void DataReceived(IAsyncResult ar)
        {
            try
            {
                IPEndPoint recv = null;
                byte[] bytesIn = new byte[0];
                try
                {
                    bytesIn = m_UDPReceiveObj.EndReceive(ar, ref recv);
                }
                catch (ObjectDisposedException e)
                {
                    // A disposed client means the port was closed, so the loop ends without
                    // rearming.
                    return;
                }
                catch (SocketException e)
                {
                    // Other socket errors are logged and skipped, and the receive is rearmed so
                    // the loop keeps running.
                    WindowsEvent.Log(e.Message);
                    m_UDPReceiveObj.BeginReceive(new AsyncCallback(DataReceived), ar.AsyncState);
                    return;
                }

                // Each byte becomes its own DataByte with a timestamp read inside the loop; a
                // 3-byte datagram gives three DataBytes in one DataPacket.
                List<DataByte> Data = new List<DataByte>();
                int nPort = recv.Port;
                for (int i = 0; i < bytesIn.Length; i++)
                {
                    DataByte dbTemp = new DataByte(bytesIn[i], PCInstrumentTime.Now);

                    Data.Add(dbTemp);
                }

                // Copying the delegate first means an unsubscribe on another thread cannot make it
                // null between the check and the call.
                ReceiveData dataReceivedEvent = m_DataReceivedEvent;
                if (dataReceivedEvent != null)
                {
                    DataPacket pt = new DataPacket(Data);

                    // Handler exceptions are logged and swallowed so one faulty subscriber cannot
                    // stop reception.
                    try
                    {
                        dataReceivedEvent(this, new ReceivedDataEventArgs(pt));
                    }
                    catch (Exception e)
                    {
                        WindowsEvent.Log(e.Message);
                    }
                }

                // Rearming comes after the data handlers and before discovery handlers; if it
                // throws, the outer catch logs it, the loop stops and discovery is skipped.
                m_UDPReceiveObj.BeginReceive(new AsyncCallback(DataReceived), ar.AsyncState);

                ReceiveDiscoveredData deviceDiscoveredEvent = m_DeviceDiscoveredEvent;
                if (deviceDiscoveredEvent != null)
                {
                    DiscoveredDeviceDetails discoveredDevice = new DiscoveredDeviceDetails();
                    // Every datagram is decoded from offset 0, and only messages marked valid
                    // reach discovery subscribers.
                    discoveredDevice.DecodeFromBytes(bytesIn, 0);
                    if (discoveredDevice.IsMessageValid)
                    {
                        deviceDiscoveredEvent(this, discoveredDevice);
                    }
                }
            }
            catch (Exception e)
            {
                WindowsEvent.Log(e.Message);
            }
        }

        /// <summary>
        /// Joins the group once for each IPv4 unicast address on each Ethernet, loopback or Wi-Fi
        /// interface that is up, supports multicast and already lists a multicast address; an
        /// interface with two IPv4 addresses joins twice.
        /// </summary>
        private void JoinMulticastGroup(UdpClient udpClient, IPAddress ipMulticastAddress)
        {
            NetworkInterface[] allNetworkInterface = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface eachInterface in allNetworkInterface)
            {
                if (eachInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                    eachInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    eachInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                {
                    if (eachInterface.GetIPProperties().MulticastAddresses.Any() && 
                        eachInterface.SupportsMulticast && 
                        OperationalStatus.Up == eachInterface.OperationalStatus)
                    {
                        IPv4InterfaceProperties interfaceProperty = eachInterface.GetIPProperties().GetIPv4Properties();
                        // Interfaces without IPv4 properties are skipped.
                        if (interfaceProperty != null)
                        {
                            // Join the group for all unicast addresses:
                            IPInterfaceProperties ipProp = eachInterface.GetIPProperties();
                            foreach(UnicastIPAddressInformation eachUnicastIPAddress in ipProp.UnicastAddresses)
                            { 
                                if(eachUnicastIPAddress.Address.AddressFamily == AddressFamily.InterNetwork)
                                {
                                    udpClient.JoinMulticastGroup(ipMulticastAddress, eachUnicastIPAddress.Address);
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #region Discovery Mechanism

        /// <summary>
        /// Handlers are accepted only when a receive socket exists, and the result tells the caller
        /// whether registration happened.
        /// </summary>
        public bool SubscribeForDiscovery(ReceiveDiscoveredData RXDataHandler)
        {
            bool bAnswer = false;
            if (m_UDPReceiveObj != null)
            {
                m_DeviceDiscoveredEvent += RXDataHandler;
                bAnswer = true;
            }
            return bAnswer;
        }

        public bool UnSubscribeForDiscovery(ReceiveDiscoveredData RXDataHandler)
        {
            bool bAnswer = false;
            if (m_UDPReceiveObj != null)
            {
                m_DeviceDiscoveredEvent -= RXDataHandler;
                bAnswer = true;
            }
            return bAnswer;
        }
        #endregion

        #region Rx
        /// <summary>
        /// Same rule as discovery: with no receive socket the handler is not added and false is
        /// returned.
        /// </summary>
        public bool SubscribeForReception(ReceiveData RXDataHandler)
        {
            bool bAnswer = false;
            if (m_UDPReceiveObj != null)
            {
                m_DataReceivedEvent += RXDataHandler;
                bAnswer = true;
            }
            return bAnswer;
        }

        public bool UnSubscribeForReception(ReceiveData RXDataHandler)
        {
            bool bAnswer = false;
            if (m_UDPReceiveObj != null)
            {
                m_DataReceivedEvent -= RXDataHandler;
                bAnswer = true;
            }
            return bAnswer;
        }
        #endregion


        /// <summary>
        /// No timed transmission is supported; the scheduling and trigger members below either do
        /// nothing or return false.
        /// </summary>
        public bool CanSchedule()
        {
            return false;
        }
        public void SetHandshaking(Handshake eHandShake)
        {}
        public void SetPortFunction(PortFunction ePortFunction)
        {}
        public bool SetTriggerType(bool bPositive)
        {
            return false;
        }
        public bool SetTriggerLength(int nLengthMicroseconds)
        {
            return false;
        }

        public void RtsEnable(bool bOn) {}
        /// <summary>
        /// No connection events are raised, so these do nothing.
        /// </summary>
        public void SubscribeForIsConnected(Connected ConnectedHandler) { }
        public void UnSubscribeForIsConnected(Connected ConnectedHandler) { }
		public bool SetTriggerPortAssociation(string sName)
        {
            return false;
        }      
        public void SetBreakState(bool bOn) { }

        #region TimeSync

        /// <summary>
        /// No time synchronisation is available; TimeSync is null and SyncToTimeMessageNow does
        /// nothing.
        /// </summary>
        public ITimeSync TimeSync { get { return null; } }
        public long TimestampOriginatorUID { get { return 1; } }
        public void SyncToTimeMessageNow()
        { }

        #endregion
        #endregion
    }
}
