/*
 * Public driver that builds one adapter for a serial port and gives it to both a holding-register
 * view and an input-register view, so both views share every setting and the connection.
 * Properties, Connect and Disconnect pass straight through to the adapter. Connect must succeed
 * before any read or write through either view.
 */
using System.IO.Ports;

namespace ZenneLix {
    public class ModbusDriver : IModbusDriver {
        public ModbusDriver(string portName, int baudRate, Parity parity, int dataBits, StopBits stopBits) {
            // Replaces the adapter's 1000 ms default with 300 ms, which applies to both the read
            // and the write timeouts.
            _nModbus = new NModbusAdapter(portName, baudRate, parity, dataBits, stopBits) {TimeOut = DefaultTimeOut};
            _holdingRegister = new HoldingRegister(_nModbus);
            _inputRegister = new InputRegister(_nModbus);
        }

        public void Connect() {
            _nModbus.Connect();
        }

        public void Disconnect() {
            _nModbus.Disconnect();
        }

        public int BaudRate {
            get { return _nModbus.BaudRate; }
            set { _nModbus.BaudRate = value; }
        }

        public Register HoldingRegister {
            get { return _holdingRegister; }
        }

        public Register InputRegister {
            get { return _inputRegister; }
        }

        public bool IsConnected {
            get { return _nModbus.IsConnected; }
        }

        public string PortName {
            get { return _nModbus.PortName; }
            // Throws InvalidOperationException while the port is open, so call Disconnect before
            // renaming.
            set { _nModbus.PortName = value; }
        }

        public int Retries {
            get { return _nModbus.Retries; }
            set { _nModbus.Retries = value; }
        }

        public int TimeOut {
            get { return _nModbus.TimeOut; }
            set { _nModbus.TimeOut = value; }
        }

        public int WaitToRetry {
            get { return _nModbus.WaitToRetry; }
            set { _nModbus.WaitToRetry = value; }
        }

        private const int DefaultTimeOut = 300;
        private readonly Register _holdingRegister;
        private readonly Register _inputRegister;
        private readonly NModbusAdapter _nModbus;
    }
}
