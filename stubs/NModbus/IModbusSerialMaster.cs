// Stands in for the NModbus package, which is not served here.
using Modbus.IO;

namespace Modbus.Device {
    /// <summary>
    /// Modbus master on a serial line: register reads and writes addressed to one slave.
    /// </summary>
    public interface IModbusSerialMaster {
        ModbusSerialTransport Transport { get; }

        ushort[] ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        ushort[] ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints);
        void WriteSingleRegister(byte slaveAddress, ushort registerAddress, ushort value);
        void WriteMultipleRegisters(byte slaveAddress, ushort startAddress, ushort[] data);
    }
}
