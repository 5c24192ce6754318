/*
 * Checks the PC serial controller against a real port pair. socat links two pseudo-terminals; the
 * controller opens one, and a plain SerialPort opens the other. Bytes written from the far end
 * must arrive with timestamps spaced by at least one byte-time at 9600 baud. The test then checks
 * the controller's immediate and scheduled transmits, a break and close. socat is killed in
 * finally, even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using Ixmebex.Communication;
using Ixmebex.Helpers;
using Ixmebex.UID;
using Xunit;

namespace Ixmebex.Communication.Tests
{
    /// <summary>
    /// PC serial port, on a pseudo-terminal pair made by socat
    /// </summary>
    public class SerialPortTests
    {
        [Fact]
        public void APcSerialPortTransmitsReceivesSpreadsTimestampsByTheBaudRateAndSchedules()
        {
            string sDirectory = Directory.CreateTempSubdirectory("pty").FullName;
            string sPortA = Path.Combine(sDirectory, "ttyA"), sPortB = Path.Combine(sDirectory, "ttyB");
            // raw and echo=0 keep the terminals from altering or echoing bytes. socat creates the
            // link paths, so the test waits for them below.
            using (Process socat = Process.Start(new ProcessStartInfo("socat",
                       string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", sPortA, sPortB))))
            {
                try
                {
                    TestSetup.WaitFor(() => File.Exists(sPortA) && File.Exists(sPortB), 5000, "the pseudo-terminals");
                    CommunicationFactory factory = new CommunicationFactory(new TestTimeProvider());
                    DeviceUID uid = new DeviceUID();
                    Assert.True(factory.AddController(ControllerType.SerialController, uid));
                    ICommunicationsController controller = factory.GetCommunicatonsController(uid);
                    // The PC Serial list must match the operating system's port names, while the
                    // Lodestar list is empty here.
                    Assert.Equal(SerialPort.GetPortNames(), controller.GetAvailablePorts("PC Serial"));
                    Assert.Empty(controller.GetAvailablePorts("Lodestar"));

                    ICommunicationDevice port = controller.GetPort(sPortA, new TestTimeProvider(), false);
                    Assert.Equal(ConnectionStatus.Connected, port.Connected);
                    Assert.Equal(sPortA, port.GetName());
                    // Setting the combined 8_N_2 value must show in the separate Stopbits and
                    // Databits properties.
                    port.DataParityStop = DataParityStop.DataParityStop_8_N_2;
                    Assert.Equal(StopBits.Two, port.Stopbits);
                    Assert.Equal(8, port.Databits);

                    using (SerialPort other = new SerialPort(sPortB, 9600))
                    {
                        other.ReadTimeout = 5000;
                        other.Open();

                        Received received = new Received();
                        port.SubscribeForReception(received.Handler);
                        PCInstrumentTime before = PCInstrumentTime.Now;
                        other.Write("0123456789");
                        TestSetup.WaitFor(() => received.Text == "0123456789", 5000, "the received bytes");
                        long[] ticks = received.Bytes.Select(b => b.TimeStamp.Ticks).ToArray();
                        // At 8_N_2 one byte is 11 bits: start, 8 data and 2 stop. At 9600 baud
                        // that is 11 × 10,000,000 / 9600 = 11458.3, truncated to 11458 ticks of
                        // 100 ns.
                        long nTicksPerByte = (long)(11 * 1e7 / 9600);
                        long[] spacings = ticks.Zip(ticks.Skip(1), (a, b) => b - a).ToArray();
                        // Every gap must be at least one byte-time, and at least one gap exactly
                        // one. So the stamps are spread by the baud rate rather than sharing one
                        // arrival time.
                        Assert.All(spacings, d => Assert.True(d >= nTicksPerByte));
                        Assert.Contains(nTicksPerByte, spacings);
                        // Allows the first stamp to fall up to ten byte-times (114,580 ticks)
                        // before the write began.
                        Assert.True(ticks[0] >= ((InstrumentTime)before).Ticks - 10 * nTicksPerByte);
                        Assert.All(received.Bytes, b => Assert.Equal(1, b.TimeStamp.Originator));

                        Assert.True(port.Transmit(Encoding.ASCII.GetBytes("out")));
                        Assert.Equal("out", ReadText(other, 3));

                        Stopwatch sw = Stopwatch.StartNew();
                        // The stopwatch starts before the call. So if 300 ms or more have elapsed
                        // when the bytes are read, the transmit waited for its scheduled time.
                        Assert.True(port.Transmit(Encoding.ASCII.GetBytes("sch"), PCInstrumentTime.Now + TimeSpan.FromMilliseconds(300)));
                        Assert.Equal("sch", ReadText(other, 3));
                        Assert.True(sw.ElapsedMilliseconds >= 300);

                        Assert.True(port.SendBreak(20));
                    }
                    Assert.True(port.Close());
                    Assert.Equal(ConnectionStatus.NotConnected, port.Connected);
                    // A closed port refuses to transmit, even when given the earliest possible
                    // time.
                    Assert.False(port.Transmit(Encoding.ASCII.GetBytes("closed"), InstrumentTime.MinValue));
                }
                finally
                {
                    socat.Kill();
                }
            }
        }

        /// <summary>
        /// Reads one byte at a time until nCount characters are gathered. Each ReadByte waits up to
        /// the port's ReadTimeout and throws TimeoutException when it expires. Bytes are cast
        /// straight to char, which suits ASCII text.
        /// </summary>
        private static string ReadText(SerialPort port, int nCount)
        {
            StringBuilder text = new StringBuilder();
            while (text.Length < nCount)
            {
                text.Append((char)port.ReadByte());
            }
            return text.ToString();
        }
    }
}
