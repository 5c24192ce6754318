/*
 * Checks that the status replies of the simulated NSH device reach the controller's getters, and
 * that its events reach subscribers both directly and in rate-limited batches. The controller
 * polls the device on its own, so the first test waits for the slower replies before reading every
 * getter. The second test shows that a subscription with a rate gets its events grouped into
 * batches, that a throwing subscriber is still called again, and that unsubscribing with a new
 * BaseSuperDelegate around the same handler stops delivery.
 */
using System;
using System.Linq;
using System.Threading;
using Ixmebex.Communication;
using Xunit;

namespace Ixmebex.Communication.Tests
{
    /// <summary>
    /// NSH status
    /// </summary>
    public class NshStatusTests
    {
        [Fact]
        public void RepliesAreReadIntoTheGettersAndEventsReachSubscribers()
        {
            using (NshSession nsh = new NshSession())
            {
                INavigationController ctrl = nsh.Controller;
                // Supply status and firmware come from separate replies, so the test waits for
                // both.
                TestSetup.WaitFor(() => ctrl.GetTcvr3PSUStatus() != PSUStatus.Unknown && ctrl.GetFirmware() != "", 5000, "status replies");

                Assert.Equal("127.0.0.1", ctrl.GetIPAddress());
                Assert.Equal("255.255.255.0", ctrl.GetNetMask());
                Assert.Equal(nsh.BasePort, ctrl.GetMgmtPort());
                Assert.Equal("2.0.3.106", ctrl.GetFirmware());
                Assert.Equal(new[] { "1A2B", "3C4D", "5E6F", "7A8B", "nav", "io", "tcvr", "pwr" }, ctrl.GetFPGAVersions());
                // The date must match exactly. The controller's time may trail the device clock by
                // up to 5 seconds or lead it by up to 1 second.
                Assert.Equal(nsh.Device.Clock.Date, ctrl.GetDate());
                Assert.InRange((nsh.Device.Clock - ctrl.GetDateTime()).TotalSeconds, -1, 5);
                Assert.Equal(ctrl.GetDateTime().TimeOfDay, ctrl.GetTime().TimeOfDay);

                Assert.Equal(PSUStatus.Ok, ctrl.Get48VoltsPSUStatus());
                Assert.Equal(PSUStatus.Ok, ctrl.Get24VoltsPSUStatus());
                Assert.Equal(PSUStatus.Ok, ctrl.Get5VoltsPSUStatus());
                Assert.Equal(PSUStatus.Ok, ctrl.Get3v3VoltsPSUStatus());
                Assert.Equal(PSUStatus.Ok, ctrl.GetTempPSUStatus());
                // Transceiver slots report their supply as a voltage status along with voltage and
                // current; slot 5 reports Off.
                Assert.Equal(PSUStatus.TwentyFourVolts, ctrl.GetTcvr3PSUStatus());
                Assert.Equal(24.1, ctrl.GetTcvr3Voltage());
                Assert.Equal(0.52, ctrl.GetTcvr3Current());
                Assert.Equal(PSUStatus.TwentyFourVolts, ctrl.GetTcvr4PSUStatus());
                Assert.Equal(PSUStatus.Off, ctrl.GetTcvr5PSUStatus());

                Assert.True(ctrl.RequestConnectionsStatus());
                TestSetup.WaitFor(() => ctrl.GetActiveConnections() == 1, 5000, "the connection count");

                Assert.Equal(new[] { "NSH\\1A", "NSH\\1B", "NSH\\2A", "NSH\\3A" }, ctrl.GetAvailablePorts().OrderBy(p => p));
                // Filtering by "Trigger" leaves only NSH\3A.
                Assert.Equal(new[] { "NSH\\3A" }, ctrl.GetAvailablePorts("Trigger"));

                TestSetup.WaitFor(() => nsh.States.All<ControllerStatus>().Count >= 2, 5000, "the communication state");
                // The first two communication states published are Good and then ReConnected.
                Assert.Equal(new[] { ControllerStatus.State.Good, ControllerStatus.State.ReConnected },
                             nsh.States.All<ControllerStatus>().Select(s => s.Status).Take(2));
                NavControllerConnectedEventArgs connected = nsh.Connected.All<NavControllerConnectedEventArgs>().Single();
                Assert.Equal("127.0.0.1", connected.NSHConnectionName);
                Assert.True(connected.CanProvidePTPTime);

                // ORs every published ModifiedField together. Masking with All then confirms that
                // each field in All was published at least once.
                NavControllerPropertyField fields = nsh.Properties.All<NavControllerPropertyUpdateEventArgs>()
                    .Aggregate(NavControllerPropertyField.None, (f, p) => f | p.ModifiedField);
                Assert.Equal(NavControllerPropertyField.All, fields & NavControllerPropertyField.All);
                Assert.All(nsh.Properties.All<NavControllerPropertyUpdateEventArgs>(), p => Assert.Equal(nsh.UID, p.UpdatedDeviceUID));
                // Three polls of the same 5V reading publish no FiveVolts update.
                TestSetup.WaitFor(() => nsh.Device.Commands.Count(c => c == "PSUStatus diag") >= 3, 10000, "three supply polls");
                Assert.DoesNotContain(nsh.Properties.All<NavControllerPropertyUpdateEventArgs>(), p => p.ModifiedField == NavControllerPropertyField.FiveVolts);
            }
        }

        [Fact]
        public void ASubscriberWithARateGetsTheEventsInBatchesNoFasterThanItAsked()
        {
            using (NshSession nsh = new NshSession())
            {
                Collector batched = new Collector();
                // Rate 1000 groups this subscriber's events into batches. The throwing subscriber
                // has rate 100 and is counted on each call.
                nsh.Controller.SubscribeTo_NavControllerPropertyChanged(batched.Handler, 1000);
                int nThrown = 0;
                nsh.Controller.SubscribeTo_NavControllerPropertyChanged((s, e) => { Interlocked.Increment(ref nThrown); throw new InvalidOperationException(); }, 100);
                for (int i = 0; i < 5; i++)
                {
                    nsh.Controller.SetSyncOffset(i);
                }
                TestSetup.WaitFor(() => batched.All<NavControllerPropertyUpdateEventArgs>().Count(p => p.ModifiedField == NavControllerPropertyField.SyncOffset) == 5, 5000, "the batch");

                // Five quick changes arrive in at most two calls, and at least one call carries
                // more than one event.
                Assert.True(batched.Calls.Count <= 2);
                Assert.Contains(batched.Calls, c => c.Count > 1);

                // Removal works with a new wrapper around the same handler, so it matches on the
                // handler and not on the delegate instance.
                nsh.Controller.UnSubscribeTo_NavControllerPropertyChanged(new Ixmebex.Helpers.BaseSuperDelegate(batched.Handler));
                int nCalls = batched.Calls.Count;
                nsh.Controller.SetSyncOffset(9);
                // Waiting 1.5 seconds, past the 1000 ms rate, would reveal any further batch. The
                // throwing subscriber has meanwhile been called at least twice.
                System.Threading.Thread.Sleep(1500);
                Assert.Equal(nCalls, batched.Calls.Count);
                Assert.True(nThrown >= 2);
            }
        }
    }
}
