// Stands in for a Modbus RTU slave device, which these machines do not have.
using System;
using System.IO.Ports;
using System.Threading;
using Modbus.IO;

namespace ModbusSlave {
    /// <summary>
    /// One slave on a serial port with 100 holding and 100 input registers, answering functions 03,
    /// 04, 06 and 16 for its own address; a frame ends with a silence on the line.
    /// </summary>
    public class SlaveDevice : IDisposable {
        public SlaveDevice(string portName, byte slaveAddress) {
            _serialPort = new SerialPort(portName) {ReadTimeout = FrameGap};
            _slaveAddress = slaveAddress;
        }

        public ushort[] HoldingRegisters { get; } = new ushort[TableSize];

        public ushort[] InputRegisters { get; } = new ushort[TableSize];

        public void Start() {
            _serialPort.Open();
            _thread = new Thread(Serve) {IsBackground = true};
            _thread.Start();
        }

        public void Dispose() {
            _stopped = true;
            _thread?.Join();
            _serialPort.Close();
        }

        private void Serve() {
            var frame = new byte[256];
            while (!_stopped) {
                int length = 0;
                try {
                    while (length < frame.Length)
                        length += _serialPort.Read(frame, length, frame.Length - length);
                }
                catch (TimeoutException) {
                }
                // Another slave's request, or a damaged one, gets no answer at all.
                if (length < 4 || frame[0] != _slaveAddress || !ModbusSerialTransport.CrcMatches(frame, length))
                    continue;
                byte[] reply = Answer(frame);
                ModbusSerialTransport.PutCrc(reply);
                _serialPort.Write(reply, 0, reply.Length);
            }
        }

        /// <summary>
        /// The reply with room left for its CRC.
        /// </summary>
        private byte[] Answer(byte[] request) {
            byte function = request[1];
            int address = Word(request, 2);
            int countOrValue = Word(request, 4);
            if (function != 3 && function != 4 && function != 6 && function != 16)
                return Exception(request, 1);
            int count = function == 6 ? 1 : countOrValue;
            if (address + count > TableSize)
                return Exception(request, 2);
            byte[] reply;
            if (function == 3 || function == 4) {
                ushort[] table = function == 3 ? HoldingRegisters : InputRegisters;
                reply = new byte[5 + 2 * count];
                reply[2] = (byte) (2 * count);
                for (int i = 0; i < count; i++) {
                    reply[3 + 2 * i] = (byte) (table[address + i] >> 8);
                    reply[4 + 2 * i] = (byte) table[address + i];
                }
            }
            else {
                // 06 echoes address and value, 16 answers with start address and count.
                for (int i = 0; i < count; i++)
                    HoldingRegisters[address + i] = function == 6 ? (ushort) countOrValue : Word(request, 7 + 2 * i);
                reply = new byte[8];
                Array.Copy(request, 2, reply, 2, 4);
            }
            reply[0] = request[0];
            reply[1] = function;
            return reply;
        }

        private static byte[] Exception(byte[] request, byte code) {
            return new byte[] {request[0], (byte) (request[1] | 0x80), code, 0, 0};
        }

        private static ushort Word(byte[] frame, int offset) {
            return (ushort) (frame[offset] << 8 | frame[offset + 1]);
        }

        /// <summary>
        /// Milliseconds of silence that end a request frame.
        /// </summary>
        private const int FrameGap = 20;
        private const int TableSize = 100;
        private readonly SerialPort _serialPort;
        private readonly byte _slaveAddress;
        private volatile bool _stopped;
        private Thread _thread;
    }
}
