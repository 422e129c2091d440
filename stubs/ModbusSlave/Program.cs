// Stands in for a Modbus RTU slave device, which these machines do not have.
// Usage: dotnet run --project stubs/ModbusSlave -- <port> <slave address> [address=value ...]
// Each address=value sets an input register, since nothing else writes them.
using System;
using System.Threading;
using ModbusSlave;

var device = new SlaveDevice(args[0], byte.Parse(args[1]));
for (int i = 2; i < args.Length; i++) {
    string[] pair = args[i].Split('=');
    device.InputRegisters[ushort.Parse(pair[0])] = ushort.Parse(pair[1]);
}
device.Start();
Console.WriteLine("Modbus slave {0} answering on {1}", args[1], args[0]);
Thread.Sleep(Timeout.Infinite);
