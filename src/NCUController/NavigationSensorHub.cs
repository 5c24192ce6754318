/*
 * Drives a navigation sensor hub through its text management console. It sends short commands
 * ending in a carriage return, gathers the reply text until a '>' prompt arrives, then parses it
 * with regular expressions into cached network settings, firmware and FPGA versions, power-supply
 * states, clock values and a list of serial and trigger ports. Connect opens an NCUDataPort. The
 * connected callback runs a fixed start-up sequence of commands, and a one-second timer keeps
 * polling time, ports and PSU status, checking that the link is still alive on each poll. Firmware
 * and FPGA images go out over XModem on a pool thread; while that runs, commands are blocked and
 * incoming bytes go to the XModem receiver. Changes are published through SuperDelegate events,
 * and the lock-guarded port list is used to build NCUPort objects.
 */
namespace Ixmebex.NSH
{
    #region Namespace Imports
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Net;
    using Ixmebex.Communication;
    using Ixmebex.Generic.DataTypes.Primitives;
    using Ixmebex.Helpers;
    using System.Text.RegularExpressions;
    using Ixmebex.Time;
    using Ixmebex.UID;
    using System.Xml;
    using System.Linq;
    using System.Globalization;
    #endregion

    /// <summary>
    /// Serves as a navigation controller, a communications controller and a time source. It derives
    /// from MarshalByRefObject, and InitializeLifetimeService returns null, so a remoting caller
    /// keeps the instance without a lease expiring.
    /// </summary>
    public class NavigationSensorHub : MarshalByRefObject, INavigationController, ICommunicationsController, ITimeSync
    {
        private const string m_sNSHFirmwareVersionRequired = "2.0.3.106";

        /// <summary>
        /// Result of CompareFirmwareVersion, read from the first argument's point of view.
        /// </summary>
        private enum ComparisonResult
        {
            LessThan,
            GreaterThan,
            Equal
        }

        /// <summary>
        /// The constructor sets this to true again in ESH mode. It is handed to subscribers in
        /// NavControllerConnectedEventArgs.
        /// </summary>
        private bool m_bCanProvidePTPTime = true;
        /// <summary>
        /// When true and a UID exists, the constructor and Load register this object as a time
        /// originator. ESH mode clears it, so no registration happens there.
        /// </summary>
        private bool m_bHasOwnInstrumentTime = true;

        #region Private Variables

        /// <summary>
        /// When set, the hub uses the ESH address, names its ports with an "ESH\" prefix and adds a
        /// fixed "ESH Trigger" port. It also skips the firmware-version alarm.
        /// </summary>
        private bool m_bIsRanger2MiniWithESH;

        /// <summary>
        /// Updated only by CheckConnection. Alarms and events fire only when this changes, so
        /// repeated checks in the same state publish nothing.
        /// </summary>
        private ControllerStatus.State m_LastControllerStatus = ControllerStatus.State.Unknown;
        /// <summary>
        /// Supplied by UpdateFPGA. The FPGA timer, the phase detector in ReceivedNCUReply and the
        /// XModem progress callback all report through it.
        /// </summary>
        private EventHandler<FPGAUpdateStatusEventArgs> m_FPGAStatusEventHander;

        private ITimeProvider m_TimeProvider;
        private XModem m_XModem;
        /// <summary>
        /// True from just before the "Software Load" or "FPGA Load" command until the transmit
        /// thread's finally block. While true, CanSendCommands is false and ReceivedNCUReply passes
        /// raw bytes to m_XModem instead of the text buffer.
        /// </summary>
        private bool m_bXModemMode;
        /// <summary>
        /// Any value other than Idle blocks commands. Replies are then only scanned for FPGA phase
        /// keywords and are not buffered for DecodeNCUReply.
        /// </summary>
        private FPGAUpdateStatus m_eFPGAMode;

        private bool m_bConfigDataItem;

        private NavControllerDeviceUID m_InstanceUID;

        /// <summary>
        /// Last offset passed to SetSyncOffset. ConnectedEvent sends it again after every connect,
        /// so the hub gets it back after a reconnect.
        /// </summary>
        private int m_nSyncOffset;

        /// <summary>
        /// Count parsed from the "status" reply. It is stored without firing a property change.
        /// </summary>
        private int m_nActiveConnections;

        /// <summary>
        /// Set by DecodeNCUReply whenever a port listing is decoded. ConnectedEvent waits on it for
        /// at most one second before turning the watchdog on.
        /// </summary>
        private AutoResetEvent m_PortListReceivedEvent = new AutoResetEvent(false);

        /// <summary>
        /// Management console link. Connect replaces it, after unsubscribing both handlers from the
        /// old one and closing it.
        /// </summary>
        private AsynchronousNetworkClient m_NCUConnection;

        /// <summary>
        /// Drives DateTimeUpdate once a second. Each tick stops it and restarts it, so a slow poll
        /// cannot overlap the next tick.
        /// </summary>
        private NonReEntrantTimer m_TimeDateUpdateTimer;

        /// <summary>
        /// Clearing this makes the next DateTimeUpdate tick stop the timer without polling.
        /// </summary>
        private bool m_bUseUpdateTimer;
        #endregion

        #region Threaded Receive Variables
        /// <summary>
        /// Reply text joined across packets. It is decoded and emptied only when it ends with the
        /// '&gt;' prompt.
        /// </summary>
        private string m_Buffer = String.Empty;

        /// <summary>
        /// Time of the last parsed time reply, or of the last connect. MinValue means neither has
        /// happened yet, and CheckConnection then skips the liveness test.
        /// </summary>
        private PCInstrumentTime m_TimeMsgReceived = PCInstrumentTime.MinValue;

        private SuperDelegate m_NavControllerPropertyChangedDelegate = new SuperDelegate("m_NavControllerPropertyChangedDelegate");

        private SuperDelegate m_NavControllerStateChanged = new SuperDelegate("m_NavControllerStateChanged");

        private SuperDelegate m_NavControllerConnectedEvent = new SuperDelegate("m_NavControllerConnectedEvent");

        /// <summary>
        /// Public, but created again by Initialise. Event subscribers attach through
        /// SubscribeTo_DeviceEvents.
        /// </summary>
        public SuperDelegate m_DeviceEventDelegate;

        public SuperDelegate m_DeviceAlarmDelegate;

        /// <summary>
        /// DecodeNCUReply replaces the whole list rather than editing it. Load appends to it and
        /// Disconnect clears it, both under the write lock.
        /// </summary>
        private List<NCUPortDescriptor> m_NCUPortList = new List<NCUPortDescriptor>();

        private LevelledReaderWriterLockSlim m_NCUPortListLock = new
            LevelledReaderWriterLockSlim(2, "m_NCUPortListLock");

        /// <summary>
        /// Despite its name, this lock also guards device events. Both kinds of publishing take the
        /// write side, so only one alarm or event fires at a time.
        /// </summary>
        private LevelledReaderWriterLockSlim m_DeviceAlarmDelegateLock = new
            LevelledReaderWriterLockSlim(5, "m_DeviceAlarmDelegateLock");

        /// <summary>
        /// Cleared when the constructor's bDisableWatchdog is true. ConnectedEvent then skips
        /// "watchdog on".
        /// </summary>
        private bool m_bEnableWatchdog = true;

        /// <summary>
        /// Saved to XML only; nothing else in this class reads or sets it.
        /// </summary>
        private string m_sUTCStringPort = String.Empty;

        private string m_sTriggerPort = String.Empty;

        private string m_Name = String.Empty;

        private string m_NCUfirmware = String.Empty;

        private string m_FPGAU2firmware = String.Empty;
        private string m_FPGAU3firmware = String.Empty;
        private string m_FPGAU26firmware = String.Empty;
        private string m_FPGAU63firmware = String.Empty;

        private string m_FPGAU2Type = String.Empty;
        private string m_FPGAU3Type = String.Empty;
        private string m_FPGAU26Type = String.Empty;
        private string m_FPGAU63Type = String.Empty;


        /// <summary>
        /// Rail and temperature states start as Unknown. CheckConnection sets them back to Unknown
        /// when the link fails, so the next OK reading comes back quietly, without a "Resolved"
        /// event.
        /// </summary>
        private PSUStatus m_48vPSUStatus = PSUStatus.Unknown;
        private PSUStatus m_24vPSUStatus = PSUStatus.Unknown;
        private PSUStatus m_5vPSUStatus = PSUStatus.Unknown;
        private PSUStatus m_3v3PSUStatus = PSUStatus.Unknown;
        private PSUStatus m_TempPSUStatus = PSUStatus.Unknown;
        private PSUStatus m_Tcvr3PSUStatus = PSUStatus.Unknown;
        private PSUStatus m_Tcvr4PSUStatus = PSUStatus.Unknown;
        private PSUStatus m_Tcvr5PSUStatus = PSUStatus.Unknown;

        /// <summary>
        /// MinValue means no reading yet. Readings are replaced only when the TCVR line carries a
        /// bracketed value that differs.
        /// </summary>
        private double m_dTcvr3Voltage = double.MinValue;
        private double m_dTcvr3Current = double.MinValue;
        private double m_dTcvr4Voltage = double.MinValue;
        private double m_dTcvr4Current = double.MinValue;
        private double m_dTcvr5Voltage = double.MinValue;
        private double m_dTcvr5Current = double.MinValue;

        /// <summary>
        /// None until a "net" reply or Load supplies a mask. GetNetMask returns an empty string
        /// while it is None.
        /// </summary>
        private IPAddress m_NetMaskIPAddress = IPAddress.None;
        /// <summary>
        /// Default target. ESH mode, Connect(address, port), Load, Update and parsed "net" replies
        /// replace it.
        /// </summary>
        private IPAddress m_IPAddress = IPAddress.Parse("192.168.179.1");
        /// <summary>
        /// A value of -1, which Load uses when the attribute is missing, stops Connect() from
        /// opening a link.
        /// </summary>
        private int m_ManagementPort = 4000;

        /// <summary>
        /// Placeholder until a time reply is parsed. GetDateTime takes only the hours, minutes and
        /// seconds from it.
        /// </summary>
        private DateTime m_NCUTime = new DateTime(2000, 1, 1);

        private DateTime m_NCUDate = new DateTime(2000, 1, 1);

        /// <summary>
        /// Captures four dotted groups of 1 to 3 digits. IPAddress.TryParse, not the pattern,
        /// enforces the octet range.
        /// </summary>
        private string m_sIPAddressRegEx = @"ncu\sip\saddress\s(?<IPAddress>\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})";

        private string m_sNetMaskRegEx = @"nsh\snetwork\smask\s(?<NetMask>\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})";

        /// <summary>
        /// Allows 1 to 4 digits, so the stored port is at most 9999 and always parses.
        /// </summary>
        private string m_sMgmtPortRegEx = @"management\sport\s(?<MgmtPort>\d{1,4})";

        /// <summary>
        /// Takes the first colon-separated triple anywhere in the reply. The digit groups may be
        /// empty, so whether the time is valid is left to DateTime.TryParse.
        /// </summary>
        private string m_sTimeRegEx = @"(?<Time>(\d*):(\d*):(\d*))";

        /// <summary>
        /// Takes the first slash-separated triple in the reply. It is parsed with en-GB rules, so
        /// the first field is read as the day.
        /// </summary>
        private string m_sDateRegEx = @"(?<Date>(\d*)/(\d*)/(\d*))";

        /// <summary>
        /// One match per serial line of the "port" reply. It captures the port number with an A or
        /// B suffix, a type word, baud, data bits, parity and stop bits, an optional UTC position,
        /// a trigger slot, and the TCP data and control port numbers.
        /// </summary>
        private string m_sSerialPortsRegex = @"serial\sport\s(.*/)?(?<Port>\d+[AB])\s+(?<Type>[^\s][serial|transceiver|utc|simutc]*)\s*" +
                                            @"(?<Baudrate>\d+),(?<Databits>\d+),(?<Parity>\w+),(?<Stopbits>\d+)\s*(?<UTCPosition>[a|A|b|B]?)\s*(?<TriggerSlot>.*)\s*" +
                                            @"tcp\sserver\sdata\s*(?<DataPort>\d*)\s*control\s*(?<Control>\d*).*";

