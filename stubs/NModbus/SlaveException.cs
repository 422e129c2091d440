// Stands in for the NModbus package, which is not served here.
using System;

namespace Modbus {
    /// <summary>
    /// Thrown when the slave answers with an exception response (function code with 0x80 set).
    /// </summary>
    public class SlaveException : Exception {
        public SlaveException(byte function, byte exceptionCode)
            : base(string.Format("Slave exception response: function {0}, exception code {1}.", function, exceptionCode)) {
        }
    }
}
