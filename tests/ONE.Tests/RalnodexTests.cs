using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using ONE.Belterix;
using ONE.OneProtocol;
using ONE.Stubs;
using Xunit;

namespace ONE.Tests
{
    /// <summary>
    /// The device jobs, through RalnodexProtocol with the device stand-in as its Stream.
    /// </summary>
    public class RalnodexTests
    {
        private static RalnodexProtocol Filled()
        {
            RalnodexProtocol device = new RalnodexProtocol();
            device.Stream = new DeviceStandIn();
            device.FillDescriptors();
            return device;
        }

        /// <summary>
        /// Overload for a one-entry table: the entry sits at index 0 and is read through the
        /// generic OneProtocolDevice.
        /// </summary>
        private static OneProtocolDevice Filled(DeviceStandIn.Entry entry)
        {
            OneProtocolDevice device = new OneProtocolDevice();
            device.Stream = new DeviceStandIn(entry);
            device.FillDescriptors();
            return device;
        }

        [Fact]
        public void EstablishHandshakeSucceeds()
        {
            RalnodexProtocol device = new RalnodexProtocol();
            device.Stream = new DeviceStandIn();

            Assert.True(device.EstablishHandshake());
            Assert.True(device.Handshaked);
        }

        [Fact]
        public void HandshakePingRaisesInitializedAndChangedOnlyOnChange()
        {
            RalnodexProtocol device = new RalnodexProtocol();
            device.Stream = new DeviceStandIn();
            int initialized = 0;
            List<bool> changes = new List<bool>();
            device.Initialized += () => initialized++;
            device.HandshakeChanged += handshaked => changes.Add(handshaked);

            // The first successful ping raises Initialized and HandshakeChanged(true); the second
            // ping also succeeds but raises neither; clearing Stream makes the next ping fail,
            // which raises only HandshakeChanged(false).
            Assert.True(device.HandshakePing());
            Assert.True(device.HandshakePing());
            device.Stream = null;
            Assert.False(device.HandshakePing());

            Assert.Equal(1, initialized);
            Assert.Equal(new List<bool> { true, false }, changes);
        }

        [Fact]
        public void AutoHandshakeSwitchedOffDuringAPingStaysOff()
        {
            RalnodexProtocol device = new RalnodexProtocol();
            device.Stream = new DeviceStandIn();
            int pings = 0;
            // Counts pings by the trace lines that end with ": Comment: Ping".
            device.Trace += (type, message) => { if (message.EndsWith(": Comment: Ping")) pings++; };
            ManualResetEvent changed = new ManualResetEvent(false);
            // The handler switches AutoHandshake off from inside the handshake event; after the
            // 200 ms sleep the test still expects exactly one ping and the handshake kept.
            device.HandshakeChanged += handshaked => { device.AutoHandshake = false; changed.Set(); };
            device.HandshakeInterval = 10;

            device.AutoHandshake = true;
            Assert.True(changed.WaitOne(5000));
            Thread.Sleep(200);

            Assert.True(device.Handshaked);
            Assert.Equal(1, pings);
        }

        [Fact]
        public void ReadProtocolVersionGivesTheDevicesVersion()
        {
            RalnodexProtocol device = new RalnodexProtocol();
            device.Stream = new DeviceStandIn();
            byte version = 0;

            device.ReadProtocolVersion(ref version);

            Assert.Equal(DeviceStandIn.ProtocolVersion, version);

            // An empty MemoryStream gives no reply byte, so reading the version must throw
            // ProtocolTimeoutException.
            device.Stream = new MemoryStream();
            Assert.Throws<ProtocolTimeoutException>(() => device.ReadProtocolVersion(ref version));
        }

        [Fact]
        public void FillDescriptorsMapsEveryDescriptorByName()
        {
            RalnodexProtocol device = Filled();

            Assert.Equal(new[] { "ver", "bdd", "pushrod_counter", "pushrod_counter_cm" }, device.Descriptors().ConvertAll(d => d.Name));
            Descriptor ver = device.FindDescriptorByName("ver");
            Assert.Equal(0, ver.Index);
            Assert.Equal("R", ver.Access);
            Assert.IsType<StringBlock>(ver[0][0]);
            Assert.Equal(16, ((StringBlock)ver[0][0]).Maximum);
            Descriptor counter = device.FindDescriptorByName("pushrod_counter_cm");
            Assert.Equal(3, counter.Index);
            Assert.Equal("R+W+S", counter.Access);
            Assert.Single(counter);
            Assert.Equal(DescriptorBlock.DataTypes.INT32, Assert.Single(counter[0]).InternalType);
            Assert.Equal("Pushrod distance in cm", counter.Description);

            Assert.Throws<DescriptorNameNotFoundException>(() => device.FindDescriptorByName("speed"));
        }

        [Fact]
        public void FirmwareVersionAndBuildDate()
        {
            RalnodexProtocol device = Filled();

            Assert.Equal("1.2.0", device.GetHostFirmwareVersion());
            Assert.Equal("2026-08-01", device.GetHostFirmwareBuildDate());
        }

        [Fact]
        public void PulseCountAndCmAreSetAndReadBackEachOnItsOwnEntry()
        {
            RalnodexProtocol device = Filled();

            // Setting the pulse count must leave the cm entry at 0, which shows the two setters
            // write separate entries, indexes 2 and 3; -35 checks that a negative INT32 survives
            // the round trip.
            device.SetDistancePulseCount(1200);
            Assert.Equal(0, device.GetDistanceCm());
            device.SetDistanceCm(-35);

            Assert.Equal(1200, device.GetDistancePulseCount());
            Assert.Equal(-35, device.GetDistanceCm());
        }

