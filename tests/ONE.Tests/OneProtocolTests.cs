/*
 * Unit tests of OneProtocol used on its own: with no stream, with UseBufferedData set, and over a
 * MemoryStream that holds the reply bytes. Each test builds its own protocol instance, so no state
 * is shared between tests.
 */
using System;
using System.IO;
using System.Text;

using ONE.OneProtocol;
using Xunit;

namespace ONE.Tests
{
    public class OneProtocolTests
    {
        /// <summary>
        /// Builds a readable and writable descriptor with one collection at index 0, holding one
        /// INT32 block of one element set to value.
        /// </summary>
        private static Descriptor Int32Descriptor(int value)
        {
            Descriptor desc = new Descriptor();
            desc.Flags = Descriptor.AccessFlags.READ | Descriptor.AccessFlags.WRITE;
            BlockCollection collection = new BlockCollection(desc, 0);
            DescriptorBlock block = new DescriptorBlock(DescriptorBlock.DataTypes.INT32, 1);
            block[0] = value;
            collection.Add(block);
            desc.Add(collection);
            return desc;
        }

        [Fact]
        public void WithoutStreamEveryExchangeThrowsDeviceNotOpenAndPingFails()
        {
            OneProtocol.OneProtocol protocol = new OneProtocol.OneProtocol();
            Descriptor desc = Int32Descriptor(7);

            Assert.Throws<DeviceNotOpenException>(() => protocol.Flush());
            Assert.Throws<DeviceNotOpenException>(() => protocol.ReadByte());
            Assert.Throws<DeviceNotOpenException>(() => protocol.WriteBytes(new byte[] { 1 }));
            Assert.Throws<DeviceNotOpenException>(() => protocol.ReadData(desc));
            Assert.Throws<DeviceNotOpenException>(() => protocol.WriteData(desc));
            // With no stream, Ping returns false instead of throwing like the exchanges above.
            Assert.False(protocol.Ping(true));
        }

        [Fact]
        public void BufferedDataReadsAndWritesReturnAtOnce()
        {
            OneProtocol.OneProtocol protocol = new OneProtocol.OneProtocol();
            protocol.UseBufferedData = true;
            Descriptor desc = Int32Descriptor(7);

            // With UseBufferedData set, both calls return without any stream and leave the block's
            // value at 7.
            protocol.ReadData(desc);
            protocol.WriteData(desc);

            Assert.Equal(7, desc[0][0][0]);
        }

        [Fact]
        public void ReadStringStopsAtMaximumAndEndOfDataIsATimeout()
        {
            OneProtocol.OneProtocol protocol = new OneProtocol.OneProtocol();
            protocol.Stream = new MemoryStream(Encoding.ASCII.GetBytes("abcdef\0gh"));

            // ReadString(3) returns "abc" and, as the next assert shows, also consumes the "d"
            // after it, so ReadString() then reads "ef" up to the 0 byte; only "gh" is left, so
            // ReadBytes(3) runs out of data and must throw TimeoutException.
            Assert.Equal("abc", protocol.ReadString(3));
            Assert.Equal("ef", protocol.ReadString());
            Assert.Throws<TimeoutException>(() => protocol.ReadBytes(3));
        }
    }
}
