/*
 * Exercises device finding and property access through a Racs4NetManager, with Bench devices
 * attached to it at loopback addresses. xUnit builds a new class instance for each test, so every
 * test starts with a fresh manager and with device 1 attached at 127.0.0.11. Tests attach further
 * devices as they need them. Views come from the View helper, and results that arrive through
 * events are awaited with WaitFor before the asserts run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Finder;
using Dratara.Infrastructure.Communication.Epso3Net.Views;
using Dratara.Infrastructure.Communication.Racs4Net;
using Xunit;

namespace Dratara.Infrastructure.Communication.Epso3Net.Tests
{
    /// <summary>
    /// Device finding and property access through RACS4, with stand-in devices attached to a Racs4Net stand-in of each test's own.
    /// </summary>
    public class RacsDeviceTests
    {
        /// <summary>
        /// Finders and views only see the devices attached to the manager they are given;
        /// FindersSearchAtOnce depends on that separation.
        /// </summary>
        private readonly Racs4NetManager _manager = new Racs4NetManager();
        private readonly Epso3Device.Epso3Device _device = Bench.Device(1);

        public RacsDeviceTests()
        {
            _device.Attach(_manager, IPAddress.Parse("127.0.0.11"), 2101, "RACS CPR32-NET", "2.0");
        }

        /// <summary>
        /// Every view uses port 2101, the port each test attaches devices on, and passes the
        /// timeout as CommunicationTimeout: 2000 in most tests, 200 in
        /// SessionsReopenAfterDisconnectAndTimeout.
        /// </summary>
        private RacsEpsoDeviceView View(string ip, int timeout)
        {
            return new RacsEpsoDeviceView(new Racs4NetConnectionParameters
                { Racs4NetManager = _manager, IPAddress = ip, Port = 2101, CommunicationTimeout = timeout });
        }

        /// <summary>
        /// Polls at most 200 times with 10 ms sleeps, about two seconds. It returns quietly if the
        /// condition never holds, and the assert that follows reports the failure.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 200 && !condition(); i++) Thread.Sleep(10);
        }

        [Fact]
        public void FindKeepsRacsAndMctDevicesOnce()
        {
            Bench.Device(2).Attach(_manager, IPAddress.Parse("127.0.0.12"), 2101, "MCT80M-BLE", "1.4");
            // This device is not in the expected results, so a finder leaves out a device of type
            // Door bell.
            Bench.Device(3).Attach(_manager, IPAddress.Parse("127.0.0.13"), 2101, "Door bell", "1.0");
            // Each kept controller appears once, and its description carries its Bench id.
            var found = EpsoDeviceFinderFactory.Create(new Racs4NetConnectionParameters { Racs4NetManager = _manager, CommunicationTimeout = 2000 }).Find();
            Assert.Equal(new[] { "Controller 1", "Controller 2" }, found.Select(v => v.Description));
            // The second result is device 2, read back through the LAN connection parameters the
            // finder built for it.
            Assert.Equal("127.0.0.12", ((LanConnectionParameters)found[1].ConnectionParameters).IPAddress);
            // Finding alone leaves every returned view unconnected.
            Assert.All(found, v => Assert.False(v.IsConnected()));
        }

        [Fact]
        public void FindersSearchAtOnce()
        {
            var other = new Racs4NetManager();
            Bench.Device(4).Attach(other, IPAddress.Parse("127.0.0.14"), 2101, "RACS CPR32-NET", "2.0");
            // LongRunning gives the first search its own thread. The 800 ms sleep lets that search
            // get under way before the second one starts on another manager, so the two run at the
            // same time.
            var first = Task.Factory.StartNew(() => EpsoDeviceFinderFactory.Create(new Racs4NetConnectionParameters { Racs4NetManager = _manager, CommunicationTimeout = 2000 }).Find(),
                                              TaskCreationOptions.LongRunning);
            Thread.Sleep(800);
            var second = EpsoDeviceFinderFactory.Create(new Racs4NetConnectionParameters { Racs4NetManager = other, CommunicationTimeout = 2000 }).Find();
            // Each finder returns only its own manager's devices: device 1 from the first and
            // device 4 from the second.
            Assert.True(first.Wait(5000));
            Assert.Equal(new[] { "Controller 1", "Controller 4" }, first.Result.Concat(second).Select(v => v.Description));
        }

        [Fact]
        public void IdentityAndObjectsAreRead()
        {
            _device.Table[2]["NA"] = "INP door";
            var view = View("127.0.0.11", 2000);
            var discovered = new List<string>();
            view.ObjectDiscovered += discovered.Add;
            Assert.True(view.Connect());
            view.Update();
            Assert.Equal(new[] { "DEV 0", "3.1.1", "001", "127.0.0.1:2101" }, new[] { view.Name, view.Firmware, view.SerialNumber, view.DeviceIpPort });
            // NumberOfObjects counts three, while only the input and output objects are listed and
            // reported through ObjectDiscovered.
            Assert.Equal(3, view.NumberOfObjects);
            Assert.Equal(new[] { "INP door", "OUT A" }, discovered);
            Assert.Equal(new[] { ObjectClassCode.Input, ObjectClassCode.Output }, view.Objects.Select(o => o.ClassCode));
            Assert.Equal(new[] { 0, 10 }, view.Objects.Select(o => o.Position));
        }

        [Fact]
        public void PropertiesAreReadAndSetAndRefused()
        {
            var view = View("127.0.0.11", 2000);
            int sent = 0;
            view.DataSendingSucceeded += handle => sent++;
            string value = "1";
            // No Connect call comes before these requests, so the view has to open its session on
            // demand.
            Assert.True(view.SetObjectProperty(3, "SV", ref value));
            Assert.True(view.ReadObjectProperty(3, "SV", out value));
            Assert.Equal("1", value);
            // DataSendingSucceeded fires once for each of the two successful requests.
            Assert.Equal(2, sent);
            // Object 7 is refused, and the out value carries the error code E01 in place of a
            // property value.
            Assert.False(view.ReadObjectProperty(7, "SV", out value));
            Assert.Equal("E01", value);
        }

        [Fact]
        public void PushedChangesAreReported()
        {
            var changes = new List<string>();
            // These changes happen before the view exists, yet both are expected among the
            // reported events.
            _device.Change(2, "SV", "1");
            _device.Change(3, "SV", "1");
            var view = View("127.0.0.11", 2000);
            // Handlers run off the test thread, so the list is locked. Arrival order is not fixed,
            // which is why the comparison below sorts the entries.
            view.OnObjectPropertyChanged += (index, property, value) => { lock (changes) changes.Add(index + property + value); };
            // This NA change is not among the expected entries; only the SV changes are counted.
            _device.Change(2, "NA", "INP 2");
            _device.Change(2, "SV", "0");
            WaitFor(() => changes.Count == 3);
            Assert.Equal(new[] { "2SV0", "2SV1", "3SV1" }, changes.OrderBy(c => c));

            // After the reconnect, pushes reach the same handler again, which the fourth entry
            // shows.
            view.Disconnect();
            Assert.True(view.Connect());
            _device.Change(3, "SV", "0");
            WaitFor(() => changes.Count == 4);
            Assert.Equal("3SV0", changes[3]);
        }

        [Fact]
        public void SessionsReopenAfterDisconnectAndTimeout()
        {
            var view = View("127.0.0.11", 200);
            int failed = 0;
            view.DataSendingFailed += (handle, code) => failed++;
            string value;
            Assert.True(view.Connect());
            view.Disconnect();
            // Reading after Disconnect still succeeds, so a request reopens the session. A
            // DataSendingFailed event then arrives asynchronously and is awaited.
            Assert.True(view.ReadObjectProperty(2, "NA", out value));
            WaitFor(() => failed == 1);
            Assert.Equal(1, failed);
            // A further read succeeds and returns the unchanged name of object 2.
            Assert.True(view.ReadObjectProperty(2, "NA", out value));
            Assert.Equal("INP 1", value);
            var absent = View("127.0.0.99", 200);
            // Connecting to an address with no device fails. Once device 9 is attached there, the
            // same view connects, so a failed attempt does not block later ones.
            Assert.False(absent.Connect());
            Bench.Device(9).Attach(_manager, IPAddress.Parse("127.0.0.99"), 2101, "RACS CPR32-NET", "2.0");
            Assert.True(absent.Connect());
        }
    }
}
