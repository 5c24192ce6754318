/*
 * Exercises the network transports a CommunicationFactory builds from a device name: a TCP port
 * against a loopback listener, a UDP port against a loopback UdpClient, and the factory's check
 * for two interfaces sharing one subnet. The port tests create their own factory with a
 * TestTimeProvider, register a NetController, and then drive the port over real loopback sockets.
 * Port lifetime follows reference counts: GetDeviceAddRef hands back the same port for the same
 * name, and ReleaseDevice returns false while references remain and true when the last one goes.
 * The tests see that last release as end of stream on the peer.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ixmebex.Communication;
using Ixmebex.Helpers;
using Ixmebex.UID;
using Xunit;

namespace Ixmebex.Communication.Tests
{
    /// <summary>
    /// TCP port; UDP port; ambiguous network alarm
    /// </summary>
    public class NetworkPortTests
    {
        /// <summary>
        /// Loops because NetworkStream.Read may return fewer bytes than asked. It fills the buffer
        /// until exactly nCount bytes have arrived, and fails the test if Read returns 0, which
        /// means the peer closed the stream. The bytes come back as ASCII so that callers can
        /// compare plain strings.
        /// </summary>
        private static string Read(NetworkStream stream, int nCount)
        {
            byte[] buffer = new byte[nCount];
            int nRead = 0;
            while (nRead < nCount)
            {
                int n = stream.Read(buffer, nRead, nCount - nRead);
                Assert.True(n > 0, "the connection closed");
                nRead += n;
            }
            return Encoding.ASCII.GetString(buffer);
        }

        [Fact]
        public void ATcpPortConnectsTransmitsReceivesSchedulesReconnectsAndCloses()
        {
            // Port 0 lets the OS pick a free port. The chosen port is read back from LocalEndpoint
            // to build the "host:port" name that the factory turns into a TCP port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string sName = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            CommunicationFactory factory = new CommunicationFactory(new TestTimeProvider());
            // Registers a NetController under a fresh DeviceUID before any network device is
            // requested, as the UDP test also does.
            factory.AddController(ControllerType.NetController, new DeviceUID());

            ICommunicationDevice port = factory.GetDeviceAddRef(sName);
            // Connected already holds before the listener accepts, because the completed
            // connection waits in the listener's backlog.
            Assert.Equal(ConnectionStatus.Connected, port.Connected);
            TcpClient peer = listener.AcceptTcpClient();
            // A 5 second receive timeout turns a missing byte into an exception instead of a hung
            // test.
            peer.ReceiveTimeout = 5000;
            NetworkStream peerStream = peer.GetStream();

            Received received = new Received();
            port.SubscribeForReception(received.Handler);
            PCInstrumentTime before = PCInstrumentTime.Now;
            peerStream.Write(Encoding.ASCII.GetBytes("abc"));
            TestSetup.WaitFor(() => received.Text == "abc", 5000, "the received bytes");
            // Received bytes are stamped on the PC clock with originator 1, at a time bracketed by
            // the moment before the write and the moment of the check.
            Assert.All(received.Bytes, b => Assert.True(b.TimeStamp.Originator == 1 && b.TimeStamp >= before && b.TimeStamp <= PCInstrumentTime.Now));

            Assert.True(port.Transmit(Encoding.ASCII.GetBytes("xyz")));
            Assert.Equal("xyz", Read(peerStream, 3));

            // The stopwatch starts before the scheduled transmit, so the peer's side can confirm
            // that the bytes did not arrive before the 300 ms had passed.
            Stopwatch sw = Stopwatch.StartNew();
            Assert.True(port.Transmit(Encoding.ASCII.GetBytes("late"), PCInstrumentTime.Now + TimeSpan.FromMilliseconds(300)));
            Assert.Equal("late", Read(peerStream, 4));
            Assert.True(sw.ElapsedMilliseconds >= 300);

            // Reconnect drops the socket and opens a new one. The listener accepts a second
            // client, the old peer reads 0 bytes (end of stream), and later transmits go to the
            // new connection.
            port.Reconnect();
            TcpClient peer2 = listener.AcceptTcpClient();
            peer2.ReceiveTimeout = 5000;
            Assert.Equal(0, peerStream.Read(new byte[1], 0, 1));
            Assert.True(port.Transmit(Encoding.ASCII.GetBytes("again")));
            Assert.Equal("again", Read(peer2.GetStream(), 5));

            // A second GetDeviceAddRef raises the count to two. The first ReleaseDevice therefore
            // returns false and leaves the port connected, and the second returns true and closes
            // the socket, which peer2 sees as end of stream.
            Assert.Same(port, factory.GetDeviceAddRef(sName));
            Assert.False(factory.ReleaseDevice(sName));
            Assert.Equal(ConnectionStatus.Connected, port.Connected);
            Assert.True(factory.ReleaseDevice(sName));
            Assert.Equal(0, peer2.GetStream().Read(new byte[1], 0, 1));

            // A new reference after the full release opens a fresh connection, so a third accept
            // is needed.
            port = factory.GetDeviceAddRef(sName);
            TcpClient peer3 = listener.AcceptTcpClient();
            peer3.ReceiveTimeout = 5000;
            // A transmit scheduled 300 ms ahead is accepted, but disposing the port straight away
            // drops it: peer3 reads end of stream instead of the five bytes.
            Assert.True(port.Transmit(Encoding.ASCII.GetBytes("never"), PCInstrumentTime.Now + TimeSpan.FromMilliseconds(300)));
            ((IDisposable)port).Dispose();
            Assert.Equal(0, peer3.GetStream().Read(new byte[5], 0, 5));
            listener.Stop();
        }

        [Fact]
        public void AUdpPortTransmitsReceivesWakesItsMacAddressAndHandsOnDiscoveries()
        {
            // The peer binds to loopback on an OS-chosen port and plays the remote device.
            using (UdpClient peer = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                peer.Client.ReceiveTimeout = 5000;
                int nRxPort;
                // The probe takes a free port number and is disposed at once, so the UDP port can
                // bind to that number for reception.
                using (UdpClient probe = new UdpClient(0))
                {
                    nRxPort = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
                }
                string sSettings = EthernetHelpers.FormatUDPSettings(UDPTransferMode.Unicast, "127.0.0.1", ((IPEndPoint)peer.Client.LocalEndPoint).Port,
                                                                     UDPTransferMode.Unicast, "0.0.0.0", nRxPort);
                CommunicationFactory factory = new CommunicationFactory(new TestTimeProvider());
                factory.AddController(ControllerType.NetController, new DeviceUID());

                UDPPort port = Assert.IsType<UDPPort>(factory.GetDeviceAddRef(sSettings));
                Assert.Equal(sSettings, port.GetName());
                IPEndPoint from = null;

                Assert.True(port.Transmit(Encoding.ASCII.GetBytes("data")));
                Assert.Equal("data", Encoding.ASCII.GetString(peer.Receive(ref from)));

                Received received = new Received();
                port.SubscribeForReception(received.Handler);
                // The throwing subscriber sits beside the collector to show that one failing
                // handler does not stop delivery to the others.
                port.SubscribeForReception((s, e) => throw new InvalidOperationException());
                DiscoveredDeviceDetails discovered = null;
                port.SubscribeForDiscovery((s, e) => discovered = (DiscoveredDeviceDetails)e);
                IPEndPoint portAddress = new IPEndPoint(IPAddress.Loopback, nRxPort);
                peer.Send(Encoding.ASCII.GetBytes("back"), 4, portAddress);
                TestSetup.WaitFor(() => received.Text == "back", 5000, "the received datagram");
                Assert.All(received.Bytes, b => Assert.Equal(1, b.TimeStamp.Originator));
                // Plain data raises no discovery event.
                Assert.Null(discovered);

                // An identify message is decoded into a DiscoveredDeviceDetails and is also
                // delivered as ordinary bytes. Reception ends up holding the 4 bytes of "back"
                // plus every identify byte.
                byte[] identify = IdentifyMessage.Build();
                peer.Send(identify, identify.Length, portAddress);
                TestSetup.WaitFor(() => discovered != null, 5000, "the discovery");
                Assert.Equal(DiscoveredDeviceDetails.EDeviceTypes.Lodestar, discovered.DeviceType);
                Assert.Equal(4001, discovered.TCPCommandPort);
                TestSetup.WaitFor(() => received.Bytes.Count == 4 + identify.Length, 5000, "the identify bytes");

                // Once a MAC address is set, SendBreak sends a wake-on-LAN magic packet: six 0xFF
                // bytes, the MAC repeated 16 times, and one zero byte, 103 bytes in all. The
                // 48-bit value is written most significant byte first, so 0x00A0B1C2D3E4 becomes
                // 00 A0 B1 C2 D3 E4.
                port.MacAddress = 0x00A0B1C2D3E4;
                Assert.True(port.SendBreak(100));
                byte[] magic = peer.Receive(ref from);
                byte[] mac = { 0x00, 0xA0, 0xB1, 0xC2, 0xD3, 0xE4 };
                Assert.Equal(Enumerable.Repeat((byte)0xFF, 6).Concat(Enumerable.Repeat(mac, 16).SelectMany(m => m)).Concat(new byte[] { 0 }), magic);

                // Releasing the only reference returns true and disconnects the port.
                Assert.True(factory.ReleaseDevice(sSettings));
                Assert.Equal(ConnectionStatus.NotConnected, port.Connected);
                // Appending ";NSH\2B" gives a distinct name that the factory also accepts and
                // reports back unchanged.
                string sPowered = sSettings + ";NSH\\2B";
                Assert.Equal(sPowered, factory.GetDeviceAddRef(sPowered).GetName());
                Assert.True(factory.ReleaseDevice(sPowered));
            }
        }

        /// <summary>
        /// Runs the ip command-line tool and fails the test with its standard error text if it
        /// exits with a non-zero code.
        /// </summary>
        private static void Ip(string sArguments)
        {
            using (Process ip = Process.Start(new ProcessStartInfo("ip", sArguments) { RedirectStandardError = true }))
            {
                ip.WaitForExit();
                Assert.True(ip.ExitCode == 0, "ip " + sArguments + ": " + ip.StandardError.ReadToEnd());
            }
        }

        [Fact]
        public void TwoInterfacesOnOneSubnetRaiseTheAmbiguousNetworkAlarm()
        {
            // Fails fast unless IXMEBEX_PRIVATE_NETNS is "1", because the test adds and removes
            // real interfaces.
            Assert.True(Environment.GetEnvironmentVariable("IXMEBEX_PRIVATE_NETNS") == "1",
                        "Run the tests with ./test.sh: this test adds interfaces to its private network namespace");
            CommunicationFactory factory = new CommunicationFactory(new TestTimeProvider());
            Collector alarms = new Collector();
            factory.SubscribeTo_DeviceAlarms(alarms.Handler, 0);

            // With no overlapping interfaces, the check publishes exactly one alarm of this type,
            // in the Clear state.
            factory.CheckForAmbiguousNetworkConfiguration();
            DeviceAlarmEventArgs cleared = alarms.All<DeviceAlarmEventArgs>().Single();
            Assert.Equal(DeviceAlarms.AmbiguousNetworkConfigurationDetected, cleared.AlarmType);
            Assert.Equal(DeviceAlarmState.Clear, cleared.AlarmState);

            Ip("link add ixa type veth peer name ixb");
            try
            {
                Ip("addr add 10.77.0.1/24 dev ixa");
                Ip("addr add 10.77.0.2/24 dev ixb");
                Ip("link set ixa up");
                Ip("link set ixb up");

                // The check now raises the alarm. Its single parameter names both interfaces and
                // gives the subnet as network/mask in dotted form.
                factory.CheckForAmbiguousNetworkConfiguration();
                DeviceAlarmEventArgs raised = alarms.All<DeviceAlarmEventArgs>().Last();
                Assert.Equal(DeviceAlarmState.Raise, raised.AlarmState);
                Assert.Contains("ixa", raised.Params.Single());
                Assert.Contains("ixb", raised.Params.Single());
                Assert.Contains("10.77.0.0/255.255.255.0", raised.Params.Single());
            }
            finally
            {
                // Deleting one end of a veth pair removes both ends, so this one call cleans up
                // even after a failed assertion.
                Ip("link del ixa");
            }
        }
    }
}
