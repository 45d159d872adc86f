// Stand-in for the device's firmware, and no part of the library. There is no USB HID device here,
// so this Stream plays the device's side of the protocol behind OneProtocol.Stream: one Write call
// is one message, and Read hands out the queued reply bytes and returns 0 when none are left.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using ONE.OneProtocol;
using Protocol = ONE.OneProtocol.OneProtocol;

namespace ONE.Stubs
{
    /// <summary>
    /// Answers the host's commands from a descriptor table and keeps the values written to it.
    /// </summary>
    public class DeviceStandIn : Stream
    {
        #region Descriptor table

        /// <summary>
        /// One descriptor of the device: its flags, its (type code, block length) pattern and the
        /// values of each collection as they go over the wire.
        /// </summary>
        public class Entry
        {
            /// <summary>Descriptor name</summary>
            public string Name;
            /// <summary>Descriptor description</summary>
            public string Description;
            /// <summary>Descriptor.AccessFlags of the descriptor</summary>
            public Descriptor.AccessFlags Flags;
            /// <summary>(type code, block length) pairs shared by every collection</summary>
            public byte[] Pattern;
            /// <summary>Wire bytes of each collection</summary>
            public List<byte[]> Values = new List<byte[]>();

            /// <summary>
            /// Builds a descriptor whose collections hold zeros and empty strings.
            /// </summary>
            public Entry(string name, string description, Descriptor.AccessFlags flags, int collections, params byte[] pattern)
            {
                this.Name = name;
                this.Description = description;
                this.Flags = flags;
                this.Pattern = pattern;

                List<byte> zero = new List<byte>();
                for (int i = 0; i < pattern.Length; i += 2)
                {
                    zero.AddRange(new byte[SizeOf(pattern[i]) > 0 ? SizeOf(pattern[i]) * pattern[i + 1] : 1]);
                }
                for (int c = 0; c < collections; c++)
                {
                    this.Values.Add(zero.ToArray());
                }
            }
        }

        /// <summary>Protocol version answered to PROTOCOL_VER</summary>
        public const byte ProtocolVersion = 1;

        private List<Entry> table;

        /// <summary>
        /// Device with the given descriptor table; with none, the device that RalnodexProtocol
        /// reads.
        /// </summary>
        public DeviceStandIn(params Entry[] table)
        {
            this.table = new List<Entry>(table);
            if (table.Length == 0)
            {
                Descriptor.AccessFlags counter = Descriptor.AccessFlags.READ | Descriptor.AccessFlags.WRITE | Descriptor.AccessFlags.STORED;
                Entry ver = new Entry("ver", "Firmware version", Descriptor.AccessFlags.READ, 1, (byte)DescriptorBlock.DataTypes.STRING, 16);
                Entry bdd = new Entry("bdd", "Firmware build date", Descriptor.AccessFlags.READ, 1, (byte)DescriptorBlock.DataTypes.STRING, 16);
                ver.Values[0] = Encoding.UTF8.GetBytes("1.2.0\0");
                bdd.Values[0] = Encoding.UTF8.GetBytes("2026-08-01\0");
                this.table.Add(ver);
                this.table.Add(bdd);
                this.table.Add(new Entry("pushrod_counter", "Pushrod distance in pulses", counter, 1, (byte)DescriptorBlock.DataTypes.INT32, 1));
                this.table.Add(new Entry("pushrod_counter_cm", "Pushrod distance in cm", counter, 1, (byte)DescriptorBlock.DataTypes.INT32, 1));
            }
        }

        /// <summary>
        /// Bytes of one element of a type; 0 for strings, which end with a 0 byte.
        /// </summary>
        private static int SizeOf(byte type)
        {
            switch ((DescriptorBlock.DataTypes)type)
            {
                case DescriptorBlock.DataTypes.UINT8:
                case DescriptorBlock.DataTypes.INT8:
                case DescriptorBlock.DataTypes.BOOL:
                    return 1;
                case DescriptorBlock.DataTypes.UINT16:
                case DescriptorBlock.DataTypes.INT16:
                    return 2;
                case DescriptorBlock.DataTypes.UINT32:
                case DescriptorBlock.DataTypes.INT32:
                case DescriptorBlock.DataTypes.FLOAT:
                    return 4;
                case DescriptorBlock.DataTypes.STRING:
                case DescriptorBlock.DataTypes.STRING_PTR:
                    return 0;
                default:
                    return 8;
            }
        }

        #endregion

        #region Protocol

        private Queue<byte> reply = new Queue<byte>();
        private Entry pendingEntry = null;
        private int pendingCollection = -1;

        private void Answer(Protocol.Responses response)
        {
            this.reply.Enqueue((byte)response);
        }

        private void Answer(byte[] bytes)
        {
            foreach (byte b in bytes)
            {
                this.reply.Enqueue(b);
            }
        }

        /// <summary>
        /// Takes one message: the data of a pending write, or a command with its index bytes.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            byte[] message = new byte[count];
            Array.Copy(buffer, offset, message, 0, count);

