/*
 * Converts between signed integers and 16-bit register words by printing a value in base 2 and
 * parsing the digits as the other type, which keeps the bit pattern. 32-bit values are split into
 * two words or joined from two words, with the high word first.
 */
using System;

namespace ZenneLix {
    internal static class ByteOperations {
        /// <summary>
        /// A negative input prints as 16-bit two's complement, so -1 becomes 65535.
        /// </summary>
        public static ushort Int16ToUInt16(short value) {
            return Convert.ToUInt16(Convert.ToString(value, 2), 2);
        }

        public static ushort[] Int32ToTwoRegister(int signedValue) {
            return UInt32ToTwoRegister(Convert.ToUInt32(Convert.ToString(signedValue, 2), 2));
        }

        /// <summary>
        /// The sbyte binds to the short overload of Convert.ToString, so it is sign-extended to 16
        /// bits and -1 gives 65535, not 255.
        /// </summary>
        public static ushort SByteToUInt16(sbyte value) {
            return Convert.ToUInt16(Convert.ToString(value, 2), 2);
        }

        /// <summary>
        /// A 32-digit string that starts with 1 parses as negative, so [65535, 65535] gives -1.
        /// </summary>
        public static int TwoRegisterToInt32(ushort[] registers) {
            return Convert.ToInt32(Convert.ToString(TwoRegisterToUInt32(registers), 2), 2);
        }

        public static uint TwoRegisterToUInt32(ushort[] registers) {
            return registers[0]*65536u + registers[1];
        }

        public static short UInt16ToInt16(ushort value) {
            return Convert.ToInt16(Convert.ToString(value, 2), 2);
        }

        public static sbyte UInt16ToSByte(ushort value) {
            string valueToString = Convert.ToString(value, 2);
            // Above 127 only the last 8 digits, the low byte, are kept and read as signed, so 255
            // and 65535 give -1.
            if (value > 127)
                valueToString = valueToString.Substring(valueToString.Length - 8);
            return Convert.ToSByte(valueToString, 2);
        }

        public static ushort[] UInt32ToTwoRegister(uint value) {
            var res = new ushort[2];
            if (value > 65535) {
                res[0] = (ushort) (value/65536);
                res[1] = (ushort) (value%65536);
                return res;
            }

            res[0] = 0;
            res[1] = (ushort) value;
            return res;
        }
    }
}
