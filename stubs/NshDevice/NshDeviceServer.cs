// Stand-in for the device the library talks to: an NSH navigation sensor hub or, in ESH mode, a
// Ranger 2 Mini Ethernet Serial Hub. It is not the device's firmware: it answers the management
// console commands the library sends with the replies its regexes read, receives firmware and FPGA
// images by XModem, keeps what the control ports set, and loops every byte sent to a data port back
// as NSH timestamped data (over UDP to the ESH multicast group in ESH mode).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NshDevice
{
    public class NshDeviceServer : IDisposable
    {
        public const string s__sESHMulticastAddress = "230.229.228.227";

        private const byte SOH = 0x01, STX = 0x02, EOT = 0x04, ACK = 0x06, NAK = 0x15, CAN = 0x18;

        private readonly IPAddress m_Address;
        private readonly int m_nBasePort;
        private readonly bool m_bEsh;
        private readonly List<TcpListener> m_Listeners = new List<TcpListener>();
        private readonly List<UdpClient> m_UdpClients = new List<UdpClient>();
        private readonly List<TcpClient> m_Connections = new List<TcpClient>();
        private readonly Stopwatch m_InstrumentClock = Stopwatch.StartNew();
        private TimeSpan m_ClockOffset = TimeSpan.Zero;
        private bool m_bStopped;

        public NshDeviceServer(IPAddress address, int nBasePort, bool bEsh = false)
        {
            m_Address = address;
            m_nBasePort = nBasePort;
            m_bEsh = bEsh;
            IPAddressReported = address.ToString();
        }

        // What the device reports and keeps; tests may change it while it runs.
        public string Firmware = "2.0.3.106";
        public string IPAddressReported;
        public string NetMask = "255.255.255.0";
        public int SyncOffset;
        public string SyncMode = "off";
        public string Watchdog = "off";
        public DateTime TimeSilentUntil = DateTime.MinValue;
        public bool CancelXModem;
        public byte[] LastImage;
        public string LastLoadCommand;
        public readonly ConcurrentDictionary<string, string> Supplies = new ConcurrentDictionary<string, string>(
            new Dictionary<string, string> { { "48V", "OK" }, { "24V", "OK" }, { "5V", "OK" }, { "3V3", "OK" }, { "TEMP", "OK" },
                                             { "TCVR3", "24V" }, { "TCVR4", "24V" }, { "TCVR5", "OFF" } });
        public readonly ConcurrentQueue<string> ControlLines = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<string> Commands = new ConcurrentQueue<string>();
        public readonly ConcurrentQueue<Tuple<uint, uint>> ScheduledTransmissions = new ConcurrentQueue<Tuple<uint, uint>>();
        public int ManagementConnections;

        private string[] SerialPorts { get { return m_bEsh ? new[] { "1A", "1B" } : new[] { "1A", "1B", "2A" }; } }

        public int DataPort(string sPort) { return m_nBasePort + 10 * (sPort[0] - '0') + 2 * (sPort[1] - 'A') + 1; }

        public int ControlPort(string sPort) { return DataPort(sPort) + 1; }

        public DateTime Clock { get { return DateTime.UtcNow + m_ClockOffset; } }

        /// <summary>
        /// The instrument clock in 100 ns ticks: seconds since the device started, from 1000.
        /// </summary>
        public long InstrumentTicks { get { return 1000 * TimeSpan.TicksPerSecond + m_InstrumentClock.Elapsed.Ticks; } }

        public void Start()
        {
            Listen(m_nBasePort, ServeConsole);
            foreach (string sPort in SerialPorts)
            {
                string sName = sPort;
                Listen(ControlPort(sName), c => ServeControl(c, sName));
                if (m_bEsh)
                {
                    ServeUdpData(DataPort(sName));
                }
                else
                {
                    Listen(DataPort(sName), ServeData);
                }
            }
            if (!m_bEsh)
            {
                Listen(ControlPort("3A"), c => ServeControl(c, "3A"));
                Listen(DataPort("3A"), ServeData);
            }
        }

        public void Dispose()
        {
            m_bStopped = true;
            foreach (TcpListener listener in m_Listeners)
            {
                listener.Stop();
            }
            foreach (UdpClient udpClient in m_UdpClients)
            {
                udpClient.Close();
            }
            DropConnections();
        }

        /// <summary>
        /// Closes every connection, as a reboot does
        /// </summary>
        public void DropConnections()
        {
            lock (m_Connections)
            {
                foreach (TcpClient client in m_Connections)
                {
                    client.Close();
                }
                m_Connections.Clear();
            }
        }

        private void Listen(int nPort, Action<TcpClient> serve)
        {
            TcpListener listener = new TcpListener(m_Address, nPort);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            m_Listeners.Add(listener);
            new Thread(() =>
            {
                while (!m_bStopped)
                {
                    TcpClient client;
                    try
                    {
                        client = listener.AcceptTcpClient();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    client.NoDelay = true;
                    lock (m_Connections)
                    {
                        m_Connections.Add(client);
                    }
                    new Thread(() =>
                    {
                        try
                        {
                            serve(client);
                        }
                        catch (Exception)
                        {
                        }
                        lock (m_Connections)
                        {
                            m_Connections.Remove(client);
                        }
                        client.Close();
                    }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        #region Management console

        private void ServeConsole(TcpClient client)
        {
            Interlocked.Increment(ref ManagementConnections);
            NetworkStream stream = client.GetStream();
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == '\n')
                {
                    continue;
                }
                if (b != '\r')
                {
                    line.Append((char)b);
                    continue;
                }

                string sCommand = line.ToString().Trim();
                line.Clear();
                Commands.Enqueue(sCommand);
                if (sCommand.StartsWith("Software Load "))
                {
                    ReceiveImage(stream, sCommand, Convert.ToInt32(sCommand.Split(' ')[2], 16));
                }
                else if (sCommand.StartsWith("FPGA Load "))
                {
                    if (ReceiveImage(stream, sCommand, int.Parse(sCommand.Split(' ')[4])))
                    {
                        while ((b = stream.ReadByte()) >= 0 && b != '\r')
                        {
                        }
                        foreach (string sStage in new[] { "CRC Checking", "Erase", "Programming UROW", "Verifying Array" })
                        {
                            Write(stream, sStage + "\r\n");
                            Thread.Sleep(300);
                        }
                        Write(stream, "Completed Successfully\r\n>");
                    }
                }
                else if (sCommand == "boot hard")
                {
                    DropConnections();
                    return;
                }
                else
                {
                    string sReply = Answer(sCommand);
                    if (sReply != null)
                    {
                        Write(stream, sReply + "\r\n>");
                    }
                }
            }
        }

        /// <summary>
        /// The reply to a console command, or null to stay silent
        /// </summary>
        public string Answer(string sCommand)
        {
            string[] words = sCommand.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            DateTime clock = Clock;
            switch (sCommand)
            {
                case "port":
                    return string.Join("\r\n", SerialPorts.Select(p => string.Format(
                               "serial port {0} serial 9600,8,N,1 tcp server data {1} control {2}", p, DataPort(p), ControlPort(p)))) +
                           (m_bEsh ? "" : string.Format("\r\ntrigger port 3A trigger c1000 w30 rnr tcp server data {0} control {1}",
                                                        DataPort("3A"), ControlPort("3A")));
                case "net":
                    return string.Format("ncu ip address {0}\r\nnsh network mask {1}\r\nmanagement port {2}", IPAddressReported, NetMask, m_nBasePort);
                case "time":
                    return DateTime.UtcNow < TimeSilentUntil ? null : clock.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
                case "date":
                    return clock.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);
                case "version":
                    return "Firmware : " + Firmware + "\r\n" + Answer("fpga");
                case "fpga":
                    return "FPGA U2  : 1A2B nav\r\nFPGA U3  : 3C4D io\r\nFPGA U26 : 5E6F tcvr\r\nFPGA U63 : 7A8B pwr";
                case "PSUStatus diag":
                    return string.Join("\r\n", Supplies.OrderBy(s => s.Key.StartsWith("TCVR")).ThenBy(s => s.Key).Select(s =>
                        s.Key + ": " + s.Value + (s.Key.StartsWith("TCVR") && s.Value.EndsWith("V") ? " [" + s.Value.TrimEnd('V') + ".1V 0.52A]" : "")));
                case "status":
                    lock (m_Connections)
                    {
                        return m_Connections.Count + " Active connections";
                    }
                case "tms":
                    return string.Format(CultureInfo.InvariantCulture, "$PSONTMS,{0:F7},{1:F7},5,A", InstrumentTicks / 1e7,
                                         (DateTime.UtcNow - DateTime.UnixEpoch).Ticks / 1e7);
                case "sync track":
                case "sync off":
                    SyncMode = words[1];
                    return "";
                case "watchdog on":
                    Watchdog = "on";
                    return "";
            }

            if (sCommand.StartsWith("net ip = "))
            {
                IPAddressReported = words[3];
            }
            else if (sCommand.StartsWith("net netmask = "))
            {
                NetMask = words[3];
            }
            else if (sCommand.StartsWith("time "))
            {
                m_ClockOffset += clock.Date + TimeSpan.Parse(words[1], CultureInfo.InvariantCulture) - clock;
            }
            else if (sCommand.StartsWith("date "))
            {
                m_ClockOffset += DateTime.ParseExact(words[1], "dd/MM/yyyy", CultureInfo.InvariantCulture) + clock.TimeOfDay - clock;
            }
            else if (sCommand.StartsWith("sync offset "))
            {
                SyncOffset = int.Parse(words[2]);
            }
            else if (sCommand.StartsWith("watchdog override "))
            {
                Watchdog = "override " + words[2];
            }
            else if (sCommand.StartsWith("psu ") && words.Length == 3)
            {
                Supplies[words[1]] = words[2];
            }
            else if (sCommand.StartsWith("silence ") && words.Length == 2)
            {
                TimeSilentUntil = DateTime.UtcNow.AddSeconds(double.Parse(words[1], CultureInfo.InvariantCulture));
            }
            else if (sCommand.Length > 0)
            {
                return "unknown command " + sCommand;
            }
            return "";
        }

        /// <summary>
        /// Receives an image by XModem (CRC mode, 128 and 1024 byte blocks) and keeps it trimmed to its length
        /// </summary>
        /// <returns>True when the transfer completed</returns>
        private bool ReceiveImage(NetworkStream stream, string sCommand, int nLength)
        {
            LastLoadCommand = sCommand;
            List<byte> image = new List<byte>();
            byte nExpectedBlock = 1;
            stream.ReadTimeout = 500;
            try
            {
                for (int nTry = 0; ; nTry++)
                {
                    if (CancelXModem)
                    {
                        stream.Write(new byte[] { CAN, CAN }, 0, 2);
                        return false;
                    }
                    stream.WriteByte((byte)'C');
                    try
                    {
                        int nHeader = ReadUnescaped(stream);
                        if (nHeader == SOH || nHeader == STX)
                        {
                            stream.ReadTimeout = 10000;
                            while (nHeader != EOT)
                            {
                                int nSize = nHeader == STX ? 1024 : 128;
                                byte[] block = new byte[nSize + 4];
                                for (int i = 0; i < block.Length; i++)
                                {
                                    block[i] = (byte)ReadUnescaped(stream);
                                }
                                ushort nCrc = (ushort)((block[nSize + 2] << 8) | block[nSize + 3]);
                                if (block[0] != (byte)~block[1] || Crc16(block, 2, nSize) != nCrc)
                                {
                                    stream.WriteByte(NAK);
                                }
                                else
                                {
                                    if (block[0] == nExpectedBlock)
                                    {
                                        image.AddRange(block.Skip(2).Take(nSize));
                                        nExpectedBlock++;
                                    }
                                    stream.WriteByte(ACK);
                                }
                                nHeader = ReadUnescaped(stream);
                            }
                            stream.WriteByte(ACK);
                            LastImage = image.Take(nLength).ToArray();
                            return true;
                        }
                    }
                    catch (IOException) when (nTry < 60)
                    {
                    }
                }
            }
            finally
            {
                stream.ReadTimeout = Timeout.Infinite;
            }
        }

        /// <summary>
        /// Reads a byte of a transfer: the sender doubles each 0xFF
        /// </summary>
        private static int ReadUnescaped(NetworkStream stream)
        {
            int b = stream.ReadByte();
            if (b < 0)
            {
                throw new EndOfStreamException();
            }
            if (b == 0xFF)
            {
                stream.ReadByte();
            }
            return b;
        }

        private static ushort Crc16(byte[] data, int nOffset, int nLength)
        {
            int nCrc = 0;
            for (int i = nOffset; i < nOffset + nLength; i++)
            {
                nCrc ^= data[i] << 8;
                for (int nBit = 0; nBit < 8; nBit++)
                {
                    nCrc = (nCrc & 0x8000) != 0 ? (nCrc << 1) ^ 0x1021 : nCrc << 1;
                }
            }
            return (ushort)nCrc;
        }

        private static void Write(NetworkStream stream, string sText)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(sText);
            stream.Write(bytes, 0, bytes.Length);
        }

        #endregion

        #region Serial ports

        private void ServeControl(TcpClient client, string sPort)
        {
            StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII);
            string sLine;
            while ((sLine = reader.ReadLine()) != null)
            {
                ControlLines.Enqueue(sPort + ": " + sLine);
                Console.WriteLine("{0}: {1}", sPort, sLine);
            }
        }

        /// <summary>
        /// A loopback plug on a port's TCP data connection: reads the PC's 32-bit words and sends each byte back
        /// as NSH timestamped data
        /// </summary>
        private void ServeData(TcpClient client)
        {
            NetworkStream stream = client.GetStream();
            byte[] buffer = new byte[4096];
            List<byte> pending = new List<byte>();
            int nRead;
            while ((nRead = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                pending.AddRange(buffer.Take(nRead));
                List<byte> received = new List<byte>();
                while (pending.Count >= 4)
                {
                    uint nWord = (uint)(pending[0] << 24 | pending[1] << 16 | pending[2] << 8 | pending[3]);
                    if (nWord == 0xFFFFFFFF && pending.Count >= 12)
                    {
                        uint nTimeWord = (uint)(pending[8] << 24 | pending[9] << 16 | pending[10] << 8 | pending[11]);
                        ScheduledTransmissions.Enqueue(Tuple.Create((uint)(pending[4] << 24 | pending[5] << 16 | pending[6] << 8 | pending[7]), nTimeWord & 0x7FFFFF00));
                        received.Add((byte)nTimeWord);
                        pending.RemoveRange(0, 12);
                    }
                    else if (nWord == 0xFFFFFFFF)
                    {
                        break;
                    }
                    else
                    {
                        received.Add((byte)nWord);
                        pending.RemoveRange(0, 4);
                    }
                }
                if (received.Count > 0)
                {
                    byte[] reply = Timestamp(received);
                    stream.Write(reply, 0, reply.Length);
                }
            }
        }

        /// <summary>
        /// Encodes bytes as the NSH sends them: 0xFFFFFFFF twice and the seconds word, then one word per byte
        /// holding its time within the second (ticks x 100, masked 0x3fffff00) and the byte, each byte 1 us after the one before
        /// </summary>
        public byte[] Timestamp(List<byte> bytes)
        {
            List<uint> words = new List<uint>();
            long nTicks = InstrumentTicks;
            long nSecond = -1;
            foreach (byte b in bytes)
            {
                if (nTicks / TimeSpan.TicksPerSecond != nSecond)
                {
                    nSecond = nTicks / TimeSpan.TicksPerSecond;
                    words.AddRange(new uint[] { 0xFFFFFFFF, 0xFFFFFFFF, (uint)nSecond });
                }
                words.Add((uint)((nTicks % TimeSpan.TicksPerSecond * 100) & 0x3fffff00) | b);
                nTicks += 10;
            }
            return words.SelectMany(w => new[] { (byte)(w >> 24), (byte)(w >> 16), (byte)(w >> 8), (byte)w }).ToArray();
        }

        /// <summary>
        /// An ESH data port: datagrams sent to it go back to the ESH multicast group on the same port.
        /// The socket joins the group: the host then takes the group's datagrams, also for the library's receiver on the port.
        /// </summary>
        private void ServeUdpData(int nPort)
        {
            UdpClient udpClient = new UdpClient();
            udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udpClient.Client.Bind(new IPEndPoint(m_Address, nPort));
            IPAddress group = IPAddress.Parse(s__sESHMulticastAddress);
            udpClient.JoinMulticastGroup(group, m_Address);
            m_UdpClients.Add(udpClient);
            new Thread(() =>
            {
                IPEndPoint from = null;
                try
                {
                    while (true)
                    {
                        byte[] datagram = udpClient.Receive(ref from);
                        udpClient.Send(datagram, datagram.Length, new IPEndPoint(group, nPort));
                    }
                }
                catch (Exception)
                {
                }
            }) { IsBackground = true }.Start();
        }

        #endregion
    }
}
