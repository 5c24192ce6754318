using System;
using System.Collections.Concurrent;
using System.Linq;
using Ixmebex.Communication;
using Ixmebex.Helpers;
using Xunit;

namespace Ixmebex.Communication.Tests
{
    /// <summary>
    /// NSH firmware and FPGA update by XModem
    /// </summary>
    public class NshUpdateTests
    {
        /// <summary>
        /// The length seeds Random, so the same length always gives the same bytes. Bytes 10 and 11
        /// are set to 0xFF whatever the seed, so nLength must be at least 12.
        /// </summary>
        private static byte[] Image(int nLength)
        {
            byte[] image = new byte[nLength];
            new Random(nLength).NextBytes(image);
            image[10] = 0xFF;
            image[11] = 0xFF;
            return image;
        }

        [Fact]
        public void FirmwareCrossesWholeAndProgressReachesTheHandler()
        {
            using (NshSession nsh = new NshSession())
            {
                byte[] image = Image(5000);
                ConcurrentQueue<XModemStatusEventArgs> progress = new ConcurrentQueue<XModemStatusEventArgs>();

                Assert.True(nsh.Controller.UpdateFirmware(image, 4321, (s, e) => progress.Enqueue(e)));

                // The checks poll because progress arrives through the handler after this call has
                // returned true.
                TestSetup.WaitFor(() => progress.Any(p => p.PercentageComplete == 100), 20000, "the whole image");
                TestSetup.WaitFor(() => nsh.Device.LastImage != null, 5000, "the device to keep the image");
                Assert.Equal(image, nsh.Device.LastImage);
                // The 5000-byte length appears as 00001388, its eight-digit hex form, followed by
                // the 4321 passed above.
                Assert.Equal("Software Load 00001388 4321", nsh.Device.LastLoadCommand);
                Assert.All(progress, p => Assert.Equal(0, p.Error));
                // OrderBy is a stable sort, so the two sequences match only if the percentages
                // never went down.
                Assert.Equal(progress.Select(p => p.PercentageComplete).OrderBy(p => p), progress.Select(p => p.PercentageComplete));

                // Polls until a version request succeeds, which shows the console answers again
                // after the transfer.
                TestSetup.WaitFor(() => nsh.Controller.RequestVersionInfo(), 5000, "the console to return");
            }
        }

        [Fact]
        public void FpgaStatusRunsFromXModemThroughTheDevicesPhasesToIdle()
        {
            using (NshSession nsh = new NshSession())
            {
                byte[] image = Image(3000);
                ConcurrentQueue<FPGAUpdateStatus> statuses = new ConcurrentQueue<FPGAUpdateStatus>();

                Assert.True(nsh.Controller.UpdateFPGA(image, 0xBEEF, (s, e) => statuses.Enqueue(e.Status), "U2"));

                TestSetup.WaitFor(() => statuses.Contains(FPGAUpdateStatus.Verify) && statuses.Last() == FPGAUpdateStatus.Idle, 20000, "the FPGA update");
                // Distinct keeps first occurrences in order. This checks that each phase appears,
                // that no other status does, and that they first appear in this order. In the load
                // command 0xBEEF becomes BEEF, and the length stays decimal 3000.
                Assert.Equal(new[] { FPGAUpdateStatus.XModem, FPGAUpdateStatus.CRC, FPGAUpdateStatus.Erase, FPGAUpdateStatus.Program, FPGAUpdateStatus.Verify, FPGAUpdateStatus.Idle },
                             statuses.Distinct());
                Assert.Equal(image, nsh.Device.LastImage);
                Assert.Equal("FPGA Load U2 BEEF 3000", nsh.Device.LastLoadCommand);
            }
        }

        [Fact]
        public void AReceiverThatCancelsEndsTheTransferWithAnError()
        {
            using (NshSession nsh = new NshSession())
            {
                nsh.Device.CancelXModem = true;
                ConcurrentQueue<XModemStatusEventArgs> progress = new ConcurrentQueue<XModemStatusEventArgs>();

                Assert.True(nsh.Controller.UpdateFirmware(Image(500), 1, (s, e) => progress.Enqueue(e)));

                TestSetup.WaitFor(() => progress.Any(), 10000, "the failure");
                // Single requires exactly one event: the cancelled transfer reports once, with a
                // negative error.
                Assert.True(progress.Single().Error < 0);
                Assert.Null(nsh.Device.LastImage);
                TestSetup.WaitFor(() => nsh.Controller.RequestVersionInfo(), 5000, "the NSH to leave XModem mode");
            }
        }
    }
}
