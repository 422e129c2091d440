/*
 * Wraps one serial port and an NModbus RTU master so that typed values can be read from and
 * written to a slave's registers. Every read and write first checks the connection flag kept by
 * Connect and Disconnect. It then issues one or two register requests and converts the words with
 * ByteOperations. A library timeout becomes DeviceIsNotRespondingException carrying the current
 * TimeOut, and a slave exception response becomes a register reading or writing exception that
 * names the slave, register and type. Any other exception passes through unchanged. Timeout, retry
 * and retry-delay settings live on the master's transport, while port name and baud rate live on
 * the serial port.
 */
using System;
using System.IO.Ports;
using Modbus.Device;
using ZenneLix.Exceptions;

namespace ZenneLix {
    internal class NModbusAdapter {
        /// <summary>
        /// Prefixed to every ConnectionException message raised here, with a newline before the
        /// detail.
        /// </summary>
        private const string AppName = "SoltazoModbusControl: \n";

        /// <summary>
        /// Connection state that TestConnection checks. It follows Connect and Disconnect and does
        /// not query the port.
        /// </summary>
        private enum ConnectionStatus {
            Connected,
            Disconnected
        }

        /// <summary>
        /// Used only for its member names, which go into register exception messages as the value
        /// type.
        /// </summary>
        private enum SupportedTypes {
            Byte,
            SByte,
            UInt16,
            Int16,
            UInt32,
            Int32
        }

        /// <summary>
        /// Defaults to no parity, 8 data bits and one stop bit.
        /// </summary>
        public NModbusAdapter(string portName, int baudRate) : this(portName, baudRate, Parity.None, 8, StopBits.One) {
        }

        /// <summary>
        /// Builds the RTU master over a port that is not yet open; Connect opens it later. TimeOut
        /// is set through the property, so the read and write timeouts both start at 1000 ms, with
        /// Retries at 2 and WaitToRetry at 250 ms.
        /// </summary>
        public NModbusAdapter(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) {
            _serialPort = new SerialPort(portName, baudRate, parity, dataBits, stopBits);
            _modbusSerialMaster = ModbusSerialMaster.CreateRtu(_serialPort);
            _connectionStatus = ConnectionStatus.Disconnected;
            TimeOut = 1000;
            Retries = 2;
            WaitToRetry = 250;
        }

        /// <summary>
        /// Opens the port only from the Disconnected state. A second Connect throws rather than
        /// being ignored.
        /// </summary>
        public void Connect() {
            if (_connectionStatus == ConnectionStatus.Disconnected) {
                try {
                    _serialPort.Open();
                    _connectionStatus = ConnectionStatus.Connected;
                }
                catch (Exception) {
                    // Any exception from Open is replaced by ConnectionException, and the flag
                    // stays Disconnected so Connect can be tried again.
                    throw new ConnectionException(AppName + "The serial port is unavailable. Connect failed.");
                }
            }
            else {
                throw new ConnectionException(AppName + "The modbus connection already connected.");
            }
        }

        /// <summary>
        /// Has no state check, so it also runs when the driver is already disconnected. The flag is
        /// cleared only if Close returns normally; otherwise it stays Connected and
        /// ConnectionException is thrown.
        /// </summary>
        public void Disconnect() {
            try {
                _serialPort.Close();
                _connectionStatus = ConnectionStatus.Disconnected;
            }
            catch (Exception) {
                throw new ConnectionException(AppName + "The serial port is unavailable. Disconnect failed.");
            }
        }

        /// <summary>
        /// Builds the details for a read failure: slave 1, register 10 and Int16 give "Info: [slave
        /// address: 1 | register address 10 | type: Int16]".
        /// </summary>
        private static string GenLogMessage(byte slaveAddress, ushort registerAddress, string valueType) {
            return string.Format("Info: [slave address: {0} | register address {1} | type: {2}]",
                                 slaveAddress, registerAddress, valueType);
        }

        /// <summary>
        /// The write form adds the value. It takes a long so that every written type fits
        /// unchanged, including a uint up to 4294967295.
        /// </summary>
        private static string GenLogMessage(byte slaveAddress, ushort registerAddress, long value, string valueType) {
            return string.Format(
                "Info: [value: {0} | slave address: {1} | register address {2} | type: {3}]", value,
                slaveAddress, registerAddress, valueType);
        }