            if (this.pendingEntry != null)
            {
                this.TakeData(message);
                return;
            }

            Protocol.Commands command = (Protocol.Commands)message[0];
            int needed;
            switch (command)
            {
                case Protocol.Commands.PING:
                    this.Answer(Protocol.Responses.ACK);
                    return;
                case Protocol.Commands.PROTOCOL_VER:
                    this.reply.Enqueue(ProtocolVersion);
                    return;
                case Protocol.Commands.READ_DESC:
                case Protocol.Commands.READ_DATA:
                case Protocol.Commands.WRITE:
                    needed = 1;
                    break;
                case Protocol.Commands.READ_INDEXED_DATA:
                case Protocol.Commands.WRITE_INDEXED:
                    needed = 2;
                    break;
                default:
                    this.Answer(Protocol.Responses.INVALID_CMD);
                    return;
            }

            if (count < 1 + needed)
            {
                // A device waits for the missing index bytes and gives up.
                this.Answer(Protocol.Responses.TIMEOUT);
                return;
            }
            if (message[1] >= this.table.Count || (needed == 2 && message[2] >= this.table[message[1]].Values.Count))
            {
                this.Answer(Protocol.Responses.INVALID_INDEX);
                return;
            }

            Entry entry = this.table[message[1]];
            int collection = needed == 2 ? message[2] : -1;
            bool writing = command == Protocol.Commands.WRITE || command == Protocol.Commands.WRITE_INDEXED;
            Descriptor.AccessFlags right = writing ? Descriptor.AccessFlags.WRITE : Descriptor.AccessFlags.READ;

            if (command == Protocol.Commands.READ_DESC)
            {
                this.Answer(Protocol.Responses.ACK);
                this.reply.Enqueue((byte)entry.Flags);
                this.reply.Enqueue((byte)entry.Values.Count);
                this.Answer(entry.Pattern);
                this.Answer(Encoding.UTF8.GetBytes("\0" + entry.Name + "\0" + entry.Description + "\0"));
            }
            else if ((entry.Flags & right) != right)
            {
                this.Answer(Protocol.Responses.PERMISSION);
                return;
            }
            else if (writing)
            {
                this.pendingEntry = entry;
                this.pendingCollection = collection;
            }
            else
            {
                this.Answer(Protocol.Responses.ACK);
                for (int c = 0; c < entry.Values.Count; c++)
                {
                    if (collection == -1 || collection == c)
                        this.Answer(entry.Values[c]);
                }
            }
            this.Answer(Protocol.Responses.ACK);
        }

        /// <summary>
        /// Stores the data of a pending write when it has exactly the shape of the pattern.
        /// </summary>
        private void TakeData(byte[] message)
        {
            Entry entry = this.pendingEntry;
            int first = this.pendingCollection == -1 ? 0 : this.pendingCollection;
            int collections = this.pendingCollection == -1 ? entry.Values.Count : 1;
            this.pendingEntry = null;

            List<byte[]> values = new List<byte[]>();
            int position = 0;
            for (int c = 0; c < collections; c++)
            {
                int start = position;
                for (int i = 0; i < entry.Pattern.Length && position >= 0; i += 2)
                {
                    int size = SizeOf(entry.Pattern[i]);
                    if (size > 0)
                    {
                        position += size * entry.Pattern[i + 1];
                        if (position > message.Length)
                            position = -1;
                    }
                    else
                    {
                        int end = Array.IndexOf(message, (byte)0, position);
                        position = end < 0 || end - position > entry.Pattern[i + 1] ? -1 : end + 1;
                    }
                }
                if (position < 0)
                    break;
                byte[] value = new byte[position - start];
                Array.Copy(message, start, value, 0, value.Length);
                values.Add(value);
            }

            if (position != message.Length)
            {
                this.Answer(Protocol.Responses.INVALID_DATA);
                return;
            }
            for (int c = 0; c < collections; c++)
            {
                entry.Values[first + c] = values[c];
            }
            this.Answer(Protocol.Responses.ACK);
        }

        #endregion

        #region Stream overrides

        /// <summary>
        /// Hands out queued reply bytes; 0 when none are left, so it never blocks.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = 0;
            while (n < count && this.reply.Count > 0)
            {
                buffer[offset + n++] = this.reply.Dequeue();
            }
            return n;
        }

        /// <summary>Always true</summary>
        public override bool CanTimeout
        {
            get { return true; }
        }

        /// <summary>Kept only for the host to set and read back</summary>
        public override int ReadTimeout { get; set; }

        /// <summary>Always true</summary>
        public override bool CanRead
        {
            get { return true; }
        }

        /// <summary>Always true</summary>
        public override bool CanWrite
        {
            get { return true; }
        }

        /// <summary>Always false</summary>
        public override bool CanSeek
        {
            get { return false; }
        }

        /// <summary>Not supported</summary>
        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        /// <summary>Not supported</summary>
        public override long Position
        {
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>Nothing is buffered</summary>
        public override void Flush()
        {
        }

        /// <summary>Not supported</summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        /// <summary>Not supported</summary>
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
