// Runs the NSH / ESH device stand-in (see NshDeviceServer.cs) until it is stopped.
// Options: --address 127.0.0.1  --port 4000  --firmware 2.0.3.106  --esh
using System;
using System.Net;
using System.Threading;

namespace NshDevice
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            IPAddress address = IPAddress.Loopback;
            int nBasePort = 4000;
            bool bEsh = false;
            string sFirmware = null;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--address": address = IPAddress.Parse(args[++i]); break;
                    case "--port": nBasePort = int.Parse(args[++i]); break;
                    case "--firmware": sFirmware = args[++i]; break;
                    case "--esh": bEsh = true; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return;
                }
            }

            using (NshDeviceServer server = new NshDeviceServer(address, nBasePort, bEsh))
            {
                if (sFirmware != null)
                {
                    server.Firmware = sFirmware;
                }
                server.Start();
                Console.WriteLine("{0} stand-in on {1}:{2}; console commands 'psu <supply> <state>' and 'silence <seconds>' act on it. Ctrl+C stops it.",
                                  bEsh ? "ESH" : "NSH", address, nBasePort);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