        /// <summary>
        /// Reads one holding register and keeps only its low 8 bits through the cast, so in an
        /// unchecked context a word of 0x1234 returns 0x34 (52).
        /// </summary>
        public byte ReadByte_HoldingRegisters(byte slaveAddress, ushort registerAddress) {
            TestConnection();
            // res must be assigned before the final return because each catch block ends in a call
            // to a void helper, and the language does not treat that call as always throwing. The
            // 0 is never returned after a caught failure.
            byte res = 0;
            try {
                res = (byte) _modbusSerialMaster.ReadHoldingRegisters(slaveAddress, registerAddress, 1)[0];
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterReadingException(slaveAddress, registerAddress, SupportedTypes.Byte);
            }
            return res;
        }

        /// <summary>
        /// Same as the holding version but uses the input-register read function.
        /// </summary>
        public byte ReadByte_InputRegisters(byte slaveAddress, ushort registerAddress) {
            TestConnection();
            byte res = 0;
            try {
                res = (byte) _modbusSerialMaster.ReadInputRegisters(slaveAddress, registerAddress, 1)[0];
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterReadingException(slaveAddress, registerAddress, SupportedTypes.Byte);
            }
            return res;
        }

        public short ReadInt16_HoldingRegisters(byte slaveAddress, ushort registerAddress) {
            TestConnection();
            short res = 0;
            try {
                // UInt16ToInt16 reinterprets the 16 bits, so 65535 gives -1 and 32768 gives
                // -32768.
                res = ByteOperations.UInt16ToInt16(_modbusSerialMaster.ReadHoldingRegisters(slaveAddress, registerAddress, 1)[0]);
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterReadingException(slaveAddress, registerAddress, SupportedTypes.Int16);
            }
            return res;
        }

        public short ReadInt16_InputRegisters(byte slaveAddress, ushort registerAddress) {
            TestConnection();
            short res = 0;
            try {
                res = ByteOperations.UInt16ToInt16(_modbusSerialMaster.ReadInputRegisters(slaveAddress, registerAddress, 1)[0]);
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterReadingException(slaveAddress, registerAddress, SupportedTypes.Int16);
            }
            return res;
        }

        public int ReadInt32_HoldingRegisters(byte slaveAddress, ushort registerAddress) {
            TestConnection();
            int res = 0;
            try {
                // Reads two registers starting at registerAddress, taking the first as the high
                // word: [65535, 65534] gives 4294967294, which becomes -2.
                res = ByteOperations.TwoRegisterToInt32(_modbusSerialMaster.ReadHoldingRegisters(slaveAddress, registerAddress, 2));
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterReadingException(slaveAddress, registerAddress, SupportedTypes.Int32);
            }
            return res;
        }

        public int ReadInt32_InputRegisters(byte slaveAddress, ushort registerAddress) {
            TestConnection();
            int res = 0;
            try {
                res = ByteOperations.TwoRegisterToInt32(_modbusSerialMaster.ReadInputRegisters(slaveAddress, registerAddress, 2));
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterReadingException(slaveAddress, registerAddress, SupportedTypes.Int32);
            }
            return res;
        }

        public sbyte ReadSByte_HoldingRegisters(byte slaveAddress, ushort registerAddress) {
            TestConnection();
            sbyte res = 0;
            try {
                // Values above 127 keep only the low byte, read as signed, so 200 gives -56 and
                // 300 (binary 100101100) gives 44.
                res = ByteOperations.UInt16ToSByte(_modbusSerialMaster.ReadHoldingRegisters(slaveAddress, registerAddress, 1)[0]);
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterReadingException(slaveAddress, registerAddress, SupportedTypes.SByte);
            }
            return res;
        }

        public sbyte ReadSByte_InputRegisters(byte slaveAddress, ushort registerAddress) {
            TestConnection();
            sbyte res = 0;
            try {
                res = ByteOperations.UInt16ToSByte(_modbusSerialMaster.ReadInputRegisters(slaveAddress, registerAddress, 1)[0]);
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterReadingException(slaveAddress, registerAddress, SupportedTypes.SByte);
            }
            return res;
        }

