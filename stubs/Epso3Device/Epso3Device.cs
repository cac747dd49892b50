// STAND-IN: an EPSO3 device (hardware). One device at one address, answering host frames from a table
// object index -> property -> value that its caller fills (object 1 is the device, its NA holds "DEV").
// It reads and writes frames with the library's own Epso3Frame. It serves a serial port
// (Epso3SerialLine) or attaches to the Racs4Net stand-in, to which it pushes its device-side changes.
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication;
using Dratara.Infrastructure.Communication.Racs4Net;

namespace Epso3Device
{
    public class Epso3Device
    {
        private readonly object _lock = new object();
        private readonly SortedSet<int> _changed = new SortedSet<int>();
        private Racs4NetManager _manager;
        private IPAddress _ip;
        private ushort _port;

        public Epso3Device(byte id)
        {
            Id = id;
            Table = new Dictionary<int, Dictionary<string, string>>();
        }

        /// <summary>
        /// Address of the device.
        /// </summary>
        public byte Id { get; private set; }

        /// <summary>
        /// Object index -> property -> value; objects numbered 1..N without gaps.
        /// </summary>
        public Dictionary<int, Dictionary<string, string>> Table { get; private set; }

        /// <summary>
        /// Adds the next object with the properties that the views read of it.
        /// </summary>
        public void AddObject(string name, string description, string statVal)
        {
            Table[Table.Count + 1] = new Dictionary<string, string>
            {
                { "NA", name }, { "DE", description }, { "DF", "0" }, { "OT", "0" }, { "CM", string.Empty }, { "SV", statVal }
            };
        }

        /// <summary>
        /// Answers a host frame addressed to this device or to 0; null where the device stays silent.
        /// </summary>
        public byte[] Answer(byte[] data)
        {
            Epso3Frame request;
            if (!Epso3Frame.TryParse(data, out request) || request.Sender != SenderCode.Host
                || (request.Address != Id && request.Address != 0)) return null;
            lock (_lock)
            {
                if (request.Function == FunctionCode.AnythingChanged)
                {
                    var changed = new StringBuilder();
                    foreach (int index in _changed) changed.Append(index.ToString("X2"));
                    _changed.Clear();
                    return Frame(FunctionCode.AnythingChanged, false, request.Options.CRC, changed.ToString());
                }
                string[] parts = request.Parameter.Split(new[] { ':' }, 3);
                int objectNo;
                Dictionary<string, string> properties;
                if ((request.Function != FunctionCode.Read && request.Function != FunctionCode.Set) || parts.Length < 2
                    || !int.TryParse(parts[0], NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out objectNo)
                    || !Table.TryGetValue(objectNo, out properties)
                    || !(properties.ContainsKey(parts[1]) || (objectNo == 1 && parts[1] == "OB"))
                    || (request.Function == FunctionCode.Set && parts.Length < 3))
                {
                    return Frame(FunctionCode.FNack, true, false, "E01");
                }
                if (request.Function == FunctionCode.Set) properties[parts[1]] = parts[2];
                string value = objectNo == 1 && parts[1] == "OB" ? Table.Count.ToString("X") : properties[parts[1]];
                return Frame(request.Function, false, false, value);
            }
        }

        /// <summary>
        /// A change on the device's side, such as an input going active.
        /// </summary>
        public void Change(int index, string property, string value)
        {
            lock (_lock)
            {
                Table[index][property] = value;
                _changed.Add(index);
            }
            if (_manager != null)
                _manager.Push(_ip, _port, Frame(FunctionCode.OPC, false, false, index.ToString("X") + ":" + property + ":" + value));
        }

        /// <summary>
        /// Attaches the device to a Racs4Net stand-in at an address.
        /// </summary>
        public void Attach(Racs4NetManager manager, IPAddress ip, ushort port, string name, string firmware)
        {
            _manager = manager;
            _ip = ip;
            _port = port;
            manager.Attach(ip, port, name, firmware, Answer);
        }

        private byte[] Frame(FunctionCode function, bool error, bool crc, string parameter)
        {
            return new Epso3Frame(Id, SenderCode.Device, function, new Epso3FrameOptions { Error = error, CRC = crc }, parameter).FrameBytes;
        }
    }
}
