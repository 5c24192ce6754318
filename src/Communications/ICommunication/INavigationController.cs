using System;
using System.Net;
using System.Xml;
using Ixmebex.UID;
using Ixmebex.Helpers;
using Ixmebex.Generic.DataTypes.Primitives;

namespace Ixmebex.Communication
{
    /// <summary>
    /// Bit flags over controller properties. Combine members with | and test them with &amp;. Bits
    /// 0x80 through 0x400 belong to no member.
    /// </summary>
    [Flags]
    public enum NavControllerPropertyField : uint
    {
        /// <summary>
        /// No field selected. Under [Flags], HasFlag(None) is true for every value, so test for
        /// None by equality instead.
        /// </summary>
        None = 0x00000000,
        Name = 0x00000001,
        Date = 0x00000002,
        Time = 0x00000004,
        IP = 0x00000008,
        MgmtPort = 0x00000010,
        NetMask = 0x00000020,
        Firmware = 0x00000040,
        /// <summary>
        /// Unused7 and Unused8 are still counted in All, so All sets both of these bits.
        /// </summary>
        Unused7  = 0x00000800,
        Unused8  = 0x00001000,
        /// <summary>
        /// The eight bits 0x2000 through 0x100000 are the power and sensor readings, and the
        /// PSUStatus mask below groups them.
        /// </summary>
        FortyEightVolts  = 0x00002000,
        TwentyFourVolts  = 0x00004000,
        FiveVolts   = 0x00008000,
        ThreeVoltsThree   = 0x00010000,
        Temperature   = 0x00020000,
        Tcvr3    = 0x00040000,
        Tcvr4    = 0x00080000,
        Tcvr5    = 0x00100000,
        /// <summary>
        /// SyncOffset sits just above the PSU range and is left out of the PSUStatus mask.
        /// </summary>
        SyncOffset = 0x00200000,
        /// <summary>
        /// All is every named bit: 0x7F (Name to Firmware) + 0x1800 (Unused7, Unused8) + 0x3FE000
        /// (FortyEightVolts to SyncOffset) = 0x3FF87F. A new member must be added here as well.
        /// </summary>
        All     = 0x003FF87F,
        /// <summary>
        /// This is the mask of FortyEightVolts through Tcvr5: 0x2000 + 0x4000 + ... + 0x100000 =
        /// 0x1FE000. So (value &amp; PSUStatus) != 0 means at least one PSU reading is flagged. It
        /// shares its name with the PSUStatus enum, so outside this type write
        /// NavControllerPropertyField.PSUStatus to get the mask.
        /// </summary>
        PSUStatus = 0x001FE000,
    }

    /// <summary>
    /// State returned by the Get...PSUStatus methods of INavigationController. Failed is 0, so
    /// default(PSUStatus) and any unset field read as Failed, not Unknown.
    /// </summary>
    public enum PSUStatus
    {
        /// <summary>
        /// Negative, so it lies outside the range 0 to 4 used by the other members.
        /// </summary>
        Unknown = -1,
        Failed = 0,
        Ok = 1,
        Off = 2,
        FortyEightVolts = 3,
        TwentyFourVolts = 4
    };

    /// <summary>
    /// Explicit, non-contiguous codes. Casting any other integer gives an unnamed value rather than
    /// an exception.
    /// </summary>
    public enum INSDeviceAlarms
    {
        //78  INSPosition1DRMS100m 2512 ... NPI fault
        INSPosition1DRMS100M = 2512,
        //96  IMUNonOperational 2514 ... IMU fault
        IMUNonOperational = 2514,
        //104 INSHorizPos1DRMS 2518 ... NPI (IO)
        INSHorizPos1DRMS = 2518,
        //105 INSHeadingUnreasonable 2519 ... NPI (IO)
        INSHeadingUnreasonable = 2519,
        //106 INSAttitudeUnreasonable 2520 ... NPI (IO)
        INSAttitudeUnreasonable = 2520,
        //107 INSGyroBiasError 2521  ... IMU
        INSGyroBiasError = 2521,
        //108 INSAccelBiasError 2522 ... IMU
        INSAccelBiasError = 2522,
        //109 INSTcvr1PowerNotOK 2523 - Tcvr fault
        INSTcvr1PowerNotOK = 2523,
        //110 INSTcvr1PowerTripped 2524 - Tcvr fault
        INSTcvr1PowerTripped = 2524,
        //111 INSTcvr2PowerNotOK 2525 - Tcvr fault
        INSTcvr2PowerNotOK = 2525,
        //112 INSTcvr2PowerTripped 2526 - Tcvr fault
        INSTcvr2PowerTripped = 2526,
        //150 INSZeroMeanDepthTooLarge 2566 - IMU (RT Longterm depth)
        INSZeroMeanDepthTooLarge = 2566,
    };
	
