/*
 * Wraps a named serial port as a communication device. It opens the port in the constructor,
 * passes received bytes to subscribers as timestamped DataPacket events, and writes outgoing bytes
 * either at once or at a scheduled time. Each received chunk is back-dated using the frame length
 * worked out from the current data bits, parity, stop bits and baud rate, and
 * m_MinimumTimeForNextByte carries over between chunks so a new chunk never starts before the
 * previous one ended. Scheduled writes are queued in m_SheduledData under m_Lock and drained by a
 * periodic timer, whose ticks signal m_ScheduledCommsEvent for writers waiting on pending
 * scheduled data.
 */
namespace Ixmebex.Communication
{
    using System;
    using System.IO.Ports;
    using System.Runtime.InteropServices;
    using System.Threading;

    using Ixmebex.Helpers;
    using Ixmebex.Time;
    using System.Collections.Generic;
    using Multimedia;
    using System.Net.Sockets;
    using System.Net;
    using ns;

    [Serializable()]
    public class StandardSerial : MarshalByRefObject, ICommunicationDevice, IStandardSerial
    {
        #region Private Data
        /// <summary>
        /// Set by Transmit when the write throws; its finally block reads it to decide whether to
        /// close and reopen the port.
        /// </summary>
        private bool m_bExceptionThrown;
        /// <summary>
        /// Makes EnableTriggerPortEvents attach the PinChanged handler at most once, however often
        /// it is called.
        /// </summary>
        private bool m_bSubscribedAlready;
        /// <summary>
        /// Only stored and returned through ReferenceCount; nothing in this class changes it.
        /// </summary>
        private int m_nReferenceCount;
        private bool m_bTriggerRising;

        /// <summary>
        /// Multicast delegate built by SubscribeForReception and shrunk by UnSubscribeForReception;
        /// both the CTS pin path and the data reception path invoke it.
        /// </summary>
        private ReceiveData m_DataReceivedEvent;
        private Serialport m_Serialport;
        internal ITimeProvider m_TimeProvider;

        private DataParityStop m_eSerialPortSettings;
        /// <summary>
        /// Static, so it is shared by every instance; the first constructor to run sets it.
        /// </summary>
        private static bool m_bIsInitialised;

