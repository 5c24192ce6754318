/*
 * Declares the contract every communication port exposes: connection status and a reference count,
 * Transmit overloads that can carry a transmit time, message ID and validity time, subscriptions
 * for received data and connection changes, serial line settings, network addresses, scheduling
 * and trigger controls, port voltage and time synchronisation. An implementation that lacks a
 * feature still has to supply the member. UDPPort, for example, returns fixed values or does
 * nothing for the serial, trigger and time members.
 */
using System.IO.Ports;
using System.Net;
using Ixmebex.Helpers;
using Ixmebex.Time;
namespace Ixmebex.Communication
{
    /// <summary>
    /// Uses the standard sender and EventArgs handler shape; handlers of this type are passed to
    /// SubscribeForIsConnected.
    /// </summary>
    public delegate void Connected(object sender, System.EventArgs e);

    /// <summary>
    /// UDPPort moves NotConnected to Connecting while opening, then to Connected, or back to
    /// NotConnected if opening throws; it never reports Failed.
    /// </summary>
    public enum ConnectionStatus
    {
        NotConnected,
        Connecting,
        Connected,
        Failed
    }

    public interface ICommunicationDevice
    {

        #region BasicInformation
        /// <summary>
        /// Settable by callers; UDPPort stores the value without acting on it.
        /// </summary>
        int ReferenceCount { get; set; }
        ConnectionStatus Connected { get; }
        #endregion

        #region TransmitData

        /// <summary>
        /// Each overload returns whether the data was accepted for sending; UDPPort forwards all
        /// four to the plain byte overload and returns false for null or empty data.
        /// </summary>
        bool Transmit(byte[] bData, InstrumentTime TransmitTime, int nMessageID, InstrumentTime ValidityTime);
        bool Transmit(byte[] bData, InstrumentTime TransmitTime);
        bool Transmit(byte[] bData, int nTimeoutms);
        bool Close();

        bool Transmit(byte[] bData);
        void Flush();
        void SubscribeForIsConnected(Connected ConnectedHandler);
        void UnSubscribeForIsConnected(Connected ConnectedHandler);
        string GetName();
        #endregion

        #region Receive
        /// <summary>
        /// The bool reports whether the handler was registered; UDPPort returns false when it has
        /// no receive socket, that is when its receive port is 0.
        /// </summary>
        bool SubscribeForReception(ReceiveData RXDataHandler);
        bool UnSubscribeForReception(ReceiveData RXDataHandler);
        #endregion


        /// <summary>
        /// Assert the serial breaker to all currently connected transceivers
        /// </summary>
        /// <param name="nBreakLengthMs">Length of break in milliseconds</param>
        /// <returns>False when stopbits can not be changed, true otherwise</returns>
        bool SendBreak(int nBreakLengthMs);

        /// <summary>
        /// Handle a Major version 1 break (HSat Protocol)
        /// </summary>
        /// <param name="bOn"></param>
        void SetBreakState(bool bOn);
        string GetPortType();


        #region BasicSettings
        void Reconnect();
        /// <summary>
        /// These serial settings have no meaning for network ports; UDPPort's getters return
        /// neutral constants and its setters discard the value.
        /// </summary>
        int BaudRate { get; set; }
        int Databits { get; set; }

        Parity Parity { get; set; }
        StopBits Stopbits { get; set; }
        Handshake FlowControl { get; set; }
        void RtsEnable(bool bOn);
        DataParityStop DataParityStop { get; set; }

        #endregion

        #region TCPIP
        /// <summary>
        /// UDPPort sets IpAddress to the parsed destination address in its constructor; the MAC
        /// address is used there to build a wake-on-LAN packet in SendBreak.
        /// </summary>
        IPAddress IpAddress { get; set; }
        long MacAddress { get; set; }
        #endregion

        #region Scheduling /independent datalink
        /// <summary>
        /// Reports whether timed transmission and triggers are available; UDPPort returns false,
        /// and its trigger setters also return false.
        /// </summary>
        bool CanSchedule();
        void SetPortFunction(PortFunction ePortFunction);
        void SetHandshaking(Handshake eHandShake);
        bool SetTriggerType(bool bPositive);//->LPI Scheduler needs this.
        bool SetTriggerLength(int nLengthMicroseconds);

        /// <summary>
        /// bOverridePermanentPower defaults to false, so callers can pass only the voltage.
        /// </summary>
        bool SetPortVoltage(Voltages eVoltage, bool bOverridePermanentPower = false);
        bool SetTriggerPortAssociation(string sName);
        #endregion

        #region Time Management

        /// <summary>
        /// UDPPort returns a constant originator ID of 1 and a null TimeSync, so a caller using
        /// TimeSync must handle null.
        /// </summary>
        long TimestampOriginatorUID { get; }
        ITimeSync TimeSync { get; }
        void SyncToTimeMessageNow();

        #endregion Time Management
    }
}
