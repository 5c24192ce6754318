/*
 * Connects to a TCP endpoint and acts as a communication device for it. Received bytes come in
 * either on a dedicated blocking receive thread or through chained BeginReceive callbacks. Both
 * paths copy each chunk into a blocking queue, and a service thread drains that queue, turns each
 * chunk into a timestamped DataPacket and invokes the subscribed receive handlers. Sends either go
 * out at once through BeginSend or are held in a locked list that a periodic multimedia timer
 * checks on each tick. Most failure paths end in Close, which marks the device disconnected, stops
 * the service loop and drops the socket.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Multimedia;
using Ixmebex;
using Ixmebex.Communication;
using Ixmebex.Helpers;
using Ixmebex.Time;
using Ixmebex.UsageCounters;

// State object for receiving data from remote device.
public class StateObject
{
    // Size of receive buffer.
    public const int BufferSize = 16348;
    // Socket.
    private Socket m_workSocket = null;
    /// <summary>
    /// Shared by every receive on this socket, so each receive path copies out the bytes it read
    /// before the next receive can overwrite them.
    /// </summary>
    private byte[] m_DataBuffer = new byte[BufferSize];

    public StateObject(Socket workSocket)
    {
        m_workSocket = workSocket;
    }

    public System.Net.Sockets.Socket WorkSocket 
    { 
        get { return m_workSocket; } 
    }

    public byte[] DataBuffer
    {
        get { return m_DataBuffer; }
        set { m_DataBuffer = value; }
    }

}

/// <summary>
/// Serial-port members such as baud rate, parity, break and trigger settings have no meaning for a
/// socket, so they return fixed values or do nothing.
/// </summary>
public class AsynchronousNetworkClient : MarshalByRefObject, ICommunicationDevice, IDisposable
{
    /// <summary>
    /// How long StartDataServiceThread waits for the previous service loop to signal that it has
    /// exited. That loop checks its flag at least every 100 ms, plus the time its handlers take.
    /// </summary>
    const int _THREAD_TIMEOUT = 1000;

    private ReceiveData m_ReceiveDataEvent; // Ones left for byte at a time compatibility

    private int m_CConnectionCount; // Ones left for byte at a time compatibility
    /// <summary>
    /// Only stored and returned by ReferenceCount; nothing else here reads it.
    /// </summary>
    private int m_nReferenceCount;
    private bool m_bHighPriority;
    private ConnectionStatus m_Connected;
    private Ixmebex.Communication.Connected m_ConnectedEvent;
    private Socket m_Socket;

    /// <summary>
    /// Held for writing across the whole of Connect's setup, so concurrent Connect calls run one
    /// after another.
    /// </summary>
    private LevelledReaderWriterLockSlim m_ConnectLock = new LevelledReaderWriterLockSlim(6.0, "m_ConnectLock");

    /// <summary>
    /// Starts signalled so that the first StartDataServiceThread proceeds at once. It is reset when
    /// a service loop starts and set again when that loop exits.
    /// </summary>
    private ManualResetEvent m_ThreadFinished = new ManualResetEvent(true);

    List<ScheduledData> m_ScheduledData = new List<ScheduledData>();
    LevelledReaderWriterLockSlim m_ScheduledDataLock = new LevelledReaderWriterLockSlim(1.0, "m_ScheduledDataLock");
    /// <summary>
    /// Collects due entries during the tick's foreach, because removing from m_ScheduledData inside
    /// that loop would make the enumerator throw. It is cleared after each removal pass.
    /// </summary>
    List<ScheduledData> RemoveList = new List<ScheduledData>();

    /// <summary>
    /// IPAddress.None and int.MinValue mean no endpoint has been given yet; the parameterless
    /// constructor leaves them like this and does not connect.
    /// </summary>
    private IPAddress m_IPAddress = IPAddress.None;
    protected int m_nServerPort = int.MinValue;
       
    /// <summary>
    /// Transmit schedules a send only when the timestamp's Originator equals this value; every
    /// other timestamp is sent at once.
    /// </summary>
    public long TimestampOriginatorUID { get { return 1; } }
    public ITimeSync TimeSync { get { return null; } }
    public virtual void SyncToTimeMessageNow() { }

    /// <summary>
    /// Sets up the timer only; Connect must be called before anything can be sent or received.
    /// </summary>
    public AsynchronousNetworkClient()
    {
        // Periodic mode with a 1 ms resolution makes the tick handler run repeatedly. The timer
        // itself is only started by the first scheduled Transmit.
        m_TXScheduler.Mode = TimerMode.Periodic;
        m_TXScheduler.Resolution = 1;
        m_TXScheduler.Tick += new EventHandler(m_TXScheduler_Elapsed);
    }

    /// <summary>
    /// Auto-reset: ConnectCallback sets it, and the single wait in Connect consumes the signal.
    /// </summary>
    private System.Threading.AutoResetEvent connectDone = new System.Threading.AutoResetEvent(false);
    private System.Threading.ManualResetEvent receiveDone = new System.Threading.ManualResetEvent(false);

    private Multimedia.Timer m_TXScheduler = new Multimedia.Timer();

    /// <summary>
    /// Hands received chunks from the socket receive paths to the service loop, so handler work
    /// never runs on the socket threads.
    /// </summary>
    private BlockingCollection<byte[]> m_ByteStream = new BlockingCollection<byte[]>();
    
    private bool m_bServiceByteStream;

    #region IDisposable Members

    /// <summary>
    /// Clears the loop flag and stops the scheduler before closing, so no further scheduled sends
    /// fire on a closed socket.
    /// </summary>
    public void Dispose()
    {
        m_bServiceByteStream = false;
        m_TXScheduler.Stop();
        Close();
    }

    #endregion

    /// <summary>
    /// Connects during construction. Connection errors are logged and closed inside Connect, so a
    /// failed connection leaves the object in the NotConnected state.
    /// </summary>
    public AsynchronousNetworkClient(IPAddress ipAddress, int nPort, ITimeProvider itp, bool bHighPriority = false)
    {
        m_IPAddress = ipAddress;
        m_nServerPort = nPort;
        m_TimeProvider = itp;
        m_TXScheduler.Mode = TimerMode.Periodic;
        m_TXScheduler.Resolution = 1;
        m_TXScheduler.Tick += new EventHandler(m_TXScheduler_Elapsed);

        m_bHighPriority = bHighPriority;
        Open();
    }

    /// <summary>
    /// Signals any running loop to stop, then waits up to _THREAD_TIMEOUT for it to set
    /// m_ThreadFinished. A new loop starts only if that wait succeeds; on timeout no loop is
    /// started and received chunks stay queued.
    /// </summary>
    private void StartDataServiceThread()
    {
        StopDataServiceThread();

        if (m_ThreadFinished.WaitOne(_THREAD_TIMEOUT))
        {
            m_ThreadFinished.Reset();
            m_bServiceByteStream = true;
            SimpleThread.Start(new ThreadStart(ServiceReceiveQueue), true, "Service Rx Queue");
        }
        else
        {
            WindowsEvent.Log("Timed out waiting for receive thread to start");
        }
    }

    private void StopDataServiceThread()
    {
        m_bServiceByteStream = false;
    }

    protected ITimeProvider m_TimeProvider;

    /// <summary>
    /// Runs under m_ConnectLock and returns early if a socket is already connected. On any failure
    /// the finally block closes the device. The Connected event is raised only on success, and only
    /// after the lock has been released.
    /// </summary>
    public void Connect(IPAddress ipAddress, int nPort, bool bHighPriority = false)
    { 
        bool bConnected = false; 
        m_bHighPriority = bHighPriority;
        using (m_ConnectLock.EnterWrite(33000))
        {
            if (m_Socket != null && m_Socket.Connected) return;

            try
            {
                m_IPAddress = ipAddress;
                m_nServerPort = nPort;

                // Started before the socket exists, so the queue is being drained as soon as
                // receiving begins.
                StartDataServiceThread();

                m_Socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                // Disables Nagle coalescing so that small writes go out without delay.
                m_Socket.NoDelay = true;

                StateObject state = new StateObject(m_Socket);
                if (state.WorkSocket != null)
                {
                    state.WorkSocket.BeginConnect(
                        new System.Net.IPEndPoint(ipAddress, nPort),
                        new AsyncCallback(ConnectCallback), state);

                    m_Connected = ConnectionStatus.Connecting;
                    // If ConnectCallback has not signalled within 500 ms, bConnected stays false
                    // and the finally block closes the socket, even if the connect completes
                    // later. The late callback's EndConnect then fails, and because its socket no
                    // longer equals m_Socket (now null) it does not call Close a second time.
                    if (connectDone.WaitOne(500))
                    {
                        m_Connected = ConnectionStatus.Connected;

                        // Begin receiving the data from the remote device.
                        if (bHighPriority)
                        {
                            // High-priority mode uses a dedicated blocking receive loop. Otherwise
                            // receives are chained asynchronous callbacks.
                            SimpleThread.Start(new ParameterizedThreadStart(ReceiveThread), state, ThreadPriority.Normal, true, "Comms Thread");
                        }
                        else
                        {
                            state.WorkSocket.BeginReceive(state.DataBuffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
                        }
                        bConnected = true;
                    }
                }
            }
            catch (Exception e)
            {
                WindowsEvent.Log(e);
            }
            finally
            {
                if (!bConnected)
                {
                    Close();
                }
            }
        }

        try
        {
            if (bConnected && m_ConnectedEvent != null) m_ConnectedEvent(this, null);
        }
        catch (Exception ex)
        {
            WindowsEvent.Log(ex);
        }
    }

    private void Open()
    {
        Connect(m_IPAddress, m_nServerPort, m_bHighPriority);
    }

    public String GetInterfaceName()
    {
        string localInterface = string.Empty;

        if (m_Socket != null && m_Socket.Connected)
        {
            string localEndPoint = m_Socket.LocalEndPoint.ToString();
            string[] localEndPoints = localEndPoint.Split(new char[] {':'});
            if (localEndPoints.Length > 0)
            {
                localInterface = localEndPoints[0];
            }
        }

        return localInterface;
    }

    public bool IsOpen()
    {
        bool bIsOpen = false;
        if (Connected == ConnectionStatus.Connected)
        {
            bIsOpen = true;
        }
        return bIsOpen;
    }

    /// <summary>
    /// Runs on an I/O thread when BeginConnect completes. On failure it closes only if this
    /// callback's socket is still m_Socket, so a callback from a replaced socket cannot close a
    /// newer connection.
    /// </summary>
    private void ConnectCallback(IAsyncResult ar)
    {
        bool bConnected = false;
        try
        {
            // Retrieve the state object and the client socket 
            // from the asynchronous state object.
            StateObject state = (StateObject)ar.AsyncState;

            if (state != null && state.WorkSocket != null)
            {
                // Complete the connection.
                state.WorkSocket.EndConnect(ar);
                m_Connected = ConnectionStatus.Connected;

                connectDone.Set();
                bConnected = true;
            }
        }
        catch (Exception e)
        {
        }
        finally
        {
            if (!bConnected && ((StateObject)ar.AsyncState).WorkSocket == m_Socket)
            {
                Close();
            }
        }
    }

    /// <summary>
    /// Every byte in a chunk gets the same timestamp, taken at decode time rather than arrival
    /// time. For example, a 3-byte chunk gives 3 DataBytes that all carry one time t. Subclasses
    /// can override this to decode differently.
    /// </summary>
    protected virtual DataPacket DecodeData(byte[] bBytes)
    {
        List<DataByte> DataBytes = new List<DataByte>();

        InstrumentTime t = PCInstrumentTime.Now;
        foreach (byte b in bBytes)
        {
            DataBytes.Add(new DataByte(b, t));
        }
        
        return new DataPacket(DataBytes);
    }
    
    /// <summary>
    /// Loops while the socket reports connected. A zero-byte read means the remote side closed, so
    /// Close runs, the socket goes away and the loop ends. Other exceptions are only logged, and
    /// the loop checks Connected again.
    /// </summary>
    private void ReceiveThread(object o)
    {
        StateObject state = o as StateObject;

        while (state.WorkSocket.Connected)
        {
            try
            { 
                SocketError ErrorCode;
                int bytesRead = state.WorkSocket.Receive(state.DataBuffer, 0, state.DataBuffer.Length, SocketFlags.None, out ErrorCode);

                if (bytesRead > 0)
                {
                    // There might be more data, so store the data received so far.
                    byte[] bytes = new byte[bytesRead];
                    // Copies exactly bytesRead bytes, because the shared buffer is overwritten by
                    // the next Receive.
                    Array.Copy(state.DataBuffer, bytes, bytesRead);

                    m_ByteStream.Add(bytes);
                }
                else
                {
                    Close();
                }
            }
            catch (Exception e)
            {
                WindowsEvent.Log(e);
            }
        }
         
    }

    /// <summary>
    /// Each completion queues a copy of the data and then starts the next BeginReceive with the
    /// same state, which keeps the chain going. The chain ends on a zero-byte read or an exception,
    /// both of which close. It also ends, without closing, when the handler is already disconnected
    /// and EndReceive is skipped.
    /// </summary>
    private void ReceiveCallback(IAsyncResult ar)
    {
        bool bReceived = true;
        try
        {
            // Retrieve the state object and the handler socket 
            // from the asynchronous state object.
            StateObject state = (StateObject)ar.AsyncState;

            if (state != null)
            {
                Socket handler = state.WorkSocket;
                if (handler != null && handler.Connected)
                {

                    int bytesRead = handler.EndReceive(ar);

                    if (bytesRead > 0)
                    {
                        // There might be more data, so store the data received so far.
                        byte[] bytes = new byte[bytesRead];
                        Array.Copy(state.DataBuffer, bytes, bytesRead);

                        m_ByteStream.Add(bytes);

                        // Get the rest of the data.
                        handler.BeginReceive(state.DataBuffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
                    }
                    else
                    {
                        // All the data has been read from the client.
                        Close();
                    }
                }
            }
        }
        catch (Exception e)
        {
            bReceived = false;
        }
        finally
        {
            if (!bReceived)
            {
                Close();
            }
        }
    }

    /// <summary>
    /// TryTake's 100 ms timeout lets the loop notice a cleared flag even when no data arrives. The
    /// handler delegate is copied to a local first, so an unsubscribe between the null check and
    /// the call cannot leave it null. Setting m_ThreadFinished on exit is what lets
    /// StartDataServiceThread start the next loop.
    /// </summary>
    private void ServiceReceiveQueue()
    {
        while (m_bServiceByteStream)
        {
            try
            { 
                byte[] data;
    
                if (m_ByteStream.TryTake(out data, 100))
                {
                    if (data != null)
                    {
                        DataPacket dp = DecodeData(data);

                        ReceiveData RXDataHandler = m_ReceiveDataEvent;

                        if (RXDataHandler != null && dp != null)
                        {
                            // Subscribers run on this service thread, and a combined delegate
                            // calls each of them in turn.
                            RXDataHandler(this, new ReceivedDataEventArgs(dp, null));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                WindowsEvent.Log(e.ToString());
            }
        }

        m_ThreadFinished.Set();
    }

    /// <summary>
    /// The AsyncState is the socket that Transmit passed to BeginSend. If completing the send
    /// fails, the whole connection is closed.
    /// </summary>
    private void SendCallback(IAsyncResult ar)
    {
        bool bSent = true;
        try
        {
            // Retrieve the socket associated with the client.
            Socket clientSocket = (Socket)ar.AsyncState;

            if (clientSocket != null)
            {
                // Complete the transmission.
                clientSocket.EndSend(ar);
            }
        }
        catch (Exception e)
        {
            bSent = false;
        }
        finally
        {
            if (!bSent)
            {
                Close();
            }
        }
    }

    public void Flush()
    {
    }
       
    public string GetName()
    {
        string sName = string.Empty;
        if (m_IPAddress != null)
        {
            sName = m_IPAddress.ToString();
        }
        return sName;
    }

    public string GetPortType()
    {
        return string.Format("TCP\\IP");
    }

    public bool SendBreak(int nBreakLengthMs)
    {
        return false;
    }

    public void SetBreakState(bool bOn)
    {
    }

    /// <summary>
    /// Ignores the message id and the validity time and applies only the transmission time.
    /// </summary>
    public bool Transmit(byte[] bData, InstrumentTime TransmitTime, int nMessageID, InstrumentTime ValidityTime)
    {
        return Transmit(bData, TransmitTime);
    }

    #region ICommunicationDevice Members

    /// <summary>
    /// For example, a time whose Originator is 1 is queued and returns true at once. Any other
    /// non-MinValue time, or MinValue itself, is sent immediately, and the result is whether
    /// BeginSend started. The timer, once started here, keeps running until Dispose.
    /// </summary>
    public bool Transmit(byte[] DataToWrite, InstrumentTime TransmissionTime)
    {
        bool bTransmitted = false;
        if (TransmissionTime != InstrumentTime.MinValue && TransmissionTime.Originator == TimestampOriginatorUID)  // Schedule
        {
            if (!m_TXScheduler.IsRunning)
            {
                m_TXScheduler.Start();
            }
            using (m_ScheduledDataLock.EnterWrite(33000))
            {
                m_ScheduledData.Add(new ScheduledData((PCInstrumentTime)TransmissionTime, DataToWrite, this));
            }
        }
        else // Transmit straight away
        {
            return Transmit(DataToWrite);
        }
        bTransmitted = true;

        return bTransmitted;
    }

    #endregion

    #region ICommunicationDevice Members


    /// <summary>
    /// The timeout is ignored; sending is always asynchronous.
    /// </summary>
    public bool Transmit(byte[] byteData, int timeout)
    {
        return Transmit(byteData);
    }

    #endregion

    /// <summary>
    /// Returns true only when BeginSend was started; completion and errors are handled in
    /// SendCallback. A null socket returns false without closing, while a socket that is no longer
    /// connected closes the device and returns false.
    /// </summary>
    public bool Transmit(byte[] byteData)
    { 
        bool bData = true;
        bool bTXStarted = false;
        if (m_Socket != null)
        {
            try
            {
                if (m_Socket.Connected)
                {
                    m_Socket.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), m_Socket);
                    bTXStarted = true;
                }
                else
                {
                    Close();
                }
            }
            catch (Exception e)
            {
                bData = false;
            }
            finally
            {
                if (!bData)
                {
                    Close();
                }
            }
        }
        return bTXStarted;
    }

    // Ones left for byte at a time compatibility
    public bool UnSubscribeForReception(ReceiveData RXDataHandler)
    {
        // The counter is decremented even if the handler was never subscribed.
        m_ReceiveDataEvent -= RXDataHandler;
        m_CConnectionCount--;
        return true;
    }

    // Ones left for byte at a time compatibility
    public bool SubscribeForReception(ReceiveData RXDataHandler)
    {
        // Adding the same handler twice makes it run twice per packet, and the counter goes up by
        // two.
        m_ReceiveDataEvent += RXDataHandler;
        m_CConnectionCount++;
        return true;
    }

    /// <summary>
    /// Sets the status first and clears the loop flag, so the service loop exits within about one
    /// TryTake timeout. Shutdown is called only on a connected socket, and any errors are
    /// swallowed. Nulling m_Socket makes later Transmit calls return false and lets Connect create
    /// a fresh socket. Always returns true.
    /// </summary>
    public bool Close()
    {
        bool bData = true;
        m_Connected = ConnectionStatus.NotConnected;

        StopDataServiceThread();

        try
        {
            if (m_Socket != null)
            {
                if (m_Socket.Connected)
                {
                    m_Socket.Shutdown(SocketShutdown.Both);
                }
                
                m_Socket.Close();
            }
        }
        catch (Exception e)
        {
        }
        m_Socket = null;
        return bData;
    }

    public void SetHandshaking(Handshake eHandShake)
    {
    }

    public bool SetUtcOperation(bool bOn)
    {
        return false;
    }

    public bool SetTriggerType(bool bPositive)
    {
        return false;
    }

    public bool SetTriggerLength(int nLengthMicroseconds)
    {
        return false;
    }

    public void SubscribeForIsConnected(Ixmebex.Communication.Connected ConnectedHandler)
    {
        m_ConnectedEvent += ConnectedHandler;
    }

    public void UnSubscribeForIsConnected(Ixmebex.Communication.Connected ConnectedHandler)
    {
        m_ConnectedEvent -= ConnectedHandler;
    }
    public bool SetPortVoltage(Voltages eVoltage, bool bOverridePermanentPower = false)
    {
        return false;
    }
    public bool SetTriggerPortAssociation(string sName)
    {
        return false;
    }
    /// <summary>
    /// Increments the reconnection usage counter whether or not the new Connect succeeded.
    /// </summary>
    public void Reconnect()
    {
        Close();

        Connect(m_IPAddress, m_nServerPort, m_bHighPriority);

        // Event to record when a reconnection has taken place.
        Ixmebex.UsageCounters.Category usageCounterCategory = Ixmebex.UsageCounters.Category.Communications;
        List<NameValue> usageCounterInstanceIdentifier = new List<NameValue>();
        usageCounterInstanceIdentifier.Add(new NameValue("Device", "NSH", Ixmebex.UsageCounters.Type.String));
        UsageCounterManager.IncrementCounter(usageCounterCategory, usageCounterInstanceIdentifier, 1, false);
    }
    
    // Begin byte at a time compatibility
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
    /// Serial settings do not apply to a socket. The getter returns a fixed value and the setter
    /// discards its input; the same holds for the properties that follow.
    /// </summary>
    public int BaudRate
    {
        get
        {
            return int.MinValue;
        }
        set
        {
        }
    }
    public int Databits
    {
        get
        {
            return int.MinValue;
        }
        set
        {
        }
    }
    public Parity Parity
    {
        get
        {
            return Parity.None;
        }
        set
        {
        }
    }
    public StopBits Stopbits
    {
        get
        {
            return StopBits.One;
        }
        set
        {
        }
    }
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
    /// Written by Connect, ConnectCallback and Close, so it can change on I/O threads at any time.
    /// </summary>
    public ConnectionStatus Connected
    {
        get
        {
            return m_Connected;
        }
    }
    // End byte at a time compatibility
    public void SetPortFunction(PortFunction ePortFunction)
    {
    }
    public bool CanSchedule()
    {
        return false;
    }
    public DataParityStop DataParityStop
    {
        get
        {
            return Ixmebex.Communication.DataParityStop.Invalid;
        }
        set
        {
        }
    }
    public void RtsEnable(bool bOn)
    {
    }
    #region ICommunicationDevice Members


    /// <summary>
    /// Separate from m_IPAddress, which is what Connect and GetName actually use.
    /// </summary>
    public System.Net.IPAddress IpAddress
    {
        get;
        set;
    }

    public long MacAddress
    {
        get;
        set;
    }

    #endregion
    /// <summary>
    /// Runs on each timer tick while holding the schedule lock, so Transmit cannot add entries
    /// mid-scan. Due entries are executed inside the lock and removed afterwards. For example, with
    /// entries due at t+5 ms and t+20 ms, a tick at t+6 ms sends only the first. Nothing is
    /// executed while m_TimeProvider is null, as after the parameterless constructor.
    /// </summary>
    void m_TXScheduler_Elapsed(object sender, EventArgs e)
    {
        using (m_ScheduledDataLock.EnterWrite(33000))
        {
            if (m_TimeProvider != null)
            {
                try
                {
                    PCInstrumentTime CurrentKnowledgeTime = PCInstrumentTime.Now;

                    // Execute the TX
                    foreach (ScheduledData sd in m_ScheduledData)
                    {
                        if (CurrentKnowledgeTime >= sd.TransmissionTime)
                        {
                            sd.Execute();

                            // Remove all data.
                            RemoveList.Add(sd);
                        }
                    }

                    foreach (ScheduledData sd in RemoveList)
                    {
                        m_ScheduledData.Remove(sd);
                    }
                    RemoveList.Clear();
                }
                catch (Exception ex)
                {
                }
            }
        }
    }
}