	/// <summary>
	/// Interface for controlling a navigation controller device
	/// </summary>
	public interface INavigationController : ICommunicationsController, ITimeSync
	{
        #region "Properties"

        /// <summary>
        /// UID for this Navigation Controller
        /// </summary>
        NavControllerDeviceUID UID { get; }

        /// <summary>
        /// User configurable name for this navigation controller
        /// </summary>
        string Name { get; }

        #endregion

        #region "Methods"

        /// <summary>
        /// Set the user configurable name for this navigation controller
        /// </summary>
        /// <param name="name">The name to set</param>
        void SetName(string name);

        /// <summary>
        /// Delete this navigation controller from the database
        /// </summary>
        void Delete();

        /// <summary>
        /// Get the IP address of this ncu device
        /// </summary>
        /// <returns></returns>
        string GetIPAddress();

        /// <summary>
        /// Get the management port of this ncu device
        /// </summary>
        /// <returns></returns>
        int GetMgmtPort();

        /// <summary>
        /// Get the netmask of this ncu
        /// </summary>
        /// <returns></returns>
        string GetNetMask();

        /// <summary>
        /// Get the firmware version that is currently loaded into this ncu
        /// </summary>
        /// <returns></returns>
        string GetFirmware();

        /// <summary>
        /// Get the FPGA versions that are currently loaded into this ncu
        /// </summary>
        /// <returns></returns>
        string[] GetFPGAVersions();

        /// <summary>
        /// Get the device time for this navigation controller
        /// </summary>
        /// <returns></returns>
        DateTime GetTime();

        /// <summary>
        /// Get the device date for this navigation controller
        /// </summary>
        /// <returns></returns>
        DateTime GetDate();

        /// <summary>
        /// Get the device date and time for this navigation controller
        /// </summary>
        /// <returns></returns>
        DateTime GetDateTime();

        /// <summary>
        /// Get the 48V PSU status for this navigation controller
        /// </summary>
        /// <returns></returns>
        PSUStatus Get48VoltsPSUStatus();

        /// <summary>
        /// Get the 24V PSU status for this navigation controller
        /// </summary>
        /// <returns></returns>
        PSUStatus Get24VoltsPSUStatus();

        /// <summary>
        /// Get the 5V PSU status for this navigation controller
        /// </summary>
        /// <returns></returns>
        PSUStatus Get5VoltsPSUStatus();

        /// <summary>
        /// Get the 3.3V PSU status for this navigation controller
        /// </summary>
        /// <returns></returns>
        PSUStatus Get3v3VoltsPSUStatus();

        /// <summary>
        /// Get the PSU status for the temp sensor for this navigation controller
        /// </summary>
        /// <returns></returns>
        PSUStatus GetTempPSUStatus();

        /// <summary>
        /// Get the PSU status for the tranceiver 3 for this navigation controller
        /// </summary>
        /// <returns></returns>
        PSUStatus GetTcvr3PSUStatus();

        /// <summary>
        /// Get the PSU status for the tranceiver 4 for this navigation controller
        /// </summary>
        /// <returns></returns>
        PSUStatus GetTcvr4PSUStatus();

        /// <summary>
        /// Get the PSU status of the tranceiver 5 for this navigation controller
        /// </summary>
        /// <returns></returns>
        PSUStatus GetTcvr5PSUStatus();

        /// <summary>
        /// Get the voltage for tranceiver 3 for this navigation controller
        /// </summary>
        /// <returns></returns>
        double GetTcvr3Voltage();

        /// <summary>
        /// Get the current for tranceiver 3 for this navigation controller
        /// </summary>
        /// <returns></returns>
        double GetTcvr3Current();

        /// <summary>
        /// Get the voltage for tranceiver 4 for this navigation controller
        /// </summary>
        /// <returns></returns>
        double GetTcvr4Voltage();

        /// <summary>
        /// Get the current for tranceiver 4 for this navigation controller
        /// </summary>
        /// <returns></returns>
        double GetTcvr4Current();

        /// <summary>
        /// Get the voltage for tranceiver 5 for this navigation controller
        /// </summary>
        /// <returns></returns>
        double GetTcvr5Voltage();

        /// <summary>
        /// Get the current for tranceiver 5 for this navigation controller
        /// </summary>
        /// <returns></returns>
        double GetTcvr5Current();

