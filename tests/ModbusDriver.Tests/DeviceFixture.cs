/*
 * Joins two pseudo-terminals with socat in a fresh temporary folder, so the driver under test
 * opens one end and a SlaveDevice at address 1 answers on the other. xUnit builds it once for
 * every class in the Device collection, and Dispose tears it down in reverse.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using ModbusSlave;
using Xunit;

namespace ZenneLix.Tests {
    /// <summary>
    /// A socat serial port pair in a temporary folder, with the device stand-in on its far end.
    /// </summary>
    public sealed class DeviceFixture : IDisposable {
        public const byte SlaveAddress = 1;

        public DeviceFixture() {
            _folder = Directory.CreateTempSubdirectory("modbus").FullName;
            PortName = Path.Combine(_folder, "master");
            string devicePort = Path.Combine(_folder, "device");
            _socat = Process.Start("socat", $"pty,raw,echo=0,link={PortName} pty,raw,echo=0,link={devicePort}");
            // socat makes the links asynchronously; without this wait of up to 10 s, SlaveDevice
            // could open a path that does not exist yet.
            if (!SpinWait.SpinUntil(() => File.Exists(PortName) && File.Exists(devicePort), 10000))
                throw new InvalidOperationException("socat made no serial port pair.");
            Device = new SlaveDevice(devicePort, SlaveAddress);
            Device.Start();
        }

        public SlaveDevice Device { get; }

        public string PortName { get; }

        public void Dispose() {
            // The device's thread is joined and its port closed before socat goes, so it never
            // reads from a vanished terminal.
            Device.Dispose();
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_folder, true);
        }

        private readonly string _folder;
        private readonly Process _socat;
    }

    [CollectionDefinition("Device")]
    public class DeviceCollection : ICollectionFixture<DeviceFixture> {
    }
}
