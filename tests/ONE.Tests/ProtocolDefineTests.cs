/*
 * Unit tests of the data model in ONE.OneProtocol: how DescriptorBlock, StringBlock,
 * BlockCollection and Descriptor turn values into wire bytes, and how a descriptor's AccessFlags
 * map to its Access text and to its read-only, persistent and volatile checks. Every test builds
 * its objects in memory, and no stream is involved.
 */
using System;
using System.Collections.Generic;

using ONE.OneProtocol;
using Xunit;

namespace ONE.Tests
{
    public class ProtocolDefineTests
    {
        #region Helpers

        /// <summary>
        /// Makes a block of the given type with one element per value, in order, so values.Length
        /// sets the element count.
        /// </summary>
        private static DescriptorBlock Block(DescriptorBlock.DataTypes type, params object[] values)
        {
            DescriptorBlock block = new DescriptorBlock(type, values.Length);
            for (int i = 0; i < values.Length; i++)
            {
                block[i] = values[i];
            }
            return block;
        }

        private static Descriptor WithFlags(Descriptor.AccessFlags flags)
        {
            Descriptor desc = new Descriptor();
            desc.Flags = flags;
            return desc;
        }

        #endregion

        [Fact]
        public void DescriptorBlockPacksEachTypeFamily()
        {
            // Numbers are packed little-endian: 0x1234 as UINT16 gives 34-12, and 0x12345678 as
            // INT32 gives 78-56-34-12, while -1 as INT8 is the single byte FF.
            Assert.Equal("34-12", Block(DescriptorBlock.DataTypes.UINT16, (UInt16)0x1234).ToHexString());
            Assert.Equal("78-56-34-12", Block(DescriptorBlock.DataTypes.INT32, 0x12345678).ToHexString());
            Assert.Equal("FF", Block(DescriptorBlock.DataTypes.INT8, -1).ToHexString());
            // FLOAT and DOUBLE are compared against the BitConverter bytes of the same value
            // rather than against hex text.
            Assert.Equal(BitConverter.GetBytes(1.5f), Block(DescriptorBlock.DataTypes.FLOAT, 1.5f).ToByteArray().ToArray());
            Assert.Equal(BitConverter.GetBytes(-2.25), Block(DescriptorBlock.DataTypes.DOUBLE, -2.25).ToByteArray().ToArray());
            // Each BOOL element takes one byte, 01 for true and 00 for false; each STRING or
            // STRING_PTR element ends with a 0 byte, so "ab" and "c" give 61-62-00-63-00.
            Assert.Equal("01-00", Block(DescriptorBlock.DataTypes.BOOL, true, false).ToHexString());
            Assert.Equal("61-62-00-63-00", Block(DescriptorBlock.DataTypes.STRING, "ab", "c").ToHexString());
            Assert.Equal("78-00", Block(DescriptorBlock.DataTypes.STRING_PTR, "x").ToHexString());

            // 256 does not fit UINT8 and -1 does not fit UINT16, so building and packing each
            // block must throw OverflowException.
            Assert.Throws<OverflowException>(() => Block(DescriptorBlock.DataTypes.UINT8, 256).ToByteArray());
            Assert.Throws<OverflowException>(() => Block(DescriptorBlock.DataTypes.UINT16, -1).ToByteArray());
        }

        [Fact]
        public void StringBlockEncodesUtf8AndCutsAtMaximumBytes()
        {
            // "héllo" in UTF-8 is 68 C3 A9 6C 6C 6F; the cut keeps only the first two bytes, 68
            // C3, splitting the two-byte é, and still appends the 0 terminator.
            StringBlock block = new StringBlock(2);
            block[0] = "héllo";
            Assert.Equal(new byte[] { 0x68, 0xC3, 0x00 }, block.ToByteArray().ToArray());

            // A Maximum of 10 lets all six UTF-8 bytes through, followed by the terminator.
            block.Maximum = 10;
            Assert.Equal("68-C3-A9-6C-6C-6F-00", block.ToHexString());
        }

        [Fact]
        public void CollectionsAndDescriptorsConcatenateInListOrderAndCountElements()
        {
            // The first collection packs 1 and 2, then "ab" and its 0 byte; the second packs 3 as
            // UINT16, 03 00; the descriptor joins them in the order they were added.
            Descriptor desc = new Descriptor();
            BlockCollection first = new BlockCollection(desc, 0);
            StringBlock name = new StringBlock(8);
            name[0] = "ab";
            first.Add(Block(DescriptorBlock.DataTypes.UINT8, 1, 2));
            first.Add(name);
            BlockCollection second = new BlockCollection(desc, 1);
            second.Add(Block(DescriptorBlock.DataTypes.UINT16, 3));
            desc.Add(first);
            desc.Add(second);

            Assert.Equal(new byte[] { 1, 2, 0x61, 0x62, 0 }, first.ToByteArray().ToArray());
            Assert.Equal(new byte[] { 1, 2, 0x61, 0x62, 0, 3, 0 }, desc.ToByteArray().ToArray());
            // DataLength counts elements, not bytes: two UINT8 values plus one string give 3, and
            // the descriptor adds the second collection's single element for 4.
            Assert.Equal(3, first.DataLength);
            Assert.Equal(4, desc.DataLength);
        }

        [Fact]
        public void AccessJoinsReadWriteStoredInFixedOrder()
        {
            // Access lists R, W and S in that fixed order, whatever order the flags were combined
            // in; VOLATILE and EXTRA_TIMEOUT add nothing, and no flags give the empty string.
            Assert.Equal("R+W+S", WithFlags(Descriptor.AccessFlags.STORED | Descriptor.AccessFlags.WRITE | Descriptor.AccessFlags.READ).Access);
            Assert.Equal("R+S", WithFlags(Descriptor.AccessFlags.READ | Descriptor.AccessFlags.STORED | Descriptor.AccessFlags.VOLATILE).Access);
            Assert.Equal("W", WithFlags(Descriptor.AccessFlags.WRITE | Descriptor.AccessFlags.EXTRA_TIMEOUT).Access);
            Assert.Equal("", WithFlags(0).Access);
        }

        /// <summary>
        /// Each row gives the flags, then the expected IsReadOnly, IsPersistent and IsVolatile; the
        /// READ|WRITE|STORED row shows that write access alone makes a descriptor not read-only.
        /// </summary>
        [Theory]
        [InlineData(Descriptor.AccessFlags.READ, true, false, false)]
        [InlineData(Descriptor.AccessFlags.READ | Descriptor.AccessFlags.STORED, true, true, false)]
        [InlineData(Descriptor.AccessFlags.READ | Descriptor.AccessFlags.WRITE | Descriptor.AccessFlags.STORED, false, true, false)]
        [InlineData(Descriptor.AccessFlags.VOLATILE, false, false, true)]
        public void FlagsGiveReadOnlyPersistentAndVolatile(Descriptor.AccessFlags flags, bool readOnly, bool persistent, bool isVolatile)
        {
            Descriptor desc = WithFlags(flags);

            Assert.Equal(readOnly, desc.IsReadOnly());
            Assert.Equal(persistent, desc.IsPersistent());
            // The Persistent and Volatile text properties are "X" when the matching check is true,
            // and empty otherwise.
            Assert.Equal(persistent ? "X" : "", desc.Persistent);
            Assert.Equal(isVolatile, desc.IsVolatile());
            Assert.Equal(isVolatile ? "X" : "", desc.Volatile);
        }
    }
}
