/*
 * Drives ModbusDriver end to end against the shared SlaveDevice: tests seed the device's register
 * arrays directly and read through the driver, or write through the driver and inspect the arrays.
 * The constructor gives every test a fresh driver and Dispose disconnects it. Slave 1 answers,
 * slave 2 has no device so its requests time out, and addresses reaching 100 draw an exception
 * reply because the device's tables end there.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using ModbusSlave;
using Xunit;
using ZenneLix.Exceptions;

namespace ZenneLix.Tests {
    /// <summary>
    /// Each test drives its own ModbusDriver against the device stand-in, as a caller would.
    /// </summary>
    [Collection("Device")]
    public class ModbusDriverTests : IDisposable {
        private const byte Slave = DeviceFixture.SlaveAddress;
        /// <summary>
        /// SlaveDevice drops frames addressed to anyone else, so nothing ever answers this address.
        /// </summary>
        private const byte SilentSlave = 2;
        private const string MissingPort = "/nonexistent/tty";

        /// <summary>
        /// xUnit passes the collection's single fixture, so every test shares one device and its
        /// arrays; tests reseed the addresses they read (40–45) or write to their own (50–57).
        /// </summary>
        public ModbusDriverTests(DeviceFixture fixture) {
            _device = fixture.Device;
            _driver = new ModbusDriver(fixture.PortName, 9600, Parity.None, 8, StopBits.One);
        }

        public void Dispose() {
            _driver.Disconnect();
        }

        [Fact]
        public void ConnectOpensThePortAndDisconnectClosesIt() {
            _driver.Connect();
            Assert.True(_driver.IsConnected);
            _driver.Disconnect();
            Assert.False(_driver.IsConnected);
        }

        [Fact]
        public void ConnectionStateErrorsThrowConnectionException() {
            // Before Connect, reads and writes fail with ConnectionException instead of reaching
            // the port.
            Assert.Throws<ConnectionException>(() => _driver.InputRegister.ReadUInt16(Slave, 0));
            Assert.Throws<ConnectionException>(() => _driver.HoldingRegister.WriteUInt16(Slave, 0, 1));
            _driver.Connect();
            // A second Connect throws, yet the driver stays connected.
            Assert.Throws<ConnectionException>(() => _driver.Connect());
            Assert.True(_driver.IsConnected);
        }

        [Fact]
        public void HoldingRegisterReadsEachType() {
            AssertReadsEachType(_driver.HoldingRegister, _device.HoldingRegisters, _device.InputRegisters);
        }

        [Fact]
        public void InputRegisterReadsEachType() {
            AssertReadsEachType(_driver.InputRegister, _device.InputRegisters, _device.HoldingRegisters);
        }

        [Fact]
        public void WritesLandInHoldingRegistersAndReadBack() {
            _driver.Connect();
            Register holding = _driver.HoldingRegister;
            holding.WriteByte(Slave, 50, 200);
            // SByte -5 is stored sign-extended as 0xFFFB = 65531, Int16 -2 as 0xFFFE = 65534.
            holding.WriteSByte(Slave, 51, -5);
            holding.WriteInt16(Slave, 52, -2);
            holding.WriteInt32(Slave, 53, -123456);
            holding.WriteUInt32(Slave, 55, 70000);
            // The device only writes holding registers, so the write through InputRegister must
            // show up in holding 57 while input 57, cleared here, stays 0.
            _device.InputRegisters[57] = 0;
            _driver.InputRegister.WriteUInt16(Slave, 57, 40000);
            // 32-bit values go high word first: -123456 is 0xFFFE1DC0 and 70000 is 0x00011170.
            Assert.Equal(new ushort[] {200, 65531, 65534, 65534, 7616, 1, 4464, 40000}, _device.HoldingRegisters[50..58]);
            Assert.Equal(0, _device.InputRegisters[57]);
            Assert.Equal(200, holding.ReadByte(Slave, 50));
            Assert.Equal(-5, holding.ReadSByte(Slave, 51));
            Assert.Equal(-2, holding.ReadInt16(Slave, 52));
            Assert.Equal(-123456, holding.ReadInt32(Slave, 53));
            Assert.Equal(70000u, holding.ReadUInt32(Slave, 55));
        }

        [Fact]
        public void SettingsReachThePortAndTheTransport() {
            string portName = _driver.PortName;
            // A port that cannot be opened makes Connect throw ConnectionException; the name can
            // be restored afterwards because the driver never connected.
            _driver.PortName = MissingPort;
            Assert.Throws<ConnectionException>(() => _driver.Connect());
            _driver.PortName = portName;
            _driver.BaudRate = 19200;
            _driver.Retries = 1;
            _driver.TimeOut = 100;
            _driver.WaitToRetry = 1000;
            _driver.Connect();
            var changed = Assert.Throws<InvalidOperationException>(() => _driver.PortName = MissingPort);
            Assert.Contains("Use Disconnect() method before changing port name.", changed.Message);
            var watch = Stopwatch.StartNew();
            var silent = Assert.Throws<DeviceIsNotRespondingException>(() => _driver.HoldingRegister.ReadUInt16(SilentSlave, 0));
            // Two tries of 100 ms, 1000 ms apart; the default 2 retries or 250 ms between would take
            // 2300 or 450 ms.
            Assert.InRange(watch.ElapsedMilliseconds, 1100, 2000);
            // The message reports the TimeOut set above, not a default.
            Assert.Contains("100 ms", silent.Message);
        }

        [Fact]
        public void SilentSlaveGivesDeviceIsNotRespondingWithTheDriversTimeout() {
            // With no retries there is a single attempt; the test never sets TimeOut, so the 300
            // ms in the message comes from the driver's own default.
            _driver.Retries = 0;
            _driver.Connect();
            var ex = Assert.Throws<DeviceIsNotRespondingException>(() => _driver.InputRegister.ReadInt32(SilentSlave, 0));
            Assert.Contains("300 ms", ex.Message);
        }

        [Fact]
        public void ExceptionRepliesGiveRegisterReadingAndWritingExceptions() {
            _driver.Connect();
            // A UInt32 spans two registers, so a read at 99 covers 99 and 100; 99 + 2 > 100 makes
            // the device reply with exception code 2, which the driver wraps with slave, address
            // and type.
            var read = Assert.Throws<RegisterReadingException>(() => _driver.InputRegister.ReadUInt32(Slave, 99));
            Assert.Contains("slave address: 1 | register address 99 | type: UInt32", read.Message);
            // A single register at 100 also passes the end: 100 + 1 > 100.
            var write = Assert.Throws<RegisterWritingException>(() => _driver.HoldingRegister.WriteSByte(Slave, 100, -5));
            Assert.Contains("value: -5 | slave address: 1 | register address 100 | type: SByte", write.Message);
            write = Assert.Throws<RegisterWritingException>(() => _driver.InputRegister.WriteInt16(Slave, 100, -2));
            Assert.Contains("type: Int16", write.Message);
        }

        /// <summary>
        /// The other table holds zeros at the same addresses, so a read of the wrong kind fails.
        /// </summary>
        private void AssertReadsEachType(Register register, ushort[] table, ushort[] otherTable) {
            new ushort[] {65535, 300, 1, 2, 255, 127}.CopyTo(table, 40);
            new ushort[6].CopyTo(otherTable, 40);
            _driver.Connect();
            Assert.Equal(65535, register.ReadUInt16(Slave, 40));
            Assert.Equal(-1, register.ReadInt16(Slave, 40));
            // The low byte read as signed.
            Assert.Equal(-1, register.ReadSByte(Slave, 40));
            // 255 is 0x00FF; its low byte read as signed is -1 even though the register is
            // positive.
            Assert.Equal(-1, register.ReadSByte(Slave, 44));
            // 300 is 0x012C; only the low byte 0x2C = 44 is kept, for SByte and Byte alike.
            Assert.Equal(44, register.ReadSByte(Slave, 41));
            Assert.Equal(127, register.ReadSByte(Slave, 45));
            Assert.Equal(44, register.ReadByte(Slave, 41));
            // High word first: {1, 2} is 65538, {65535, 300} is 0xFFFF012C.
            Assert.Equal(65538u, register.ReadUInt32(Slave, 42));
            // 0xFFFF012C as a signed Int32 is -65536 + 300 = -65236.
            Assert.Equal(-65236, register.ReadInt32(Slave, 40));
        }

        private readonly SlaveDevice _device;
        private readonly ModbusDriver _driver;
    }
}
