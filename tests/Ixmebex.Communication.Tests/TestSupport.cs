using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading;
using Ixmebex.Communication;
using Ixmebex.Generic.DataTypes.Primitives;
using Ixmebex.Helpers;
using Ixmebex.Time;
using Ixmebex.UID;
using NshDevice;
using Xunit;

// The NSH port's slot power and the stand-in ports are shared: run one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixmebex.Communication.Tests
{
    /// <summary>
    /// ModuleInitializer makes Initialise run once when the test assembly loads, before any test
    /// touches the library.
    /// </summary>
    internal static class TestSetup
    {
        /// <summary>
        /// Points the ESH address at this machine before the library reads it. The library's timers sleep on
        /// thread pool threads while its connections wait 500 ms for their pool callbacks: give the pool room.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialise()
        {
            Environment.SetEnvironmentVariable("IXMEBEX_ESH_IP_ADDRESS", "127.0.0.1");
            ThreadPool.SetMinThreads(64, 64);
        }

        /// <summary>
        /// A shared counter, changed only through Interlocked, so concurrent callers get distinct
        /// values.
        /// </summary>
        private static int s__nNextBasePort = 4000;

        /// <summary>
        /// A free base port for a device stand-in (the management port must stay under 10000)
        /// </summary>
        public static int NextBasePort()
        {
            // Interlocked.Add returns the incremented value, so the first call gives 4100, the
            // next 4200, and so on in steps of 100.
            return Interlocked.Add(ref s__nNextBasePort, 100);
        }

        /// <summary>
        /// Checks the condition first, so a condition already true returns at once. Otherwise it
        /// re-checks every 20 ms and fails the test with the sWhat message once nTimeoutMs has
        /// passed. An exception thrown by the condition propagates to the test.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int nTimeoutMs = 10000, string sWhat = "condition")
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(sw.ElapsedMilliseconds < nTimeoutMs, "Timed out waiting for " + sWhat);
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>
    /// The caller's time provider
    /// </summary>
    public class TestTimeProvider : ITimeProvider
    {
        /// <summary>
        /// Holds the latest callback per UID: registering a UID again replaces its action.
        /// </summary>
        public readonly ConcurrentDictionary<long, Action> Registered = new ConcurrentDictionary<long, Action>();
        /// <summary>
        /// Keeps every deregistration in call order, duplicates included.
        /// </summary>
        public readonly ConcurrentQueue<long> Deregistered = new ConcurrentQueue<long>();
        public readonly ConcurrentQueue<Tuple<long, InstrumentTime, CommonTime>> Offsets = new ConcurrentQueue<Tuple<long, InstrumentTime, CommonTime>>();
        /// <summary>
        /// When null, GetApproximateCommonTime uses the current UTC time; setting it pins the
        /// common time a test sees.
        /// </summary>
        public DateTime? CommonTimeNow;
        public int NSHTimeSetCount;
        public bool TimeStable = true;

        public void RegisterTimeOriginator(long nUID, Action requestTimeOffset) { Registered[nUID] = requestTimeOffset; }
        public void DeregisterTimeOriginator(long nUID) { Deregistered.Enqueue(nUID); }
        public void NewTimeOffsetHandler(long nUID, InstrumentTime nshTime, CommonTime ptpTime) { Offsets.Enqueue(Tuple.Create(nUID, nshTime, ptpTime)); }
        public CommonTime GetApproximateCommonTime() { return new CommonTime((CommonTimeNow ?? DateTime.UtcNow).Ticks); }
        public void NSHTimeSetFromPC() { Interlocked.Increment(ref NSHTimeSetCount); }
        public bool IsTimeStable() { return TimeStable; }
    }

    /// <summary>
    /// Collects what a SuperDelegate hands a subscriber
    /// </summary>
    public class Collector
    {
        public readonly ConcurrentQueue<IList<EventArgs>> Calls = new ConcurrentQueue<IList<EventArgs>>();

        public void Handler(object sender, IList<EventArgs> eaList) { Calls.Enqueue(eaList); }

        /// <summary>
        /// Flattens every call's list in arrival order and keeps only the items of type T.
        /// </summary>
        public List<T> All<T>() where T : EventArgs { return Calls.SelectMany(c => c).OfType<T>().ToList(); }
    }

    /// <summary>
    /// Collects the data packets a device receives
    /// </summary>
    public class Received
    {
        public readonly ConcurrentQueue<DataByte> Bytes = new ConcurrentQueue<DataByte>();

        /// <summary>
        /// Casts the event to ReceivedDataEventArgs, so any other event type throws
        /// InvalidCastException.
        /// </summary>
        public void Handler(object sender, EventArgs e) { foreach (DataByte b in ((ReceivedDataEventArgs)e).DataPkt.RawData) Bytes.Enqueue(b); }

        /// <summary>
        /// Rebuilt on each read from the bytes so far, one char per Data byte, so a poll can
        /// compare it while bytes are still arriving.
        /// </summary>
        public string Text { get { return new string(Bytes.Select(b => (char)b.Data).ToArray()); } }
    }

    /// <summary>
    /// An NSH stand-in, and a factory with a navigation controller connected to it the way a caller connects one
    /// </summary>
    public sealed class NshSession : IDisposable
    {
        public readonly NshDeviceServer Device;
        public readonly TestTimeProvider TimeProvider = new TestTimeProvider();
        public readonly CommunicationFactory Factory;
        public readonly NavControllerDeviceUID UID = new NavControllerDeviceUID();
        public readonly INavigationController Controller;
        public readonly Collector Alarms = new Collector(), Events = new Collector(), Properties = new Collector(),
                                  Connected = new Collector(), States = new Collector();
        /// <summary>
        /// Field initializers run before the constructor body, so BasePort is fixed before the
        /// device binds to it.
        /// </summary>
        public readonly int BasePort = TestSetup.NextBasePort();

        public NshSession(bool bEsh = false, string sFirmware = null, bool bConnect = true)
        {
            Device = new NshDeviceServer(IPAddress.Loopback, BasePort, bEsh);
            Device.Firmware = sFirmware ?? Device.Firmware;
            // The device starts before the factory and controller exist, so it is listening by the
            // time Connect runs.
            Device.Start();
            Factory = new CommunicationFactory(TimeProvider);
            // Subscribing before the controller is added lets the collectors see events from
            // adding and connecting it.
            Factory.SubscribeTo_DeviceAlarms(Alarms.Handler, 0);
            Factory.SubscribeTo_DeviceEvents(Events.Handler, 0);
            Factory.SubscribeTo_NavControllerPropertyChanged(Properties.Handler, 0);
            Factory.SubscribeTo_NavControllerConnected(Connected.Handler, 0);
            Assert.True(Factory.AddController(bEsh ? ControllerType.EthernetSerialHub : ControllerType.NavigationController, UID));
            Controller = Factory.GetFirstNavigationController();
            Controller.SubscribeTo_CommunicationState(States.Handler, 0);
            if (bConnect)
            {
                Controller.Connect(IPAddress.Loopback, BasePort);
                // The constructor treats a non-empty port list as the sign that the connection is
                // ready.
                TestSetup.WaitFor(() => Controller.GetAvailablePorts().Count > 0, 10000, "the port list");
            }
        }

        /// <summary>
        /// Shuts down every navigation controller the factory holds, not just Controller. Each is
        /// un-initialised before it is disconnected, and the device is disposed last.
        /// </summary>
        public void Dispose()
        {
            foreach (INavigationController controller in Factory.GetAllNavigationControllers())
            {
                controller.UnInitialise();
                controller.Disconnect();
            }
            Device.Dispose();
        }
    }
}

namespace Ixmebex.Communication.Tests
{
    /// <summary>
    /// Builds discovery identify messages as a device sends them (big-endian fields)
    /// </summary>
    public static class IdentifyMessage
    {
        /// <summary>
        /// Fields are written in a fixed order and width, so every message built is 102 bytes. A
        /// string longer than its field makes CopyTo throw.
        /// </summary>
        public static byte[] Build(int nType = 0, string sVersion = "1.0", string sMaker = "Ixmebex", int nDeviceType = 0x1F94,
                                   long nUniqueID = 0x0102030405060708, string sName = "Lodestar 12", ushort nTcpPort = 4001)
        {
            System.Collections.Generic.List<byte> message = new System.Collections.Generic.List<byte>();
            message.AddRange(BigEndian(nType));
            message.AddRange(Padded(sVersion, 4));
            message.AddRange(Padded(sMaker, 16));
            message.AddRange(BigEndian(nDeviceType));
            message.AddRange(BigEndian(3110));
            message.AddRange(BigEndian(2));
            // BitConverter gives host byte order and Array.Reverse flips it. On a little-endian
            // host the default ID goes out as 01 02 03 04 05 06 07 08.
            byte[] uniqueID = BitConverter.GetBytes(nUniqueID);
            Array.Reverse(uniqueID);
            message.AddRange(uniqueID);
            message.AddRange(BigEndian(77));
            message.AddRange(Padded(sName, 32));
            message.AddRange(new byte[] { 255, 255, 255, 0 });
            message.AddRange(new byte[] { 127, 0, 0, 9 });
            message.AddRange(new byte[12]);
            // The port is the only two-byte field, high byte first: 4001 (0x0FA1) becomes 0F A1.
            message.Add((byte)(nTcpPort >> 8));
            message.Add((byte)nTcpPort);
            return message.ToArray();
        }

        private static byte[] BigEndian(int n)
        {
            // Most significant byte first: 0x1F94 becomes 00 00 1F 94. Each cast keeps the low 8
            // bits of its shift.
            return new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n };
        }

        /// <summary>
        /// Zero-filled to nLength. Characters outside ASCII become '?', and text longer than
        /// nLength makes CopyTo throw ArgumentException.
        /// </summary>
        private static byte[] Padded(string s, int nLength)
        {
            byte[] bytes = new byte[nLength];
            System.Text.Encoding.ASCII.GetBytes(s).CopyTo(bytes, 0);
            return bytes;
        }
    }
}
