// The library's example: connects to an NSH (or its stand-in), prints its status and ports,
// sends a line through its first port and prints what comes back.
// Usage: dotnet run --project examples/NshExample -- [address] [management port]
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using Ixmebex.Communication;
using Ixmebex.Generic.DataTypes.Primitives;
using Ixmebex.Helpers;
using Ixmebex.Time;
using Ixmebex.UID;

namespace NshExample
{
    /// <summary>
    /// The caller's part: a time provider with the PC's clock as common time
    /// </summary>
    public class PCClockTimeProvider : ITimeProvider
    {
        /// <summary>
        /// Registration and deregistration keep nothing, so no originator is ever asked for a time
        /// offset through this provider.
        /// </summary>
        public void RegisterTimeOriginator(long nUID, Action requestTimeOffset) { }
        public void DeregisterTimeOriginator(long nUID) { }
        /// <summary>
        /// Prints each offset handed in, as the NSH's UID, its instrument time and the matching
        /// common time; nothing is stored.
        /// </summary>
        public void NewTimeOffsetHandler(long nUID, InstrumentTime nshTime, CommonTime ptpTime)
        {
            Console.WriteLine("NSH {0}: instrument time {1} at {2}", nUID, nshTime, ptpTime);
        }
        /// <summary>
        /// DateTime.UtcNow.Ticks counts 100 ns units since 0001-01-01 UTC, the same unit and epoch
        /// that CommonTime holds.
        /// </summary>
        public CommonTime GetApproximateCommonTime() { return new CommonTime(DateTime.UtcNow.Ticks); }
        public void NSHTimeSetFromPC() { }
        public bool IsTimeStable() { return true; }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            IPAddress address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            int nPort = args.Length > 1 ? int.Parse(args[1]) : 4000;

            CommunicationFactory factory = new CommunicationFactory(new PCClockTimeProvider());
            factory.AddController(ControllerType.NavigationController, new NavControllerDeviceUID());
            INavigationController nsh = factory.GetFirstNavigationController();
            nsh.Connect(address, nPort);
            // Waits at most 50 × 100 ms = 5 s for the NSH to report ports, and goes on regardless,
            // so the status lines below may print before any port is known.
            for (int i = 0; i < 50 && nsh.GetAvailablePorts().Count == 0; i++)
            {
                Thread.Sleep(100);
            }

            Console.WriteLine("Firmware    {0}", nsh.GetFirmware());
            Console.WriteLine("IP address  {0}", nsh.GetIPAddress());
            Console.WriteLine("Net mask    {0}", nsh.GetNetMask());
            Console.WriteLine("Supplies    48V {0}, 24V {1}, 5V {2}, 3V3 {3}, TEMP {4}, TCVR3 {5}, TCVR4 {6}, TCVR5 {7}",
                              nsh.Get48VoltsPSUStatus(), nsh.Get24VoltsPSUStatus(), nsh.Get5VoltsPSUStatus(), nsh.Get3v3VoltsPSUStatus(),
                              nsh.GetTempPSUStatus(), nsh.GetTcvr3PSUStatus(), nsh.GetTcvr4PSUStatus(), nsh.GetTcvr5PSUStatus());
            List<string> ports = factory.GetAvailablePorts(false);
            Console.WriteLine("Ports       {0}", string.Join(", ", ports));

            if (ports.Count > 0)
            {
                // GetDeviceAddRef is paired with ReleaseDevice on the same name below, so the port
                // is released once the reply has been waited for.
                ICommunicationDevice port = factory.GetDeviceAddRef(ports[0]);
                port.SubscribeForReception((sender, e) =>
                {
                    // The handler's argument is cast to ReceivedDataEventArgs, and each received
                    // byte is printed with its own time stamp.
                    foreach (DataByte b in ((ReceivedDataEventArgs)e).DataPkt.RawData)
                    {
                        Console.WriteLine("{0} received 0x{1:X2} at {2}", ports[0], b.Data, b.TimeStamp);
                    }
                });
                port.Transmit(Encoding.ASCII.GetBytes("Hello NSH\r\n"));
                // Replies that come in during this second are printed by the handler above before
                // the port is released.
                Thread.Sleep(1000);
                factory.ReleaseDevice(ports[0]);
            }

            nsh.UnInitialise();
            nsh.Disconnect();
        }
    }
}
