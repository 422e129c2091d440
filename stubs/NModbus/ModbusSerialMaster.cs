// Stands in for the NModbus package, which is not served here.
using System.IO.Ports;
using Modbus.IO;

namespace Modbus.Device {
    /// <summary>
    /// RTU master: builds the requests of functions 03, 04, 06 and 16 with big-endian fields and
    /// reads the registers out of the replies.
    /// </summary>
    public class ModbusSerialMaster : IModbusSerialMaster {
        private ModbusSerialMaster(ModbusSerialTransport transport) {
            Transport = transport;
        }

        public static ModbusSerialMaster CreateRtu(SerialPort serialPort) {
            return new ModbusSerialMaster(new ModbusSerialTransport(serialPort));
        }

        public ModbusSerialTransport Transport { get; }

        /// <summary>
        /// This stub checks neither numberOfPoints nor data before sending, whereas NModbus throws
        /// an argument exception for a null data array or a register count outside its per-request
        /// limit.
        /// </summary>
        public ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) {
            return ReadRegisters(slaveAddress, 3, startAddress, numberOfPoints);
        }

        public ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints) {
            return ReadRegisters(slaveAddress, 4, startAddress, numberOfPoints);
        }

        public void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value) {
            Transport.Request(Request(slaveAddress, 6, registerAddress, value, 0));
        }

        public void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data) {
            byte[] request = Request(slaveAddress, 16, startAddress, (ushort) data.Length, 1 + 2 * data.Length);
            request[6] = (byte) (2 * data.Length);
            for (int i = 0; i < data.Length; i++)
                PutWord(request, 7 + 2 * i, data[i]);
            Transport.Request(request);
        }

        private ushort[] ReadRegisters(byte slaveAddress, byte function, ushort startAddress, ushort numberOfPoints) {
            // The reply is [slave][function][byte count][registers, high byte first].
            byte[] reply = Transport.Request(Request(slaveAddress, function, startAddress, numberOfPoints, 0));
            var registers = new ushort[numberOfPoints];
            for (int i = 0; i < numberOfPoints; i++)
                registers[i] = (ushort) (reply[3 + 2 * i] << 8 | reply[4 + 2 * i]);
            return registers;
        }

        /// <summary>
        /// [slave][function][first field][second field], followed by extraBytes left for the caller.
        /// </summary>
        private static byte[] Request(byte slaveAddress, byte function, ushort first, ushort second, int extraBytes) {
            var request = new byte[6 + extraBytes];
            request[0] = slaveAddress;
            request[1] = function;
            PutWord(request, 2, first);
            PutWord(request, 4, second);
            return request;
        }

        private static void PutWord(byte[] frame, int offset, ushort value) {
            frame[offset] = (byte) (value >> 8);
            frame[offset + 1] = (byte) value;
        }
    }
}