        /// <summary>
        /// Get the number of currently active connections for this navigation controller
        /// </summary>
        /// <returns></returns>
        int GetActiveConnections();

        /// <summary>
        /// Upload new firmware to this navigation controller
        /// </summary>
        /// <param name="firmware">The new firmware as a byte array</param>
        /// <param name="checksum">The checksum for the firmware</param>
        /// <param name="PacketSentEvent">The event handler for the firmware upload progress</param>
        /// <returns></returns>
        bool UpdateFirmware(Byte[] firmware, UInt16 checksum, EventHandler<XModemStatusEventArgs> PacketSentEvent);

        /// <summary>
        /// upload new FPGA code to this navigation controller
        /// </summary>
        /// <param name="firmware">The FPGA code as a byte array</param>
        /// <param name="checksum">The checksum for the FPGA code</param>
        /// <param name="PacketSentEvent">The event handler for the firmware upload progress</param>
        /// <param name="sDeviceName">The diplay name for the device help by this navigation controller that is currently being updated</param>
        /// <returns></returns>
        bool UpdateFPGA(Byte[] firmware, UInt16 checksum, EventHandler<FPGAUpdateStatusEventArgs> PacketSentEvent, string sDeviceName);

        /// <summary>
        /// Set the ip address and port to connect to for this navigation controller
        /// </summary>
        /// <param name="sIPAddress">The new ip address as a string</param>
        /// <param name="nPort">The new port</param>
        /// <returns></returns>
        bool SetIPAddressAndPort(string sIPAddress, Int32 nPort);

        /// <summary>
        /// Set the netmask for this navigation controller
        /// </summary>
        /// <param name="sNetMask">The new netmask as a string</param>
        /// <returns></returns>
        bool SetNetMask(string sNetMask);

        /// <summary>
        /// Set the time for this navigation controller
        /// </summary>
        /// <param name="sTime">The new time as a string</param>
        /// <returns></returns>
        bool SetTime(string sTime);

        /// <summary>
        /// Set the date and time for this navigation controller
        /// </summary>
        /// <param name="dt">The new date and time</param>
        /// <returns></returns>
        bool SetDateTime(CommonTime dt);

        /// <summary>
        /// Syncronise the navigation controller time and date to the current system value
        /// </summary>
        /// <returns></returns>
        bool SyncDateTime();

        /// <summary>
        /// Request the network settings from this navigation controller
        /// </summary>
        /// <returns></returns>
        bool RequestNetworkSettings();

        /// <summary>
        /// Request the time from this navigation controller
        /// </summary>
        /// <returns></returns>
        bool RequestTime();

        /// <summary>
        /// Request the date from this navigation controller
        /// </summary>
        /// <returns></returns>
        bool RequestDate();

        /// <summary>
        /// Request the version information from this navigation controller
        /// </summary>
        /// <returns></returns>
        bool RequestVersionInfo();

        /// <summary>
        /// Request the port list form this navigation controller
        /// </summary>
        /// <returns></returns>
        bool RequestPortList();

        /// <summary>
        /// Request the PSU status for this navigation controller
        /// </summary>
        /// <returns></returns>
        bool RequestPSUStatus();

        /// <summary>
        /// Request the FPGA information from this navigation controller
        /// </summary>
        /// <returns></returns>
        bool RequestFPGAInfo();

        /// <summary>
        /// Request the connection status
        /// </summary>
        /// <returns></returns>
        bool RequestConnectionsStatus();

        /// <summary>
        /// Request a rebot from this navigation controller
        /// </summary>
        /// <returns></returns>
        bool RequestReBoot();

        /// <summary>
        /// Get the current status for this navigation controller
        /// </summary>
        /// <returns></returns>
        ControllerStatus.State GetStatus();

        #endregion

        #region Events

        /// <summary>
        /// Subscribe to changes in the status of the communication state
        /// </summary>
        /// <param name="handler">The delegate that will be called when the communications state changes</param>
        /// <param name="nMaxTimeout">The maximum amount of time in milliseconds that will pass before a notification is made</param>
        /// <returns></returns>
        bool SubscribeTo_CommunicationState(BaseSuperDelegate handler, Int64 nMaxTimeout);

        /// <summary>
        /// UnSubscribe from changes in the status of the communcation status
        /// </summary>
        /// <param name="handler">The delegate that was passed to SubscribeTo_CommunicationState</param>
        void UnSubscribeTo_CommunicationState(BaseSuperDelegate handler);

