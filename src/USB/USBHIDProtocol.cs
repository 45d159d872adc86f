using System;
using System.Collections.Generic;
using System.IO;

namespace ONE.USB
{
    /// <summary>
    /// Frames data into 65-byte HID reports. Byte 0 is the report ID. Byte 1 is a control byte with
    /// the payload count 0..63 in the low 6 bits and PayloadIndex in the high 2. Up to 63 payload
    /// bytes follow.
    /// </summary>
    public class USBHIDProtocol : USBHIDStream
    {
        #region Constants

        /// <summary>HID report length</summary>
        private const int REPORT_LENGTH = 64;

        /// <summary>Length of one USB data packet being sent</summary>
        private const int TX_WRITE_LENGTH = 65;
        /// <summary>TX payload length</summary>
        private const int TX_PAYLOAD_LENGTH = 63;


        /// <summary>Length of one USB data packet being read</summary>
        private const int RX_READ_LENGTH = 65;
        /// <summary>RX device HID read length</summary>
        private const int RX_DEVICE_READ_LENGTH = 10 * RX_READ_LENGTH;
        /// <summary>RX queue initial length</summary>
        private const int RX_QUEUE_INITIAL_CAPACITY = 1024;

        #endregion

        /// <summary>Delegate for receiving data</summary>
        public delegate void DataEvent(byte[] data);

        /// <summary>RX data event</summary>
        public DataEvent RXEvent;
        /// <summary>TX data event</summary>
        public DataEvent TXEvent;
        /// <summary>Number of HID reports received</summary>
        private int ReceivedHIDReportCount = 0;
        /// <summary>Total number of payload bytes received </summary>
        private int ReceivedByteCount = 0;
        /// <summary>Total number of payload bytes sent </summary>
        private int SentByteCount = 0;

        #region Stream overrides

        public override bool CanTimeout
        {
            get { return true; }
        }

        /// <summary>Read timeout in [ms]</summary>
        private int readTimeout;
        /// <summary>Read timeout in [ms]</summary>
        public override int ReadTimeout
        {
            get { return readTimeout; }
            set { readTimeout = value; }
        }

        #endregion
        /// <summary>Index of payload taking the 2 high-level bits of the control byte</summary>
        private int payloadIndex;
        /// <summary>Index of payload taking the 2 high-level bits of the control byte</summary>
        public int PayloadIndex
        {
            get { return payloadIndex; }
            set { payloadIndex = value; }
        }

        #region Local variables
        /// <summary>HID transmission buffer</summary>
        private byte[] txBuffer = new byte[TX_WRITE_LENGTH];
        /// <summary>HID received buffer</summary>
        private byte[] rxBuffer = new byte[RX_DEVICE_READ_LENGTH];

        /// <summary>RX data queue</summary>
        private Queue<byte> rxQueue = new Queue<byte>(RX_QUEUE_INITIAL_CAPACITY);
        #endregion

        public USBHIDProtocol(int VID, int PID, int Version) :
            base(VID, PID, Version)
        {
        }

        /// <summary>
        /// Writes a sequence of bytes to the current stream and advances the current position
        /// within this stream by the number of bytes written.
        /// </summary>
        /// <param name="buffer">An array of used bytes.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream.</param>
        /// <param name="count">The number of bytes read from the buffer.</param>
        public override void Write(byte[] buffer, int offset, int count)
        {
            // Splits data into reports of up to 63 bytes: 130 bytes go as 63, 63 and 4. A count of
            // 0 sends nothing.
            int remaining = count;

            while (remaining > 0)
            {
                // Payload bytes to send in next report
                int payload = Math.Min(TX_PAYLOAD_LENGTH, remaining);

                // Copy user data from published data
                for (int i = 0; i < payload; i++)
                {
                    // Bytes past the payload keep what the previous report left there; only the
                    // count in byte 1 marks the valid data.
                    txBuffer[2 + i] = buffer[offset + count - remaining];
                    remaining--;
                }

                // Set control and handshaking byte
                txBuffer[0] = 0; // Endpoint
                // PayloadIndex must be 0..3, because higher bits are lost in the byte cast.
                // Example: 40 bytes with index 1 gives 0x40 | 0x28 = 0x68.
                txBuffer[1] = (byte)(payload | (PayloadIndex << 6));

                // Write USB data packet and flush
                base.Write(txBuffer, 0, txBuffer.Length);
                Flush();

                // Count
                SentByteCount += payload;
            }
        }