        /// <summary>
        /// One match per trigger line. It captures cycle and pulse-width values, a flag token and
        /// the TCP data and control ports. It has no baud, UTC-position or trigger-slot groups.
        /// </summary>
        private string m_sTriggerPortsRegex = @"trigger\sport\s(.*/)?(?<Port>\d+[AB])\s*(?<Type>trigger|simutc)\s*" +
                                                @"c(?<CycleTime>\d*)\s*w(?<PulseWidth>\d*)\s*(?<Unknown>[fr]n[rn])\s*tcp\sserver\s" +
                                                @"data\s*(?<DataPort>\d*)\s*control\s*(?<Control>\d*).*";

        /// <summary>
        /// The Firmware group is four digit runs separated by three single characters, the last of
        /// which must be a literal dot.
        /// </summary>
        private string m_sFirmWareRegEx = @"([Firmware|SOFTWARE]\s:\s)(?<Firmware>(\d*.\d*.\d*\.\d*))";

        /// <summary>
        /// Each FPGA line gives a hex version and a following type word. The U2 and U3 labels are
        /// matched with two spaces before the colon, and U26 and U63 with one.
        /// </summary>
        private string m_sFPGAU2RegEx = @"(FPGA\sU2\s\s:\s)(?<FPGAU2>([\dA-Fa-f]*))\s*(?<Type>(\S*))";
        private string m_sFPGAU3RegEx = @"(FPGA\sU3\s\s:\s)(?<FPGAU3>([\dA-Fa-f]*))\s*(?<Type>(\S*))";
        private string m_sFPGAU26RegEx = @"(FPGA\sU26\s:\s)(?<FPGAU26>([\dA-Fa-f]*))\s*(?<Type>(\S*))";
        private string m_sFPGAU63RegEx = @"(FPGA\sU63\s:\s)(?<FPGAU63>([\dA-Fa-f]*))\s*(?<Type>(\S*))";

        /// <summary>
        /// Reads the number in front of "Active connections" in the "status" reply.
        /// </summary>
        private string m_sConnectionStatusRegEx = @"(?<Active>(\d*))\sActive\sconnections";

        /// <summary>
        /// Each rail pattern captures the word after its label. DecodeNCUReply acts only on
        /// "FAILED" and "OK".
        /// </summary>
        private string m_s48vPSUStatusRegEx = @"(\s*48V:\s)(?<Status>(\w*))";
        private string m_s24vPSUStatusRegEx = @"(\s*24V:\s)(?<Status>(\w*))";
        private string m_s5vPSUStatusRegEx = @"(\s*5V:\s)(?<Status>(\w*))";
        private string m_s3v3PSUStatusRegEx = @"(\s*3V3:\s)(?<Status>(\w*))";
        private string m_sTempPSUStatusRegEx = @"(\s*TEMP:\s)(?<Status>(\w*))";

        /// <summary>
        /// The status word may be followed by "[&lt;volts&gt;V &lt;current&gt;". When the bracket
        /// is absent, the Voltage and Current groups are empty.
        /// </summary>
        private string m_sTcvr3PSUStatusRegEx =
            @"(\s*TCVR3:\s(?<Status>(\w*))(\s\[(?<Voltage>([0-9]*\.[0-9]*))V\s(?<Current>([0-9]*\.[0-9]*)))?)";

        private string m_sTcvr4PSUStatusRegEx =
            @"(\s*TCVR4:\s(?<Status>(\w*))(\s\[(?<Voltage>([0-9]*\.[0-9]*))V\s(?<Current>([0-9]*\.[0-9]*)))?)";

        private string m_sTcvr5PSUStatusRegEx =
            @"(\s*TCVR5:\s(?<Status>(\w*))(\s\[(?<Voltage>([0-9]*\.[0-9]*))V\s(?<Current>([0-9]*\.[0-9]*)))?)";


        /// <summary>
        /// Bundles an image with an optional progress handler so one object can pass through
        /// ThreadPool.QueueUserWorkItem.
        /// </summary>
        private class XModemTransmitData
        {
            public byte[] Bytes;
            public EventHandler<XModemStatusEventArgs> EvHandler;

            public XModemTransmitData(byte[] bytes, EventHandler<XModemStatusEventArgs> handler)
            {
                Bytes = bytes;
                EvHandler = handler;
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// The connected handler is subscribed before anything else. A time originator is
        /// registered only when HasOwnInstrumentTime is still true after the ESH branch and a UID
        /// was given. The FPGA monitor timer ticks every second and counts up to 180 ticks.
        /// </summary>
        public NavigationSensorHub(NavControllerDeviceUID InstanceUID, ITimeProvider itp, BaseSuperDelegate connectedHandler,
            bool bIsRanger2MiniWithESH, bool bDisableWatchdog = false)
        {
            m_bIsRanger2MiniWithESH = bIsRanger2MiniWithESH;
            if (m_bIsRanger2MiniWithESH)
            {
                // In ESH mode the target comes from EthernetHelpers, and the hub reports PTP
                // capability without keeping its own instrument time.
                m_IPAddress = IPAddress.Parse(EthernetHelpers.s__sESHIpAddress);
                m_ManagementPort = 4000;
                CanProvidePTPTime = true;
                HasOwnInstrumentTime = false;
            }

            //Subscribe to events before initialise attempts to connect - we don't want to miss connection events
            SubscribeTo_NavControllerConnected(connectedHandler, 0);
            // Must run before the registration below, because Initialise stores the time provider
            // and UID used later.
            Initialise(InstanceUID, itp);
            m_bEnableWatchdog = !bDisableWatchdog;
            if ((HasOwnInstrumentTime) && (InstanceUID != null))
            {
                // The time provider calls RequestTimeOffsetDelegate when it wants a fresh offset.
                // That sends "tms", and the reply comes back through the $PSONTMS branch of
                // DecodeNCUReply.
                itp.RegisterTimeOriginator(InstanceUID.Value, RequestTimeOffsetDelegate);
            }

            m_FPGAUpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(FPGATimerDelegate);	//add event handler
            m_FPGAUpdateTimer.Interval = 1000;									//call every second
        }

        /// <summary>
        /// Callback given to the time provider. It sends the "tms" request only when commands are
        /// allowed, after a liveness check.
        /// </summary>
        public void RequestTimeOffsetDelegate()
        {
            RequestTimeOffset();
        }

        /// <summary>
        /// Counterpart of the registration in the constructor and Load. It uses the current UID
        /// property value.
        /// </summary>
        public void Delete()
        {
            m_TimeProvider.DeregisterTimeOriginator(UID.Value);
        }


        /// <summary>
        /// Creates the helpers used by every other path: XModem sends through this object's
        /// Transmit, both publish delegates are created, and the poll timer is given its one-second
        /// period and handler.
        /// </summary>
        private void Initialise(NavControllerDeviceUID InstanceUID, ITimeProvider itp)
        {
            m_XModem = new XModem(Transmit);
            m_TimeProvider = itp;
            m_DeviceAlarmDelegate = new SuperDelegate("m_DeviceAlarmDelegate");
            m_DeviceEventDelegate = new SuperDelegate("m_DeviceEventDelegate");
            m_InstanceUID = InstanceUID;
            m_TimeDateUpdateTimer = new NonReEntrantTimer(1000);
            m_TimeDateUpdateTimer.Elapsed += new System.Timers.ElapsedEventHandler(DateTimeUpdate);
        }

        /// <summary>
        /// Sends the watchdog override and stops polling on the next timer tick. The connection
        /// itself stays open.
        /// </summary>
        public void UnInitialise()
        {
            WatchdogOverride(120); // Turn our watchdog back on
            m_bUseUpdateTimer = false;
        }

        #endregion

        public bool CanProvidePTPTime
        {
            get { return m_bCanProvidePTPTime; }
            set { m_bCanProvidePTPTime = value; }
        }

        public bool HasOwnInstrumentTime
        {
            get { return m_bHasOwnInstrumentTime; }
            set { m_bHasOwnInstrumentTime = value; }
        }


        #region ICommunicationDevice Members
        /// <summary>
        /// The override command goes out before Close, while the link can still carry it. Clearing
        /// the port list makes GetPort and GetAvailablePorts return nothing until the next port
        /// listing is decoded.
        /// </summary>
        public void Disconnect()
        {
            WatchdogOverride(120); // Turn our watchdog back on
            if (m_NCUConnection != null)
            {
                // Only the reception handler is removed here. Connect() removes both handlers
                // before it replaces the connection.
                m_NCUConnection.UnSubscribeForReception(this.ReceivedNCUReply);
                m_NCUConnection.Close();
            }
            using (m_NCUPortListLock.EnterWrite())
            {
                m_NCUPortList.Clear();
            }
        }
        #endregion

        #region FPGA Update Timer Handling

        /// <summary>
        /// Runs only during an FPGA update. Progress is ticks/180 as a percentage; at tick 90 it
        /// reports 50.0. Phase detection starts the count at 5 on "CRC Checking". Past 180 ticks
        /// the timer stops, the mode goes back to Idle, 100% is reported and 1000 is passed in the
        /// slot that FPGAXModemPacketReceivedEvent fills with the XModem error.
        /// </summary>
        private void FPGATimerDelegate(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                m_nFPGATimerTicksElapsed++;
                if (m_nFPGATimerTicksElapsed > 180)
                {
                    m_FPGAUpdateTimer.Stop();
                    m_eFPGAMode = FPGAUpdateStatus.Idle;
                    FPGAUpdateStatusEventArgs fs = new FPGAUpdateStatusEventArgs(m_eFPGAMode, 100.0, 1000, null);
                    m_FPGAStatusEventHander(this, fs);
                }
                else
                {
                    FPGAUpdateStatusEventArgs fs;
                    if (m_eFPGAMode == FPGAUpdateStatus.Idle)
                    {
                        // Once "Completed Successfully" has set the mode to Idle, any later tick
                        // reports 100% and no ratio.
                        fs = new FPGAUpdateStatusEventArgs(m_eFPGAMode, 100.0, 0, null);
                    }
                    else
                    {
                        fs = new FPGAUpdateStatusEventArgs(m_eFPGAMode, (100.0 * m_nFPGATimerTicksElapsed) / 180.0, 0, null);
                    }
                    m_FPGAStatusEventHander(this, fs);
                }
            }
            catch (Exception ex)
            {
                // A failing subscriber is logged here so that the timer thread keeps running.
                WindowsEvent.Log(ex);
            }
        }
        #endregion Timer handling

        /// <summary>
        /// False during an XModem transfer or any FPGA phase. Every Request/Set command checks it,
        /// so polling and console commands cannot interleave with an image transfer.
        /// </summary>
        private bool CanSendCommands
        {
            get { return (!m_bXModemMode && m_eFPGAMode == FPGAUpdateStatus.Idle); }
        }

        /// <summary>
        /// Polls time, ports and PSU status with 100 ms gaps. The timer is stopped for the whole
        /// poll, so ticks cannot pile up during the sleeps. RequestTime also runs CheckConnection,
        /// which may reconnect from this timer thread.
        /// </summary>
        private void DateTimeUpdate(object o, EventArgs e)
        {
            if (!m_bUseUpdateTimer) //If the calling component no longer has this NCU connected, no need to continue updating.
            {
                m_TimeDateUpdateTimer.Stop();
                return;
            }

            try
            {
                if (m_TimeDateUpdateTimer != null)
                {
                    m_TimeDateUpdateTimer.Stop();
                    RequestTime();
                    Thread.Sleep(100);
                    RequestPortList();
                    Thread.Sleep(100);
                    RequestPSUStatus();
                    m_TimeDateUpdateTimer.Start();
                }
            }
            catch (Exception ex)
            {
                // The timer is restarted even after an exception, so one failed poll does not end
                // polling.
                WindowsEvent.Log(ex);
                m_TimeDateUpdateTimer.Start();
            }
        }

