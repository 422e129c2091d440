/*
 * Register view over holding registers. Each typed read forwards to the adapter's holding-register
 * method of the same type, and the writes are inherited from Register. Every read therefore needs
 * the driver connected, and it throws the adapter's exceptions on a timeout or a slave error.
 */
namespace ZenneLix {
    internal class HoldingRegister : Register {
        internal HoldingRegister(NModbusAdapter nModbus) : base(nModbus) {
        }

        /// <summary>
        /// Returns only the low byte of the register word.
        /// </summary>
        public override byte ReadByte(byte slaveAddress, ushort registerAddress) {
            return NModbus.ReadByte_HoldingRegisters(slaveAddress, registerAddress);
        }

        public override short ReadInt16(byte slaveAddress, ushort registerAddress) {
            return NModbus.ReadInt16_HoldingRegisters(slaveAddress, registerAddress);
        }

        /// <summary>
        /// Reads registerAddress and the register after it, taking the first as the high word.
        /// </summary>
        public override int ReadInt32(byte slaveAddress, ushort registerAddress) {
            return NModbus.ReadInt32_HoldingRegisters(slaveAddress, registerAddress);
        }

        public override sbyte ReadSByte(byte slaveAddress, ushort registerAddress) {
            return NModbus.ReadSByte_HoldingRegisters(slaveAddress, registerAddress);
        }

        public override ushort ReadUInt16(byte slaveAddress, ushort registerAddress) {
            return NModbus.ReadUInt16_HoldingRegisters(slaveAddress, registerAddress);
        }

        public override uint ReadUInt32(byte slaveAddress, ushort registerAddress) {
            return NModbus.ReadUInt32_HoldingRegisters(slaveAddress, registerAddress);
        }
    }
}
