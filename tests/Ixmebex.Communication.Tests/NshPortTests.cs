/*
 * Tests serial ports reached through an NSH or ESH hub. The factory turns a name such as "NSH\1A"
 * into a port whose settings become text control lines on the simulated device, each prefixed with
 * its port id. Data sent through an NSH port loops back through the device stamped with the hub's
 * UID and instrument clock, and scheduled transmits reach the device as a seconds part and a
 * sub-second part. Port lifetime follows the factory's reference counts, and the slot power-off
 * line appears once no port on that slot is held.
 */
using System;
using System.Linq;
using System.Text;
using Ixmebex.Communication;
using Ixmebex.Helpers;
using Ixmebex.NSH;
using Xunit;

namespace Ixmebex.Communication.Tests
{
    /// <summary>
    /// NSH serial port; ESH
    /// </summary>
    public class NshPortTests
    {
        /// <summary>
        /// Polls because control lines are recorded asynchronously; it fails after 5 seconds and
        /// names the missing line.
        /// </summary>
        private static void WaitForLine(NshSession nsh, string sLine)
        {
            TestSetup.WaitFor(() => nsh.Device.ControlLines.Contains(sLine), 5000, "control line " + sLine);
        }

        [Fact]
        public void ThePortSettingsBecomeControlCommandsAndDataCrossesWithNshTimestamps()
        {
            using (NshSession nsh = new NshSession())
            {
                // The port connects asynchronously, and opening it sends an output and width line
                // before any setting is changed.
                ICommunicationDevice port = nsh.Factory.GetDeviceAddRef("NSH\\1A");
                Assert.IsType<NCUPort>(port);
                TestSetup.WaitFor(() => port.Connected == ConnectionStatus.Connected, 5000, "the port");
                WaitForLine(nsh, "1A: outsense normal output normal width 30000");

                // Each setting below yields control lines, checked afterwards by presence rather
                // than order. 7_E_2 becomes separate bits, parity and stop lines, TwentyFour gives
                // both "power 0P" and "power 24", "NSH\3A" becomes "ppssource 3A", and
                // SendBreak(20) gives "flush" and "break 20".
                port.BaudRate = 19200;
                port.DataParityStop = DataParityStop.DataParityStop_7_E_2;
                Assert.Equal(DataParityStop.DataParityStop_7_E_2, port.DataParityStop);
                Assert.True(port.SetPortVoltage(Voltages.TwentyFour));
                Assert.True(port.SetTriggerType(false));
                Assert.True(port.SetTriggerLength(500));
                port.SetPortFunction(PortFunction.Trigger);
                Assert.True(port.SetTriggerPortAssociation("NSH\\3A"));
                Assert.True(port.SendBreak(20));
                foreach (string sLine in new[] { "baud 19200", "bits 7", "parity even", "stop 2", "power 0P", "power 24", "edge f", "width 500",
                                                 "func trigger", "ppssource 3A", "flush", "break 20" })
                {
                    WaitForLine(nsh, "1A: " + sLine);
                }

                Received received = new Received();
                Assert.True(port.SubscribeForReception(received.Handler));
                Assert.True(port.Transmit(Encoding.ASCII.GetBytes("hello")));
                TestSetup.WaitFor(() => received.Text == "hello", 5000, "the loopback");
                DataByte[] bytes = received.Bytes.ToArray();
                // Looped-back bytes carry the hub's UID as originator and have strictly increasing
                // stamps. The first stamp lies within one second before the device's current
                // instrument ticks.
                Assert.All(bytes, b => Assert.Equal(nsh.UID.Value, b.TimeStamp.Originator));
                Assert.True(bytes.Zip(bytes.Skip(1), (a, b) => a.TimeStamp < b.TimeStamp).All(later => later));
                Assert.InRange(bytes[0].TimeStamp.Ticks - nsh.Device.InstrumentTicks, -TimeSpan.TicksPerSecond, 0);

                // 25,000,000 ticks of 100 ns is 2.5 seconds ahead on the hub's clock.
                InstrumentTime at = new InstrumentTime(nsh.Device.InstrumentTicks + 25000000, nsh.UID.Value);
                Assert.True(port.Transmit(Encoding.ASCII.GetBytes("AB"), at));
                TestSetup.WaitFor(() => nsh.Device.ScheduledTransmissions.Count == 1, 5000, "the scheduled transmission");
                Tuple<uint, uint> scheduled = nsh.Device.ScheduledTransmissions.Single();
                // The device receives whole seconds and a fraction. The tick remainder is
                // multiplied by 100 to give nanoseconds, then masked to clear the low 8 bits and
                // the top bit. For example, a remainder of 5,000,000 ticks gives 500,000,000
                // (0x1DCD6500), which the mask leaves unchanged.
                Assert.Equal((uint)(at.Ticks / TimeSpan.TicksPerSecond), scheduled.Item1);
                Assert.Equal((uint)(at.Ticks % TimeSpan.TicksPerSecond * 100) & 0x7FFFFF00, scheduled.Item2);
                TestSetup.WaitFor(() => received.Text == "helloAB", 5000, "the scheduled bytes");

                // Transmit refuses a time from another originator (1), and it refuses the
                // otherwise valid time once the provider reports TimeStable false.
                Assert.False(port.Transmit(Encoding.ASCII.GetBytes("C"), new InstrumentTime(at.Ticks, 1)));
                nsh.TimeProvider.TimeStable = false;
                Assert.False(port.Transmit(Encoding.ASCII.GetBytes("C"), at));

                // Releasing the last reference disconnects the port and powers the slot off, which
                // adds a second "power 0P" line after the one sent by the voltage change.
                Assert.True(nsh.Factory.ReleaseDevice("NSH\\1A"));
                Assert.Equal(ConnectionStatus.NotConnected, port.Connected);
                TestSetup.WaitFor(() => nsh.Device.ControlLines.Count(l => l == "1A: power 0P") == 2, 5000, "the slot powered off");
            }
        }

