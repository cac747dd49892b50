/*
 * Runs one of two demonstrations, picked from the command line, against devices built in this
 * process. The serial run serves two devices on one end of a serial pair through Epso3SerialLine
 * and finds them from the other end. The RACS run attaches three devices to a Racs4NetManager at
 * loopback addresses and finds them through that manager. Both runs build devices with Device,
 * print views with Print, and read and set an output with ReadAndSet. Each view is connected
 * before it is updated, read or set, and disconnected afterwards.
 */
using System;
using System.Net;
using System.Threading;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Finder;
using Dratara.Infrastructure.Communication.Epso3Net.Views;
using Dratara.Infrastructure.Communication.Racs4Net;
using Epso3Device;

namespace Example
{
    /// <summary>
    /// Finds stand-in EPSO3 devices, prints them, reads and sets a property and shows the changes.
    ///   dotnet run --project example -- rs HOST DEVICE   (HOST, DEVICE: the two ends of a socat pty pair)
    ///   dotnet run --project example -- racs
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Only these exact argument shapes are accepted: any other count or first word falls
            // through to the usage text and exit code 2.
            if (args.Length == 3 && args[0] == "rs")
            {
                Rs(args[1], args[2]);
                return 0;
            }
            if (args.Length == 1 && args[0] == "racs")
            {
                Racs();
                return 0;
            }
            Console.WriteLine("usage: example rs HOST DEVICE | example racs");
            return 2;
        }

        private static void Rs(string hostPort, string devicePort)
        {
            // Addresses 1 and 3 leave gaps in the span 1 to 4 that is passed to Find below.
            var devices = new[] { Device(1, "Main door", "INP 1", "INP 2", "OUT 1"), Device(3, "Gate", "INP 1", "OUT 1", "OUT 2") };
            // The using block disposes the serial line only after all host-side work, so the
            // devices keep answering for the whole run.
            using (new Epso3SerialLine(devicePort, 9600, devices))
            {
                // The cast below throws InvalidCastException unless the factory returns an
                // RsEpsoDeviceFinder for RS parameters.
                var finder = EpsoDeviceFinderFactory.Create(new RSConnectionParameters { Port = hostPort, BaudRate = 9600 });
                ((RsEpsoDeviceFinder)finder).OnRsEpsoDeviceFinderProgress += id => Console.WriteLine("Looking at address " + id);
                var found = finder.Find(1, 4);
                foreach (var view in found)
                {
                    view.Connect();
                    view.Update();
                    Print(view);
                    view.Disconnect();
                }
                // This throws if the search found no device.
                var first = found[0];
                first.Connect();
                ReadAndSet(first);
                // Objects are indexed from 1, with "DEV 0" first, so index 2 is the object that
                // the message below calls input 1.
                devices[0].Change(2, "SV", "1");
                Console.WriteLine("Input 1 of device 1 goes active; changed objects: " + string.Join(", ", first.AnythingChanged()));
                first.Disconnect();
            }
        }

        private static void Racs()
        {
            var manager = new Racs4NetManager();
            // Every device has id 0 here; they differ only by the address each is attached at
            // below.
            var devices = new[] { Device(0, "Reader", "CDI 1", "INP 1", "OUT 1"), Device(0, "Controller", "INP 1", "INP 2", "OUT 1"), Device(0, "Bell", "OUT 1") };
            devices[0].Attach(manager, IPAddress.Parse("127.0.0.11"), 2101, "MCT80M-BLE", "1.4");
            devices[1].Attach(manager, IPAddress.Parse("127.0.0.12"), 2101, "RACS CPR32-NET", "2.0");
            devices[2].Attach(manager, IPAddress.Parse("127.0.0.13"), 2101, "Door bell", "1.0");
            // CommunicationTimeout is in ms, so this is 5 s.
            var parameters = new Racs4NetConnectionParameters { Racs4NetManager = manager, CommunicationPassword = string.Empty, CommunicationTimeout = 5000 };
            var found = EpsoDeviceFinderFactory.Create(parameters).Find();
            foreach (var view in found)
            {
                // The cast assumes each found view carries LanConnectionParameters or a subclass
                // such as Racs4NetConnectionParameters.
                Console.WriteLine("Found " + view.Description + " at " + ((LanConnectionParameters)view.ConnectionParameters).IPAddress);
            }
            var first = found[0];
            // The handler is subscribed before Connect so that the change made at index 3 below is
            // printed.
            first.OnObjectPropertyChanged += (index, property, value) => Console.WriteLine("OnObjectPropertyChanged: object " + index + " " + property + " = " + value);
            first.Connect();
            first.Update();
            Print(first);
            ReadAndSet(first);
            devices[0].Change(3, "SV", "1");
            // This leaves 200 ms for the change to reach the handler before Disconnect.
            Thread.Sleep(200);
            first.Disconnect();
        }

        /// <summary>
        /// Adds "DEV 0" first, then one object per name: names starting with "OUT" get "Lock", all
        /// others "Sensor", and every object starts at "0".
        /// </summary>
        private static Epso3Device.Epso3Device Device(byte id, string description, params string[] objects)
        {
            var device = new Epso3Device.Epso3Device(id);
            device.AddObject("DEV 0", description, "0");
            foreach (var name in objects)
            {
                device.AddObject(name, name.StartsWith("OUT") ? "Lock" : "Sensor", "0");
            }
            var properties = device.Table[1];
            properties["FI"] = "3.1.0";
            properties["HA"] = "1.0";
            // Hex without padding: id 3 gives "3" and id 12 gives "C". SN concatenates, so id 3
            // gives "10003".
            properties["ID"] = id.ToString("X");
            properties["BR"] = "5";
            properties["SN"] = "1000" + id;
            properties["CC"] = "0";
            properties["IP"] = "0.0.0.0:0";
            return device;
        }

        private static void Print(IEpsoDeviceView view)
        {
            Console.WriteLine("Device " + view.Id + ": " + view.Name + ", " + view.Description + ", firmware " + view.Firmware
                              + ", hardware " + view.Hardware + ", " + view.NumberOfObjects + " objects, baud rate " + view.BaudRate
                              + ", serial number " + view.SerialNumber + ", config code " + view.ConfigIdentCode + ", IP " + view.DeviceIpPort);
            foreach (var item in view.Objects)
            {
                Console.WriteLine("  object " + item.Index + ": " + item.Name + " (" + item.ClassCode + ", position " + item.Position
                                  + "), " + item.Description + ", SV " + item.StatVal);
            }
        }

        /// <summary>
        /// NumberOfObjects is used as the object index. With the 1-based numbering, this is the
        /// last object added, which is an OUT object in every device built here.
        /// </summary>
        private static void ReadAndSet(IEpsoDeviceView view)
        {
            int output = view.NumberOfObjects;
            string value;
            view.ReadObjectProperty(output, "SV", out value);
            Console.WriteLine("Object " + output + " SV read: " + value);
            value = "1";
            // Concatenation evaluates left to right, so SetObjectProperty runs and rewrites value
            // through ref before value is appended as "device holds".
            Console.WriteLine("Object " + output + " SV set to 1: " + view.SetObjectProperty(output, "SV", ref value) + ", device holds " + value);
            view.ReadObjectProperty(output, "SV", out value);
            Console.WriteLine("Object " + output + " SV read back: " + value);
        }
    }
}
