// Stands in for the NModbus package, which is not served here.
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;

namespace Modbus.IO {
    /// <summary>
    /// Sends RTU frames over the serial port and reads the replies with the port's timeouts; a
    /// request that times out is sent again Retries more times, WaitToRetryMilliseconds apart.
    /// </summary>
    public class ModbusSerialTransport {
        internal ModbusSerialTransport(SerialPort serialPort) {
            _serialPort = serialPort;
        }

        public int Retries { get; set; }

        public int ReadTimeout {
            get { return _serialPort.ReadTimeout; }
            set { _serialPort.ReadTimeout = value; }
        }

        public int WriteTimeout {
            get { return _serialPort.WriteTimeout; }
            set { _serialPort.WriteTimeout = value; }
        }

        public int WaitToRetryMilliseconds { get; set; }

        /// <summary>
        /// Writes the CRC of all but the last two bytes into those two, low byte first.
        /// </summary>
        public static void PutCrc(byte[] frame) {
            ushort crc = Crc(frame, frame.Length - 2);
            frame[frame.Length - 2] = (byte) crc;
            frame[frame.Length - 1] = (byte) (crc >> 8);
        }

        /// <summary>
        /// Whether the last two of the first length bytes are the CRC of the ones before them.
        /// </summary>
        public static bool CrcMatches(byte[] frame, int length) {
            ushort crc = Crc(frame, length - 2);
            return frame[length - 2] == (byte) crc && frame[length - 1] == (byte) (crc >> 8);
        }

        /// <summary>
        /// Sends [slave][function][fields] with its CRC and returns the reply without its CRC.
        /// </summary>
        internal byte[] Request(byte[] request) {
            byte[] frame = request;
            Array.Resize(ref frame, request.Length + 2);
            PutCrc(frame);
            for (int attempt = 0;; attempt++) {
                try {
                    _serialPort.DiscardInBuffer();
                    _serialPort.Write(frame, 0, frame.Length);
                    return ReadReply();
                }
                catch (TimeoutException) {
                    if (attempt >= Retries)
                        throw;
                    Thread.Sleep(WaitToRetryMilliseconds);
                }
            }
        }

        private byte[] ReadReply() {
            var reply = new byte[256];
            ReadExactly(reply, 0, 3);
            // An exception reply is [slave][function | 0x80][code]; a read reply carries its byte
            // count in the third byte; a write reply echoes the address and value or count.
            bool isException = (reply[1] & 0x80) != 0;
            int length = isException ? 5 : reply[1] == 3 || reply[1] == 4 ? 5 + reply[2] : 8;
            ReadExactly(reply, 3, length - 3);
            if (!CrcMatches(reply, length))
                throw new IOException("The reply's CRC does not match.");
            if (isException)
                throw new SlaveException((byte) (reply[1] & 0x7F), reply[2]);
            Array.Resize(ref reply, length - 2);
            return reply;
        }

        /// <summary>
        /// CRC-16 of Modbus RTU over the first count bytes: polynomial 0xA001, start 0xFFFF.
        /// </summary>
        private static ushort Crc(byte[] frame, int count) {
            ushort crc = 0xFFFF;
            for (int i = 0; i < count; i++) {
                crc ^= frame[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort) ((crc >> 1) ^ 0xA001) : (ushort) (crc >> 1);
            }
            return crc;
        }

        private void ReadExactly(byte[] buffer, int offset, int count) {
            while (count > 0) {
                int read = _serialPort.Read(buffer, offset, count);
                offset += read;
                count -= read;
            }
        }

        private readonly SerialPort _serialPort;
    }
}