        public ushort ReadUInt16_HoldingRegisters(byte slaveAddress, ushort registerAddress) {
            TestConnection();
            ushort res = 0;
            try {
                // Returns the register word unchanged.
                res = _modbusSerialMaster.ReadHoldingRegisters(slaveAddress, registerAddress, 1)[0];
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterReadingException(slaveAddress, registerAddress, SupportedTypes.UInt16);
            }
            return res;
        }

        public ushort ReadUInt16_InputRegisters(byte slaveAddress, ushort registerAddress) {
            TestConnection();
            ushort res = 0;
            try {
                res = _modbusSerialMaster.ReadInputRegisters(slaveAddress, registerAddress, 1)[0];
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterReadingException(slaveAddress, registerAddress, SupportedTypes.UInt16);
            }
            return res;
        }

        public uint ReadUInt32_HoldingRegisters(byte slaveAddress, ushort registerAddress) {
            TestConnection();
            uint res = 0;
            try {
                // High word first: [1, 4464] gives 1*65536+4464 = 70000.
                res = ByteOperations.TwoRegisterToUInt32(_modbusSerialMaster.ReadHoldingRegisters(slaveAddress, registerAddress, 2));
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterReadingException(slaveAddress, registerAddress, SupportedTypes.UInt32);
            }
            return res;
        }

        public uint ReadUInt32_InputRegisters(byte slaveAddress, ushort registerAddress) {
            TestConnection();
            uint res = 0;
            try {
                res = ByteOperations.TwoRegisterToUInt32(_modbusSerialMaster.ReadInputRegisters(slaveAddress, registerAddress, 2));
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterReadingException(slaveAddress, registerAddress, SupportedTypes.UInt32);
            }
            return res;
        }

        /// <summary>
        /// Checks only the flag set by Connect and Disconnect, not the port itself.
        /// </summary>
        private void TestConnection() {
            if (_connectionStatus == ConnectionStatus.Disconnected)
                throw new ConnectionException(AppName + "Driver is not connected. Use Connect() method.");
        }

        /// <summary>
        /// Not static because the message quotes this instance's current TimeOut, which is the
        /// transport's read timeout.
        /// </summary>
        private void ThrowDeviceIsNotRespondingException() {
            throw new DeviceIsNotRespondingException(TimeOut);
        }

        /// <summary>
        /// Always throws, and the callers' catch blocks rely on it to leave the method.
        /// </summary>
        private static void ThrowRegisterReadingException(byte slaveAddress, ushort registerAddress,
                                                          SupportedTypes type) {
            throw new RegisterReadingException(GenLogMessage(slaveAddress, registerAddress, type.ToString()));
        }

        /// <summary>
        /// Always throws, like the reading helper, and passes the attempted value into the message.
        /// </summary>
        private static void ThrowRegisterWritingException(byte slaveAddress, ushort registerAddress, long value,
                                                          SupportedTypes type) {
            throw new RegisterWritingException(GenLogMessage(slaveAddress, registerAddress, value, type.ToString()));
        }

        /// <summary>
        /// The byte widens to a register word unchanged, so 200 is written as 200.
        /// </summary>
        public void WriteByte(byte slaveAddress, ushort registerAddress, byte value) {
            TestConnection();
            try {
                _modbusSerialMaster.WriteSingleRegister(slaveAddress, registerAddress, value);
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                // The slave rejected the write, and the message includes the attempted value.
                ThrowRegisterWritingException(slaveAddress, registerAddress, value, SupportedTypes.Byte);
            }
        }

        /// <summary>
        /// A negative value goes out as its 16-bit two's complement, so -1 is written as 65535.
        /// </summary>
        public void WriteInt16(byte slaveAddress, ushort registerAddress, short value) {
            TestConnection();
            try {
                _modbusSerialMaster.WriteSingleRegister(slaveAddress, registerAddress,
                                                      ByteOperations.Int16ToUInt16(value));
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterWritingException(slaveAddress, registerAddress, value, SupportedTypes.Int16);
            }
        }