        /// <summary>
        /// Reads a sequence of bytes from the current stream and advances the current position
        /// within this stream by the number of bytes read.
        /// </summary>
        /// <param name="buffer">An array of used bytes.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream.</param>
        /// <param name="count">The number of bytes read from the buffer.</param>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Serializes readers so two callers cannot interleave bytes taken from the shared
            // queue.
            lock (this)
            {
                // See if more data needs to be read
                if (rxQueue.Count < count)
                {
                    // Start timing
                    DateTime startTime = DateTime.Now;
                    DateTime stopTime = startTime.AddMilliseconds(ReadTimeout);

                    // The device is read at least once even when ReadTimeout is 0. The deadline is
                    // checked only between device reads.
                    do
                    {
                        // Clear buffer
                        for (int i = 0; i < rxBuffer.Length; i++) rxBuffer[i] = 0;

                        // Read multiple chunks since this is faster
                        int n = base.Read(rxBuffer, 0, rxBuffer.Length);
                        // Steps through rxBuffer one 65-byte report at a time. Reports with a
                        // count of 0 or a different PayloadIndex are dropped rather than queued.
                        for (int k = 0; k < n; k += RX_READ_LENGTH)
                        {
                            // Payload byte count
                            int payload = rxBuffer[k + 1] & TX_PAYLOAD_LENGTH;
                            // Payload index
                            int pidx = (rxBuffer[k + 1] & 0xc0) >> 6;

                            // Sanity check
                            if (payload > TX_PAYLOAD_LENGTH)
                                throw new Exception("Payload byte count is larger than report length");

                            // Read payload bytes which are valid and part of this HID report
                            if ((payload > 0) && (pidx == PayloadIndex))
                            {
                                // Count
                                ReceivedHIDReportCount++;
                                ReceivedByteCount += payload;

                                // Add to queue
                                for (int j = 0; j < payload; j++)
                                {
                                    rxQueue.Enqueue(rxBuffer[k + 2 + j]);
                                }
                            }
                        }

                    }
                    while ((rxQueue.Count < count) && (DateTime.Now.CompareTo(stopTime) <= 0));
                }

                // Dequeue only available bytes
                int bytesRead;
                // Returns fewer than count bytes, possibly 0, when the deadline passes first.
                // Surplus bytes stay queued for the next call.
                for (bytesRead = 0; bytesRead < count; bytesRead++)
                {
                    // Check for end of queue
                    if (rxQueue.Count == 0) break;

                    // Transfer to buffer
                    buffer[offset + bytesRead] = rxQueue.Dequeue();
                }

                // Number of bytes read into buffer
                return bytesRead;
            }
        }

        /// <summary>
        /// Gets a string with device status information, to be displayed in GUI.
        /// </summary>
        /// <returns>A string with status information</returns>
        public string GetDeviceStatus()
        {
            string str = this.ToString() + "\n";
            str += "HID report size: " + REPORT_LENGTH.ToString() + "\n";
            str += "Received HID report count: " + ReceivedHIDReportCount.ToString() + "\n";
            str += "Received payload byte count: " + ReceivedByteCount.ToString();
            // The guard avoids dividing by zero. 130 bytes over 3 reports prints 43.3.
            if (ReceivedHIDReportCount > 0)
                str += "\nAverage payload bytes per HID report: " + ((double)ReceivedByteCount / ReceivedHIDReportCount).ToString("0.0");
            return str;
        }
    }
}
