using System;

using ONE.Belterix;
using ONE.OneProtocol;
using ONE.Stubs;

namespace ONE.Examples
{
    /// <summary>
    /// Ralnodex.exe [--stand-in] [pulses cm]: opens the device (or the device stand-in), prints its
    /// descriptors and values, and with pulses and cm given sets both and prints them read back.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Runs the example; returns 1 when the handshake fails.
        /// </summary>
        public static int Main(string[] args)
        {
            bool standIn = args.Length > 0 && args[0] == "--stand-in";
            int first = standIn ? 1 : 0;

            RalnodexProtocol device = new RalnodexProtocol();
            if (standIn)
                device.Stream = new DeviceStandIn();
            else
                device.Open();

            if (!device.EstablishHandshake())
            {
                Console.WriteLine("Handshake with the device failed.");
                return 1;
            }

            byte version = 0;
            device.ReadProtocolVersion(ref version);
            Console.WriteLine("Protocol version: {0}", version);

            device.FillDescriptors();
            foreach (Descriptor desc in device.Descriptors())
            {
                Console.WriteLine("{0} {1} [{2}] {3}", desc.Index, desc.Name, desc.Access, desc.Description);
            }

            Console.WriteLine("Firmware version: {0}", device.GetHostFirmwareVersion());
            Console.WriteLine("Build date: {0}", device.GetHostFirmwareBuildDate());
            Console.WriteLine("Pulse count: {0}", device.GetDistancePulseCount());
            Console.WriteLine("Distance cm: {0}", device.GetDistanceCm());

            if (args.Length >= first + 2)
            {
                device.SetDistancePulseCount(int.Parse(args[first]));
                device.SetDistanceCm(int.Parse(args[first + 1]));
                Console.WriteLine("Pulse count set: {0}", device.GetDistancePulseCount());
                Console.WriteLine("Distance cm set: {0}", device.GetDistanceCm());
            }

            device.Close();
            return 0;
        }
    }
}
