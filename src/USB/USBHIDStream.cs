using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Win32.SafeHandles;

namespace ONE.USB
{
    /// <summary>
    /// Stream over a USB HID device
    /// </summary>
    public class USBHIDStream : Stream
    {
        #region Properties
        /// <summary>Device identified by Vendor ID (VID)</summary>
        private int vid;
        /// <summary>Gets or sets Vendor ID</summary>
        public int VID
        {
            get { return vid; }
            set { vid = value; }
        }

        /// <summary>Device identified by Product ID)</summary>
        private int pid;
        /// <summary>Gets or sets Product ID</summary>
        protected int PID
        {
            get { return pid; }
            set { pid = value; }
        }

        /// <summary>HID version</summary>
        private int version;
        /// <summary>Gets or sets HID version</summary>
        protected int Version
        {
            get { return version; }
            set { version = value; }
        }
        #endregion

        #region Stream overrides

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether the current stream supports seeking.
        /// </summary>
        /// <value>true if the stream supports seeking; otherwise, false.</value>
        public override bool CanSeek
        {
            get { return false; }
        }

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether the current stream supports reading.
        /// </summary>
        /// <value>true if the stream supports reading; otherwise, false.</value>
        public override bool CanRead
        {
            get { return true; }
        }

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether the current stream supports writing.
        /// </summary>
        /// <value>true if the stream supports writing; otherwise, false.</value>
        public override bool CanWrite
        {
            get { return true; }
        }

        /// <summary>
        /// Gets or sets the current position of this stream.
        /// </summary>
        /// <value>The current position of this stream.</value>
        /// <exception cref="T:System.NotSupportedException">The stream does not support seeking.</exception>
        public override long Position
        {
            // Position, Length, Seek and SetLength all throw NotSupportedException, since the
            // device is read and written only in sequence.
            get { throw new NotSupportedException(); }
            set { throw new NotSupportedException(); }
        }

        /// <summary>
        /// Gets the length in bytes of the stream.
        /// </summary>
        /// <value>A long value representing the length of the stream in bytes.</value>
        /// <exception cref="T:System.NotSupportedException">A class derived from Stream does not support seeking.</exception>
        public override long Length
        {
            get { throw new NotSupportedException(); }
        }

        #endregion

        /// <summary>
        /// Constructor to open USB HID file
        /// </summary>
        /// <param name="VID">Vendor Id</param>
        /// <param name="PID">Product Id</param>
        /// <param name="Version">HID Version</param>
        public USBHIDStream(int VID, int PID, int Version)
        {
            // Opens the device at once. Throws FileNotFoundException when no matching device is
            // found, and IOException when the input buffer count cannot be set.
            USBHIDStreamInit(VID, PID, Version);
        }

        /// <summary>
        /// To be called by constructor to open USB HID file
        /// </summary>
        /// <param name="VID">Vendor Id</param>
        /// <param name="PID">Product Id</param>
        /// <param name="Version">HID Version</param>
        public void USBHIDStreamInit(int VID, int PID, int Version)
        {
            // The properties take the arguments before the native lookup. The arguments are passed
            // by ref, so anything the call writes back changes only the parameters, not the
            // properties.
            this.VID = VID;
            this.PID = PID;
            this.Version = Version;

            HIDHandle = OneUSBImport.usb_hid_device_get_handle(
                ref VID,
                ref PID,
                ref Version,
                0
                );

            // Check HID handle, check is done also by .NET and generates an exception if fails
            if (!HIDHandle.IsInvalid)
            {
                // FileStream owns the handle from here on; disposing the stream closes the handle.
                baseStream = new FileStream(HIDHandle, FileAccess.ReadWrite);

                // Set number of input buffers
                bool is_ok = OneUSBImport.HidD_SetNumInputBuffers(HIDHandle, 512);
                // HidD_SetNumInputBuffers sets how many input reports the Windows HID driver holds
                // for this handle. With 512, reports pile up between reads, and the oldest are
                // dropped once the ring is full.
                if (!is_ok)
                {
                    // The caller never gets this object, so the handle is released here.
                    baseStream.Dispose();
                    throw new IOException("Unable to set HID host input buffer size");
                }
            }
            else
                throw new FileNotFoundException(
                    "Error opening USB HID device. Probable reason is that the device path is not found");
        }

        #region Private variables

        /// <summary>Flag set once the stream has been disposed</summary>
        private bool _disposed = false;

        /// <summary>
        /// Releases the unmanaged resources used by the System.IO.Stream and optionally releases the managed resources.
        /// </summary>
        /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Runs once, so a second Dispose or Close does nothing.
            if (!_disposed)
            {
                if (disposing)
                {
                    // USB stream
                    if (!HIDHandle.IsInvalid)
                    {
                        // Disposing the FileStream also closes HIDHandle. Later Read, Write or
                        // Flush calls reach a disposed FileStream and throw
                        // ObjectDisposedException.
                        baseStream.Dispose();
                        HIDHandle = null;
                    }
                }

                _disposed = true;
            }
        }

        /// <summary>HID handle</summary>
        private SafeFileHandle HIDHandle = null;
        /// <summary>File-based HID stream</summary>
        private FileStream baseStream = null;
        #endregion

        #region Convenient static helper methods

        /// <summary>
        /// Gets the info of all USB HID devices found
        /// </summary>
        public static OneUSBImport.USBHIDDeviceInfo[] GetAllDevices()
        {
            // Probes indexes 0, 1, 2 and so on until the native call returns anything other than
            // 1. Each index gets a fresh info instance.
            List<OneUSBImport.USBHIDDeviceInfo> devices =
                new List<OneUSBImport.USBHIDDeviceInfo>();

            // List all USB HID devices
            int index = 0;
            while (true)
            {
                // Get one USB HID
                OneUSBImport.USBHIDDeviceInfo hid_device_info = new OneUSBImport.USBHIDDeviceInfo();
                int result = OneUSBImport.usb_hid_device_get_info(
                    index,
                    ref hid_device_info);

                // Check if we reached index limit
                if (result == 1)
                    devices.Add(hid_device_info);
                else
                    break;

                index = index + 1;
            }

            return devices.ToArray();
        }
        #endregion

        #region Stream overrides

        /// <summary>
        /// Reads a sequence of bytes from the current stream and advances the current position
        /// within this stream by the number of bytes read.
        /// </summary>
        /// <param name="buffer">An array of used bytes.</param>
        /// <param name="offset">The zero-based byte offset in buffer at which to begin copying bytes to the current stream.</param>
        /// <param name="count">The number of bytes read from the buffer.</param>
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Returns whatever one underlying read yields. USBHIDProtocol asks for up to 10
            // reports per call.
            return baseStream.Read(buffer, offset, count);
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
            // Passes the buffer on unchanged. USBHIDProtocol always hands over a full 65-byte
            // report with the report ID first.
            baseStream.Write(buffer, offset, count);
        }

        /// <summary>
        /// When overridden in a derived class, clears all buffers for this stream and causes any buffered data to be written to the underlying device.
        /// </summary>
        public override void Flush()
        {
            baseStream.Flush();
        }

        /// <summary>
        /// When overridden in a derived class, sets the length of the current stream.
        /// </summary>
        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// When overridden in a derived class, sets the position within the current stream.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }
        #endregion
    }
}
