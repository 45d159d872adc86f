/*
 * Defines the protocol's exception types and a three-level model of device data: a Descriptor is a
 * list of BlockCollections, each a list of DescriptorBlocks, and each block is an ArrayList of
 * boxed values sharing one DataTypes code. ToByteArray walks down the levels and concatenates each
 * block's bytes in list order. DataLength walks the same levels but counts elements, not bytes.
 * ReadDescriptorData fills a block's existing slots from a OneProtocol reader. AccessFlags on a
 * Descriptor record whether it can be read, written, stored or is volatile.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices;

namespace ONE.OneProtocol
{
    #region Exceptions

    public class DescriptorIndexInvalidException : Exception
    {
        public DescriptorIndexInvalidException(string message) : base(message) { }
    }

    public class ResponseOutOfExpectException : Exception
    {
        public ResponseOutOfExpectException(String message) : base(message) { }
    }

    /// <summary>
    /// Derives from TimeoutException, so callers catching TimeoutException also catch it; both
    /// ReadDescriptorData methods turn a TimeoutException from the reader into this type.
    /// </summary>
    public class ProtocolTimeoutException : TimeoutException
    {
        public ProtocolTimeoutException(String message) : base(message) { }

    }

    public class DescriptorNameNotFoundException : Exception
    {
        public DescriptorNameNotFoundException(String message) : base(message) { }

    }

    public class HandshakeFailedException : Exception
    {
        public HandshakeFailedException(String message) : base(message) { }
    }

    /// <summary>
    /// Follows the usual exception constructor set; the inner overload keeps the original failure
    /// as InnerException.
    /// </summary>
    public class DeviceNotOpenException : Exception
    {
        public DeviceNotOpenException() { }

        public DeviceNotOpenException(String message) : base(message) { }

        public DeviceNotOpenException(String message, Exception inner) : base(message, inner) { }
    }
    #endregion

    #region Descriptor Block

    /// <summary>
    /// One typed array of values; the DataTypes code chosen at construction selects both the
    /// conversion in ToByteArray and the per-element byte size in ReadDescriptorData.
    /// </summary>
    [Serializable]
    public class DescriptorBlock : ArrayList
    {
        /// <summary>
        /// Integer codes run 0x01 to 0x08, with INT64 at 0x07 before UINT64 at 0x08; BOOL, floating
        /// point and string codes sit in separate ranges.
        /// </summary>
        public enum DataTypes : int
        {
            UINT8 = 0x01,
            INT8 = 0x02,
            UINT16 = 0x03,
            INT16 = 0x04,
            UINT32 = 0x05,
            INT32 = 0x06,
            INT64 = 0x07,
            UINT64 = 0x08,
            BOOL = 0x10,
            FLOAT = 0x20,
            DOUBLE = 0x21,
            STRING = 0x30,
            STRING_PTR = 0x31,
        }

        /// <summary>
        /// Shared by every instance and filled once by the static constructor; STRING and
        /// STRING_PTR both map to String, so BlockType cannot tell them apart, but InternalType
        /// can.
        /// </summary>
        private static Dictionary<DataTypes, Type> TypesMap;

        static DescriptorBlock()
        {
            TypesMap = new Dictionary<DataTypes, Type>();

            TypesMap[DataTypes.UINT8] = typeof(System.Byte);
            TypesMap[DataTypes.INT8] = typeof(System.SByte);
            TypesMap[DataTypes.UINT16] = typeof(System.UInt16);
            TypesMap[DataTypes.INT16] = typeof(System.Int16);
            TypesMap[DataTypes.UINT32] = typeof(System.UInt32);
            TypesMap[DataTypes.INT32] = typeof(System.Int32);
            TypesMap[DataTypes.UINT64] = typeof(System.UInt64);
            TypesMap[DataTypes.INT64] = typeof(System.Int64);
            TypesMap[DataTypes.BOOL] = typeof(System.Boolean);
            TypesMap[DataTypes.FLOAT] = typeof(System.Single);
            TypesMap[DataTypes.DOUBLE] = typeof(System.Double);
            TypesMap[DataTypes.STRING] = typeof(System.String);
            TypesMap[DataTypes.STRING_PTR] = typeof(System.String);
        }

        /// <summary>
        /// Pre-fills length null slots so the indexer can assign by position; a length of 0 gives
        /// an empty block that serializes to no bytes.
        /// </summary>
        public DescriptorBlock(DataTypes type, int length)
        {
            InternalType = type;
            this.Capacity = length;
            DataLength = length;
            this.AddRange(new Object[length]);

            // A code with no entry in TypesMap, such as an integer cast to DataTypes, throws
            // KeyNotFoundException here, after InternalType and the slots are already set.
            BlockType = TypesMap[type];

        }

        #region ToHexString
        /// <summary>
        /// BitConverter.ToString gives dash-separated uppercase hex; a UINT16 block holding 258
        /// gives "02-01" on a little-endian host.
        /// </summary>
        public string ToHexString()
        {
            List<Byte> list = ToByteArray();
            return BitConverter.ToString(list.ToArray(), 0);
        }
        #endregion ToHexString

        #region ToByteArray()
        /// <summary>
        /// Each slot goes through Convert, so a value outside the target range throws
        /// OverflowException; multi-byte values come from BitConverter and so are in host byte
        /// order.
        /// </summary>
        public virtual List<Byte> ToByteArray()
        {
            List<Byte> bytelist = new List<Byte>();
            switch (InternalType)
            {
                case DataTypes.UINT8:
                    foreach (Object value in this)
                    {
                        bytelist.Add(Convert.ToByte(value));
                    }
                    break;
                case DataTypes.INT8:
                    foreach (Object value in this)
                    {
                        // Converting through sbyte and casting keeps the two's-complement bits, so
                        // -1 becomes 0xFF.
                        bytelist.Add((byte)Convert.ToSByte(value));
                    }
                    break;
                case DataTypes.UINT16:
                    foreach (Object value in this)
                    {
                        UInt16 data = Convert.ToUInt16(value);
                        // On a little-endian host 0x1234 is written as 34 12; ReadDescriptorData
                        // decodes with BitConverter too, so the two directions agree.
                        byte[] bytedata = System.BitConverter.GetBytes(data);
                        bytelist.AddRange(bytedata);
                    }
                    break;
                case DataTypes.INT16:
                    foreach (Object value in this)
                    {
                        Int16 data = Convert.ToInt16(value);
                        byte[] bytedata = System.BitConverter.GetBytes(data);
                        bytelist.AddRange(bytedata);
                    }
                    break;
                case DataTypes.INT32:
                    foreach (Object value in this)
                    {
                        Int32 data = Convert.ToInt32(value);
                        byte[] bytedata = System.BitConverter.GetBytes(data);
                        bytelist.AddRange(bytedata);
                    }
                    break;
                case DataTypes.UINT32:
                    foreach (Object value in this)
                    {
                        UInt32 data = Convert.ToUInt32(value);
                        byte[] bytedata = System.BitConverter.GetBytes(data);
                        bytelist.AddRange(bytedata);
                    }
                    break;
                case DataTypes.INT64:
                    foreach (Object value in this)
                    {
                        Int64 data = Convert.ToInt64(value);
                        byte[] bytedata = System.BitConverter.GetBytes(data);
                        bytelist.AddRange(bytedata);
                    }
                    break;
                case DataTypes.UINT64:
                    foreach (Object value in this)
                    {
                        UInt64 data = Convert.ToUInt64(value);
                        byte[] bytedata = System.BitConverter.GetBytes(data);
                        bytelist.AddRange(bytedata);
                    }
                    break;
                case DataTypes.FLOAT:
                    foreach (Object value in this)
                    {
                        float data = Convert.ToSingle(value);
                        byte[] bytedata = System.BitConverter.GetBytes(data);
                        bytelist.AddRange(bytedata);
                    }
                    break;
                case DataTypes.DOUBLE:
                    foreach (Object value in this)
                    {
                        double data = Convert.ToDouble(value);
                        byte[] bytedata = System.BitConverter.GetBytes(data);
                        bytelist.AddRange(bytedata);
                    }
                    break;
                case DataTypes.BOOL:
                    foreach (Object value in this)
                    {
                        bool data = Convert.ToBoolean(value);
                        // BitConverter.GetBytes(bool) yields a single byte, 1 or 0, which is why
                        // ReadDescriptorData reads one byte for BOOL.
                        byte[] bytedata = System.BitConverter.GetBytes(data);
                        bytelist.AddRange(bytedata);
                    }
                    break;
                case DataTypes.STRING:
                case DataTypes.STRING_PTR:
                    foreach (Object value in this)
                    {
                        // Each element is written as ASCII followed by a zero terminator; "ab"
                        // becomes 61 62 00, and characters outside ASCII are encoded as '?'.
                        byte[] data = System.Text.Encoding.ASCII.GetBytes(value.ToString());
                        bytelist.AddRange(data);
                        bytelist.Add((byte)0x00);
                    }
                    break;
                // Reached only for a code that no case above lists.
                default:
                    throw new ArgumentOutOfRangeException(String.Format("DataType:{0} is out of range.", InternalType));

            }

            return bytelist;
        }
        #endregion ToByteArray()

        #region ReadDescriptorData(OneProtocol protocol)
        /// <summary>
        /// Reads DataLength elements one at a time, each Marshal.SizeOf(BlockType) bytes except
        /// a BOOL, which is the one byte ToByteArray writes, overwriting slots from index 0.
        /// </summary>
        public virtual void ReadDescriptorData(OneProtocol protocol)
        {
            // Marshal.SizeOf(typeof(bool)) is 4 because bool marshals as a Win32 BOOL, so BOOL is
            // forced to the single byte that ToByteArray writes.
            int typelength = BlockType == typeof(System.Boolean) ? 1 : Marshal.SizeOf(BlockType);
            int index = 0;
            try
            {
                while (index < DataLength)
                {
                    // Each element is a separate ReadBytes call; if a later call times out,
                    // earlier slots keep their new values.
                    byte[] bytedata = protocol.ReadBytes(typelength);

                    // BitConverter has no byte or sbyte conversion to look up, so one-byte types
                    // are decoded by hand; any nonzero byte reads as true.
                    if (typelength == 1)
                    {
                        if (BlockType == typeof(System.SByte))
                            this[index] = (sbyte)bytedata[0];
                        else if (BlockType == typeof(System.Byte))
                            this[index] = bytedata[0];
                        else if (BlockType == typeof(System.Boolean))
                            this[index] = bytedata[0] != 0;
                    }
                    else
                    {
                        // The method name comes from the CLR type name, e.g. Int32 gives "ToInt32"
                        // and Single gives "ToSingle"; every numeric type in TypesMap has a
                        // matching BitConverter method taking (byte[], int).
                        String convertfun = "To" + BlockType.Name;
                        System.Reflection.MethodInfo func = typeof(System.BitConverter).GetMethod(convertfun, new Type[] { typeof(byte[]), typeof(int) });
                        this[index] = func.Invoke(null, new object[] { bytedata, 0 });
                    }

                    index++;
                }
            }
            catch (TimeoutException) { throw new ProtocolTimeoutException(String.Format("Timeout occurred while reading data from MCU. Received {0} bytes, expected {1} bytes.", Collection.Index * DataLength + index, Owner.DataLength)); }
        }
        #endregion ReadDescriptorData(OneProtocol protocol)

        #region Members
        /// <summary>
        /// Back references, not set by the constructor; they must be assigned before a read that
        /// can time out, because the timeout messages dereference them.
        /// </summary>
        public Descriptor Owner { get; set; }
        public BlockCollection Collection { get; set; }

        public int BlockIndex { get; set; }
        /// <summary>
        /// Element count for reads; the constructor sets it equal to the slot count, while
        /// BlockCollection totals use Count instead.
        /// </summary>
        public int DataLength { get; set; }

        public Type BlockType { get; protected set; }
        public DataTypes InternalType { get; protected set; }

        #endregion

        #region Methods
        public string DataTypeString()
        {
            return InternalType.ToString();
        }
        #endregion
    }

    /// <summary>
    /// Always holds exactly one string in slot 0; Maximum caps the number of encoded bytes sent,
    /// not the character count.
    /// </summary>
    [Serializable]
    public class StringBlock : DescriptorBlock
    {
        /// <summary>
        /// Encodes as UTF-8, unlike the ASCII encoding in the base class, so non-ASCII characters
        /// become multi-byte sequences.
        /// </summary>
        System.Text.UTF8Encoding UTF8 = new System.Text.UTF8Encoding();

        public StringBlock(int count)
            : base(DataTypes.STRING, 1)
        {
            Maximum = count;
        }

        #region ToByteArray()
        public override List<byte> ToByteArray()
        {
            Object value = this[0];
            List<Byte> bytelist = new List<Byte>();

            byte[] bytesource = UTF8.GetBytes(value.ToString());

            // The cut is by bytes: with Maximum 4, "héllo" (6 bytes) keeps its first 4 bytes, so a
            // multi-byte character can be split; the terminator then makes at most Maximum + 1
            // bytes.
            if (bytesource.Length > Maximum)
            {
                byte[] data = new byte[Maximum];
                System.Array.Copy(bytesource, data, Maximum);
                bytelist.AddRange(data);
            }
            else
            {
                bytelist.AddRange(bytesource);
            }


            bytelist.Add((byte)0x00);

            return bytelist;
        }
        #endregion ToByteArray()

        #region ReadDescriptorData(OneProtocol protocol)
        public override void ReadDescriptorData(OneProtocol protocol)
        {
            try
            {
                this[0] = protocol.ReadString(Maximum);
            }
            catch (TimeoutException)
            {
                // The message identifies the failing value by descriptor index, collection index
                // and block index.
                throw new ProtocolTimeoutException(String.Format("Read DescriptorIndex:{0} DataCount:{1},DataIndex:{2} timeout.",
                    Owner.Index, Collection.Index, BlockIndex));
            }
        }
        #endregion ReadDescriptorData(OneProtocol protocol)

        #region Members
        public int Maximum { get; set; }
        #endregion
    }
    #endregion Descriptor Block

    #region Descriptor BlockCollection

    /// <summary>
    /// One group of blocks within a Descriptor; Index is its position and is fixed at construction.
    /// </summary>
    [Serializable]
    public class BlockCollection : List<DescriptorBlock>
    {
        #region Members
        public int Index { get; protected set; }

        public int DataLength
        {
            get { return GetDataLength(); }
        }

        public Descriptor Owner { get; protected set; }

        #endregion

        #region Methods

        public BlockCollection(Descriptor owner, int index)
        {
            Owner = owner;
            Index = index;
        }

        /// <summary>
        /// Sums element counts, not bytes: an INT32 block of length 3 plus a StringBlock gives 4.
        /// </summary>
        public int GetDataLength()
        {
            int total = 0;
            foreach (DescriptorBlock block in this)
            {
                total += block.Count;
            }

            return total;
        }

        /// <summary>
        /// Concatenates block bytes in list order, so block order determines the wire layout.
        /// </summary>
        public List<byte> ToByteArray()
        {
            List<byte> bytes = new List<byte>();
            foreach (DescriptorBlock blockdata in this)
            {
                bytes.AddRange(blockdata.ToByteArray());
            }

            return bytes;
        }

        #endregion
    }
    #endregion Descriptor BlockCollection

    #region Protocol Descriptor
    /// <summary>
    /// A named, indexed device value built from one or more BlockCollections, with access flags for
    /// reading and writing.
    /// </summary>
    [Serializable]
    public class Descriptor : List<BlockCollection>
    {
        #region System.Flags
        /// <summary>
        /// Flags begin at bit 1, so bit 0 is unused; RW_MASK selects only the READ and WRITE bits.
        /// </summary>
        [System.Flags]
        public enum AccessFlags : int
        {
            STORED = 1 << 1,
            VOLATILE = 1 << 2,
            WRITE = 1 << 3,
            READ = 1 << 4,
            RW_MASK = (WRITE | READ),
            EXTRA_TIMEOUT = 1 << 5,
        }
        #endregion
        #region Members

        public String Name;

        public String Description;


        public int Index { get; set; }

        public AccessFlags Flags { get; set; }

        /// <summary>
        /// Builds "R+", "W+" and "S+" in that order and then strips the last plus, so READ|STORED
        /// gives "R+S" and no flags give ""; VOLATILE and EXTRA_TIMEOUT are not shown here.
        /// </summary>
        public string Access
        {
            get
            {
                string ret = "";

                if ((Flags & AccessFlags.READ) == AccessFlags.READ)
                    ret += "R+";
                if ((Flags & AccessFlags.WRITE) == AccessFlags.WRITE)
                    ret += "W+";
                if ((Flags & AccessFlags.STORED) == AccessFlags.STORED)
                    ret += "S+";

                int index = ret.LastIndexOf('+');
                if (index != -1)
                    ret = ret.Remove(index);

                return ret;
            }
        }

        /// <summary>
        /// Returns "X" when VOLATILE is set and an empty string otherwise; Persistent below does
        /// the same for STORED.
        /// </summary>
        public string Volatile
        {
            get
            {
                if (IsVolatile())
                    return "X";
                return "";
            }
        }

        public string Persistent
        {
            get
            {
                if (IsPersistent())
                    return "X";
                return "";
            }
        }

        /// <summary>
        /// Total element count across all collections, not a byte length.
        /// </summary>
        public int DataLength
        {
            get { return GetDataLength(); }
        }

        #endregion

        #region Methods
        public bool IsReadable()
        {
            return (Flags & AccessFlags.READ) == AccessFlags.READ;
        }

        public bool IsWriteable()
        {
            return (Flags & AccessFlags.WRITE) == AccessFlags.WRITE;
        }

        /// <summary>
        /// READ without WRITE; other flags, e.g. STORED, do not matter.
        /// </summary>
        public bool IsReadOnly()
        {
            // Masks to READ and WRITE first, so READ|WRITE is not read-only and a descriptor with
            // neither bit is not read-only either.
            return (Flags & AccessFlags.RW_MASK) == AccessFlags.READ;
        }

        public bool IsVolatile()
        {
            return (Flags & AccessFlags.VOLATILE) == AccessFlags.VOLATILE;
        }

        /// <summary>
        /// True when STORED is set, i.e. the value is kept in the device.
        /// </summary>
        public bool IsPersistent()
        {
            return (Flags & AccessFlags.STORED) == AccessFlags.STORED;
        }

        public int GetDataLength()
        {
            int total = 0;
            foreach (BlockCollection collection in this)
            {
                total += collection.DataLength;
            }

            return total;
        }

        /// <summary>
        /// The byte count can differ from DataLength, because multi-byte numbers and
        /// zero-terminated strings take more than one byte per element.
        /// </summary>
        public List<byte> ToByteArray()
        {
            List<Byte> bytes = new List<Byte>();
            foreach (BlockCollection collection in this)
            {
                bytes.AddRange(collection.ToByteArray());
            }
            return bytes;
        }
        #endregion

    }
    #endregion Protocol Descriptor
}