        [Fact]
        public void ReadAllDataFillsEveryReadableDescriptor()
        {
            RalnodexProtocol device = Filled();

            device.ReadAllData();

            Assert.Equal("1.2.0", device.FindDescriptorByName("ver")[0][0][0]);
            Assert.Equal("2026-08-01", device.FindDescriptorByName("bdd")[0][0][0]);
            Assert.Equal(0, device.FindDescriptorByName("pushrod_counter")[0][0][0]);
            Assert.Equal(0, device.FindDescriptorByName("pushrod_counter_cm")[0][0][0]);
        }

        [Fact]
        public void IndexedReadAndWriteTouchOnlyTheirCollection()
        {
            // pair has two collections, and each holds two UINT16 elements followed by one string
            // of up to 8 bytes.
            OneProtocolDevice device = Filled(new DeviceStandIn.Entry("pair", "Two values", Descriptor.AccessFlags.READ | Descriptor.AccessFlags.WRITE, 2,
                (byte)DescriptorBlock.DataTypes.UINT16, 2, (byte)DescriptorBlock.DataTypes.STRING, 8));
            Descriptor pair = device.FindDescriptorByName("pair");
            pair[1][0][0] = (UInt16)7;
            pair[1][0][1] = (UInt16)8;
            pair[1][1][0] = "seven";

            device.WriteDataIndexed(pair, 1);
            pair[0][0][0] = (UInt16)1;
            pair[1][1][0] = "changed";
            device.ReadDataIndexed(pair, 0);

            Assert.Equal((UInt16)0, pair[0][0][0]);
            Assert.Equal("", pair[0][1][0]);
            Assert.Equal("changed", pair[1][1][0]);

            device.ReadDataIndexed(pair, 1);

            Assert.Equal((UInt16)7, pair[1][0][0]);
            Assert.Equal((UInt16)8, pair[1][0][1]);
            Assert.Equal("seven", pair[1][1][0]);
        }

        [Fact]
        public void IndexedReadOfAnExtraTimeoutDescriptorWaitsTheExtraTimeout()
        {
            OneProtocolDevice device = Filled(new DeviceStandIn.Entry("slow", "A slow value", Descriptor.AccessFlags.READ | Descriptor.AccessFlags.EXTRA_TIMEOUT, 1,
                (byte)DescriptorBlock.DataTypes.UINT8, 1));
            device.Stream.ReadTimeout = 300;
            List<int> timeouts = new List<int>();
            // Each trace line records the Stream's ReadTimeout at that moment; every recorded
            // value must equal ExtraTimeout, and the 300 set beforehand must be back afterwards.
            device.Trace += (type, message) => timeouts.Add(device.Stream.ReadTimeout);

            device.ReadDataIndexed(device.FindDescriptorByName("slow"), 0);

            Assert.NotEmpty(timeouts);
            Assert.All(timeouts, timeout => Assert.Equal(device.ExtraTimeout, timeout));
            Assert.Equal(300, device.Stream.ReadTimeout);
        }

        [Fact]
        public void BoolElementsWrittenAreReadBackOneByteEach()
        {
            OneProtocolDevice device = Filled(new DeviceStandIn.Entry("flags", "Two switches and a level", Descriptor.AccessFlags.READ | Descriptor.AccessFlags.WRITE, 1,
                (byte)DescriptorBlock.DataTypes.BOOL, 2, (byte)DescriptorBlock.DataTypes.UINT8, 1));
            Descriptor flags = device.FindDescriptorByName("flags");
            flags[0][0][0] = true;
            flags[0][0][1] = false;
            flags[0][1][0] = (byte)7;

            device.WriteData(flags);
            flags[0][0][0] = false;
            flags[0][0][1] = true;
            flags[0][1][0] = (byte)0;
            device.ReadData(flags);

            Assert.Equal(true, flags[0][0][0]);
            Assert.Equal(false, flags[0][0][1]);
            Assert.Equal((byte)7, flags[0][1][0]);
        }

        [Fact]
        public void WriteToReadOnlyDescriptorIsRefused()
        {
            RalnodexProtocol device = Filled();

            Assert.Throws<ResponseOutOfExpectException>(() => device.WriteData("ver", "9.9.9"));
            Assert.Equal(OneProtocol.OneProtocol.Responses.PERMISSION, device.Response);
        }

        [Fact]
        public void TraceLinesCarryTimeTypeAndMessage()
        {
            RalnodexProtocol device = new RalnodexProtocol();
            device.Stream = new DeviceStandIn();
            List<string> lines = new List<string>();
            device.Trace += (type, message) => lines.Add(message);

            Assert.True(device.Ping(false));

            // A trace line is a time stamp, then ": ", the entry type, ": " and the text; the test
            // checks that the part before the suffix parses with DateTime.Parse.
            string sent = lines.Find(line => line.EndsWith(": WriteBytes: 70"));
            Assert.NotNull(sent);
            DateTime.Parse(sent.Substring(0, sent.Length - ": WriteBytes: 70".Length));
            Assert.Contains(lines, line => line.EndsWith(": ReadByte: 31"));
            Assert.Contains(lines, line => line.EndsWith(": Comment: Ping ok"));
        }

        [Fact]
        public void ReadStringTracesTheStringRead()
        {
            RalnodexProtocol device = Filled();
            List<string> lines = new List<string>();
            device.Trace += (type, message) => lines.Add(message);

            Assert.Equal("1.2.0", device.GetHostFirmwareVersion());

            // The expected text must match the library's trace comment character for character.
            Assert.Contains(lines, line => line.EndsWith(": Comment: Stream.ReadString(): successfullt read '1.2.0'"));
        }
    }
}
