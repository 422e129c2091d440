// Usage: dotnet run --project example -- <port> <slave address> <register address> <value>
// Writes the value as Int32 to two holding registers, reads it back, and reads the input register
// at the same address.
using System;
using System.IO.Ports;
using ZenneLix;

var driver = new ModbusDriver(args[0], 9600, Parity.None, 8, StopBits.One);
byte slaveAddress = byte.Parse(args[1]);
ushort registerAddress = ushort.Parse(args[2]);
try {
    driver.Connect();
    driver.HoldingRegister.WriteInt32(slaveAddress, registerAddress, int.Parse(args[3]));
    Console.WriteLine("Holding register Int32: {0}", driver.HoldingRegister.ReadInt32(slaveAddress, registerAddress));
    Console.WriteLine("Input register UInt16: {0}", driver.InputRegister.ReadUInt16(slaveAddress, registerAddress));
    driver.Disconnect();
}
catch (ApplicationException ex) {
    // ConnectionException, DeviceIsNotRespondingException, RegisterReadingException and
    // RegisterWritingException all derive from it.
    Console.WriteLine(ex.Message);
}
