/*
 * Drives each setter of a navigation controller against the simulated NSH device and reads the
 * value back through the matching getter. Setters send text commands, which the device records in
 * Commands, and getters reflect the device's replies, so most checks wait instead of reading at
 * once. The second test follows the time-offset path: the controller registers a callback with the
 * time provider under the hub's UID, and each reply becomes an offset entry until the controller
 * is removed.
 */
using System;
using System.Linq;
using System.Threading;
using Ixmebex.Communication;
using Ixmebex.Generic.DataTypes.Primitives;
using Xunit;

namespace Ixmebex.Communication.Tests
{
    /// <summary>
    /// NSH settings; NSH time offsets
    /// </summary>
    public class NshSettingsTests
    {
        [Fact]
        public void EachSettingReachesTheDeviceWholeAndIsReadBack()
        {
            using (NshSession nsh = new NshSession())
            {
                INavigationController ctrl = nsh.Controller;

                ctrl.SetName("Hub 7");
                // The name changes at once, without waiting for a reply, and a Name property
                // update is published.
                Assert.Equal("Hub 7", ctrl.Name);
                Assert.Contains(nsh.Properties.All<NavControllerPropertyUpdateEventArgs>(), p => p.ModifiedField == NavControllerPropertyField.Name);

                Assert.True(ctrl.SetNetMask("255.255.0.0"));
                TestSetup.WaitFor(() => ctrl.GetNetMask() == "255.255.0.0", 5000, "the net mask");
                Assert.Contains("net netmask = 255.255.0.0", nsh.Device.Commands);
                // The port stays the session's base port, so only the address changes.
                Assert.True(ctrl.SetIPAddressAndPort("127.0.0.2", nsh.BasePort));
                TestSetup.WaitFor(() => ctrl.GetIPAddress() == "127.0.0.2", 5000, "the IP address");
                Assert.Contains("net ip = 127.0.0.2", nsh.Device.Commands);

                Assert.True(ctrl.SetTime("12:34:56"));
                Assert.Contains("time 12:34:56", nsh.Device.Commands);
                // The device clock keeps running after being set, so the read-back time may be up
                // to 9 seconds later than the time set.
                TestSetup.WaitFor(() => ctrl.GetTime().TimeOfDay >= new TimeSpan(12, 34, 56) && ctrl.GetTime().TimeOfDay < new TimeSpan(12, 35, 5), 5000, "the time");

                // SetDateTime must increment the time provider's NSHTimeSetCount exactly once.
                int nTimeSet = nsh.TimeProvider.NSHTimeSetCount;
                Assert.True(ctrl.SetDateTime(new CommonTime(new DateTime(2030, 5, 6, 7, 8, 9).Ticks)));
                TestSetup.WaitFor(() => ctrl.GetDateTime() >= new DateTime(2030, 5, 6, 7, 8, 9) && ctrl.GetDateTime() <= new DateTime(2030, 5, 6, 7, 8, 20), 5000, "the date and time");
                Assert.Equal(nTimeSet + 1, nsh.TimeProvider.NSHTimeSetCount);

                // SyncDateTime takes its value from the provider's CommonTimeNow: the device gets
                // a "time 03:04:05" command, and its date moves to 2031-01-02.
                nsh.TimeProvider.CommonTimeNow = new DateTime(2031, 1, 2, 3, 4, 5);
                Assert.True(ctrl.SyncDateTime());
                TestSetup.WaitFor(() => ctrl.GetDate() == new DateTime(2031, 1, 2), 5000, "the synchronised date");
                Assert.Contains("time 03:04:05", nsh.Device.Commands);

                // The offset is readable at once, and the device receives it asynchronously.
                Assert.True(ctrl.SetSyncOffset(-25));
                Assert.Equal(-25, ctrl.GetSyncOffset());
                TestSetup.WaitFor(() => nsh.Device.SyncOffset == -25, 5000, "the sync offset");

                Assert.True(ctrl.RequestFPGAInfo());
                TestSetup.WaitFor(() => nsh.Device.Commands.Contains("fpga"), 5000, "the FPGA request");

                // A reboot drops the connection, which IsConnected then reports.
                Assert.True(ctrl.RequestReBoot());
                TestSetup.WaitFor(() => !ctrl.IsConnected(), 5000, "the reboot");
            }
        }

        [Fact]
        public void TimeOffsetRepliesReachTheTimeProviderUnderTheNshsUID()
        {
            using (NshSession nsh = new NshSession())
            {
                long nUID = nsh.UID.Value;
                Assert.True(nsh.TimeProvider.Registered.ContainsKey(nUID));
                TestSetup.WaitFor(() => nsh.TimeProvider.Offsets.Count > 0, 5000, "the first offset");

                int nOffsets = nsh.TimeProvider.Offsets.Count;
                long nDeviceTicks = nsh.Device.InstrumentTicks;
                // Invoking the registered callback directly makes the controller request one more
                // offset.
                nsh.TimeProvider.Registered[nUID]();
                TestSetup.WaitFor(() => nsh.TimeProvider.Offsets.Count > nOffsets, 5000, "the requested offset");

                // Each entry holds the UID, the hub's instrument time and the matching common
                // time. The instrument time must fall within a second after the ticks sampled
                // before the request. The common time, round-tripped through the "O" format into a
                // DateTime, must lie between 2 seconds before and 1 second after the PC's UTC
                // time.
                Tuple<long, Ixmebex.Helpers.InstrumentTime, CommonTime> offset = nsh.TimeProvider.Offsets.Last();
                Assert.Equal(nUID, offset.Item1);
                Assert.Equal(nUID, offset.Item2.Originator);
                Assert.InRange(offset.Item2.Ticks - nDeviceTicks, 0, TimeSpan.TicksPerSecond);
                Assert.InRange(DateTime.Parse(offset.Item3.ToString("O"), null, System.Globalization.DateTimeStyles.RoundtripKind) - DateTime.UtcNow, TimeSpan.FromSeconds(-2), TimeSpan.FromSeconds(1));

                // Removing the controller deregisters its UID from the time provider and empties
                // the factory's controller list.
                Assert.True(nsh.Factory.RemoveController(nsh.UID));
                Assert.Contains(nUID, nsh.TimeProvider.Deregistered);
                Assert.Empty(nsh.Factory.GetAllNavigationControllers());
            }
        }
    }
}
