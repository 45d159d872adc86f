using System;
using System.Collections.Generic;

using ONE.OneProtocol;
using ONE.Stubs;
using Xunit;

namespace ONE.Tests
{
    /// <summary>
    /// The command self-tests of OneProtocolDevice, against the device stand-in.
    /// </summary>
    public class ValidateTests
    {
        private static OneProtocolDevice Device(List<string> lines, params DeviceStandIn.Entry[] table)
        {
            OneProtocolDevice device = new OneProtocolDevice();
            device.Stream = new DeviceStandIn(table);
            device.TraceMessage += message => lines.Add(message);
            return device;
        }

        private static void AssertNoFailure(List<string> lines)
        {
            // Matches "fail" in any case, and also the spelling "falied" that the ping self-test
            // reports on failure, as the last test shows.
            Assert.DoesNotContain(lines, line => line.IndexOf("fail", StringComparison.OrdinalIgnoreCase) >= 0 || line.Contains("falied"));
        }

        [Fact]
        public void ReadingSelfTestsPassOnACorrectDevice()
        {
            List<string> lines = new List<string>();
            OneProtocolDevice device = Device(lines);
            device.FillDescriptors();

            device.ValidatePing();
            device.ValidateReadDescriptor();
            device.ValidateReadData();
            device.ValidateReadDataIndex();

            AssertNoFailure(lines);
            Assert.Contains("Test Command Ok...", lines);
            Assert.Contains("Test Command Read Descriptor Invalid Index Ok.", lines);
            // The default table has four descriptors, indexes 0 to 3, and each one must report its
            // read-descriptor, read-data and read-data-index lines.
            for (int index = 0; index < 4; index++)
            {
                Assert.Contains(string.Format("Test Command Read Descriptor {0} Ok.", index), lines);
                Assert.Contains(string.Format("Test command read data {0} Ok.", index), lines);
                Assert.Contains(string.Format("Test command read data index {0} Ok.", index), lines);
            }
        }

        [Fact]
        public void ValidateWriteDataSendsEveryDescriptorWhole()
        {
            List<string> lines = new List<string>();
            Descriptor.AccessFlags readWrite = Descriptor.AccessFlags.READ | Descriptor.AccessFlags.WRITE;
            OneProtocolDevice device = Device(lines,
                new DeviceStandIn.Entry("pair", "Two values", readWrite, 2, (byte)DescriptorBlock.DataTypes.UINT16, 1, (byte)DescriptorBlock.DataTypes.STRING, 8),
                new DeviceStandIn.Entry("count", "A count", readWrite | Descriptor.AccessFlags.STORED, 1, (byte)DescriptorBlock.DataTypes.INT32, 1));
            device.FillDescriptors();

            // ValidateWriteData sends each descriptor with all its collections, so reading
            // collection 1 back from the device must return the 513 set locally just before.
            device.ValidateReadData();
            device.FindDescriptorByName("pair")[1][0][0] = (UInt16)513;
            device.ValidateWriteData();

            AssertNoFailure(lines);
            Assert.Equal((UInt16)513, device.ReadData<UInt16>("pair", 1));
        }

        [Fact]
        public void ValidatePingFailsOnASilentDevice()
        {
            List<string> lines = new List<string>();
            // No Stream is set, so the ping gets no answer: without TestStopOnError the self-test
            // only traces the failure, and with it set the same failure is thrown as
            // ResponseOutOfExpectException.
            OneProtocolDevice device = new OneProtocolDevice();
            device.TraceMessage += message => lines.Add(message);

            device.ValidatePing();

            Assert.Equal(new List<string> { "Test Command Ping...", "Test Command falied." }, lines);

            device.TestStopOnError = true;
            Assert.Throws<ResponseOutOfExpectException>(() => device.ValidatePing());
        }
    }
}
