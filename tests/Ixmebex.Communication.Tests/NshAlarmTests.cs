/*
 * Checks the alarms and events a navigation controller publishes, using NshSession, which pairs a
 * factory and controller with a simulated device whose state the test can change. Each test alters
 * the simulated device (its firmware string, its supply readings, or silence on time replies) and
 * then waits for the matching publication in the session's collectors, because replies are handled
 * on background threads. One collector receives alarms of all kinds, so the lists are filtered by
 * type and the last entry is taken as the current state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Ixmebex.Communication;
using Xunit;

namespace Ixmebex.Communication.Tests
{
    /// <summary>
    /// NSH alarms and events, through the factory's subscriptions
    /// </summary>
    public class NshAlarmTests
    {
        /// <summary>
        /// Returns the collected alarms of one type in arrival order as a fresh list, so each call
        /// sees the alarms that have arrived so far.
        /// </summary>
        private static List<DeviceAlarmEventArgs> Alarms(NshSession nsh, DeviceAlarms eAlarm)
        {
            return nsh.Alarms.All<DeviceAlarmEventArgs>().Where(a => a.AlarmType == eAlarm).ToList();
        }

        [Fact]
        public void FirmwareOlderThanRequiredRaisesTheAlarmAndANewerOneClearsIt()
        {
            using (NshSession nsh = new NshSession(sFirmware: "2.0.3.105"))
            {
                TestSetup.WaitFor(() => Alarms(nsh, DeviceAlarms.NSHFirmwareVersion).Count > 0, 5000, "the firmware alarm");
                DeviceAlarmEventArgs raised = Alarms(nsh, DeviceAlarms.NSHFirmwareVersion).Last();
                Assert.Equal(DeviceAlarmState.Raise, raised.AlarmState);
                Assert.Equal(nsh.UID, raised.UID);

                nsh.Device.Firmware = "2.0.10.1";
                Assert.True(nsh.Controller.RequestVersionInfo());
                TestSetup.WaitFor(() => Alarms(nsh, DeviceAlarms.NSHFirmwareVersion).Last().AlarmState == DeviceAlarmState.Clear, 5000, "the cleared alarm");
                Assert.Equal("2.0.10.1", nsh.Controller.GetFirmware());
            }
        }

        [Fact]
        public void ASupplyFailingAndRecoveringPublishesItsEvents()
        {
            using (NshSession nsh = new NshSession())
            {
                // The name set here becomes the first parameter of every supply event checked
                // below.
                nsh.Controller.SetName("Hub");
                // Waits for the first supply reply, in which slot 5 reads Off, so that the later
                // changes are seen as transitions.
                TestSetup.WaitFor(() => nsh.Controller.GetTcvr5PSUStatus() == PSUStatus.Off, 5000, "the first supply status");
                // The two arrays are parallel: a failure of supplies[i] must publish events[i].
                string[] supplies = { "48V", "24V", "5V", "3V3", "TEMP", "TCVR3", "TCVR4", "TCVR5" };
                DeviceEvents[] events = { DeviceEvents.ePSUFailed48v, DeviceEvents.ePSUFailed24v, DeviceEvents.ePSUFailed5v, DeviceEvents.ePSUFailed3v3,
                                          DeviceEvents.eNSHOverheated, DeviceEvents.eTransceiverPowerFailureSlot3,
                                          DeviceEvents.eTransceiverPowerFailureSlot4, DeviceEvents.eTransceiverPowerFailureSlot5 };
                foreach (string sSupply in supplies)
                {
                    nsh.Device.Supplies[sSupply] = "FAILED";
                }
                // The wait checks only the slot 5 field. The sleep gives the other events from the
                // same reply time to reach the collector.
                TestSetup.WaitFor(() => nsh.Controller.GetTcvr5PSUStatus() == PSUStatus.Failed, 5000, "the failed supplies");
                Thread.Sleep(200);
                foreach (DeviceEvents eEvent in events)
                {
                    // Each failure event carries the controller name and an empty second
                    // parameter. On recovery the same event carries " (Resolved)" there instead.
                    DeviceEventEventArgs failed = nsh.Events.All<DeviceEventEventArgs>().Last(e => e.EventID == (int)eEvent);
                    Assert.Equal(new List<string> { "Hub", "" }, failed.Params);
                }
                Assert.Equal(PSUStatus.Failed, nsh.Controller.Get48VoltsPSUStatus());
                Assert.Equal(PSUStatus.Failed, nsh.Controller.GetTempPSUStatus());

                foreach (string sSupply in supplies)
                {
                    // Transceiver slots recover to the "48V" reading and the others to "OK". Slot
                    // 5 reading FortyEightVolts marks the reply as processed.
                    nsh.Device.Supplies[sSupply] = sSupply.StartsWith("TCVR") ? "48V" : "OK";
                }
                TestSetup.WaitFor(() => nsh.Controller.GetTcvr5PSUStatus() == PSUStatus.FortyEightVolts, 5000, "the recovered supplies");
                Thread.Sleep(200);
                foreach (DeviceEvents eEvent in events)
                {
                    Assert.Equal(" (Resolved)", nsh.Events.All<DeviceEventEventArgs>().Last(e => e.EventID == (int)eEvent).Params[1]);
                }
                Assert.Equal(PSUStatus.Ok, nsh.Controller.Get48VoltsPSUStatus());
                Assert.Equal(48.1, nsh.Controller.GetTcvr4Voltage());
            }
        }

        [Fact]
        public void NoTimeReplyForOverFiveSecondsRaisesTheConnectionAlarmAndReconnects()
        {
            using (NshSession nsh = new NshSession())
            {
                // The first time reply publishes ConnectionToNCUFailed in the Clear state.
                TestSetup.WaitFor(() => Alarms(nsh, DeviceAlarms.ConnectionToNCUFailed).Count > 0, 5000, "the first time reply");
                Assert.Equal(DeviceAlarmState.Clear, Alarms(nsh, DeviceAlarms.ConnectionToNCUFailed).Last().AlarmState);

                // Silencing time replies for six seconds raises the alarm and publishes a
                // PSUStatus property update. The controller then makes a second management
                // connection; once replies resume, the alarm clears and the supplies read Ok
                // again.
                nsh.Device.TimeSilentUntil = DateTime.UtcNow.AddSeconds(6);
                TestSetup.WaitFor(() => Alarms(nsh, DeviceAlarms.ConnectionToNCUFailed).Last().AlarmState == DeviceAlarmState.Raise, 10000, "the connection alarm");
                NavControllerPropertyField supplies = NavControllerPropertyField.PSUStatus;
                Assert.Contains(nsh.Properties.All<NavControllerPropertyUpdateEventArgs>(), p => p.ModifiedField == supplies);

                // ManagementConnections counts the connections the simulated device has accepted,
                // so 2 means one reconnect.
                TestSetup.WaitFor(() => nsh.Device.ManagementConnections == 2, 5000, "the reconnection");
                TestSetup.WaitFor(() => Alarms(nsh, DeviceAlarms.ConnectionToNCUFailed).Last().AlarmState == DeviceAlarmState.Clear, 10000, "the cleared alarm");
                TestSetup.WaitFor(() => nsh.Controller.Get48VoltsPSUStatus() == PSUStatus.Ok, 5000, "the supplies read again");
            }
        }
    }
}
