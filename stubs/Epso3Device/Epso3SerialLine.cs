// STAND-IN: the device end of an RS-485 line. Serves one or more Epso3Device stand-ins on a serial port
// (here one end of a socat pty pair); each answers the frames addressed to it.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication;

namespace Epso3Device
{
    public class Epso3SerialLine : IDisposable
    {
        private readonly SerialPort _serialPort;
        private readonly List<Epso3Device> _devices;
        private readonly Thread _thread;
        private volatile bool _closed;

        public Epso3SerialLine(string portName, int baudRate, IEnumerable<Epso3Device> devices)
        {
            _devices = new List<Epso3Device>(devices);
            _serialPort = new SerialPort(portName, baudRate) { ReadTimeout = 50 };
            _serialPort.Open();
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        private void Serve()
        {
            var buffer = new List<byte>();
            var chunk = new byte[256];
            while (!_closed)
            {
                try
                {
                    int count = _serialPort.Read(chunk, 0, chunk.Length);
                    for (int i = 0; i < count; i++) buffer.Add(chunk[i]);
                }
                catch (TimeoutException)
                {
                    buffer.Clear();
                    continue;
                }
                catch (Exception)
                {
                    return;
                }
                for (int end = buffer.IndexOf(Epso3Frame.ETX); end >= 0; end = buffer.IndexOf(Epso3Frame.ETX, end + 1))
                {
                    byte[] data = buffer.GetRange(0, end + 1).ToArray();
                    Epso3Frame frame;
                    if (!Epso3Frame.TryParse(data, out frame)) continue;
                    buffer.RemoveRange(0, end + 1);
                    end = -1;
                    foreach (var device in _devices)
                    {
                        byte[] answer = device.Answer(data);
                        if (answer != null) _serialPort.Write(answer, 0, answer.Length);
                    }
                }
            }
        }

        public void Dispose()
        {
            _closed = true;
            _thread.Join();
            _serialPort.Close();
        }
    }
}