        [Fact]
        public void TheSlotStaysPoweredWhileAnotherPortHoldsIt()
        {
            using (NshSession nsh = new NshSession())
            {
                ICommunicationDevice portA = nsh.Factory.GetDeviceAddRef("NSH\\1A");
                ICommunicationDevice portB = nsh.Factory.GetDeviceAddRef("NSH\\1B");
                Assert.Equal(ConnectionStatus.Connected, portA.Connected);
                Assert.Same(portA, nsh.Factory.GetDeviceAddRef("NSH\\1A"));
                // Two GetDeviceAddRef calls for 1A give a ReferenceCount of 2.
                Assert.Equal(2, portA.ReferenceCount);
                // A separately built NCUPort for the same name closes and returns true, and the
                // factory's port stays connected afterwards.
                Assert.True(new NCUPort(System.Net.IPAddress.Loopback, 0, 0, "NSH\\1A", 9600, "Trigger", nsh.Controller, nsh.TimeProvider, false, true).Close());

                Assert.False(nsh.Factory.ReleaseDevice("NSH\\1A"));
                Assert.Equal(ConnectionStatus.Connected, portA.Connected);
                Assert.True(nsh.Factory.ReleaseDevice("NSH\\1A"));
                // The sleep leaves time for a power-off line to appear; none should, because 1B
                // still holds slot 1.
                System.Threading.Thread.Sleep(300);
                Assert.DoesNotContain("1A: power 0P", nsh.Device.ControlLines);

                Assert.True(nsh.Factory.ReleaseDevice("NSH\\1B"));
                WaitForLine(nsh, "1B: power 0P");
            }
        }

        [Fact]
        public void EshPortsCarryDataOverUdpAndControlOverTcp()
        {
            using (NshSession esh = new NshSession(bEsh: true))
            {
                // An ESH hub lists two serial ports and a trigger port. The ordinal sort makes the
                // comparison independent of the list's order.
                Assert.Equal(new[] { "ESH Trigger", "ESH\\1A", "ESH\\1B" }, esh.Controller.GetAvailablePorts().OrderBy(p => p, StringComparer.Ordinal));

                ICommunicationDevice port = esh.Factory.GetDeviceAddRef("ESH\\1A");
                TestSetup.WaitFor(() => port.Connected == ConnectionStatus.Connected, 5000, "the port");
                // The ESH port reports 115200 baud, and the device receives the matching control
                // line.
                Assert.Equal(115200, port.BaudRate);
                WaitForLine(esh, "1A: baud 115200");

                Received received = new Received();
                Assert.True(port.SubscribeForReception(received.Handler));
                Assert.True(port.Transmit(Encoding.ASCII.GetBytes("ping")));
                TestSetup.WaitFor(() => received.Text == "ping", 5000, "the multicast reply");
                // ESH data comes back stamped on the PC clock (originator 1), unlike NSH data,
                // which is stamped with the hub's UID.
                Assert.All(received.Bytes, b => Assert.Equal(1, b.TimeStamp.Originator));

                Assert.True(esh.Factory.ReleaseDevice("ESH\\1A"));

                ICommunicationDevice trigger = esh.Factory.GetDeviceAddRef("ESH Trigger");
                // Parity and stop bits are set before Reconnect. The test checks only that this
                // sequence and the release succeed.
                trigger.Parity = System.IO.Ports.Parity.Even;
                trigger.Stopbits = System.IO.Ports.StopBits.Two;
                trigger.Reconnect();
                Assert.True(esh.Factory.ReleaseDevice("ESH Trigger"));
            }
        }
    }
}
