using System.IO;
using System.Windows.Forms;

using ONE.OneProtocol;
using ONE.USB;

namespace ONE.Belterix
{
    /// <summary>
    /// Open must run before any read or write, since it supplies the Stream the base class uses.
    /// </summary>
    public class RalnodexProtocol : OneProtocolDevice
    {
        #region Constants
        public const int USBVID = 0x260a; // 9734
        public const int USBPID = 0x0100; // 256
        public const int USBVER = 0x0110; // 272
        #endregion

        private USBHIDProtocol protocol;

        /// <summary>
        /// Traces the VID, PID and version of every USB HID device found.
        /// </summary>
        public void ListDevices()
        {
            foreach (OneUSBImport.USBHIDDeviceInfo info in USBHIDStream.GetAllDevices())
            {
                TraceMessagePrivate(TraceType.Comment, string.Format("VID: 0x{0:X4}, PID: 0x{1:X4}, Version: 0x{2:X4}", info.VID, info.PID, info.version));
            }
        }

        /// <summary>
        /// Opens the USB HID device.
        /// </summary>
        public void Open()
        {
            // Opens by the fixed VID, PID and version above and throws FileNotFoundException if
            // the unit is not attached. Reads then wait up to 300 ms for data before returning
            // short.
            protocol = new USBHIDProtocol(USBVID, USBPID, USBVER);

            // Set read timeout of physical device
            protocol.ReadTimeout = 300;

            // Pass to underlying ONE protocol data link
            Stream = protocol;
        }

        /// <summary>
        /// Closes communication to the device.
        /// </summary>
        public void Close()
        {
            // Does nothing if Open was never called. Close disposes the HID stream and its handle.
            if (protocol != null)
                protocol.Close();
        }

        /// <summary>
        /// Gets the host firmware build date
        /// </summary>
        /// <returns>The firmware build date</returns>
        public string GetHostFirmwareBuildDate()
        {
            return ReadData<string>("bdd");
        }

        /// <summary>
        /// Gets the host firmware version
        /// </summary>
        /// <returns>The firmware version</returns>
        public string GetHostFirmwareVersion()
        {
            return ReadData<string>("ver");
        }

        public int GetDistancePulseCount()
        {
            // Pulses and centimetres are separate named entries, each read and written on its own.
            return ReadData<int>("pushrod_counter");
        }

        public int GetDistanceCm()
        {
            return ReadData<int>("pushrod_counter_cm");
        }

        public void SetDistancePulseCount(int count)
        {
            WriteData("pushrod_counter", count);
        }

        public void SetDistanceCm(int count)
        {
            WriteData("pushrod_counter_cm", count);
        }
    }
}
