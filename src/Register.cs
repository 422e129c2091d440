/*
 * Abstract register view over a shared adapter. Subclasses choose which Modbus read function backs
 * each typed read. The six writes are shared and use the single and multiple register write
 * functions, which act on holding registers.
 */
namespace ZenneLix {
    public abstract class Register {
        /// <summary>
        /// The adapter passed in by the driver, shared with the other view that the driver builds.
        /// </summary>
        internal NModbusAdapter NModbus;

        /// <summary>
        /// The constructor is internal, so only this assembly can construct or derive views, even
        /// though the type is public.
        /// </summary>
        internal Register(NModbusAdapter nModbus) {
            NModbus = nModbus;
        }

        public abstract byte ReadByte(byte slaveAddress, ushort registerAddress);
        public abstract short ReadInt16(byte slaveAddress, ushort registerAddress);
        public abstract int ReadInt32(byte slaveAddress, ushort registerAddress);

        public abstract sbyte ReadSByte(byte slaveAddress, ushort registerAddress);
        public abstract ushort ReadUInt16(byte slaveAddress, ushort registerAddress);
        public abstract uint ReadUInt32(byte slaveAddress, ushort registerAddress);

        public virtual void WriteByte(byte slaveAddress, ushort registerAddress, byte value) {
            NModbus.WriteByte(slaveAddress, registerAddress, value);
        }

        public virtual void WriteInt16(byte slaveAddress, ushort registerAddress, short value) {
            NModbus.WriteInt16(slaveAddress, registerAddress, value);
        }

        /// <summary>
        /// Writes registerAddress and the register after it, high word first.
        /// </summary>
        public virtual void WriteInt32(byte slaveAddress, ushort registerAddress, int value) {
            NModbus.WriteInt32(slaveAddress, registerAddress, value);
        }

        public virtual void WriteSByte(byte slaveAddress, ushort registerAddress, sbyte value) {
            NModbus.WriteSByte(slaveAddress, registerAddress, value);
        }

        public virtual void WriteUInt16(byte slaveAddress, ushort registerAddress, ushort value) {
            NModbus.WriteUInt16(slaveAddress, registerAddress, value);
        }

        public virtual void WriteUInt32(byte slaveAddress, ushort registerAddress, uint value) {
            NModbus.WriteUInt32(slaveAddress, registerAddress, value);
        }
    }
}
