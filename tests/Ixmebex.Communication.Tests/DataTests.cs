/*
 * Checks the byte-level helpers the communication layer rests on, one group per test: DLE framing
 * in DataFormatters, terminator splitting in DataPacket, the two port-name comparers, device-type
 * to protocol names, UDP settings strings and wake-on-LAN packets, decoding of discovery identify
 * messages, and NCUDataPort's decoding of NSH words. Timestamped gives each byte its own time
 * (100, 101, ...), so a test can tell which input byte a message took its time from. The last test
 * feeds an NCUDataPort through a loopback TCP listener, packing words with Words and Word, and
 * waits for reception before each assertion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Ixmebex.Communication;
using Ixmebex.Helpers;
using Ixmebex.NSH;
using Ixmebex.UID;
using ns;
using Xunit;

namespace Ixmebex.Communication.Tests
{
    /// <summary>
    /// Message framing, port name order, protocol names, UDP settings and wake-on-LAN strings,
    /// discovery messages; and the NSH data decoding the NSH ports rest on
    /// </summary>
    public class DataTests
    {
        /// <summary>
        /// Gives byte i the time InstrumentTime(100 + i, 1), so a decoded message's timestamp shows
        /// which input byte it came from: the third byte carries 102.
        /// </summary>
        private static DataByte[] Timestamped(params byte[] bytes)
        {
            return bytes.Select((b, i) => new DataByte(b, new InstrumentTime(100 + i, 1))).ToArray();
        }

        /// <summary>
        /// All bytes share the current PC time, for tests that check only content and that a
        /// packet's time is its first byte's.
        /// </summary>
        private static List<DataByte> Text(string s)
        {
            return Encoding.ASCII.GetBytes(s).Select(b => new DataByte(b, PCInstrumentTime.Now)).ToList();
        }

        /// <summary>
        /// A checksum frame is DLE STX, the payload with each 0x10 doubled, one checksum byte, then
        /// DLE ETX; unstuffing drops the framing and the doubling but keeps the checksum byte at
        /// the end of the message.
        /// </summary>
        [Fact]
        public void DleStuffingWithAChecksumUnstuffsAcrossTwoCalls()
        {
            DataFormatters formatters = new DataFormatters();
            List<byte> stuffed = formatters.ByteStuffNoCrLf(new List<byte> { 0x41, 0x10, 0x42 }, true);
            Assert.Equal(new byte[] { 0x10, 0x02, 0x41, 0x10, 0x10, 0x42, 0x03, 0x10, 0x03 }, stuffed);

            DataByte[] received = Timestamped(stuffed.ToArray());
            // The first call ends right after a lone 0x10, which could start a doubled DLE or the
            // closing DLE ETX, so no message comes out; the formatter keeps this partial frame,
            // and the next call returns the whole message.
            Assert.Empty(formatters.UnByteStuffEx(received.Take(4).ToArray()));
            DataByte[] message = formatters.UnByteStuffEx(received.Skip(4).ToArray()).Single();
            Assert.Equal(new byte[] { 0x41, 0x10, 0x42, 0x03 }, message.Select(b => b.Data));
            // The message's first byte is 0x41, received at 102, yet it carries 100, the time of
            // the opening DLE, so a message is stamped with when its frame started.
            Assert.Equal(new InstrumentTime(100, 1), message[0].TimeStamp);

            // A DLE followed by 0x55, which is neither a second DLE nor STX or ETX, yields no
            // message from this call.
            Assert.Empty(formatters.UnByteStuffEx(Timestamped(0x10, 0x02, 0x41, 0x10, 0x55, 0x10, 0x03)));
            // An empty frame still gives a message of length zero, and one call can return several
            // messages in order.
            Assert.Equal(new[] { 0, 1 }, formatters.UnByteStuffEx(Timestamped(0x10, 0x02, 0x10, 0x03, 0x10, 0x02, 0x41, 0x10, 0x03)).Select(m => m.Length));
            stuffed = formatters.ByteStuffNoCrLf(new List<byte> { 0x11, 0x01 }, true);
            // Here the checksum byte is 0x10, the DLE value itself, and it comes back as a single
            // byte.
            Assert.Equal(new byte[] { 0x11, 0x01, 0x10 }, formatters.UnByteStuffEx(Timestamped(stuffed.ToArray())).Single().Select(b => b.Data));
            // Without a checksum the string form puts CR LF inside the frame, before DLE ETX.
            Assert.Equal("\x10\x02" + "ab\r\n" + "\x10\x03", formatters.ByteStuff("ab", false));
            Assert.Equal("*27", DataFormatters.GetNMEAChecksumString("$GPGGA,123519,4807.038,N"));
        }

        /// <summary>
        /// A terminator stays at the end of its packet, and bytes after the last terminator stay in
        /// the DataPacket for the next call.
        /// </summary>
        [Fact]
        public void AByteStreamSplitsIntoPacketsAtItsTerminatorsAndKeepsWhatIsLeft()
        {
            DataPacket buffer = new DataPacket();
            List<DataPacket> packets = buffer.GetDataPacketFromBytes(Text("ab\ncd\nef"), new byte[] { (byte)'\n' });
            Assert.Equal(new[] { "ab\n", "cd\n" }, packets.Select(p => Encoding.ASCII.GetString(p.GetBytes())));
            Assert.Equal("ef", Encoding.ASCII.GetString(buffer.GetBytes()));

            // The leftover 'ef' is joined to the new bytes before splitting, and the two-byte
            // terminator splits only where CR and LF occur in order, so the trailing 'h' yields no
            // packet.
            packets = buffer.GetDataPacketFromBytes(Text("g\r\nh"), new byte[] { (byte)'\r', (byte)'\n' });
            Assert.Equal("efg\r\n", Encoding.ASCII.GetString(packets.Single().GetBytes()));
            // A packet's Timestamp is the timestamp of its first raw byte.
            Assert.Equal(packets.Single().RawData[0].TimeStamp, packets.Single().Timestamp);

            DataBuffer data = new DataBuffer("xyz", new InstrumentTime(5, 1), 0.5, 0);
            Assert.Equal(Encoding.ASCII.GetBytes("xyz"), data.GetDataAsList());
            // SetData replaces the content rather than appending to it.
            data.SetData(Encoding.ASCII.GetBytes("wxyz"));
            Assert.Equal(Encoding.ASCII.GetBytes("wxyz"), data.GetDataAsList());
            // The copy constructor carries the Aborted flag over.
            Assert.True(new DataBuffer(new DataBuffer(true)).Aborted);
        }

        /// <summary>
        /// NSH ports sort before COM ports, and the number parts compare numerically, so COM2
        /// precedes COM10.
        /// </summary>
        [Fact]
        public void PortNamesSortAsTheComparersDefine()
        {
            List<string> ports = new List<string> { "COM10", "NSH\\2A", "COM2", "NSH\\1B", "COM1", "NSH\\1A" };
            ports.Sort(new CommsPortSorter());
            Assert.Equal(new[] { "NSH\\1A", "NSH\\1B", "NSH\\2A", "COM1", "COM2", "COM10" }, ports);
            // A null name compares equal instead of throwing.
            Assert.Equal(0, new CommsPortSorter().Compare(null, "COM1"));

            ArrayList names = new ArrayList { "port10", "Port2", "port1", "_x" };
            // The numbers order port1, Port2 and port10 whatever the letter case, and '_x' comes
            // first.
            names.Sort(new NumericComparer());
            Assert.Equal(new[] { "_x", "port1", "Port2", "port10" }, names.Cast<string>());
            // When an argument is not a string, Compare gives -1.
            Assert.Equal(-1, new NumericComparer().Compare(1, "a"));
        }

        /// <summary>
        /// The bool picks between a single protocol and a comma-joined list: ScoutAHRS gives $PRDID
        /// with true and ':TSS2,$PRDID' with false.
        /// </summary>
        [Fact]
        public void DeviceTypesMapToTheirProtocols()
        {
            Assert.Equal("$PRDID", Protocol.GetProtocolFromDeviceType("ScoutAHRS", true));
            Assert.Equal(":TSS2,$PRDID", Protocol.GetProtocolFromDeviceType("ScoutAHRS", false));
            Assert.Equal("Time Message", Protocol.GetProtocolFromDeviceType("UTC", false));
            // The optional third argument switches UTC from the time message to the PPS trigger.
            Assert.Equal("PPS Trigger", Protocol.GetProtocolFromDeviceType("UTC", false, false));
            Assert.Equal("6G Protocol", Protocol.GetProtocolFromDeviceType("HPT3000", false));
            // An unknown name or a null Type gives an empty string, not null or an exception.
            Assert.Equal(string.Empty, Protocol.GetProtocolFromDeviceType("Toaster", false));
            Assert.Equal(string.Empty, Protocol.GetProtocolFromDeviceType((Type)null, false));
        }

        [Fact]
        public void UdpSettingsStringsParseAndFormatAndMagicPacketsComeFromMacText()
        {
            // The text is 'UDP//', transmit mode-IP:port, ';', receive mode-IP:port and,
            // optionally, ';' and the NSH power port.
            string sSettings = EthernetHelpers.FormatUDPSettings(UDPTransferMode.Unicast, "127.0.0.1", 5000, UDPTransferMode.Multicast, "230.229.228.227", 5001, "NSH\\1A");
            Assert.Equal("UDP//Unicast-127.0.0.1:5000;Multicast-230.229.228.227:5001;NSH\\1A", sSettings);
            Assert.True(EthernetHelpers.IsUDPSettings(sSettings));
            Assert.False(EthernetHelpers.IsUDPSettings("127.0.0.1:5000"));
            UDPSettings settings = EthernetHelpers.DecodeUDPString(sSettings);
            Assert.Equal(new object[] { UDPTransferMode.Unicast, "127.0.0.1", 5000, UDPTransferMode.Multicast, "230.229.228.227", 5001, "NSH\\1A" },
                         new object[] { settings.TransmitMode, settings.TransmitIPAddress, settings.TxPort, settings.ReceiveMode, settings.ReceiveIPAddress, settings.RxPort, settings.NSHPowerPort });
            // With no third field the power port decodes as null.
            Assert.Null(EthernetHelpers.DecodeUDPString("UDP//Unicast-127.0.0.1:5000;Unicast-127.0.0.1:5001").NSHPowerPort);

            byte[] magic = EthernetHelpers.GetWakeOnLanPacket("00:A0:b1:C2:D3:E4");
            // A magic packet is six 0xFF bytes, the 6-byte MAC sixteen times and one trailing
            // byte: 6 + 96 + 1 = 103.
            Assert.Equal(6 + 16 * 6 + 1, magic.Length);
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x00, 0xA0, 0xB1, 0xC2, 0xD3, 0xE4 }, magic.Take(12));
            Assert.Equal(0, magic.Last());
            // Colon-separated, dotted and plain MAC text, in either letter case, all give the same
            // packet.
            Assert.Equal(magic, EthernetHelpers.GetWakeOnLanPacket("00a0.b1c2.d3e4"));
            Assert.Equal(magic, EthernetHelpers.GetWakeOnLanPacket("00A0B1C2D3E4"));
            // The second argument sets the trailing byte to 0xFF instead of 0.
            Assert.Equal(0xFF, EthernetHelpers.GetWakeOnLanPacket("00A0B1C2D3E4", true).Last());
            Assert.Empty(EthernetHelpers.GetWakeOnLanPacket(""));
        }

        [Fact]
        public void AnIdentifyMessageDecodesAndAWrongTypeVersionOrMakerLeavesItInvalid()
        {
            DiscoveredDeviceDetails device = new DiscoveredDeviceDetails();
            // Two junk bytes in front, skipped by offset 2, show that decoding starts at the
            // offset and not at index 0.
            byte[] message = new byte[] { 9, 9 }.Concat(IdentifyMessage.Build()).ToArray();
            device.DecodeFromBytes(message, 2);
            Assert.True(device.IsMessageValid);
            Assert.Equal("1.0", device.ProtocolVersion);
            Assert.Equal("Ixmebex", device.Manufacturer);
            Assert.Equal(DiscoveredDeviceDetails.EDeviceTypes.Lodestar, device.DeviceType);
            Assert.Equal(DiscoveredDeviceDetails.EDeviceInstances_Lodestar.AHRSSubsea3km5Conn, device.LodestarInstance);
            Assert.Equal(DiscoveredDeviceDetails.EDeviceStatus.CommandPortConnected, device.DeviceStatus);
            Assert.Equal(0x0102030405060708, device.UniqueID);
            Assert.Equal(77u, device.IxmebexUID);
            Assert.Equal("Lodestar 12", device.DeviceName.TrimEnd('\0'));
            Assert.Equal(IPAddress.Parse("255.255.255.0"), device.DeviceSubnetMask);
            Assert.Equal(IPAddress.Parse("127.0.0.9"), device.DeviceIPAddress);
            Assert.Equal(4001, device.TCPCommandPort);
            Assert.Equal(1, device.NumberOfIdentifyMessagesReceived);

            DiscoveredDeviceDetails other = new DiscoveredDeviceDetails();
            other.DecodeFromBytes(IdentifyMessage.Build(nUniqueID: 5, sName: "Renamed"), 0);
            // The two devices order opposite ways, each CompareTo result being the negative of the
            // other.
            Assert.Equal(-1, device.CompareTo(other));
            Assert.Equal(1, other.CompareTo(device));
            // UpdateDetails takes the new name but keeps the UniqueID it already had.
            device.UpdateDetails(other);
            Assert.Equal("Renamed", device.DeviceName.TrimEnd('\0'));
            Assert.Equal(0x0102030405060708, device.UniqueID);

            // A wrong device type, protocol version or manufacturer each leaves the details
            // invalid, with the name left at 'Unknown'.
            foreach (byte[] wrong in new[] { IdentifyMessage.Build(nType: 1), IdentifyMessage.Build(sVersion: "2.0"), IdentifyMessage.Build(sMaker: "Other") })
            {
                DiscoveredDeviceDetails invalid = new DiscoveredDeviceDetails();
                invalid.DecodeFromBytes(wrong, 0);
                Assert.False(invalid.IsMessageValid);
                Assert.Equal("Unknown", invalid.DeviceName);
            }
            DiscoveredDeviceDetails shortMessage = new DiscoveredDeviceDetails();
            // A message cut to 30 bytes throws ArgumentException and leaves IsMessageValid false.
            Assert.Throws<ArgumentException>(() => shortMessage.DecodeFromBytes(IdentifyMessage.Build().Take(30).ToArray(), 0));
            Assert.False(shortMessage.IsMessageValid);
        }

        /// <summary>
        /// Packs each word big-endian, most significant byte first, as NCUDataPort reads it.
        /// </summary>
        private static byte[] Words(params uint[] words)
        {
            return words.SelectMany(w => new[] { (byte)(w >> 24), (byte)(w >> 16), (byte)(w >> 8), (byte)w }).ToArray();
        }

        /// <summary>
        /// The tick within the second times 100 goes in bits 8 to 29 and the character in the low
        /// byte; Word(9000000, 'a') is 900000000 = 0x35A4E900, giving 0x35A4E961.
        /// </summary>
        private static uint Word(long nTicksInSecond, char c)
        {
            return (uint)((nTicksInSecond * 100) & 0x3fffff00) | c;
        }

        [Fact]
        public void NshDataRollsTheSecondOverWhenTimeRunsBackAndDropsRepeatedWords()
        {
            // Port 0 lets the OS choose a free port, and the NCUDataPort is pointed at it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            NavControllerDeviceUID uid = new NavControllerDeviceUID();
            NCUDataPort port = new NCUDataPort(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, true, new TestTimeProvider(), uid);
            // AcceptTcpClient blocks until the port connects, so it has to follow the port's
            // construction.
            TcpClient peer = listener.AcceptTcpClient();
            Received received = new Received();
            port.SubscribeForReception(received.Handler);

            // Two 0xFFFFFFFF words then 100 set the current second to 100; 'b' at 1000000 runs
            // back from 'a' at 9000000 and so moves to second 101, and the second 'c' repeats the
            // previous word exactly and is dropped.
            peer.GetStream().Write(Words(0xFFFFFFFF, 0xFFFFFFFF, 100, Word(9000000, 'a'), Word(1000000, 'b'), Word(2000000, 'c'), Word(2000000, 'c')));
            TestSetup.WaitFor(() => received.Text == "abc", 5000, "the decoded bytes");
            // Ticks are the second times 10,000,000 plus the in-second tick: 100 × 10^7 + 9000000
            // = 1009000000.
            Assert.Equal(new[] { 1009000000L, 1011000000L, 1012000000L }, received.Bytes.Select(b => b.TimeStamp.Ticks));
            Assert.All(received.Bytes, b => Assert.Equal(uid.Value, b.TimeStamp.Originator));

            // From here identical consecutive words are no longer dropped, so both 'd' words
            // arrive.
            port.DontFixDuplicateBytes();
            peer.GetStream().Write(Words(Word(3000000, 'd'), Word(3000000, 'd')));
            TestSetup.WaitFor(() => received.Text == "abcdd", 5000, "the repeated word");
            // 9 matches every word sent so far, header and dropped repeat included: 3 + 4 + 2.
            Assert.Equal(9UL, port.RawByteCount);
            // A new header sets the second to 200 outright instead of rolling on from 101, so 'e'
            // at 4000000 lands at 2004000000.
            peer.GetStream().Write(Words(0xFFFFFFFF, 0xFFFFFFFF, 200, Word(4000000, 'e')));
            TestSetup.WaitFor(() => received.Text.EndsWith("e"), 5000, "the byte after the rollover");
            Assert.Equal("abcdde", received.Text);
            Assert.Equal(2004000000L, received.Bytes.Last().TimeStamp.Ticks);

            port.Close();
            listener.Stop();
        }
    }
}