        /// <summary>
        /// Sends both words in one multiple-register write to registerAddress and
        /// registerAddress+1, so -2 becomes [65535, 65534].
        /// </summary>
        public void WriteInt32(byte slaveAddress, ushort registerAddress, int value) {
            TestConnection();
            try {
                _modbusSerialMaster.WriteMultipleRegisters(slaveAddress, registerAddress,
                                                         ByteOperations.Int32ToTwoRegister(value));
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterWritingException(slaveAddress, registerAddress, value, SupportedTypes.Int32);
            }
        }

        /// <summary>
        /// The sbyte is sign-extended to 16 bits, so -1 is written as 65535, not 255.
        /// </summary>
        public void WriteSByte(byte slaveAddress, ushort registerAddress, sbyte value) {
            TestConnection();
            try {
                _modbusSerialMaster.WriteSingleRegister(slaveAddress, registerAddress, ByteOperations.SByteToUInt16(value));
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterWritingException(slaveAddress, registerAddress, value, SupportedTypes.SByte);
            }
        }

        public void WriteUInt16(byte slaveAddress, ushort registerAddress, ushort value) {
            TestConnection();
            try {
                _modbusSerialMaster.WriteSingleRegister(slaveAddress, registerAddress, value);
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterWritingException(slaveAddress, registerAddress, value, SupportedTypes.UInt16);
            }
        }

        /// <summary>
        /// Splits the value high word first, so 70000 is sent as [1, 4464].
        /// </summary>
        public void WriteUInt32(byte slaveAddress, ushort registerAddress, uint value) {
            TestConnection();
            try {
                _modbusSerialMaster.WriteMultipleRegisters(slaveAddress, registerAddress,
                                                         ByteOperations.UInt32ToTwoRegister(value));
            }
            catch (TimeoutException) {
                ThrowDeviceIsNotRespondingException();
            }
            catch (Modbus.SlaveException) {
                ThrowRegisterWritingException(slaveAddress, registerAddress, value, SupportedTypes.UInt32);
            }
        }

        /// <summary>
        /// An InvalidOperationException from the port is rethrown with a hint to disconnect first.
        /// The Connected flag is not changed.
        /// </summary>
        public int BaudRate {
            get { return _serialPort.BaudRate; }
            set {
                try {
                    _serialPort.BaudRate = value;
                }
                catch (InvalidOperationException ex) {
                    throw new InvalidOperationException(ex.Message + "\nUse Disconnect() method before changing baud rate.");
                }
            }
        }

        public bool IsConnected {
            get { return _connectionStatus == ConnectionStatus.Connected; }
        }

        /// <summary>
        /// The port refuses a new name while it is open, so the exception is rethrown with a hint
        /// to call Disconnect first.
        /// </summary>
        public string PortName {
            get { return _serialPort.PortName; }
            set {
                try {
                    _serialPort.PortName = value;
                }
                catch (InvalidOperationException ex) {
                    throw new InvalidOperationException(ex.Message + "\nUse Disconnect() method before changing port name.");
                }
            }
        }

        /// <summary>
        /// Stored on the master's transport rather than in this class.
        /// </summary>
        public int Retries {
            get { return _modbusSerialMaster.Transport.Retries; }
            set { _modbusSerialMaster.Transport.Retries = value; }
        }

        /// <summary>
        /// The getter reports only ReadTimeout, and the setter keeps WriteTimeout equal to it.
        /// </summary>
        public int TimeOut {
            get { return _modbusSerialMaster.Transport.ReadTimeout; }
            set {
                _modbusSerialMaster.Transport.ReadTimeout = value;
                _modbusSerialMaster.Transport.WriteTimeout = value;
            }
        }

        /// <summary>
        /// Delay in ms between retries, also kept on the transport.
        /// </summary>
        public int WaitToRetry {
            get { return _modbusSerialMaster.Transport.WaitToRetryMilliseconds; }
            set { _modbusSerialMaster.Transport.WaitToRetryMilliseconds = value; }
        }

        /// <summary>
        /// The only connection state that the read and write methods check.
        /// </summary>
        private ConnectionStatus _connectionStatus;
        private readonly IModbusSerialMaster _modbusSerialMaster;
        /// <summary>
        /// The same port object lives for the adapter's whole lifetime. PortName and BaudRate
        /// change it in place.
        /// </summary>
        private readonly SerialPort _serialPort;
    }
}