        /// <summary>
        /// Win32 high-resolution counter read by GetPerformanceCounter.
        /// </summary>
        [DllImport("KERNEL32")]
        private static extern bool QueryPerformanceCounter(out LARGE_INTEGER lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceFrequency(out LARGE_INTEGER lpFrequency);

        #endregion

        /// <summary>
        /// Time just after the last byte of the previous received chunk. DataReceptionHandler never
        /// stamps a new chunk earlier than this. It starts at MinValue, so the first chunk keeps
        /// its back-dated start.
        /// </summary>
        private PCInstrumentTime m_MinimumTimeForNextByte = PCInstrumentTime.MinValue;
        /// <summary>
        /// Auto-reset, so each Set on a scheduler tick releases a single waiting Transmit call.
        /// </summary>
        private AutoResetEvent m_ScheduledCommsEvent = new AutoResetEvent(false);

        /// <summary>
        /// Time of the last CTS change that was passed on; later changes within 100 ms of it are
        /// dropped.
        /// </summary>
        private PCInstrumentTime m_LastPinChanged = PCInstrumentTime.MinValue;

        /// <summary>
        /// Guards m_SheduledData and RemoveList between the timer callback and the scheduling
        /// Transmit overload.
        /// </summary>
        private object m_Lock = new object();
        /// <summary>
        /// Scratch list reused on every tick, so due entries are removed only after enumeration of
        /// m_SheduledData ends; removing during the foreach would throw.
        /// </summary>
        private List<ScheduledData> RemoveList = new List<ScheduledData>();



        /// <summary>
        /// Rolling debug buffers, each capped at 1000 entries by DebugTrackingOfByteStream.
        /// </summary>
        private List<DataByte> m_DebugByteStream = new List<DataByte>();
        private List<double> m_DebugDifferenceInMSBetweenAdjacentBytes = new List<double>();

        #region Sceduled Data
        /// <summary>
        /// Drives m_TXScheduler_Elapsed. The first scheduled Transmit starts it and Close stops it.
        /// </summary>
        Multimedia.Timer m_TXScheduler = new Multimedia.Timer();

        /// <summary>
        /// Pending writes, each holding its due time, its bytes and this device.
        /// </summary>
        private List<ScheduledData> m_SheduledData = new List<ScheduledData>();
        #endregion

        #region Constructor
        /// <summary>
        /// Configures the scheduler timer here but does not start it. The reception handler is
        /// assigned before Open is called.
        /// </summary>
        public StandardSerial(string sPortName, ITimeProvider itp)
        {
            m_TimeProvider = itp;

            if (!m_bIsInitialised)
            {
                m_bIsInitialised = true;
            }

            try
            {
                // Any exception from this call is discarded so that construction still opens the
                // port.
                SerialPortFixer.Execute(sPortName);
            }
            catch (System.Exception e)
            {

            }

            m_Serialport = new Serialport(sPortName);
            if (m_Serialport != null)
            {
                m_Serialport.ReceiveDataEvent = DataReceptionHandler;
                m_Serialport.Open();
            }

            // Set to tick repeatedly, with period 1 and resolution 1 in the timer's own units.
            m_TXScheduler.Mode = TimerMode.Periodic;
            m_TXScheduler.Resolution = 1;
            m_TXScheduler.Period = 1;
            m_TXScheduler.Tick += new EventHandler(m_TXScheduler_Elapsed);
        }
        #endregion

        #region Public Members
        /// <summary>
        /// Fixed originator ID. The scheduling Transmit overload queues only times whose Originator
        /// equals this value.
        /// </summary>
        public long TimestampOriginatorUID
        {
            get { return 1; }
        }
        public ITimeSync TimeSync
        {
            get { return null; }
        }
        public void SyncToTimeMessageNow()
        {

        }
        public void EnableTriggerPortEvents()
        {
            if (m_Serialport != null)
            {
                if (!m_bSubscribedAlready)
                {
                    m_bSubscribedAlready = true;
                    m_Serialport.PinChanged += new SerialPinChangedEventHandler(m_Serialport_PinChanged);
                }

            }
        }

        /// <summary>
        /// Returns the raw counter value; no frequency is applied, so it is a tick count and not a
        /// time.
        /// </summary>
        public long GetPerformanceCounter()
        {
            LARGE_INTEGER Counter;
            QueryPerformanceCounter(out Counter);
            return Counter.QuadPart;
        }

        /// <summary>
        /// Only CTS changes get past the first check. A change is passed on only if more than 100
        /// ms have passed since the last accepted one. For example, with changes at 0, 50 and 150
        /// ms, the 50 ms change is dropped and m_LastPinChanged stays at 0, so 150 ms passes. A
        /// change exactly 100 ms later is also dropped, because the test is strict.
        /// </summary>
        private void m_Serialport_PinChanged(object sender, SerialPinChangedEventArgs e)
        {

            if (e.EventType != SerialPinChange.CtsChanged)
            {
                return;
            }

            PCInstrumentTime TimeNow = PCInstrumentTime.Now;
            TimeSpan MinimumTrigger = new TimeSpan(0, 0, 0, 0, 100);

            if (TimeNow - m_LastPinChanged > MinimumTrigger) // to cater for comm drivers which toggle the pin for unknown reasons
            {
                switch (e.EventType)
                {
                    case SerialPinChange.CDChanged:
                       
                        break;

                    case SerialPinChange.CtsChanged:
                       

                        if (m_DataReceivedEvent != null)
                        {
                                // The trigger reaches subscribers through the same DataPacket path
                                // as received data: one byte of value 64, stamped with the moment
                                // the change was seen.
                                DataByte DataToSend = new DataByte(64, TimeNow);
                                List<DataByte> ByteList = new List<DataByte>();
                                ByteList.Add(DataToSend);

                                DataPacket DataPacket = new DataPacket(ByteList);
                                m_DataReceivedEvent(this, new ReceivedDataEventArgs(DataPacket,null));
                        }

                        break;

                    case SerialPinChange.DsrChanged:
                       break;
                } // eof switch

                m_LastPinChanged = TimeNow;
            }
        }
        public bool SetTriggerLength(int nLengthMicroseconds)
        {
            return false;
        }
		/// <summary>
		/// Returning null gives this remoting object an infinite lease, so it is not collected
		/// while clients hold proxies to it.
		/// </summary>
		public override System.Object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Runs on the timer thread. An entry counts as due from 100 ticks (10 µs) before its
        /// TransmissionTime, so an entry due at T is sent by a tick at T minus 5 µs. The event is
        /// set on every tick, even when nothing was sent, which wakes one waiting writer.
        /// Exceptions are logged and not rethrown to the timer.
        /// </summary>
        private void m_TXScheduler_Elapsed(object sender, EventArgs e)
        {
            try
            {
                lock (m_Lock)
                {

                    PCInstrumentTime now = PCInstrumentTime.Now;

                    foreach (ScheduledData SD in m_SheduledData)
                    {
                        if (now >= SD.TransmissionTime - TimeSpan.FromTicks(100))
                        {
                            SD.Execute();
                            RemoveList.Add(SD);
                        }
                    }
                    foreach (ScheduledData SD in RemoveList)
                    {
                        m_SheduledData.Remove(SD);
                    }
                    RemoveList.Clear();

                    m_ScheduledCommsEvent.Set();
                }
            }
            catch (System.Exception ex)
            {
                WindowsEvent.Log(ex.ToString());
            }
        }

        /// <summary>
        /// Does nothing when the port object is missing, closed or has no base stream.
        /// </summary>
        public void Flush()
        {
            if (m_Serialport != null)
            {
                if (m_Serialport.IsOpen)
                {
                    if (m_Serialport.BaseStream !=null)
                    m_Serialport.BaseStream.Flush();
                }
            }
        }

		public string GetName()
        {
            string sName = string.Empty;

            if (m_Serialport != null)
            {
                sName = m_Serialport.PortName;
            }

            return sName;
        }
        
		public string GetPortType()
        {
            return "PC Serial";
        }

		public bool SetPortVoltage(Voltages eVoltage, bool bOverridePermanentPower = false)
        {
            return false;
        }
		/// <summary>
		/// Holds the line in break for nBreakLengthMs by blocking the calling thread. It returns
		/// false when the port is closed or any step throws.
		/// </summary>
		public bool SendBreak(int nBreakLengthMs)
        {
            bool bSuccess = false;

            try
            {
                if (m_Serialport != null)
                {
                    if (m_Serialport.IsOpen)
                    {
                        m_Serialport.BreakState = true;
                        Thread.Sleep(nBreakLengthMs);
                        m_Serialport.BreakState = false;

                        bSuccess = true;
                    }
                }
            }
            catch
            {

            }
            return bSuccess;
        }
        public void SetBreakState(bool bOn)
        {
            if (m_Serialport != null)
            {
                if (m_Serialport.IsOpen)
                {
                    m_Serialport.BreakState = bOn;
                }
            }
        }
        /// <summary>
        /// The timeout argument is ignored.
        /// </summary>
        public bool Transmit(byte[] bData, int timeout)
        {
         
            return Transmit(bData);
        }
        /// <summary>
        /// When scheduled data is pending, this first waits up to 10 s for the next scheduler tick.
        /// While BreakState is on, nothing is written and false is returned. After a failed write,
        /// the finally block closes and reopens the port once for each system port name contained
        /// in PortName. The failed bytes are not resent, and false is still returned.
        /// </summary>
        public bool Transmit(byte[] Bytes)
        {
            if (m_SheduledData.Count > 0)
                m_ScheduledCommsEvent.WaitOne(10000);

            bool bSent = false;
            m_bExceptionThrown = false;
            try
            {
                if (m_Serialport.IsOpen)
                {
                    if (!m_Serialport.BreakState) // RSG detection method is to drive has low as possible to wake receiver.
                    {
                            m_bExceptionThrown = false;
                            m_Serialport.Write(Bytes, 0, Bytes.Length);
                            m_Serialport.BaseStream.Flush();
                            bSent = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                m_bExceptionThrown = true;
            }
            finally
            {
                if (m_bExceptionThrown)
                {
                     List<string> Ports = new List<string>(System.IO.Ports.SerialPort.GetPortNames());
                    for (int i = 0; i < Ports.Count; i++)
                    {
                        string Port = Ports[i];
                        if (Port != null)
                        {
                            if (m_Serialport.PortName.Contains(Port))
                            {
                                m_Serialport.Close();
                                m_Serialport.Open();
                            }
                        }

                    }
                }
            }
            return bSent;
        }

        /// <summary>
        /// Queues the write only when a time is set and its Originator matches this device. In that
        /// case it returns true as soon as the entry is queued, not when it is sent. Any other time
        /// falls through to an immediate write.
        /// </summary>
        public bool Transmit(byte[] DataToWrite, InstrumentTime TransmissionTime)
        {
            bool retVal = false;
            lock (m_Serialport)
            {
                if (m_Serialport != null)
                {
                    if (TransmissionTime != InstrumentTime.MinValue)
                    {
                        if (TransmissionTime.Originator == this.TimestampOriginatorUID)
                        {
                            if (m_SheduledData.Count > 0)
                            { m_ScheduledCommsEvent.WaitOne(10000); }

                            // The timer is started on the first scheduled write, so no ticks run
                            // while nothing has been scheduled.
                            if (!m_TXScheduler.IsRunning)
                                m_TXScheduler.Start();

                            lock (m_Lock)
                            {
                                // The cast assumes that times from this originator are
                                // PCInstrumentTime values; any other type throws here.
                                m_SheduledData.Add(new ScheduledData((PCInstrumentTime)TransmissionTime, DataToWrite, this));
                                return true;
                            }
                        }
                    }

                    return Transmit(DataToWrite); //Transmit immediatly if the transmition time is not set.
                }
                
                retVal = true;
                    
            }
            return retVal;
        }
		/// <summary>
		/// Succeeds only if the port object exists; the handler is removed without checking that it
		/// was subscribed.
		/// </summary>
		public bool UnSubscribeForReception(ReceiveData RXDataHandler)
        {
            bool bSuccess = false;

            if (m_Serialport != null)
            {
                m_DataReceivedEvent -= RXDataHandler;
                bSuccess = true;
            }
            return bSuccess;
        }
        /// <summary>
        /// Succeeds only if the port object exists. Subscribing the same handler twice makes it run
        /// twice.
        /// </summary>
        public bool SubscribeForReception(ReceiveData RXDataHandler)
        {
            bool bSuccess = false;

            if (m_Serialport != null)
            {
                m_DataReceivedEvent += RXDataHandler;
                bSuccess = true;
            }

            return bSuccess;
        }
		/// <summary>
		/// The scheduler is stopped before the port is closed, so no tick writes after Close.
		/// Queued entries stay in m_SheduledData.
		/// </summary>
		public bool Close()
        {
            m_TXScheduler.Stop();

            m_Serialport.Close();
            return true;

        }
        #endregion
        #region Serial Port Properties
        /// <summary>
        /// These setters log and swallow any exception from the port, so callers get no error for a
        /// rejected value. The getters have no such guard.
        /// </summary>
        public int BaudRate
        {
            get { return m_Serialport.BaudRate; }
            set
            {
                try
                {
                    if (m_Serialport != null)
                    {
                        m_Serialport.BaudRate = value;
                    }
                }
                catch (System.Exception ex)
                {
                    WindowsEvent.Log(ex.ToString());
                }
            }
        }
        public int Databits
        {
            get { return m_Serialport.DataBits; }
            set
            {
                try
                {
                    if (m_Serialport != null)
                    {
                        m_Serialport.DataBits = value;
                    }
                }
                catch (System.Exception ex)
                {
                    WindowsEvent.Log(ex.ToString());
                }
            }
        }

        public Parity Parity
        {
            get { return m_Serialport.Parity; }
            set
            {
                try
                {
                    if (m_Serialport != null)
                    {
                        m_Serialport.Parity = value;
                    }
                }
                catch (System.Exception ex)
                {
                    WindowsEvent.Log(ex.ToString());
                }
            }
        }
        public StopBits Stopbits
        {
            get { return m_Serialport.StopBits; }
            set
            {
                try
                {
                    if (m_Serialport != null)
                    {
                        m_Serialport.StopBits = value;
                    }
                }
                catch (System.Exception ex)
                {
                    WindowsEvent.Log(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Determine in float form the number of stop bits. Required for throughput calculations.
        /// </summary>
        /// <returns>double</returns>
        private double GetStopBitCount()
        {
            double dStopBits = 0;

            switch (Stopbits)
            {
                case StopBits.None: dStopBits = 0; break;
                case StopBits.One: dStopBits = 1; break;
                case StopBits.OnePointFive: dStopBits = 1.5; break;
                case StopBits.Two: dStopBits = 2; break;
            }

            return dStopBits;
        }

        /// <summary>
        /// Frame length is one start bit plus data bits, a parity bit if parity is used, plus stop
        /// bits, read from the current settings on each call. At 8N1 and 9600 baud that is 10 bits,
        /// so 10 × 10,000,000 / 9600 gives 10416 ticks (about 1.04 ms) per byte. A 4-byte chunk
        /// spans 41664 ticks, so its first byte is stamped about 4.17 ms before arrival, and each
        /// later byte 10416 ticks after the one before.
        /// </summary>
        private void DataReceptionHandler(byte[] dataReceived)
        {
            PCInstrumentTime Time = PCInstrumentTime.Now;

            if (m_DataReceivedEvent != null)
            {
                if (dataReceived != null)
                {
                    double numberOfBits = 1 + Databits + (Parity == Parity.None ? 0 : 1) + GetStopBitCount();
                    long numberOfTicksPerByte = (long)(numberOfBits * TimeSpan.TicksPerSecond / BaudRate);
                    TimeSpan eachByteTimeSpan = new TimeSpan(numberOfTicksPerByte);
                    long totalPacketLengthInTicks = numberOfTicksPerByte * dataReceived.Length;
                    TimeSpan totalPacketTimeSpan = new TimeSpan(totalPacketLengthInTicks);
                    PCInstrumentTime startTime = Time - totalPacketTimeSpan;

                    List<DataByte> byteList = new List<DataByte>();

                    PCInstrumentTime bytesStartTime = PCInstrumentTime.MinValue;

                    // If the back-dated start is at or before the end of the previous chunk, the
                    // new chunk starts where that one ended. This keeps byte times increasing
                    // across chunks.
                    if (startTime <= m_MinimumTimeForNextByte)
                    {
                        bytesStartTime = m_MinimumTimeForNextByte;
                    }
                    else
                    {
                        bytesStartTime = startTime;
                    }
                    for (int i = 0; i < dataReceived.Length; i++)
                    {
                        byte byteValue = dataReceived[i];
                        DataByte dataByte = new DataByte(byteValue, bytesStartTime);

                        byteList.Add(dataByte);
                        bytesStartTime += eachByteTimeSpan;
                    }

                    // Holds the time one byte-length after the last byte, which is where the next
                    // chunk may start at the earliest.
                    m_MinimumTimeForNextByte = bytesStartTime;

                    if (m_DataReceivedEvent != null)
                    {
                        DataPacket dataPacket = new DataPacket(byteList);
                        m_DataReceivedEvent(this, new ReceivedDataEventArgs(dataPacket,null));
                    }
                }
            }
        }

        /// <summary>
        /// Records the gap between adjacent byte stamps in milliseconds; 1000 × ticks / 1e7 turns
        /// 10416 ticks into 1.0416 ms. Both lists drop their oldest entry once they pass 1000
        /// entries.
        /// </summary>
        private void DebugTrackingOfByteStream(DataByte b)
        {
            m_DebugByteStream.Add(b);
            if (m_DebugByteStream.Count > 1)
            {
                InstrumentTime DebugTime = m_DebugByteStream[m_DebugByteStream.Count - 1].TimeStamp;
                long Difference = DebugTime.Ticks - m_DebugByteStream[m_DebugByteStream.Count - 2].TimeStamp.Ticks;
                m_DebugDifferenceInMSBetweenAdjacentBytes.Add(1000 * Difference / 1e7);
                if (m_DebugDifferenceInMSBetweenAdjacentBytes.Count > 1000)
                    m_DebugDifferenceInMSBetweenAdjacentBytes.RemoveAt(0);

            }

            if (m_DebugByteStream.Count > 1000)
                m_DebugByteStream.RemoveAt(0);
        }
        public int ReferenceCount
        {
            get { return m_nReferenceCount; }

            set { m_nReferenceCount = value; }
        }
        /// <summary>
        /// Stores the flag and always reports success.
        /// </summary>
        public bool SetTriggerType(bool bRisingFalling)
        {
            bool bSuccess = true;

            m_bTriggerRising = bRisingFalling;

            return bSuccess;
        }
        public void SetPortFunction(PortFunction ePortFunction)
        {
        }

        public bool SetTriggerPortAssociation(int nTriggerSlot)
        {
            bool bSuccess = false;

            return bSuccess;
        }

        public bool SetTriggerPortAssociation(string sName)
        {
            bool bSuccess = false;

            return bSuccess;
        }

        public bool SetBaudRate(int nBaudRate)
        {
            bool Success = false;

            return Success;
        }
        public void SubscribeForIsConnected(Connected ConnectedHandler)
        {
        }

        public void UnSubscribeForIsConnected(Connected ConnectedHandler)
        {
        }

        public ITimeProvider GetTimeSource()
        {
            return m_TimeProvider;
        }

        /// <summary>
        /// The message ID and validity time are ignored; the call is handled like the two-argument
        /// scheduling overload.
        /// </summary>
        public bool Transmit(byte[] bData, Helpers.InstrumentTime TransmitTime, int nMessageID, Helpers.InstrumentTime ValidityTime)
        {
            return Transmit(bData, TransmitTime);
        }


        /// <summary>
        /// Reopens the port only if it exists and is closed; the reception handler set in the
        /// constructor is not assigned again.
        /// </summary>
        public void Reconnect()
        {
            if (m_Serialport != null)
            {
                if (!m_Serialport.IsOpen)
                    m_Serialport.Open();
            }
        }
        public void SetHandshaking(Handshake eHandShake)
        {

            if (m_Serialport != null)
            {
                m_Serialport.Handshake = eHandShake;
            }

        }
        public Handshake FlowControl
        {
            get
            {
                return m_Serialport.Handshake;

            }
            set
            {
                m_Serialport.Handshake = value;
            }

        }
        public bool CanSchedule()
        {
            return false;
        }
        /// <summary>
        /// The setter pushes the split data, parity and stop values to the port at once. The getter
        /// returns the last stored value, not one read back from the port.
        /// </summary>
        public DataParityStop DataParityStop
        {
            get
            {
                return m_eSerialPortSettings;
            }
            set
            {
                m_eSerialPortSettings = value;
                UpdateSerialPortSettings(m_eSerialPortSettings);
            }
        }
        public void RtsEnable(bool bOn)
        {
            m_Serialport.RtsEnable = bOn;
        }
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


        /// <summary>
        /// UpdatePortSettings - Method to go through the sets of fields in the
        /// PortSettings bitfield and set corresponding items in the underlying
        /// serial port object.
        /// </summary>
        /// <param name="eSerialPortSetting"></param>
        private void UpdateSerialPortSettings(DataParityStop eSerialPortSetting)
        {
            // Unlike the individual property setters, this catches nothing, so exceptions from
            // SplitDataParityStop or from the port reach the caller of the DataParityStop setter.
            if (m_Serialport != null)
            {
                int dataBits = -1;
                Parity Parity = Parity.None;
                StopBits StopBits = StopBits.None;

                PortSettings.SplitDataParityStop(eSerialPortSetting, out dataBits, out Parity, out StopBits);

                m_Serialport.DataBits = dataBits;
                m_Serialport.Parity = Parity;
                m_Serialport.StopBits = StopBits;



            }
            else
            {
                WindowsEvent.Log("m_Serialport is null");
            }
        }
        #endregion
        /// <summary>
        /// Reflects only whether the port is open, not whether a device is answering on it.
        /// </summary>
        public ConnectionStatus Connected
        {
            get
            {
                if (m_Serialport.IsOpen)
                {
                    return ConnectionStatus.Connected;
                }
                else
                {
                    return ConnectionStatus.NotConnected;
                }
            }
        }


    }
}
