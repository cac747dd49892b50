using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Epso3Device;

namespace Dratara.Infrastructure.Communication.Epso3Net.Tests
{
    /// <summary>
    /// Stand-in devices, and a serial line between them and the host: a socat pty pair with the devices 1 and 3 on it.
    /// </summary>
    public class Bench : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "epso3-" + Guid.NewGuid().ToString("N"));
        private readonly Process _socat;
        private readonly Epso3SerialLine _line;

        public Bench() : this(true)
        {
        }

        /// <summary>
        /// A pty pair; serve: with the devices 1 and 3 on its DEVICE end, else that end is left to the test.
        /// </summary>
        internal Bench(bool serve)
        {
            Directory.CreateDirectory(_folder);
            HostPort = Path.Combine(_folder, "host");
            DevicePort = Path.Combine(_folder, "device");
            // raw,echo=0 makes socat pass bytes unchanged and echo nothing back, so each end reads
            // only what the other end wrote.
            _socat = Process.Start("socat", "pty,raw,echo=0,link=" + HostPort + " pty,raw,echo=0,link=" + DevicePort);
            // Waits up to 100 × 50 ms = 5 s for both links to appear, and goes on even if they
            // never do.
            for (int i = 0; i < 100 && !(File.Exists(HostPort) && File.Exists(DevicePort)); i++) Thread.Sleep(50);
            Devices = new[] { Device(1), Device(3) };
            if (serve) _line = new Epso3SerialLine(DevicePort, 9600, Devices);
        }

        public string HostPort { get; private set; }
        public string DevicePort { get; private set; }
        public Epso3Device.Epso3Device[] Devices { get; private set; }

        /// <summary>
        /// A device with an input (object 2) and an output (object 3).
        /// </summary>
        public static Epso3Device.Epso3Device Device(byte id)
        {
            var device = new Epso3Device.Epso3Device(id);
            device.AddObject("DEV 0", "Controller " + id, "0");
            device.AddObject("INP 1", "Door sensor", "0");
            device.AddObject("OUT A", "Door lock", "0");
            var properties = device.Table[1];
            properties["FI"] = "3.1." + id;
            properties["HA"] = "1.0";
            properties["ID"] = id.ToString("X");
            properties["BR"] = "5";
            properties["SN"] = "00" + id;
            properties["CC"] = "1";
            properties["IP"] = "127.0.0." + id + ":2101";
            return device;
        }

        public void Dispose()
        {
            if (_line != null) _line.Dispose();
            _socat.Kill();
            _socat.WaitForExit();
            Directory.Delete(_folder, true);
        }
    }
}
