/*
 * Implements the host side of a byte-oriented command/response protocol over any Stream. Each
 * exchange writes a one-byte command code followed by byte-sized arguments, then reads an ACK
 * byte, a payload and, for most commands, a second ACK. ReadDescriptor first builds a Descriptor
 * of BlockCollections whose blocks know their type and length. ReadData and ReadDataIndexed then
 * let each block pull its own bytes through this object, while WriteData and WriteDataIndexed send
 * the bytes the descriptor serializes. Each command exchange locks the instance so requests and
 * replies from different threads are not interleaved, and descriptors flagged EXTRA_TIMEOUT get a
 * longer read timeout that is restored afterwards.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Threading;

namespace ONE.OneProtocol
{
    public class OneProtocol
    {
        public enum EndiannessType
        {
            Unknown = 0,
            LittleEndian = 1,
            BigEndian = 2
        };

        
        /// <summary>
        /// Wire codes: SendCommand sends the numeric value as the first byte of every request,
        /// followed by any index bytes.
        /// </summary>
        public enum Commands : int
        {
            PING                    = 0x70,
            ENDIAN                  = 0x71,
            READ_DESC               = 0x72,
            READ_DATA               = 0x74,
            READ_INDEXED_DATA       = 0x75,
            READ_REPEAT             = 0x78,
            WRITE                   = 0x79,
            WRITE_INDEXED           = 0x7a,
            WRITE_REPEAT            = 0x7d,
            PROTOCOL_VER            = 0x7e,
            PROTOCOL_BUFFER_LENGTH  = 0x7f,
            READ_ALL = 0x60
        };

        /// <summary>
        /// Single reply bytes read by CheckResponse. Only ACK lets an exchange continue; any other
        /// byte, including one with no member here, ends it with ResponseOutOfExpectException.
        /// </summary>
        public enum Responses
        {
            BLOCK_ACK       = 0x30,
            ACK             = 0x31,
            LE              = 0x32,
            BE              = 0x33,
            INVALID_CMD     = 0x34,
            INVALID_INDEX   = 0x35,
            INVALID_ARG     = 0x36,
            INVALID_DATA    = 0x37,
            TIMEOUT         = 0x38,
            PERMISSION      = 0x39,
            INTERNAL        = 0x40
        };

        public enum TraceType
        {
            Comment     = 0,
            ReadByte    = 1,
            WriteByte   = 2,
            ReadBytes   = 3,
            WriteBytes  = 4
        };

        /// <summary>
        /// Receives every traced event; the message already carries the local time and the trace
        /// type as a prefix.
        /// </summary>
        public delegate void TraceHandler(OneProtocol.TraceType type, string message);

        /// <summary>
        /// Used only by ReadString, so names and descriptions are decoded as UTF-8, while type
        /// strings are read byte by byte.
        /// </summary>
        protected System.Text.UTF8Encoding UTF8 = new System.Text.UTF8Encoding();

        
        /// <summary>
        /// Backing delegate for the Trace event; it stays null until a handler is added, and
        /// tracing is skipped while it is null.
        /// </summary>
        private TraceHandler _Trace = null;
        private EndiannessType _Endianness = EndiannessType.Unknown;
        /// <summary>
        /// Holds the last byte read by CheckResponse. It reads INTERNAL until the first check, and
        /// after a failure it holds the unexpected byte used in error messages.
        /// </summary>
        private OneProtocol.Responses _Response = Responses.INTERNAL ;
        /// <summary>
        /// Must be assigned before any I/O. While it is null, the read, write, flush and clear
        /// methods throw DeviceNotOpenException.
        /// </summary>
        private Stream _Stream = null;
        /// <summary>
        /// Read timeout in milliseconds applied to the stream while an EXTRA_TIMEOUT descriptor is
        /// exchanged; the constructor sets it to 5000.
        /// </summary>
        private int _ExtraTimeout = 0 ;
        /// <summary>
        /// When true, ReadData, ReadDataIndexed and WriteData return at once without touching the
        /// stream, so descriptor blocks keep whatever values they already hold.
        /// </summary>
        bool _UseBufferedData = false; 

        public EndiannessType Endianness
        {
            get { return this._Endianness; }
            set { this._Endianness = value; }
        }

        public OneProtocol.Responses Response
        {
            get { return this._Response; }
            protected set { this._Response = value; }
        }

        public System.IO.Stream Stream
        {
            get { return this._Stream; }
            set { this._Stream = value; }
        }

        public int ExtraTimeout
        {
            get { return this._ExtraTimeout; }
            set { this._ExtraTimeout = value; }
        }

        public bool UseBufferedData
        {
            get { return this._UseBufferedData; }
            set { 
                this._UseBufferedData = value;
               }
        }

        /// <summary>
        /// Starts with live I/O and a 5000 ms extra timeout; Stream still has to be set by the
        /// caller.
        /// </summary>
        public OneProtocol()
        { 
            this.UseBufferedData = false;
            this.ExtraTimeout = 5000;
        }

        public virtual void Initialize()
        {
            this.TraceMessagePrivate(TraceType.Comment, "Initialize()");
        }

        /// <summary>
        /// Builds the formatted string only when a handler is attached, so tracing costs nothing
        /// when there are no subscribers.
        /// </summary>
        protected virtual void TraceMessagePrivate(TraceType type, string message)
        {
            if (this._Trace != null)
            {
                this._Trace(type, string.Format("{0}: {1}: {2}", DateTime.Now, type.ToString(), message));
            }
        }

        public event TraceHandler Trace
        {
            add { this._Trace += value; }
            remove { this._Trace -= value; }
        }

        /// <summary>
        /// Also passes through the DeviceNotOpenException check, so it cannot be used to probe an
        /// unset stream silently.
        /// </summary>
        public virtual void Flush()
        {
            if (this.Stream == null)
                throw new DeviceNotOpenException();

            this.TraceMessagePrivate(TraceType.Comment, "Flush()");
            this.Stream.Flush();
        }

        /// <summary>
        /// Returns the next byte as read. If the stream is disposed, the failure is traced and 0 is
        /// returned instead of throwing. End of data (-1, as the device stream returns once its read
        /// timeout has passed) throws TimeoutException; that and TimeoutException from the stream
        /// are not caught here, so callers map them to ProtocolTimeoutException.
        /// </summary>
        public virtual byte ReadByte()
        {
            byte result = 0;
            if (this.Stream == null) 
                throw new DeviceNotOpenException();

            try
            {
                int b = this.Stream.ReadByte();
                if (b == -1)
                    throw new TimeoutException("OneProtocol.ReadByte(): Stream.ReadByte returned -1");
                result = (byte)b;
                this.TraceMessagePrivate(TraceType.ReadByte, BitConverter.ToString(new byte[] { result }));
            }
            catch (ObjectDisposedException)
            {
                this.TraceMessagePrivate(TraceType.ReadByte, "Fail (Object disposed)");
            }
            return result;
        } // eo ReadByte

        /// <summary>
        /// Reads exactly count bytes. End of stream (-1) throws TimeoutException, as in ReadByte,
        /// rather than returning a short array, so the result length always equals count.
        /// </summary>
        public virtual byte[] ReadBytes(int count)
        {
            byte[] result = new byte[count];
            if (this.Stream == null)
                throw new DeviceNotOpenException();

            try
            {
                for (int i = 0; i < count; i++)
                {
                    int b = this.Stream.ReadByte();
                    if (b == -1)
                        throw new TimeoutException("OneProtocol.ReadBytes(): Stream.ReadByte returned -1");
                    result[i] = Convert.ToByte(b);
                }
            }
            catch (ObjectDisposedException)
            {
                this.TraceMessagePrivate(TraceType.ReadBytes, "OneProtocol.ReadBytes(): Fail (Object disposed)");
            }

            if (count == result.Length)
                this.TraceMessagePrivate(TraceType.ReadBytes, BitConverter.ToString(result));

            return result;
        } // eo ReadBytes

        /// <summary>
        /// The byte is traced before the write, so the trace shows it even if the write then fails
        /// on a disposed stream, which is only traced and not thrown.
        /// </summary>
        public virtual void WriteByte(byte b)
        {
            if (this.Stream == null) 
                throw new DeviceNotOpenException();
            this.TraceMessagePrivate(TraceType.WriteByte, BitConverter.ToString(new byte[] { b }));
            try
            {
                this.Stream.WriteByte(b);
            }
            catch (ObjectDisposedException)
            {
                this.TraceMessagePrivate(TraceType.WriteBytes, "Stream.WriteByte(): Fail (Object disposed)");
            }
        }

        /// <summary>
        /// Sends the whole buffer in one Stream.Write call; as in WriteByte, a disposed stream is
        /// traced and the bytes are dropped without an exception.
        /// </summary>
        public virtual void WriteBytes(byte[] buffer)
        {
            if (this.Stream == null)
                throw new DeviceNotOpenException();

            this.TraceMessagePrivate(TraceType.WriteBytes, BitConverter.ToString(buffer));

            try
            {
                this.Stream.Write(buffer, 0, buffer.Length);
            }
            catch (ObjectDisposedException)
            {
                this.TraceMessagePrivate(TraceType.WriteBytes, "Stream.WriteBytes(): Fail (Object disposed)");
            }
        }

        /// <summary>
        /// Reads bytes up to a 0 terminator, which is consumed and not included, then decodes them
        /// as UTF-8 so multi-byte characters survive. At most maximum bytes are kept; the byte read
        /// after them is consumed in the terminator's place.
        /// </summary>
        public string ReadString(int maximum = 255)
        {
            string result = "";
            List<byte> bytes = new List<byte>();
            if (this.Stream == null) 
                throw new DeviceNotOpenException();
            while (true)
            {
                int b = this.ReadByte();
                if (b < 0)
                {
                    this.TraceMessagePrivate(TraceType.WriteBytes, "Stream.ReadString(): ReadByte() returned -1"); 
                    result = UTF8.GetString(bytes.ToArray());
                    break;
                }
                else if (b == 0 || (maximum == bytes.Count))
                {
                    result = UTF8.GetString(bytes.ToArray());
                    this.TraceMessagePrivate(TraceType.Comment, "Stream.ReadString(): successfullt read '" + result + "'");
                    break;
                }
                else
                    bytes.Add((byte)b); 
            }
            return result;
        }

        /// <summary>
        /// Each byte becomes one char of the same value, with no UTF-8 decoding, so the type/length
        /// pairs that ReadDescriptor parses keep their raw byte values. At most maximum chars are
        /// kept; the byte read after them is consumed as the terminator.
        /// </summary>
        public string ReadTypeString(int maximum = 255)
        {
            string result = "";
            while (true)
            {
                int b = this.ReadByte();
                if (b < 0)
                {
                    break;
                }
                else if (b == 0 || (maximum == result.Length))
                {
                    break;
                }
                else
                    result += (char)b;
            }
            return result;
        } // eo ReadTypeString

        /// <summary>
        /// Each index is narrowed to a single byte by the cast, so only its low 8 bits are sent.
        /// Example: READ_INDEXED_DATA with indexes 3 and 300 writes 75-03-2C, because 300 − 256 =
        /// 44.
        /// </summary>
        protected virtual void SendCommand(OneProtocol.Commands command, params int[] indexes)
        {
            List<byte> bytes = new List<byte>();
            bytes.Add(Convert.ToByte(command));
            foreach (int index in indexes)
            {
                bytes.Add((byte)index);
            }
            this.WriteBytes(bytes.ToArray());
        } // eo SendCommand

        /// <summary>
        /// Maps a stream TimeoutException to ProtocolTimeoutException. The byte is stored in
        /// Response before it is compared, so callers can report what arrived instead of ACK.
        /// </summary>
        protected virtual void CheckResponse()
        {
            try
            {
                this.Response = (OneProtocol.Responses)this.ReadByte();
            }
            catch (TimeoutException ex)
            {
                throw new ProtocolTimeoutException("Timeout occurred while reading ACK from MCU.") ;
            }
            if (this.Response != Responses.ACK)
                throw new ResponseOutOfExpectException(string.Format("Response error, should have been ACK, was: {0}", Response));
        } // eo CheckResponse

        /// <summary>
        /// Drains stale bytes so the next reply is not mistaken for leftovers of an earlier
        /// exchange. The stream's own timeout is saved first and restored in finally.
        /// </summary>
        public virtual void ClearRXBuffer()
        {
            int timeout = 0;

            if (this.Stream == null)
                throw new DeviceNotOpenException();

            this.TraceMessagePrivate(OneProtocol.TraceType.Comment, "ClearRXBuffer");
            Debug.WriteLine("ClearRXBuffer");

            try
            {
                timeout = this.Stream.ReadTimeout;
                // With a 1 ms timeout the loop ends as soon as the input is empty, through either
                // a -1 return or a TimeoutException, which is caught below.
                this.Stream.ReadTimeout = 1; // 1 mS, basically no delay, just trying to read

                for (int x = this.Stream.ReadByte();
                    x != -1;
                    x = this.Stream.ReadByte())
                {
                    this.TraceMessagePrivate(OneProtocol.TraceType.Comment, "ClearRXBuffer cleared 1 byte");
                }
            }
            catch (TimeoutException)
            {
                // 1mS expired
            }
            catch (NullReferenceException)
            {
            }
            catch (ObjectDisposedException)
            {
                // device removed by user
            }
            finally
            {
                // Kept in its own try because the stream may be disposed or null here, and
                // restoring the timeout must not raise a new exception from finally.
                try
                {
                    this.Stream.ReadTimeout = timeout;
                }
                catch {}
            }
        }

        /// <summary>
        /// Waits for mS milliseconds by polling the clock while pumping Windows Forms messages, so
        /// the UI keeps responding but the thread stays busy.
        /// </summary>
        protected void Delay(
                int mS)
        {
            DateTime    Begin = DateTime.Now;
            DateTime    End = Begin.AddMilliseconds(mS);

            while (End > DateTime.Now)
                Application.DoEvents(); 
        }

        /// <summary>
        /// Never throws. Any failure, whether an unset stream, a timeout or a non-ACK reply, is
        /// traced and reported as false, so the caller gets a simple reachability test.
        /// </summary>
        public virtual bool Ping(bool discardRXBuffer)
        {
            this.TraceMessagePrivate(OneProtocol.TraceType.Comment, "Ping");
            lock (this)
            {
                try
                {
                    if (discardRXBuffer) 
                        this.ClearRXBuffer();
                    
                    SendCommand(OneProtocol.Commands.PING);

                    CheckResponse(); 
                    this.TraceMessagePrivate(OneProtocol.TraceType.Comment, "Ping ok");
                    return true;
                }
                catch (Exception ex)
                {
                    this.TraceMessagePrivate(OneProtocol.TraceType.Comment, "Ping fail - " + ex.Message);
                    return false;
                }
            }
        } // eo Ping

        /// <summary>
        /// The reply is the version byte itself, with no ACK before or after it. The command is
        /// sent outside the try, so failures while sending are not wrapped.
        /// </summary>
        public void ReadProtocolVersion(ref byte protocolVersion)
        {
            this.TraceMessagePrivate(OneProtocol.TraceType.Comment, "ReadProtocolVersion");
            lock (this)
            {
                this.SendCommand(Commands.PROTOCOL_VER);

                try  
                {
                    protocolVersion = this.ReadByte();
                    
                }
                catch (TimeoutException ex)
                {
                    string errorinfo="Call Method ReadProtocolVersion throw TimeoutException.";
                    throw new ProtocolTimeoutException(errorinfo);
                }



            }

        } // eo ReadProtocolVersion


        /// <summary>
        /// Reads the device's layout for one descriptor: access flags, a collection count, a type
        /// string of type/length pairs, then name and description, closed by a second ACK. Only the
        /// structure is built here; block values are filled later by ReadData or ReadDataIndexed.
        /// </summary>
        public Descriptor ReadDescriptor(int index)
        {
            lock (this) 
            {
                try
                {
                    this.SendCommand(OneProtocol.Commands.READ_DESC, index);
                    CheckResponse();
                
                    Descriptor descriptor = new Descriptor();
                    descriptor.Index = index;
                    descriptor.Flags = (Descriptor.AccessFlags)this.ReadByte();
                    byte BlockCount = this.ReadByte();
                    string BlockPattern = this.ReadTypeString(255);
                   

                    // The pattern is consumed in pairs, type then length, so an odd length would
                    // leave the last type without its length.
                    if (BlockPattern.Length %2 != 0)
                        throw new Exception(string.Format("Call ReadDescriptor index:{0} type string not multiple of 2.",index) );
                        
                    List<KeyValuePair<DescriptorBlock.DataTypes, byte>> BlockInfos = new List<KeyValuePair<DescriptorBlock.DataTypes, byte>>() ;
                    for (int i =0;i < BlockPattern.Length; i += 2)
                    {
                        // Example: a pattern of four bytes yields two block specs, and with
                        // BlockCount 3 the descriptor gets three collections of those same two
                        // blocks.
                        DescriptorBlock.DataTypes BlockType = (DescriptorBlock.DataTypes)BlockPattern[i];
                        byte BlockLength = (byte)BlockPattern[i+1];
                        BlockInfos.Add(new KeyValuePair<DescriptorBlock.DataTypes, byte>(BlockType,BlockLength));
                    }


                    for ( int i = 0 ; i < BlockCount ; i ++)
                    {
                       BlockCollection collection= new BlockCollection(descriptor,i);
                        foreach ( KeyValuePair <DescriptorBlock.DataTypes,byte> blockinfo in  BlockInfos)
                        {
                          // STRING and STRING_PTR blocks become StringBlock, which handles text,
                          // and take only the length; every other type becomes a plain
                          // DescriptorBlock carrying both type and length.
                          if ( blockinfo.Key == DescriptorBlock.DataTypes.STRING || blockinfo.Key == DescriptorBlock.DataTypes.STRING_PTR)
                           {
                               StringBlock block = new StringBlock( blockinfo.Value);
                               block.Owner= descriptor;
                               block.Collection =collection;
                               // BlockIndex is taken before Add, so blocks in a collection are
                               // numbered 0, 1, 2… in pattern order.
                               block.BlockIndex = collection.Count;
                               collection.Add(block);
                           }
                          else
                          {
                              DescriptorBlock block = new DescriptorBlock(blockinfo.Key,blockinfo.Value);
                              block.Owner = descriptor;
                              block.Collection = collection;
                              block.BlockIndex = collection.Count;
                              collection.Add(block);
                          }
                        }
                        descriptor.Add(collection);
                    }
                    // Name and description follow the block layout on the wire and must be read in
                    // this order before the closing ACK.
                    descriptor.Name = this.ReadString();
                    descriptor.Description = this.ReadString();
                    CheckResponse();
                    return descriptor;
                }
                catch (TimeoutException ex)
                {
                    string errorinfo = string.Format("Call Method ReadDescriptor:descriptor index:{0},throw TimeoutException.",index);
                    throw new ProtocolTimeoutException(errorinfo);
                }
            }
           
        } // eo ReadDescriptor

        /// <summary>
        /// Refreshes one collection of an already-read descriptor. Each block reads its own bytes
        /// in collection order, so the device must send them in exactly that order and length.
        /// </summary>
        public void ReadDataIndexed(Descriptor descriptor, int dataIndex)
        {
            if ( this.UseBufferedData )
                return;
            if (this.Stream == null)
                throw new DeviceNotOpenException();

            lock (this) 
            {
                // Saved unconditionally, but restored in finally only under the same EXTRA_TIMEOUT
                // test that changed it.
                int oldReadTimeout = this.Stream.ReadTimeout;

                if ((descriptor.Flags & Descriptor.AccessFlags.EXTRA_TIMEOUT) == Descriptor.AccessFlags.EXTRA_TIMEOUT)
                {
                    this.Stream.ReadTimeout = this.ExtraTimeout;
                }

                try
                {
                    this.SendCommand(OneProtocol.Commands.READ_INDEXED_DATA, descriptor.Index, dataIndex);

                    CheckResponse();
                    // dataIndex selects a collection on the host side, and the same value is sent
                    // to the device, so both sides must agree on numbering.
                    BlockCollection collection = descriptor[dataIndex];
                    foreach( DescriptorBlock block in collection)
                        block.ReadDescriptorData(this);
                    CheckResponse();
                }
                catch (TimeoutException ex)
                {
                    string errorinfo = string.Format("Call Method ReadDataIndexed:descriptor index:{0},data index:{1},throw TimeoutException.", descriptor.Index,dataIndex );
                    throw new ProtocolTimeoutException(errorinfo);
                }
                catch (ResponseOutOfExpectException ex)
                {
                    string errorinfo = string.Format("Call Method ReadDataIndexed:descriptor index:{0},throw ResponseOutOfExpectException:{1}.", descriptor.Index, Response);
                    throw new ProtocolTimeoutException(errorinfo);
                }
                finally
                {
                    if ((descriptor.Flags & Descriptor.AccessFlags.EXTRA_TIMEOUT) == Descriptor.AccessFlags.EXTRA_TIMEOUT)
                    {
                        this.Stream.ReadTimeout = oldReadTimeout;
                    }
                }
            }
    
        } // eo ReadDataIndexed

        /// <summary>
        /// Unlike the other data methods, this one has no UseBufferedData check, so it always talks
        /// to the device.
        /// </summary>
        public void WriteDataIndexed(Descriptor descriptor, int dataIndex)
        {
            if (this.Stream == null) 
                throw new DeviceNotOpenException();
               
            lock (this) 
            {
                int oldReadTimeout = this.Stream.ReadTimeout;

                if ((descriptor.Flags & Descriptor.AccessFlags.EXTRA_TIMEOUT) == Descriptor.AccessFlags.EXTRA_TIMEOUT)
                {
                    this.Stream.ReadTimeout = this.ExtraTimeout;
                }
                
                try
                {
                    this.SendCommand(OneProtocol.Commands.WRITE_INDEXED, descriptor.Index, dataIndex);
                    CheckResponse();
                    BlockCollection collection = descriptor[dataIndex];
                    // Only the selected collection is serialized and sent, after the first ACK;
                    // the second ACK confirms the device accepted the bytes.
                    List<byte> buffer = collection.ToByteArray();

                    WriteBytes(buffer.ToArray());
                    CheckResponse();
                }
                catch (TimeoutException ex)
                {
                    string errorinfo = string.Format("Call Method WriteDataIndexed,descriptor index:{0} data index:{1},check last response throw TimeoutException.",descriptor.Index,dataIndex);
                    throw new ProtocolTimeoutException(errorinfo);
                }
                catch (ResponseOutOfExpectException ex)
                {
                    string errorinfo = string.Format("Call Method WriteDataIndexed:descriptor index:{0} check last throw ResponseOutOfExpectException:{1}.", descriptor.Index, Response);
                    throw new ProtocolTimeoutException(errorinfo);
                }
                finally
                {
                    if ((descriptor.Flags & Descriptor.AccessFlags.EXTRA_TIMEOUT) == Descriptor.AccessFlags.EXTRA_TIMEOUT)
                    {
                        this.Stream.ReadTimeout = oldReadTimeout;
                    }
                }
            }
        } // eo WriteDataIndexed

        /// <summary>
        /// Reads every collection of the descriptor in order. Only response errors are re-wrapped
        /// here, with the received Response added to the message.
        /// </summary>
        public void ReadData(Descriptor descriptor)
        {
            if (this.UseBufferedData)
                return;
            if (this.Stream == null) 
                throw new DeviceNotOpenException();
                
            lock (this) 
            {
                int oldReadTimeout = this.Stream.ReadTimeout;

                if ((descriptor.Flags & Descriptor.AccessFlags.EXTRA_TIMEOUT) == Descriptor.AccessFlags.EXTRA_TIMEOUT)
                {
                    this.Stream.ReadTimeout = this.ExtraTimeout;
                }

                try
                {
                    this.SendCommand(OneProtocol.Commands.READ_DATA, descriptor.Index);
                    CheckResponse();
                    // Blocks are read collection by collection, then block by block, which matches
                    // the order in which ReadDescriptor built them.
                    foreach (BlockCollection collection in descriptor)
                        foreach( DescriptorBlock block in collection)
                            block.ReadDescriptorData(this);
                    CheckResponse();
                }
                catch (ResponseOutOfExpectException ex)
                {
                    string errorinfo=string.Format("Call Method ReadData:descriptor index:{0} throw ResponseOutOfExpectException:{1}.",descriptor.Index, Response);
                    throw new ResponseOutOfExpectException(errorinfo);
                }
                finally
                {
                    if ((descriptor.Flags & Descriptor.AccessFlags.EXTRA_TIMEOUT) == Descriptor.AccessFlags.EXTRA_TIMEOUT)
                    {
                        this.Stream.ReadTimeout = oldReadTimeout;
                    }
                }
            }
        } // eo ReadData

        /// <summary>
        /// Sends the whole descriptor in one payload after the device ACKs the WRITE command, then
        /// waits for a second ACK.
        /// </summary>
        public void WriteData(Descriptor descriptor)
        {
            if (this.UseBufferedData )
                return;
                    
            if (this.Stream == null) 
                throw new DeviceNotOpenException();
                                
            lock (this) 
            {
                // The payload is built before the timeout is changed and before any byte is sent,
                // so an error while serializing leaves the stream untouched.
                List<byte> buffer = descriptor.ToByteArray();
                int oldReadTimeout = this.Stream.ReadTimeout;

                if ((descriptor.Flags & Descriptor.AccessFlags.EXTRA_TIMEOUT) == Descriptor.AccessFlags.EXTRA_TIMEOUT)
                {
                    this.Stream.ReadTimeout = this.ExtraTimeout;
                }
                try
                {
                    this.SendCommand(OneProtocol.Commands.WRITE, descriptor.Index);
                    CheckResponse();

                    this.WriteBytes(buffer.ToArray());
                    CheckResponse();
                }
                catch (TimeoutException ex)
                {
                    string errorinfo=string.Format("Call Method WriteData,index:{0},check response throw TimeoutException.",descriptor.Index);
                    throw new ProtocolTimeoutException(errorinfo);
                }
                catch (ResponseOutOfExpectException ex)
                {
                    string errorinfo=string.Format("Call Method WriteData:descriptor index:{0} throw ResponseOutOfExpectException:{1}.",descriptor.Index, ex.Message);
                    throw new ResponseOutOfExpectException(errorinfo);
                }
                finally
                {
                    if ((descriptor.Flags & Descriptor.AccessFlags.EXTRA_TIMEOUT) == Descriptor.AccessFlags.EXTRA_TIMEOUT)
                    {
                        this.Stream.ReadTimeout = oldReadTimeout;
                    }
                }
            }
        } // eo WriteData

        protected void VerifyProtocol()
        {
        }
    }
}