        /// <summary>
        /// Subscribe to changes in a property
        /// </summary>
        /// <param name="handler">The delegate that will be called when the specified property changes value</param>
        /// <param name="nMaxNotifyRateMs">The minimum amount of time in mili seconds between notifications</param>
        /// <returns></returns>
        bool SubscribeTo_NavControllerPropertyChanged(BaseSuperDelegate handler, Int64 nMaxNotifyRateMs = 0);

        /// <summary>
        /// Un Subscribe from changes in the specifed property
        /// </summary>
        /// <param name="handler">The delegate that was passed to SubscribeTo_NavControllerPropertyChanged</param>
        void UnSubscribeTo_NavControllerPropertyChanged(BaseSuperDelegate handler);

        /// <summary>
        /// Subscribe to INS device alarms
        /// </summary>
        /// <param name="handler">The delegaet that will be called when an INS device alarm is recived</param>
        /// <param name="nMaxNotifyRate">The minimum time in milliseconds between notifications</param>
        /// <returns></returns>
        bool SubscribeTo_DeviceAlarms(BaseSuperDelegate handler, Int64 nMaxNotifyRate = 0);

        /// <summary>
        /// Un Subscribe from INS device alrms
        /// </summary>
        /// <param name="handler">The delegate that was passed to SubscribeTo_DeviceAlarms</param>
        void UnSubscribeTo_DeviceAlarms(BaseSuperDelegate handler);

        /// <summary>
        /// subscribe to INS device events
        /// </summary>
        /// <param name="handler">The delegate that will be called when a INS event is recived</param>
        /// <param name="nMaxNotifyRate">The minimum time in milliseconds between notifications</param>
        /// <returns></returns>
        bool SubscribeTo_DeviceEvents(BaseSuperDelegate handler, Int64 nMaxNotifyRate = 0);

        /// <summary>
        /// Un Subscribe from INS device events
        /// </summary>
        /// <param name="handler">The delegate that was passed to SubscribeTo_DeviceEvents</param>
        void UnSubscribeTo_DeviceEvents(BaseSuperDelegate handler);

        /// <summary>
        /// Subscribe to device connceted events
        /// </summary>
        /// <param name="handler">The delegate that will be called when a device connection event is recived</param>
        /// <param name="nMaxNotifyRate">The minimum time in milliseconds between notifications</param>
        /// <returns></returns>
        bool SubscribeTo_NavControllerConnected(BaseSuperDelegate handler, Int64 nMaxNotifyRate = 0);

        /// <summary>
        /// Un Subscribe from device connection events
        /// </summary>
        /// <param name="handler">The delegate that was passed to SubscribeTo_NavControllerConnected</param>
        void UnSubscribeTo_NavControllerConnected(BaseSuperDelegate handler);
        #endregion

        #region "Persistence and connection"

        /// <summary>
        /// Load the settings for this navigation controller from an xml element
        /// </summary>
        /// <param name="e">The element holding the settings</param>
        /// <returns></returns>
        bool Load(XmlElement e);

        /// <summary>
        /// Save the settings for this navigation controller to an xml element
        /// </summary>
        /// <param name="doc">The document that owns the element</param>
        /// <param name="e">The element to save the settings to</param>
        /// <returns></returns>
        bool Save(XmlDocument doc, XmlElement e);

        /// <summary>
        /// Update the settings for this navigation controller from an xml element
        /// </summary>
        /// <param name="e">The element holding the settings</param>
        /// <returns></returns>
        bool Update(XmlElement e);

        /// <summary>
        /// Get or set whether this navigation controller is a configuration data item
        /// </summary>
        bool ConfigDataItem { get; set; }

        /// <summary>
        /// Get or set whether this navigation controller requires permanent power
        /// </summary>
        bool RequiresPermanentPower { get; set; }

        /// <summary>
        /// Get whether this navigation controller is connected
        /// </summary>
        /// <returns></returns>
        bool IsConnected();

        /// <summary>
        /// Connect to this navigation controller using the given address and port
        /// </summary>
        /// <param name="Address">The ip address to connect to</param>
        /// <param name="nPort">The port to connect to</param>
        /// <returns></returns>
        bool Connect(IPAddress Address, Int32 nPort);

        /// <summary>
        /// Connect to this navigation controller
        /// </summary>
        /// <returns></returns>
        bool Connect();

        /// <summary>
        /// Disconnect from this navigation controller
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Uninitialise this navigation controller
        /// </summary>
        void UnInitialise();

        /// <summary>
        /// Get or set whether this navigation controller can provide PTP time
        /// </summary>
        bool CanProvidePTPTime { get; set; }

        #endregion
    };
}