        public ControllerStatus.State GetStatus()
        {
            return m_LastControllerStatus;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        #region INSHManager Members

        /// <summary>
        /// True only when a connection object exists and reports Connected. An open socket that is
        /// still negotiating counts as not connected.
        /// </summary>
        public bool IsConnected()
        {
            bool bStatus = false;

            if ((m_NCUConnection != null) &&
                (m_NCUConnection.Connected == ConnectionStatus.Connected))
            {
                bStatus = true;
            }

            return bStatus;
        }

        /// <summary>
        /// The address and port are stored even when already connected, so a change takes effect
        /// only at the next reconnect. Polling starts here only after a fresh Connect() returns
        /// true.
        /// </summary>
        public bool Connect(IPAddress Address, int nPort)
        {
            bool bStatus = IsConnected();
            m_ManagementPort = nPort;
            m_IPAddress = Address;
            if (!bStatus)
            {
                bStatus = Connect();
                if ((bStatus) && (null != m_TimeDateUpdateTimer))
                {
                    m_bUseUpdateTimer = true;
                    m_TimeDateUpdateTimer.Start();
                }
            }
            return bStatus;
        }

        /// <summary>
        /// Refuses to start when the address is None or the port is -1. It returns true once the
        /// connect call has been issued and does not wait for ConnectedEvent; the start-up commands
        /// run there. The old connection's handlers are removed before it closes, so its callbacks
        /// cannot reach this object after the swap.
        /// </summary>
        public bool Connect()
        {
            bool bStatus = false;

            if (((m_IPAddress != IPAddress.None) && (m_ManagementPort != -1)))
            {
                if (m_NCUConnection != null)
                {
                    m_NCUConnection.UnSubscribeForReception(this.ReceivedNCUReply);
                    m_NCUConnection.UnSubscribeForIsConnected(this.ConnectedEvent);
                    m_NCUConnection.Close();
                }
                m_NCUConnection = new NCUDataPort(false, m_TimeProvider);
                m_NCUConnection.SubscribeForReception(this.ReceivedNCUReply);
                m_NCUConnection.SubscribeForIsConnected(this.ConnectedEvent);
                // The connection uses the time provider passed in at construction.
                m_NCUConnection.Connect(m_IPAddress, m_ManagementPort, false);

                //Start our update timer if one has not already been created.
                if ((m_TimeDateUpdateTimer != null) && (!m_TimeDateUpdateTimer.IsEnabled))
                {
                    m_bUseUpdateTimer = true;
                    m_TimeDateUpdateTimer.Start();
                }
                bStatus = true;
            }
            return bStatus;
        }

        public bool RequiresPermanentPower
        {
            get
            {
                return m_bRequiresPermanentPower;
            }
            set
            {
                m_bRequiresPermanentPower = value;
            }
        }

        #endregion

        #region NCU Management

        /// <summary>
        /// Connects the existing connection object with the stored address and port; it does not
        /// create a new one.
        /// </summary>
        private void ConnectThread(object o)
        {
            m_NCUConnection.Connect(m_IPAddress, m_ManagementPort, false);
        }

        private void TurnWatchdogOn()
        {
            Transmit("watchdog on\r");
        }

        /// <summary>
        /// The byte parameter limits the override to 0–255. This class passes 30 for firmware, 120
        /// on disconnect and uninitialise, and 250 for FPGA.
        /// </summary>
        private void WatchdogOverride(byte nDuration)
        {
            Transmit(String.Format("watchdog override {0}\r", nDuration));
        }


        /// <summary>
        /// Runs the connection start-up sequence in order: set the hub clock from the provider's
        /// common time, ask for the time offset, ports, network settings, version, date and PSU
        /// status, then send the stored sync offset, ask for the time and turn sync tracking on.
        /// Pauses of 100–200 ms separate the commands. Resetting m_TimeMsgReceived first gives
        /// CheckConnection a fresh five-second window.
        /// </summary>
        private void ConnectedEvent(object o, EventArgs e)
        {
            //Initialise our communication state.

            m_TimeMsgReceived = PCInstrumentTime.Now;

            if (m_TimeProvider != null)
            {
                Thread.Sleep(200);
                SetDateTime(m_TimeProvider.GetApproximateCommonTime());
            }

            Thread.Sleep(200);
            RequestTimeOffset();

            Thread.Sleep(200);
            RequestPortList();

            Thread.Sleep(100);
            RequestNetworkSettings();

            Thread.Sleep(100);
            RequestVersionInfo();

            Thread.Sleep(100);
            RequestDate();

            Thread.Sleep(100);
            RequestPSUStatus();

            Thread.Sleep(100);
            SetSyncOffset(m_nSyncOffset);

            Thread.Sleep(100);
            RequestTime();

            Thread.Sleep(100);
            SetSyncTrack(true);

            // WaitOne returns false after the one-second timeout, and the sequence goes on
            // regardless. The watchdog and the Good state are then set whether or not a port list
            // arrived.
            m_PortListReceivedEvent.WaitOne(1000); //We need to wait for the port list to be complete before requesting history.

            if (m_bEnableWatchdog)
                TurnWatchdogOn();

            Thread.Sleep(100);
            m_NavControllerStateChanged.Fire(this, new ControllerStatus(m_InstanceUID, ControllerStatus.State.Good));

            // Subscribers get Good first, then ReConnected and the connected notice from
            // FireReConnectEvent.
            FireReConnectEvent();
        }

        /// <summary>
        /// Asks subscribers to reread every property, reports ReConnected, and sends the
        /// connection's interface name with the PTP flag. It reads m_NCUConnection, so a connection
        /// must already exist.
        /// </summary>
        public void FireReConnectEvent()
        {
            //Initiate an update of all properties as we are still in a connected state
            m_NavControllerPropertyChangedDelegate.Fire(this, new NavControllerPropertyUpdateEventArgs(m_InstanceUID, NavControllerPropertyField.All));

            m_NavControllerStateChanged.Fire(this, new ControllerStatus(m_InstanceUID, ControllerStatus.State.ReConnected));

            m_NavControllerConnectedEvent.Fire(this, new NavControllerConnectedEventArgs(m_NCUConnection.GetInterfaceName(), CanProvidePTPTime));
        }

        /// <summary>
        /// Routes each packet one of three ways: raw bytes to XModem during a transfer, keyword
        /// scanning during an FPGA phase, or the text buffer otherwise. A packet that is not
        /// ReceivedDataEventArgs, or has no DataPkt, is dropped.
        /// </summary>
        private void ReceivedNCUReply(object o, EventArgs e)
        {
            if (!m_bIsRanger2MiniWithESH)
            {
                //we don't need to know whether it's just connected because we don't need to access ports etc.
                m_bIsRanger2MiniWithESH = false;
            }
            ReceivedDataEventArgs rde = e as ReceivedDataEventArgs;
            if (rde != null)
            {
                DataPacket dp = rde.DataPkt;
                if (dp != null)
                {
                    if (m_bXModemMode)
                    {
                        m_XModem.ReceiveBytes(dp.GetBytes());
                    }
                    else if (m_eFPGAMode != FPGAUpdateStatus.Idle)
                    {
                        // The FPGA phase follows the reply keywords in sequence: CRC Checking,
                        // Erase, Programming UROW, Verifying Array, Completed Successfully. Each
                        // reply reports the current phase with -1.0 as the percentage, so only the
                        // timer and XModem callbacks carry numeric progress.
                        string sReply = System.Text.Encoding.Default.GetString(dp.GetBytes());
                        if (sReply.Contains("CRC Checking"))
                        {
                            m_eFPGAMode = FPGAUpdateStatus.CRC;
                            // Starting at 5 ticks makes the first timer report about 3.3% (6/180),
                            // and the run stops at most about 175 seconds later.
                            m_nFPGATimerTicksElapsed = 5; //after 5 seconds we know it's in the programming phase
                            m_FPGAUpdateTimer.Start();	//start the timer to monitor remaining time
                        }
                        else if (sReply.Contains("Erase"))
                            m_eFPGAMode = FPGAUpdateStatus.Erase;
                        else if (sReply.Contains("Programming UROW"))
                            m_eFPGAMode = FPGAUpdateStatus.Program;
                        else if (sReply.Contains("Verifying Array"))
                            m_eFPGAMode = FPGAUpdateStatus.Verify;
                        else if (sReply.Contains("Completed Successfully"))
                        {
                            m_eFPGAMode = FPGAUpdateStatus.Idle;
                            m_FPGAUpdateTimer.Stop();
                        }
                        FPGAUpdateStatusEventArgs fs = new FPGAUpdateStatusEventArgs(m_eFPGAMode, -1.0, 0, null);
                        m_FPGAStatusEventHander(this, fs);
                    }
                    else
                    {
                        // Decoding waits until the joined text ends with '>'. If "ver" arrives and
                        // then "sion 2.0>", the reply is decoded once, as the whole text. A chunk
                        // that has a '>' in its middle but not at its end keeps waiting.
                        m_Buffer += System.Text.Encoding.Default.GetString(dp.GetBytes());
                        if (m_Buffer.EndsWith(">"))
                        {
                            DecodeNCUReply(m_Buffer);
                            m_Buffer = String.Empty;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Every pattern is tried against the whole reply, so one reply can update several fields.
        /// The changed-field flags are ORed together and fired once at the end. Time, date,
        /// time-offset and connection-count results update state without setting a flag.
        /// </summary>
        private void DecodeNCUReply(string sReply)
        {
            NavControllerPropertyField eFieldsChanged = NavControllerPropertyField.None;

            if (Regex.IsMatch(sReply, m_sIPAddressRegEx))
            {
                Match match = Regex.Match(sReply, m_sIPAddressRegEx);
                string sIPAddress = match.Groups["IPAddress"].ToString();
                // TryParse writes straight into the cached field, so the value read from the hub
                // replaces the configured target address.
                if (IPAddress.TryParse(sIPAddress, out m_IPAddress))
                {
                    eFieldsChanged = eFieldsChanged | NavControllerPropertyField.IP;
                }
            }

            if (Regex.IsMatch(sReply, m_sNetMaskRegEx))
            {
                Match match = Regex.Match(sReply, m_sNetMaskRegEx);
                string sNetMask = match.Groups["NetMask"].ToString();
                if (IPAddress.TryParse(sNetMask, out m_NetMaskIPAddress))
                {
                    eFieldsChanged = eFieldsChanged | NavControllerPropertyField.NetMask;
                }
            }

            if (Regex.IsMatch(sReply, m_sMgmtPortRegEx))
            {
                Match match = Regex.Match(sReply, m_sMgmtPortRegEx);
                string sMgmtPort = match.Groups["MgmtPort"].ToString();
                // The pattern admits only 1 to 4 digits, so this parse always succeeds and the
                // stored port is at most 9999.
                if (Int32.TryParse(sMgmtPort, out m_ManagementPort))
                {
                    eFieldsChanged = eFieldsChanged | NavControllerPropertyField.MgmtPort;
                }
            }

            if (Regex.IsMatch(sReply, m_sTimeRegEx))
            {
                Match match = Regex.Match(sReply, m_sTimeRegEx);
                string sTime = match.Groups["Time"].ToString();
                CultureInfo di = new CultureInfo("en-GB");
                // A good time parse is the liveness signal: it refreshes m_TimeMsgReceived, which
                // CheckConnection compares against its five-second limit.
                if (DateTime.TryParse(sTime, di, DateTimeStyles.AssumeUniversal, out m_NCUTime))
                {
                    m_TimeMsgReceived = PCInstrumentTime.Now;
                }
            }

            if (Regex.IsMatch(sReply, m_sDateRegEx))
            {
                Match match = Regex.Match(sReply, m_sDateRegEx);
                string sDate = match.Groups["Date"].ToString();
                CultureInfo di = new CultureInfo("en-GB");
                // The parsed date is only cached for GetDate and GetDateTime; no property change
                // is raised.
                if (DateTime.TryParse(sDate, di, DateTimeStyles.AssumeUniversal, out m_NCUDate))
                {
                }
            }

            //PSONTMS, <InstrumentTime>, <UTCTime>, < TimeSource >, <Validity><CR><LF>
            //<InstrumentTime> type: float
            //<InstrumentTime> is the instrument clock’s running time in seconds with 100ns resolution and a range of 
            //-2147483648 to 2147483647 with wraparound at the extremes.
            //<UTCTime> type : float
            //<UTCTime> is a PTP Timescale with 100ns resolution and a range of -2147483648 to 2147483647 with wraparound 
            //at the extremes. The wraparound point is Jan 1, 2106.
            //< TimeSource > type = int
            //0 = Not Sync’d, 1 = WANS3, 2 = Satellite, 3 = PPS, 4 = Free Running, 5 = IEEE1588, 6 = USBL NMEA, 
            //7 = CTD NMEA, 8 = Ash RF, 9 = Coherent Float Sync
            //<Validity> type = string
            //‘A’ or ‘a’ = Valid, <anything-else> = Invalid

            Match nshTimeMatch; // NSH Time to be used with PTP offset
            // Both numbers are seconds and are converted to 100 ns ticks; 12.5 becomes 125,000,000
            // ticks. The PTP value is shifted by the epoch ticks in m_PTPTimeZero to form a
            // CommonTime. The pair is handed to the time provider under this hub's UID. The
            // pattern allows only signed decimals, so the invariant-culture Double.Parse accepts
            // them.
            if ((nshTimeMatch = m_PSONTMSRegEx.Match(sReply)).Success)
            {
                double dNSHTime = Double.Parse(nshTimeMatch.Groups["NSHTime"].ToString(), CultureInfo.InvariantCulture);
                double dPTPTime = Double.Parse(nshTimeMatch.Groups["UTCTime"].ToString(), CultureInfo.InvariantCulture);
                InstrumentTime oNSHTime = new InstrumentTime((Int64)(dNSHTime * TimeSpan.TicksPerSecond), UID.Value);
                CommonTime oPTPTime = new CommonTime((Int64)(dPTPTime * TimeSpan.TicksPerSecond) + m_PTPTimeZero);
                m_TimeProvider.NewTimeOffsetHandler(UID.Value, oNSHTime, oPTPTime);
            }

            // The alarm is raised or cleared on every version reply, not only when the version
            // changes. ESH hubs only record the version.
            if (Regex.IsMatch(sReply, m_sFirmWareRegEx))
            {
                Match match = Regex.Match(sReply, m_sFirmWareRegEx);
                m_NCUfirmware = match.Groups["Firmware"].ToString();
                eFieldsChanged = eFieldsChanged | NavControllerPropertyField.Firmware;
                if (!m_bIsRanger2MiniWithESH)
                {
                    if (CompareFirmwareVersion(m_NCUfirmware, m_sNSHFirmwareVersionRequired) == ComparisonResult.LessThan)
                    {
                        PublishAlarm(DeviceAlarms.NSHFirmwareVersion, DeviceAlarmState.Raise);
                    }
                    else
                    {
                        PublishAlarm(DeviceAlarms.NSHFirmwareVersion, DeviceAlarmState.Clear);
                    }
                }
            }

            // Each FPGA chip's version and type are stored without setting a change flag. Readers
            // get them through GetFPGAVersions or Save.
            if (Regex.IsMatch(sReply, m_sFPGAU2RegEx))
            {
                Match match = Regex.Match(sReply, m_sFPGAU2RegEx);
                m_FPGAU2firmware = match.Groups["FPGAU2"].ToString();
                Group sFPGAType = match.Groups["Type"];
                if (sFPGAType != null)
                {
                    m_FPGAU2Type = sFPGAType.ToString();
                }
            }

            if (Regex.IsMatch(sReply, m_sFPGAU3RegEx))
            {
                Match match = Regex.Match(sReply, m_sFPGAU3RegEx);
                m_FPGAU3firmware = match.Groups["FPGAU3"].ToString();
                Group sFPGAType = match.Groups["Type"];
                if (sFPGAType != null)
                {
                    m_FPGAU3Type = sFPGAType.ToString();
                }
            }

            if (Regex.IsMatch(sReply, m_sFPGAU26RegEx))
            {
                Match match = Regex.Match(sReply, m_sFPGAU26RegEx);
                m_FPGAU26firmware = match.Groups["FPGAU26"].ToString();
                Group sFPGAType = match.Groups["Type"];
                if (sFPGAType != null)
                {
                    m_FPGAU26Type = sFPGAType.ToString();
                }
            }

            if (Regex.IsMatch(sReply, m_sFPGAU63RegEx))
            {
                Match match = Regex.Match(sReply, m_sFPGAU63RegEx);
                m_FPGAU63firmware = match.Groups["FPGAU63"].ToString();
                Group sFPGAType = match.Groups["Type"];
                if (sFPGAType != null)
                {
                    m_FPGAU63Type = sFPGAType.ToString();
                }
            }

            // A port listing is recognised by the serial pattern only. Trigger ports found in the
            // same reply are appended after the serial ports. An empty result leaves the previous
            // list in place, but the start-up wait is still released.
            if (Regex.IsMatch(sReply, m_sSerialPortsRegex))
            {
                List<NCUPortDescriptor> newPortList = ParseSerialPortList(sReply, m_sSerialPortsRegex, m_bIsRanger2MiniWithESH);
                newPortList.AddRange(ParseTriggerPortList(sReply, m_sTriggerPortsRegex));

                if (newPortList.Count != 0) //only update the list if something has been found
                {
                    using (m_NCUPortListLock.EnterWrite())
                    {
                        m_NCUPortList = newPortList;
                    }
                }

                m_PortListReceivedEvent.Set(); //Indicate that the initial port list has been retrieved.
            }



            // Rail handling: FAILED from any other state stores Failed and publishes a raised
            // event once. OK from Failed publishes " (Resolved)". OK from Unknown stores Ok
            // silently. A repeated state, or any other word, changes nothing. For example,
            // Unknown→OK→FAILED→OK gives no event, then raised, then resolved.
            if (Regex.IsMatch(sReply, m_s48vPSUStatusRegEx))
            {
                Match match = Regex.Match(sReply, m_s48vPSUStatusRegEx);
                if (match.Groups["Status"].ToString() == "FAILED")
                {
                    if (m_48vPSUStatus != PSUStatus.Failed)
                    {
                        m_48vPSUStatus = PSUStatus.Failed;
                        eFieldsChanged = eFieldsChanged | NavControllerPropertyField.FortyEightVolts;
                        PublishEvent(DeviceEvents.ePSUFailed48v, true);
                    }
                }
                else if (match.Groups["Status"].ToString() == "OK" && m_48vPSUStatus != PSUStatus.Ok)
                {
                    if (m_48vPSUStatus != PSUStatus.Unknown)
                    {
                        PublishEvent(DeviceEvents.ePSUFailed48v, false);
                    }

                    m_48vPSUStatus = PSUStatus.Ok;
                    eFieldsChanged = eFieldsChanged | NavControllerPropertyField.FortyEightVolts;
                }
            }

            // Same transitions as the 48 V rail, for the 24 V rail and its own event.
            if (Regex.IsMatch(sReply, m_s24vPSUStatusRegEx))
            {
                Match match = Regex.Match(sReply, m_s24vPSUStatusRegEx);
                if (match.Groups["Status"].ToString() == "FAILED")
                {
                    if (m_24vPSUStatus != PSUStatus.Failed)
                    {
                        m_24vPSUStatus = PSUStatus.Failed;
                        eFieldsChanged = eFieldsChanged | NavControllerPropertyField.TwentyFourVolts;
                        PublishEvent(DeviceEvents.ePSUFailed24v, true);
                    }
                }
                else if (match.Groups["Status"].ToString() == "OK" && m_24vPSUStatus != PSUStatus.Ok)
                {
                    if (m_24vPSUStatus != PSUStatus.Unknown)
                    {
                        PublishEvent(DeviceEvents.ePSUFailed24v, false);
                    }

                    m_24vPSUStatus = PSUStatus.Ok;
                    eFieldsChanged = eFieldsChanged | NavControllerPropertyField.TwentyFourVolts;
                }
            }

            // Same transitions for the 5 V rail.
            if (Regex.IsMatch(sReply, m_s5vPSUStatusRegEx))
            {
                Match match = Regex.Match(sReply, m_s5vPSUStatusRegEx);
                if (match.Groups["Status"].ToString() == "FAILED")
                {
                    if (m_5vPSUStatus != PSUStatus.Failed)
                    {
                        m_5vPSUStatus = PSUStatus.Failed;
                        eFieldsChanged = eFieldsChanged | NavControllerPropertyField.FiveVolts;
                        PublishEvent(DeviceEvents.ePSUFailed5v, true);
                    }
                }
                else if (match.Groups["Status"].ToString() == "OK" && m_5vPSUStatus != PSUStatus.Ok)
                {
                    if (m_5vPSUStatus != PSUStatus.Unknown)
                    {
                        PublishEvent(DeviceEvents.ePSUFailed5v, false);
                    }

                    m_5vPSUStatus = PSUStatus.Ok;
                    eFieldsChanged = eFieldsChanged | NavControllerPropertyField.FiveVolts;
                }
            }

            // Same transitions for the 3V3 rail.
            if (Regex.IsMatch(sReply, m_s3v3PSUStatusRegEx))
            {
                Match match = Regex.Match(sReply, m_s3v3PSUStatusRegEx);
                if (match.Groups["Status"].ToString() == "FAILED")
                {
                    if (m_3v3PSUStatus != PSUStatus.Failed)
                    {
                        m_3v3PSUStatus = PSUStatus.Failed;
                        eFieldsChanged = eFieldsChanged | NavControllerPropertyField.ThreeVoltsThree;
                        PublishEvent(DeviceEvents.ePSUFailed3v3, true);
                    }
                }
                else if (match.Groups["Status"].ToString() == "OK" && m_3v3PSUStatus != PSUStatus.Ok)
                {
                    if (m_3v3PSUStatus != PSUStatus.Unknown)
                    {
                        PublishEvent(DeviceEvents.ePSUFailed3v3, false);
                    }

                    m_3v3PSUStatus = PSUStatus.Ok;
                    eFieldsChanged = eFieldsChanged | NavControllerPropertyField.ThreeVoltsThree;
                }
            }

            // The temperature line uses the same FAILED/OK rules but publishes the overheated
            // event.
            if (Regex.IsMatch(sReply, m_sTempPSUStatusRegEx))
            {
                Match match = Regex.Match(sReply, m_sTempPSUStatusRegEx);
                if (match.Groups["Status"].ToString() == "FAILED")
                {
                    if (m_TempPSUStatus != PSUStatus.Failed)
                    {
                        m_TempPSUStatus = PSUStatus.Failed;
                        eFieldsChanged = eFieldsChanged | NavControllerPropertyField.Temperature;
                        PublishEvent(DeviceEvents.eNSHOverheated, true);
                    }
                }
                else if (match.Groups["Status"].ToString() == "OK" && m_TempPSUStatus != PSUStatus.Ok)
                {
                    if (m_TempPSUStatus != PSUStatus.Unknown)
                    {
                        PublishEvent(DeviceEvents.eNSHOverheated, false);
                    }

                    m_TempPSUStatus = PSUStatus.Ok;
                    eFieldsChanged = eFieldsChanged | NavControllerPropertyField.Temperature;
                }
            }

            // Any change the decoder reports sets the Tcvr flag, including a new voltage or
            // current reading. An event is published only when the status itself changed, with
            // raised meaning the new status is Failed. Unknown→24V, for instance, publishes a
            // resolved event.
            PSUStatus oldTcvr3PSUStatus = m_Tcvr3PSUStatus;
            if (DecodeTcvrPwrSupplyStatus(sReply, m_sTcvr3PSUStatusRegEx, ref m_Tcvr3PSUStatus,
                ref m_dTcvr3Voltage, ref m_dTcvr3Current))
            {
                eFieldsChanged = eFieldsChanged | NavControllerPropertyField.Tcvr3;
                if (oldTcvr3PSUStatus != m_Tcvr3PSUStatus)
                {
                    PublishEvent(DeviceEvents.eTransceiverPowerFailureSlot3, m_Tcvr3PSUStatus == PSUStatus.Failed);
                }
            }
            PSUStatus oldTcvr4PSUStatus = m_Tcvr4PSUStatus;
            if (DecodeTcvrPwrSupplyStatus(sReply, m_sTcvr4PSUStatusRegEx, ref m_Tcvr4PSUStatus,
                ref m_dTcvr4Voltage, ref m_dTcvr4Current))
            {
                eFieldsChanged = eFieldsChanged | NavControllerPropertyField.Tcvr4;
                if (oldTcvr4PSUStatus != m_Tcvr4PSUStatus)
                {
                    PublishEvent(DeviceEvents.eTransceiverPowerFailureSlot4, m_Tcvr4PSUStatus == PSUStatus.Failed);
                }
            }
            PSUStatus oldTcvr5PSUStatus = m_Tcvr5PSUStatus;
            if (DecodeTcvrPwrSupplyStatus(sReply, m_sTcvr5PSUStatusRegEx, ref m_Tcvr5PSUStatus,
                ref m_dTcvr5Voltage, ref m_dTcvr5Current))
            {
                eFieldsChanged = eFieldsChanged | NavControllerPropertyField.Tcvr5;
                if (oldTcvr5PSUStatus != m_Tcvr5PSUStatus)
                {
                    PublishEvent(DeviceEvents.eTransceiverPowerFailureSlot5, m_Tcvr5PSUStatus == PSUStatus.Failed);
                }
            }

            // The count is cached for GetActiveConnections; no property change is raised.
            if (Regex.IsMatch(sReply, m_sConnectionStatusRegEx))
            {
                Match match = Regex.Match(sReply, m_sConnectionStatusRegEx);
                m_nActiveConnections = Int32.Parse(match.Groups["Active"].ToString());
            }


            if (eFieldsChanged != NavControllerPropertyField.None)
            {
                m_NavControllerPropertyChangedDelegate.Fire(this, new NavControllerPropertyUpdateEventArgs(m_InstanceUID,
                   eFieldsChanged));
            }
        }

        /// <summary>
        /// Maps a TCVR line to a PSUStatus and, when present, voltage and current. FAILED and OFF
        /// set the status directly. Any other word first updates the readings, then sets 24V or
        /// 48V. Returns true if any of the three ref values changed. A parse exception is logged,
        /// and any changes made before it are still reported.
        /// </summary>
        private static bool DecodeTcvrPwrSupplyStatus(string sReply, String sRegex, ref PSUStatus psuStatus,
            ref double dTcvrVoltage, ref double dTcvrCurrent)
        {
            bool bFieldsChanged = false;
            try
            {
                if (Regex.IsMatch(sReply, sRegex))
                {
                    Match match = Regex.Match(sReply, sRegex);
                    if (match.Groups["Status"].ToString() == "FAILED")
                    {
                        if (psuStatus != PSUStatus.Failed)
                        {
                            psuStatus = PSUStatus.Failed;
                            bFieldsChanged = true;
                        }
                    }
                    else if (match.Groups["Status"].ToString() == "OFF")
                    {
                        if (psuStatus != PSUStatus.Off)
                        {
                            psuStatus = PSUStatus.Off;
                            bFieldsChanged = true;
                        }
                    }
                    else
                    {
                        // Readings are compared exactly and replaced only when they differ. Absent
                        // or unparsable values keep the previous reading, so MinValue remains
                        // until a first bracketed value arrives.
                        string sVoltage = match.Groups["Voltage"].Value;
                        double dTestVolts;
                        if (sVoltage != String.Empty)
                        {
                            dTestVolts = double.MinValue;
                            if (Double.TryParse(sVoltage, NumberStyles.Float, CultureInfo.InvariantCulture, out dTestVolts))
                            {
                                if (dTestVolts != dTcvrVoltage)
                                {
                                    dTcvrVoltage = dTestVolts;
                                    bFieldsChanged = true;
                                }
                            }
                        }
                        string sCurrent = match.Groups["Current"].Value;
                        if (sCurrent != String.Empty)
                        {
                            double dTestCurrent = double.MinValue;
                            if (Double.TryParse(sCurrent, NumberStyles.Float, CultureInfo.InvariantCulture, out dTestCurrent))
                            {
                                if (dTestCurrent != dTcvrCurrent)
                                {
                                    dTcvrCurrent = dTestCurrent;
                                    bFieldsChanged = true;
                                }
                            }
                        }
                        if (match.Groups["Status"].ToString() == "24V")
                        {
                            if (psuStatus != PSUStatus.TwentyFourVolts)
                            {
                                psuStatus = PSUStatus.TwentyFourVolts;
                                bFieldsChanged = true;
                            }

                        }
                        else if (match.Groups["Status"].ToString() == "48V")
                        {
                            if (psuStatus != PSUStatus.FortyEightVolts)
                            {
                                psuStatus = PSUStatus.FortyEightVolts;
                                bFieldsChanged = true;
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                WindowsEvent.Log(ex);
            }
            return bFieldsChanged;
        }

        private ComparisonResult CompareFirmwareVersion(string sVersionA, string sVersionB)
        {
            ComparisonResult eResult = ComparisonResult.Equal;
            List<int> versionA = sVersionA.Split('.').Select(int.Parse).ToList();
            List<int> versionB = sVersionB.Split('.').Select(int.Parse).ToList();
            while (versionA.Count < versionB.Count)
            {
                versionA.Add(0);
            }
            while (versionB.Count < versionA.Count)
            {
                versionB.Add(0);
            }
            for (int i = 0; i < versionA.Count; ++i)
            {
                if (versionA[i] > versionB[i])
                {
                    eResult = ComparisonResult.GreaterThan;
                    break;
                }
                else if (versionB[i] > versionA[i])
                {
                    eResult = ComparisonResult.LessThan;
                    break;
                }
            }

            return eResult;
        }
        #endregion

        #region firmware update

        /// <summary>
        /// Works only when no transfer or FPGA phase is active. XModem mode is set before the load
        /// command goes out, so the hub's XModem replies reach m_XModem rather than the text
        /// buffer. The length is sent as 8 hex digits (70000 bytes → "00011170") and the checksum
        /// in decimal. True means the transfer was queued, not that it finished.
        /// </summary>
        public bool UpdateFirmware(byte[] firmware, ushort checksum, EventHandler<XModemStatusEventArgs> PacketSentEvent)
        {
            bool bExecSuccessfully = false;

            try
            {
                if (CanSendCommands)
                {
                    Thread.Sleep(100);
                    WatchdogOverride(30); //Override the watchdog while the firmware is loaded
                    m_bXModemMode = true;

                    Thread.Sleep(200);
                    string sLength;
                    string sChecksum;
                    sLength = firmware.Length.ToString("X8");
                    sChecksum = checksum.ToString();
                    Transmit("Software Load " + sLength + " " + sChecksum + "\r");

                    //Launch this through a QueueUserWorkItem thread to free up this thread - no need to wait for the firmware update 
                    //to complete for the method to return a correct message for success.

                    XModemTransmitData data = new XModemTransmitData(firmware, PacketSentEvent);
                    ThreadPool.QueueUserWorkItem(XModemTransmitThread, data);
                    bExecSuccessfully = true;
                }
            }
            catch (Exception ex)
            {
                WindowsEvent.Log(ex);
            }

            return bExecSuccessfully;
        }

        /// <summary>
        /// Stores the FPGA status handler first, so it is in place even if no transfer starts. The
        /// command sends the device name, the checksum as 4 hex digits (4660 → "1234") and the
        /// image length in decimal. XModem progress is reported through
        /// FPGAXModemPacketReceivedEvent rather than the caller's handler.
        /// </summary>
        public bool UpdateFPGA(byte[] fpga_image, ushort checksum, EventHandler<FPGAUpdateStatusEventArgs> PacketSentEvent, string sDeviceName)
        {
            m_FPGAStatusEventHander = PacketSentEvent;
            bool bExecSuccessfully = false;

            try
            {
                if (CanSendCommands)
                {
                    Thread.Sleep(100);
                    WatchdogOverride(250); //Override the watchdog while the FPGA image is loaded
                    m_bXModemMode = true;

                    Thread.Sleep(200);

                    Transmit("FPGA Load " + sDeviceName + " " + checksum.ToString("X4") + " " + fpga_image.Length.ToString() + "\r");

                    //Launch this through a QueueUserWorkItem thread to free up this thread - no need to wait for the firmware update 
                    //to complete for the method to return a correct message for success.

                    XModemTransmitData data = new XModemTransmitData(fpga_image, FPGAXModemPacketReceivedEvent);
                    ThreadPool.QueueUserWorkItem(FPGAXModemTransmitThread, data);
                    bExecSuccessfully = true;
                }
            }
            catch (Exception ex)
            {
                WindowsEvent.Log(ex);
            }
            return bExecSuccessfully;
        }

        /// <summary>
        /// Turns XModem progress into an FPGA status of the XModem phase. The percentage is divided
        /// by 32.2, so a finished transfer reports about 3.1, and the error count and the original
        /// arguments are passed on.
        /// </summary>
        public void FPGAXModemPacketReceivedEvent(object sender, XModemStatusEventArgs e)
        {
            FPGAUpdateStatusEventArgs fs = new FPGAUpdateStatusEventArgs(FPGAUpdateStatus.XModem, e.PercentageComplete / 32.2, e.Error, e);
            m_FPGAStatusEventHander(this, fs);
        }

        /// <summary>
        /// Adds the handler for the length of one transfer and always removes it in finally. Any
        /// reported errors switch the mode to CRC, which keeps commands blocked. XModem mode ends
        /// and a carriage return is sent whether or not the transfer succeeded.
        /// </summary>
        private void FPGAXModemTransmitThread(object o)
        {
            XModemTransmitData data = o as XModemTransmitData;
            try
            {
                try
                {
                    if (data.EvHandler != null)
                    {
                        m_XModem.PacketSent += data.EvHandler;
                    }
                    int nErrors = m_XModem.XmodemTransmit(data.Bytes, data.Bytes.Length, 20);
                    if (nErrors > 0)
                    {
                        m_eFPGAMode = FPGAUpdateStatus.CRC;
                    }
                }
                catch (Exception ex)
                {
                    WindowsEvent.Log(ex);
                }
            }
            finally
            {
                if (data.EvHandler != null)
                {
                    m_XModem.PacketSent -= data.EvHandler;
                }
                m_bXModemMode = false;
                Transmit("\r"); //CR to restart console.  ZModem isn't waiting for CRC like X/YModem.
            }
        }

        /// <summary>
        /// Same transfer flow as the FPGA thread, but the error count is ignored and the FPGA mode
        /// is left unchanged.
        /// </summary>
        private void XModemTransmitThread(object o)
        {
            XModemTransmitData data = o as XModemTransmitData;
            try
            {
                try
                {
                    if (data.EvHandler != null)
                    {
                        m_XModem.PacketSent += data.EvHandler;
                    }
                    m_XModem.XmodemTransmit(data.Bytes, data.Bytes.Length, 20);
                }
                catch (Exception ex)
                {
                    WindowsEvent.Log(ex);
                }
            }
            finally
            {
                if (data.EvHandler != null)
                {
                    m_XModem.PacketSent -= data.EvHandler;
                }
                m_bXModemMode = false;
                Transmit("\r"); //CR to restart console.  ZModem isn't waiting for CRC like X/YModem.
            }
        }
        #endregion firmware

        #region Commands

        // staggered request for NCU status
        public bool RequestPortList()
        {
            // Each request returns false when commands are blocked or no connection is open. True
            // means only that the text was handed to the connection. Replies are handled later in
            // DecodeNCUReply.
            return ((CanSendCommands) && (Transmit("port\r")));
        }

        public bool RequestNetworkSettings()
        {
            return ((CanSendCommands) && (Transmit("net\r")));
        }

        /// <summary>
        /// Runs the liveness check before asking for the time, so every poll can detect a silent
        /// hub and reconnect.
        /// </summary>
        public bool RequestTime()
        {
            if (CanSendCommands)
            {
                CheckConnection();
                return (Transmit("time\r"));
            }
            return false;
        }

        /// <summary>
        /// The reply is the $PSONTMS line decoded into a time offset for the time provider.
        /// </summary>
        public bool RequestTimeOffset()
        {
            if (CanSendCommands)
            {
                CheckConnection();
                return (Transmit("tms\r"));
            }
            return false;
        }

        public bool RequestDate()
        {
            return ((CanSendCommands) && (Transmit("date\r")));
        }

        public bool RequestVersionInfo()
        {
            return ((CanSendCommands) && (Transmit("version\r")));
        }

        public bool RequestPSUStatus()
        {
            return ((CanSendCommands) && (Transmit("PSUStatus diag\r")));
        }

        public bool RequestFPGAInfo()
        {
            return ((CanSendCommands) && (Transmit("fpga\r")));
        }

        public bool RequestConnectionsStatus()
        {
            return ((CanSendCommands) && (Transmit("status\r")));
        }

        /// <summary>
        /// Asks the hub for a hard boot. After the link drops, CheckConnection's timeout path
        /// reconnects.
        /// </summary>
        public bool RequestReBoot()
        {
            return ((CanSendCommands) && (Transmit("boot hard\r")));
        }

        /// <summary>
        /// Compares the age of the last time reply with a five-second limit: 3 s old marks the hub
        /// Good and clears the alarm; 7 s old marks it Failed. On Failed it raises the alarm, sets
        /// every PSU state to Unknown and announces those fields. Alarms fire only on a state
        /// change, but the disconnect and reconnect happen on every stale check.
        /// </summary>
        private void CheckConnection()
        {
            double dTimeoutSeconds = 5.0;
            // Check if we have received any negoitiation times yet. If not, don't perform any test

            if (m_TimeMsgReceived == PCInstrumentTime.MinValue)
            {
                return;
            }

            try
            {
                if (m_TimeProvider != null)
                {
                    if (PCInstrumentTime.Now - m_TimeMsgReceived < TimeSpan.FromSeconds(dTimeoutSeconds))
                    {
                        if (m_LastControllerStatus != ControllerStatus.State.Good)
                        {
                            m_LastControllerStatus = ControllerStatus.State.Good;
                            PublishAlarm(DeviceAlarms.ConnectionToNCUFailed, DeviceAlarmState.Clear);
                            PublishEvent(DeviceEvents.eDeviceConnected);
                        }
                    }
                    else
                    {
                        if (m_LastControllerStatus != ControllerStatus.State.Failed)
                        {
                            m_LastControllerStatus = ControllerStatus.State.Failed;
                            NavControllerPropertyField changes = NavControllerPropertyField.None;
                            PublishAlarm(DeviceAlarms.ConnectionToNCUFailed, DeviceAlarmState.Raise);
                            m_48vPSUStatus = PSUStatus.Unknown;
                            m_24vPSUStatus = PSUStatus.Unknown;
                            m_5vPSUStatus = PSUStatus.Unknown;
                            m_3v3PSUStatus = PSUStatus.Unknown;
                            m_TempPSUStatus = PSUStatus.Unknown;
                            m_Tcvr3PSUStatus = PSUStatus.Unknown;
                            m_Tcvr4PSUStatus = PSUStatus.Unknown;
                            m_Tcvr5PSUStatus = PSUStatus.Unknown;
                            changes = changes | NavControllerPropertyField.FortyEightVolts;
                            changes = changes | NavControllerPropertyField.TwentyFourVolts;
                            changes = changes | NavControllerPropertyField.FiveVolts;
                            changes = changes | NavControllerPropertyField.ThreeVoltsThree;
                            changes = changes | NavControllerPropertyField.Temperature;
                            changes = changes | NavControllerPropertyField.Tcvr3;
                            changes = changes | NavControllerPropertyField.Tcvr4;
                            changes = changes | NavControllerPropertyField.Tcvr5;
                            if (changes != NavControllerPropertyField.None)
                            {
                                m_NavControllerPropertyChangedDelegate.Fire(this, new NavControllerPropertyUpdateEventArgs(m_InstanceUID, changes));
                            }
                        }
                        // m_TimeMsgReceived is not reset here; ConnectedEvent refreshes it once
                        // the new link is up. Until then each poll tick issues another reconnect.
                        Disconnect();
                        Connect();
                    }
                }
            }
            catch (Exception e)
            {
                WindowsEvent.Log(e.Message);
            }
        }

        /// <summary>
        /// Sends the new address and then asks for network settings, so the cache is updated from
        /// the hub's reply. The result reflects only the follow-up request.
        /// </summary>
        public bool SetIPAddressAndPort(string sIPAddress, int nPort)
        {
            bool bStatus = false;

            // If can't check NCU is addressable, transmit IP and mask regardless

            if (CanSendCommands)
            {
                bStatus = Transmit(string.Format("net ip = {0}\r", sIPAddress));
                bStatus = RequestNetworkSettings();
            }
            return bStatus;
        }

        /// <summary>
        /// Same pattern as the address setter: send the mask, then reread the network settings.
        /// </summary>
        public bool SetNetMask(string sNetMask)
        {
            bool bStatus = false;

            if (CanSendCommands)
            {
                bStatus = Transmit(string.Format("net netmask = {0}\r", sNetMask));
                bStatus = RequestNetworkSettings();
            }
            return bStatus;
        }


        /// <summary>
        /// The 500 ms pause comes before the reread, so the reply shows the new time.
        /// </summary>
        public bool SetTime(string sTime)
        {
            bool bStatus = false;

            if (CanSendCommands)
            {
                bStatus = Transmit(string.Format("time {0}\r", sTime));
                Thread.Sleep(500); // Give the NCU time to process the command
                bStatus = RequestTime();
            }
            return bStatus;
        }

        /// <summary>
        /// Sends the date as dd/MM/yyyy and the time as HH:mm:ss, both from the one CommonTime,
        /// tells the time provider the hub clock was set from the PC, then rereads both. The return
        /// value is that of the final time request.
        /// </summary>
        public bool SetDateTime(CommonTime dt)
        {
            bool bStatus = false;
            if (CanSendCommands)
            {
                // Conversion of floating point time to NCU hh:mm:ss
                string sdate = String.Format("date {0}\r", dt.ToString("dd/MM/yyyy"));
                bStatus = Transmit(sdate);
                string sTime = String.Format("time {0}\r", dt.ToString("HH:mm:ss"));
                bStatus = Transmit(sTime);

                m_TimeProvider.NSHTimeSetFromPC();

                bStatus = RequestDate();
                bStatus = RequestTime();
            }
            return bStatus;
        }

        /// <summary>
        /// Takes the provider's approximate common time and pushes it to the hub; it returns false
        /// without a provider or while commands are blocked.
        /// </summary>
        public bool SyncDateTime()
        {
            bool bStatus = false;

            if (m_TimeProvider != null)
            {
                if (CanSendCommands)
                {
                    CommonTime dt = m_TimeProvider.GetApproximateCommonTime();
                    bStatus = SetDateTime(dt);
                }
            }
            return bStatus;
        }

        /// <summary>
        /// Sends "sync track" to turn sync tracking on, or "sync off" to turn it off.
        /// ConnectedEvent always turns it on.
        /// </summary>
        private bool SetSyncTrack(bool bOn)
        {
            bool bStatus = false;
            string sCommand = String.Empty;

            if (CanSendCommands)
            {
                if (bOn)
                {
                    sCommand = string.Format("sync track\r");
                }
                else
                {
                    sCommand = string.Format("sync off\r");
                }
                bStatus = Transmit(sCommand);
            }

            return bStatus;
        }

        public int GetSyncOffset()
        {
            return m_nSyncOffset;
        }

        /// <summary>
        /// The offset is stored and announced whenever commands are allowed, even if Transmit found
        /// no open connection. ConnectedEvent then sends it again on the next connect.
        /// </summary>
        public bool SetSyncOffset(int nOffset)
        {
            bool bStatus = false;
            string sCommand = string.Empty;

            if (CanSendCommands)
            {
                sCommand = string.Format("sync offset {0}\r", nOffset);
                bStatus = Transmit(sCommand);
                m_nSyncOffset = nOffset;

                m_NavControllerPropertyChangedDelegate.Fire(this, new NavControllerPropertyUpdateEventArgs(m_InstanceUID, NavControllerPropertyField.SyncOffset));
            }

            return bStatus;
        }

        /// <summary>
        /// Text commands are encoded with Encoding.Default and sent without 0xFF escaping.
        /// </summary>
        public bool Transmit(string sCommand)
        {
            bool bStatus = false;
            if ((m_NCUConnection != null) && m_NCUConnection.IsOpen())
            {
                m_NCUConnection.Transmit(GenerateByteStreamFromString(sCommand));
                bStatus = true;
            }
            return bStatus;
        }

        /// <summary>
        /// Binary data is escaped before sending, so the length that reaches the connection may be
        /// larger than the one passed in.
        /// </summary>
        public bool Transmit(byte[] bytes, int length)
        {
            bool bStatus = false;
            if ((m_NCUConnection != null) && m_NCUConnection.IsOpen())
            {
                EscapeFFs(ref bytes, ref length);
                m_NCUConnection.Transmit(bytes, length);
                bStatus = true;
            }
            return bStatus;
        }

        /// <summary>
        /// Doubles every 0xFF byte in the first length bytes, so {01 FF 02} with length 3 becomes
        /// {01 FF FF 02} with length 4. Both values are passed by ref, so the caller sees the new
        /// array and length. Without any 0xFF the original array is passed through unchanged.
        /// </summary>
        private void EscapeFFs(ref byte[] bytes, ref int length)
        {
            int nNumFFs = 0;

            for (int n = 0; n < length; n++)
            {
                if (bytes[n] == 255)
                    nNumFFs++;
            }

            if (nNumFFs > 0)
            {
                byte[] tempbuf = new byte[length + nNumFFs];

                int j = 0;
                for (int i = 0; i < length; i++)
                {
                    tempbuf[j++] = bytes[i];
                    if (bytes[i] == 255)
                        tempbuf[j++] = 255;
                }

                bytes = tempbuf;
                length = length + nNumFFs;
            }
        }

        /// <summary>
        /// Returns an empty string instead of the text of None.
        /// </summary>
        public string GetIPAddress()
        {
            string sRetVal = String.Empty;

            if ((m_IPAddress != null) && (m_IPAddress != IPAddress.None))
                sRetVal = m_IPAddress.ToString();

            return sRetVal;
        }

        public int GetMgmtPort()
        {
            return m_ManagementPort;
        }

        public string GetNetMask()
        {
            string sRetVal = String.Empty;

            if ((m_NetMaskIPAddress != null) && (m_NetMaskIPAddress != IPAddress.None))
                sRetVal = m_NetMaskIPAddress.ToString();

            return sRetVal;
        }

        public string GetFirmware()
        {
            return m_NCUfirmware;
        }

        /// <summary>
        /// Fixed layout: slots 0–3 hold the U2, U3, U26 and U63 versions, and slots 4–7 their types
        /// in the same order.
        /// </summary>
        public string[] GetFPGAVersions()
        {
            string[] sRetVal = new string[8];
            sRetVal[0] = m_FPGAU2firmware;
            sRetVal[1] = m_FPGAU3firmware;
            sRetVal[2] = m_FPGAU26firmware;
            sRetVal[3] = m_FPGAU63firmware;
            sRetVal[4] = m_FPGAU2Type;
            sRetVal[5] = m_FPGAU3Type;
            sRetVal[6] = m_FPGAU26Type;
            sRetVal[7] = m_FPGAU63Type;
            return sRetVal;
        }

        public DateTime GetTime()
        {
            return m_NCUTime;
        }

        public DateTime GetDate()
        {
            return m_NCUDate;
        }

        /// <summary>
        /// Combines the day from the date reply with the hours, minutes and seconds from the time
        /// reply. Until both arrive, the placeholder fields fill the gaps.
        /// </summary>
        public DateTime GetDateTime()
        {
            return new DateTime(m_NCUDate.Year, m_NCUDate.Month, m_NCUDate.Day,
                m_NCUTime.Hour, m_NCUTime.Minute, m_NCUTime.Second);
        }


        public PSUStatus Get48VoltsPSUStatus()
        {
            return m_48vPSUStatus;
        }

        public PSUStatus Get24VoltsPSUStatus()
        {
            return m_24vPSUStatus;
        }

        public PSUStatus Get5VoltsPSUStatus()
        {
            return m_5vPSUStatus;
        }

        public PSUStatus Get3v3VoltsPSUStatus()
        {
            return m_3v3PSUStatus;
        }

        public PSUStatus GetTempPSUStatus()
        {
            return m_TempPSUStatus;
        }

        public PSUStatus GetTcvr3PSUStatus()
        {
            return m_Tcvr3PSUStatus;
        }

        public PSUStatus GetTcvr4PSUStatus()
        {
            return m_Tcvr4PSUStatus;
        }
        public PSUStatus GetTcvr5PSUStatus()
        {
            return m_Tcvr5PSUStatus;
        }

        public double GetTcvr3Voltage()
        {
            return m_dTcvr3Voltage;
        }

        public double GetTcvr3Current()
        {
            return m_dTcvr3Current;
        }

        public double GetTcvr4Voltage()
        {
            return m_dTcvr4Voltage;
        }

        public double GetTcvr4Current()
        {
            return m_dTcvr4Current;
        }

        public double GetTcvr5Voltage()
        {
            return m_dTcvr5Voltage;
        }

        public double GetTcvr5Current()
        {
            return m_dTcvr5Current;
        }

        public int GetActiveConnections()
        {
            return m_nActiveConnections;
        }

        #endregion

        #region Transport Handling

        private byte[] GenerateByteStreamFromString(string sDataToTransmit)
        {
            return System.Text.Encoding.Default.GetBytes(sDataToTransmit);
        }

        #endregion

        #region NSH specific handling

        /// <summary>
        /// Names each port with an "ESH\" or "NSH\" prefix, so port 3A becomes "NSH\3A". A repeated
        /// name, compared case-insensitively, keeps only the first line. The type words serial, UTC
        /// and SIMUTC in any case all become "Serial"; any other type keeps its text. In ESH mode a
        /// fixed "ESH Trigger" entry with ports 0 is appended after the parsed ports.
        /// </summary>
        private static List<NCUPortDescriptor> ParseSerialPortList(string sPortList, string sregex, bool bIsRanger2Mini)
        {
            List<NCUPortDescriptor> portList = new List<NCUPortDescriptor>();

            MatchCollection matches = Regex.Matches(sPortList, sregex);

            foreach (Match m in matches)
            {
                string sPort = (bIsRanger2Mini ? "ESH\\" : "NSH\\") +
                    m.Groups["Port"].Value;
                bool bAdd = true;
                for (int n = 0; n < portList.Count; n++)
                {
                    if (portList[n].Name.ToUpper() == sPort.ToUpper())
                    {
                        bAdd = false;
                    }
                }
                if (bAdd)
                {
                    // The data and control ports are converted to Int16, so port numbers above
                    // 32767 do not fit.
                    Int16 nDataPort = Convert.ToInt16(m.Groups["DataPort"].Value);
                    Int16 nControl = Convert.ToInt16(m.Groups["Control"].Value);
                    string sType = "Serial";
                    if ((m.Groups["Type"].Value.ToUpper() != sType.ToUpper()) &&
                        (m.Groups["Type"].Value.ToUpper() != "UTC") &&
                        (m.Groups["Type"].Value.ToUpper() != "SIMUTC"))
                    {
                        sType = m.Groups["Type"].Value;
                    }
                    string sUTCPosition = m.Groups["UTCPosition"].Value;
                    int nTriggerSlot = -1;
                    Int32.TryParse(m.Groups["TriggerSlot"].Value, out nTriggerSlot);
                    int nBaudRate = 9600;
                    Int32.TryParse(m.Groups["Baudrate"].Value, out nBaudRate);

                    NCUPortDescriptor newPort = new NCUPortDescriptor(sPort, nDataPort, nControl, sType, sUTCPosition, nTriggerSlot, nBaudRate);

                    portList.Add(newPort);
                }
            }
            if (bIsRanger2Mini)
            {
                portList.Add(new NCUPortDescriptor("ESH Trigger", 0, 0, "Trigger", "", 0, 9600));
            }
            return portList;
        }

        /// <summary>
        /// Trigger lines always get the "NSH\" prefix. Trigger, UTC and SIMUTC types become
        /// "Trigger". This pattern has no UTC-position, trigger-slot or baud groups, so those
        /// groups are read as empty strings.
        /// </summary>
        private static List<NCUPortDescriptor> ParseTriggerPortList(string sPortList, string sregex)
        {
            List<NCUPortDescriptor> portList = new List<NCUPortDescriptor>();

            MatchCollection matches = Regex.Matches(sPortList, sregex);

            foreach (Match m in matches)
            {
                string sPort = "NSH\\" + m.Groups["Port"].Value;
                bool bAdd = true;
                for (int n = 0; n < portList.Count; n++)
                {
                    if (portList[n].Name.ToUpper() == sPort.ToUpper())
                    {
                        bAdd = false;
                    }
                }
                if (bAdd)
                {
                    Int16 nDataPort = Convert.ToInt16(m.Groups["DataPort"].Value);
                    Int16 nControl = Convert.ToInt16(m.Groups["Control"].Value);
                    string sType = "Trigger";
                    if ((m.Groups["Type"].Value.ToUpper() != sType.ToUpper()) &&
                        (m.Groups["Type"].Value.ToUpper() != "UTC") &&
                        (m.Groups["Type"].Value.ToUpper() != "SIMUTC"))
                    {
                        sType = m.Groups["Type"].Value;
                    }
                    string sUTCPosition = m.Groups["UTCPosition"].Value;
                    int nTriggerSlot = -1;
                    Int32.TryParse(m.Groups["TriggerSlot"].Value, out nTriggerSlot);
                    int nBaudRate = 9600;
                    Int32.TryParse(m.Groups["Baudrate"].Value, out nBaudRate);

                    NCUPortDescriptor newPort = new NCUPortDescriptor(sPort, nDataPort, nControl, sType, sUTCPosition, nTriggerSlot, nBaudRate);

                    portList.Add(newPort);

                }
            }

            return portList;
        }

        /// <summary>
        /// Copies the names under the read lock, so callers can use the result without holding the
        /// lock.
        /// </summary>
        public List<string> GetAvailablePorts()
        {
            List<string> sPortlist = new List<string>();

            using (m_NCUPortListLock.EnterRead())
            {
                for (int n = 0; n < m_NCUPortList.Count; n++)
                {
                    sPortlist.Add(m_NCUPortList[n].Name);
                }
            }
            return sPortlist;
        }

        /// <summary>
        /// Filters by type without regard to case, so "serial" matches ports stored as "Serial".
        /// </summary>
        public List<string> GetAvailablePorts(string sPortType)
        {
            List<string> sPortlist = new List<string>();

            using (m_NCUPortListLock.EnterRead())
            {
                for (int n = 0; n < m_NCUPortList.Count; n++)
                {
                    if (m_NCUPortList[n].PortType.ToUpper() == sPortType.ToUpper())
                    {
                        sPortlist.Add(m_NCUPortList[n].Name);
                    }
                }
            }
            return sPortlist;
        }

        /// <summary>
        /// Matches names exactly, case included. Returns the shared descriptor object or null.
        /// </summary>
        public NCUPortDescriptor GetNCUPortDescriptor(string sPort)
        {
            NCUPortDescriptor npd = null;
            using (m_NCUPortListLock.EnterRead())
            {
                for (int n = 0; n < m_NCUPortList.Count; n++)
                {
                    if (sPort == m_NCUPortList[n].Name)
                    {
                        npd = m_NCUPortList[n];
                        break;
                    }
                }
            }
            return npd;
        }

        /// <summary>
        /// Builds a new NCUPort on each call, from the hub's current address and the named
        /// descriptor's ports, baud and type, with this hub as its controller. Returns null when
        /// the name is not in the copied list.
        /// </summary>
        public ICommunicationDevice GetPort(string sPort, ITimeProvider itp, bool bHighPriority = false)
        {
            ICommunicationDevice ncuPort = null;
            // Performing individual lookups each time against the port list slows lookups up a lot. Instead we make a local copy first, copying the data,
            // then releasing the lock immediately to make the system far more efficient
            List<NCUPortDescriptor> tempList = new List<NCUPortDescriptor>();
            // Copy data then release the lock ASAP
            using (m_NCUPortListLock.EnterRead())
            {
                tempList.AddRange(m_NCUPortList);
            }

            // Now use the temp list
            for (int n = 0; n < tempList.Count; n++)
            {
                if (sPort == tempList[n].Name)
                {
                    ncuPort = new NCUPort(m_IPAddress, tempList[n].DataPort, tempList[n].ControlPort, tempList[n].Name,
                        tempList[n].BaudRate, tempList[n].PortType, this, itp, bHighPriority, m_bIsRanger2MiniWithESH);
                    break;
                }
            }
            return ncuPort;
        }

        #endregion

        public override string ToString()
        {
            // Uses the cached address, which a "net" reply may have replaced.
            string sFriendlyName = String.Format("NSH {0}", m_IPAddress.ToString());

            return sFriendlyName;
        }

        public string Name { get { return m_Name; } }

        /// <summary>
        /// Fires a Name change only when the text differs.
        /// </summary>
        public void SetName(string name)
        {
            if (m_Name != name)
            {
                m_Name = name;
                m_NavControllerPropertyChangedDelegate.Fire(this, new NavControllerPropertyUpdateEventArgs(m_InstanceUID,
                    NavControllerPropertyField.Name));
            }
        }

        /// <summary>
        /// Returns false for text that is not a valid address, such as the "Unknown" default used
        /// by Update.
        /// </summary>
        private bool SetIPAddress(string sIPAddress)
        {
            bool bSuccess = false;
            IPAddress ipaddress = null;
            if (IPAddress.TryParse(sIPAddress, out ipaddress))
            {
                bSuccess = SetIPAddress(ipaddress);
            }
            return bSuccess;
        }

        /// <summary>
        /// Returns true, and fires an IP change, whenever the stored field is replaced.
        /// </summary>
        private bool SetIPAddress(IPAddress IPAddress)
        {
            bool bSuccess = false; //returns true if the IP address has changed.
            if (m_IPAddress != IPAddress)
            {
                bSuccess = true;
                m_IPAddress = IPAddress;
                m_NavControllerPropertyChangedDelegate.Fire(this, new NavControllerPropertyUpdateEventArgs(m_InstanceUID,
                    NavControllerPropertyField.IP));
            }
            return bSuccess;
        }

        #region Configuration Item Management

        /// <summary>
        /// Writes the UID, then an "HSHPorts" child holding each port descriptor under the read
        /// lock, then attributes. The address and mask go through their getters, so None is saved
        /// as an empty string.
        /// </summary>
        public bool Save(XmlDocument doc, XmlElement e)
        {
            BaseUID.SaveUIDToXML(ref doc, ref e, "UID", m_InstanceUID);

            // Create a createchild element to contain the NCU ports and add to the parent element
            XmlElement portListItem = doc.CreateElement("HSHPorts");
            e.AppendChild(portListItem);

            using (m_NCUPortListLock.EnterRead())
            {
                for (int n = 0; n < m_NCUPortList.Count; n++)
                {
                    m_NCUPortList[n].Save(doc, portListItem);
                }
            }
            XMLHelper.SaveAttribute(ref doc, ref e, "ConfigDataItem", ConfigDataItem);
            XMLHelper.SaveAttribute(ref doc, ref e, "Name", m_Name);
            XMLHelper.SaveAttribute(ref doc, ref e, "FirmwareVersion", m_NCUfirmware);
            XMLHelper.SaveAttribute(ref doc, ref e, "FPGAU2Version", m_FPGAU2firmware);
            XMLHelper.SaveAttribute(ref doc, ref e, "FPGAU3Version", m_FPGAU3firmware);
            XMLHelper.SaveAttribute(ref doc, ref e, "FPGAU26Version", m_FPGAU26firmware);
            XMLHelper.SaveAttribute(ref doc, ref e, "FPGAU63Version", m_FPGAU63firmware);
            XMLHelper.SaveAttribute(ref doc, ref e, "MgmtPort", m_ManagementPort);
            XMLHelper.SaveAttribute(ref doc, ref e, "IPAddress", GetIPAddress());
            XMLHelper.SaveAttribute(ref doc, ref e, "NetMask", GetNetMask());
            XMLHelper.SaveAttribute(ref doc, ref e, "UTCStringPort", m_sUTCStringPort);
            XMLHelper.SaveAttribute(ref doc, ref e, "TriggerPort", m_sTriggerPort);

            return true;
        }

        // Construct the NSH based upon the XML configuration element
        public bool Load(XmlElement e)
        {
            // Loads in this order: the UID, time-originator registration, the ports (appended to
            // the current list), then attributes. A missing MgmtPort loads as -1, and Connect()
            // then refuses to open a link. The method returns true whatever was found.
            bool bSuccess = false;
            XmlElement UIDelement = e.GetElementsByTagName("UID")[0] as XmlElement;
            if (UIDelement != null)
            {
                m_InstanceUID = BaseUID.GenerateUIDFromXML(UIDelement) as NavControllerDeviceUID;
            }

            if (HasOwnInstrumentTime && (m_InstanceUID != null))
            {
                m_TimeProvider.RegisterTimeOriginator(m_InstanceUID.Value, RequestTimeOffsetDelegate);
            }

            using (m_NCUPortListLock.EnterWrite())
            {
                XmlElement portListItem = e.GetElementsByTagName("HSHPorts")[0] as XmlElement;
                if (portListItem != null)
                {
                    foreach (XmlElement portElement in portListItem.ChildNodes)
                    {
                        m_NCUPortList.Add(new NCUPortDescriptor(portElement));
                    }
                }
            }

            m_bConfigDataItem = XMLHelper.LoadAttribute(e, "ConfigDataItem", false);
            m_Name = XMLHelper.LoadAttribute(e, "Name", "Unknown");
            m_NCUfirmware = XMLHelper.LoadAttribute(e, "FirmwareVersion", "Unknown");

            string sOldNetMask = XMLHelper.LoadAttribute(e, "NetMask", "Unknown");
            IPAddress.TryParse(sOldNetMask, out m_NetMaskIPAddress);

            m_ManagementPort = XMLHelper.LoadAttribute(e, "MgmtPort", -1);
            string sIPAddress = XMLHelper.LoadAttribute(e, "IPAddress", "Unknown");
            // We may not want to load the IP so that we can support a device being moved. We will need some sort of function ie the approach that
            // the service should take when communicating with a NCU where it;s serial number does not match.

            // For instance, this could indicate that the NCU has been moved, in which case the publisher may wish to give the user the option to connect 
            // to the new NCU on the existing IP, or attempt to connect to an existing known NCU on the updated IP
            IPAddress loadedIPAddress;
            if (IPAddress.TryParse(sIPAddress, out loadedIPAddress))
            {
                m_IPAddress = loadedIPAddress;
            }
            // TryParse leaves loadedIPAddress null on failure, so a missing or "Unknown" address
            // skips the connect and keeps the previous target.
            if ((loadedIPAddress != null) && (m_ManagementPort != -1))
            {
                Connect(m_IPAddress, m_ManagementPort);
            }

            bSuccess = true;
            return bSuccess;
        }

        /// <summary>
        /// Applies a new name and address. It reconnects only when the address field was replaced
        /// and a management port is known.
        /// </summary>
        public bool Update(XmlElement e)
        {
            string sName = XMLHelper.LoadAttribute(e, "Name", "Unknown");
            SetName(sName);

            string sIPAddress = XMLHelper.LoadAttribute(e, "IPAddress", "Unknown");
            if (SetIPAddress(sIPAddress) && m_ManagementPort != -1)
            {
                Connect(m_IPAddress, m_ManagementPort);
            }
            return true;
        }

        // Returns true if item forms part of backed up user configuration data
        public bool ConfigDataItem { get { return m_bConfigDataItem; } set { m_bConfigDataItem = value; } }
        #endregion

        public NavControllerDeviceUID UID
        {
            get { return m_InstanceUID; }
            set { m_InstanceUID = value; }
        }

        #region Event/Alarm Handling
        /// <summary>
        /// Publishes under the shared lock, with the hub name as the only parameter.
        /// </summary>
        internal void PublishAlarm(DeviceAlarms eAlarmUID, DeviceAlarmState eState)
        {
            using (m_DeviceAlarmDelegateLock.EnterWrite())
            {
                if (m_DeviceAlarmDelegate != null)
                {
                    List<string> sParamList = new List<string>();
                    sParamList.Add(Name);
                    m_DeviceAlarmDelegate.Fire(this, new DeviceAlarmEventArgs(m_InstanceUID, eAlarmUID, eState, sParamList));
                }
            }
        }

        /// <summary>
        /// The name is inserted at the front of the caller's own list, so that list is changed. A
        /// null list is replaced by a new one.
        /// </summary>
        internal void PublishEvent(DeviceEvents eventID, List<string> paramslist)
        {
            using (m_DeviceAlarmDelegateLock.EnterWrite())
            {
                if (m_DeviceEventDelegate != null)
                {
                    string sName = Name;
                    //the NSH was the only device running amok issuing event notifications with empty lists...
                    if (paramslist == null)
                        paramslist = new List<string>();
                    paramslist.Insert(0, sName);
                    m_DeviceEventDelegate.Fire(this, new DeviceEventEventArgs(m_InstanceUID, eventID, paramslist));
                }
            }
        }

        internal void PublishEvent(DeviceEvents eventID)
        {
            using (m_DeviceAlarmDelegateLock.EnterWrite())
            {
                if (m_DeviceEventDelegate != null)
                {
                    string sName = Name;
                    List<string> sParamList = new List<string>();
                    //the NSH was the only device running amok issuing event notifications with empty lists...
                    sParamList.Insert(0, sName);
                    m_DeviceEventDelegate.Fire(this, new DeviceEventEventArgs(m_InstanceUID, eventID, sParamList));
                }
            }
        }

        /// <summary>
        /// Adds the name, then an empty string for a raised event or " (Resolved)" for a cleared
        /// one, as the second parameter.
        /// </summary>
        internal void PublishEvent(DeviceEvents eventID, bool bRaised)
        {
            using (m_DeviceAlarmDelegateLock.EnterWrite())
            {
                if (m_DeviceEventDelegate != null)
                {
                    string sName = Name;
                    List<string> sParamList = new List<string>();
                    //the NSH was the only device running amok issuing event notifications with empty lists...
                    sParamList.Insert(0, sName);
                    if (bRaised)
                    {
                        sParamList.Add("");
                    }
                    else
                    {
                        sParamList.Add(" (Resolved)");
                    }
                    m_DeviceEventDelegate.Fire(this, new DeviceEventEventArgs(m_InstanceUID, eventID, sParamList));
                }
            }
        }
        #endregion

        #region INavigationController Members

        //Allows us to fire an event when a new interface has been opened on the NCU - we need this becasue we do not 
        //know at the time of calling the Connect method whether or not the NCU supports conecting for instrument time via a 
        //HyperACP interface, in which case HSHManager will need to open one explicitly. 
        public bool SubscribeTo_NavControllerConnected(BaseSuperDelegate handler, Int64 nMaxNotifyRateMs)
        {
            bool bStatus = false;

            // Always reports success; the delegate is created at field initialisation.
            m_NavControllerConnectedEvent.SubscribeTo(handler, nMaxNotifyRateMs);
            bStatus = true;

            return bStatus;
        }

        public void UnSubscribeTo_NavControllerConnected(BaseSuperDelegate handler)
        {
            if (m_NavControllerConnectedEvent != null)
            {
                m_NavControllerConnectedEvent.UnSubscribeTo(handler);
            }
        }

        public bool SubscribeTo_CommunicationState(BaseSuperDelegate handler, Int64 nMaxNotifyRateMs)
        {
            bool bStatus = false;

            if (m_NavControllerStateChanged != null)
            {
                m_NavControllerStateChanged.SubscribeTo(handler, nMaxNotifyRateMs);
                bStatus = true;
            }
            return bStatus;
        }


        public void UnSubscribeTo_CommunicationState(BaseSuperDelegate handler)
        {
            if (m_NavControllerStateChanged != null)
            {
                m_NavControllerStateChanged.UnSubscribeTo(handler);
            }
        }


        public bool SubscribeTo_NavControllerPropertyChanged(BaseSuperDelegate handler, Int64 nMaxNotifyRateMs)
        {
            bool bStatus = false;

            if (m_NavControllerPropertyChangedDelegate != null)
            {
                m_NavControllerPropertyChangedDelegate.SubscribeTo(handler, nMaxNotifyRateMs);
                bStatus = true;
            }
            return bStatus;
        }


        public void UnSubscribeTo_NavControllerPropertyChanged(BaseSuperDelegate handler)
        {
            if (m_NavControllerPropertyChangedDelegate != null)
            {
                m_NavControllerPropertyChangedDelegate.UnSubscribeTo(handler);
            }
        }


        public bool SubscribeTo_DeviceAlarms(BaseSuperDelegate handler, Int64 nMaxNotifyRate)
        {
            bool bStatus = false;

            if (m_DeviceAlarmDelegate != null)
            {
                m_DeviceAlarmDelegate.SubscribeTo(handler, nMaxNotifyRate);
                bStatus = true;
            }
            return bStatus;
        }

        public void UnSubscribeTo_DeviceAlarms(BaseSuperDelegate handler)
        {
            if (m_DeviceAlarmDelegate != null)
            {
                // Clears the connection alarm while the departing handler is still subscribed, so
                // it receives the clear.
                PublishAlarm(DeviceAlarms.ConnectionToNCUFailed, DeviceAlarmState.Clear);
                m_DeviceAlarmDelegate.UnSubscribeTo(handler);
            }
        }


        public bool SubscribeTo_DeviceEvents(BaseSuperDelegate handler, Int64 nMaxNotifyRate)
        {
            bool bStatus = false;

            if (m_DeviceEventDelegate != null)
            {
                m_DeviceEventDelegate.SubscribeTo(handler, nMaxNotifyRate);
                bStatus = true;
            }
            return bStatus;
        }

        public void UnSubscribeTo_DeviceEvents(BaseSuperDelegate handler)
        {
            if (m_DeviceEventDelegate != null)
            {
                m_DeviceEventDelegate.UnSubscribeTo(handler);
            }
        }

        #endregion

        /// <summary>
        /// Tick count of the Unix epoch. Adding it to PSONTMS seconds gives CommonTime ticks on the
        /// .NET calendar.
        /// </summary>
        private long m_PTPTimeZero = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).Ticks;
        /// <summary>
        /// Once-a-second timer for FPGA progress, started on "CRC Checking" and stopped on
        /// completion or after 180 ticks.
        /// </summary>
        private NonReEntrantTimer m_FPGAUpdateTimer = new NonReEntrantTimer();
        /// <summary>
        /// Ticks counted since the FPGA update entered the CRC phase; set to 5 when that phase
        /// begins.
        /// </summary>
        private int m_nFPGATimerTicksElapsed;
        /// <summary>
        /// Matches "$PSONTMS," with signed decimal instrument and UTC times, a numeric time source
        /// and a V or A flag, ignoring case. It is static and compiled, so all hubs share one
        /// instance.
        /// </summary>
        private static Regex m_PSONTMSRegEx = new Regex(@"\$PSONTMS,(?<NSHTime>[-+]?[0-9]*\.?[0-9]+),(?<UTCTime>[-+]?[0-9]*\.?[0-9]+),(?<TimeSource>\d*),(?<Validity>[VA])",
                RegexOptions.Singleline | RegexOptions.Multiline
  | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase);

        /// <summary>
        /// Matches text such as "sync offset is -20ms", capturing the signed millisecond count as
        /// Offset.
        /// </summary>
        private static Regex m_SyncOffsetRegEx = new Regex(@"(sync\soffset\sis\s)(?<Offset>(-?\d*))ms",
        RegexOptions.Singleline | RegexOptions.Multiline
  | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace | RegexOptions.IgnoreCase);


        private bool m_bRequiresPermanentPower = false;
    }
}
