/*
 * Read-only register view. Each typed read forwards to the adapter's input-register method of the
 * same type. The write methods come unchanged from Register, so a write through this view still
 * sends the holding-register write functions to the same addresses.
 */
namespace ZenneLix {
    internal class InputRegister : Register {
        internal InputRegister(NModbusAdapter nModbus) : base(nModbus) {
        }

        public override byte ReadByte(byte slaveAddress, ushort registerAddress) {
            return NModbus.ReadByte_InputRegisters(slaveAddress, registerAddress);
        }

        public override short ReadInt16(byte slaveAddress, ushort registerAddress) {
            return NModbus.ReadInt16_InputRegisters(slaveAddress, registerAddress);
        }

        public override int ReadInt32(byte slaveAddress, ushort registerAddress) {
            return NModbus.ReadInt32_InputRegisters(slaveAddress, registerAddress);
        }

        public override sbyte ReadSByte(byte slaveAddress, ushort registerAddress) {
            return NModbus.ReadSByte_InputRegisters(slaveAddress, registerAddress);
        }

        public override ushort ReadUInt16(byte slaveAddress, ushort registerAddress) {
            return NModbus.ReadUInt16_InputRegisters(slaveAddress, registerAddress);
        }

        /// <summary>
        /// Reads two registers with the first as the high word, so [1, 4464] gives 70000.
        /// </summary>
        public override uint ReadUInt32(byte slaveAddress, ushort registerAddress) {
            return NModbus.ReadUInt32_InputRegisters(slaveAddress, registerAddress);
        }
    }
}
