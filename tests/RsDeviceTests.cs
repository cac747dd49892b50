/*
 * Drives an RS finder and RS views against devices on a serial line shared through the Bench class
 * fixture, where device 1 is Devices[0] and device 3 is Devices[1]. xUnit creates one Bench for
 * the whole class, so a change a test makes to a device's table stays for the tests that run after
 * it. Each test gets its own finder on Bench.HostPort at 9600 baud, and the found views are
 * connected, updated and disconnected by the tests. The last test uses a separate Bench and plays
 * the device side by hand over its DevicePort, to check that answers are matched to the request
 * they belong to.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Finder;
using Dratara.Infrastructure.Communication.Epso3Net.Views;
using Xunit;

namespace Dratara.Infrastructure.Communication.Epso3Net.Tests
{
    /// <summary>
    /// Device finding and property access on a serial line, over a socat pty pair with the stand-in devices 1 and 3 on it.
    /// </summary>
    public class RsDeviceTests : IClassFixture<Bench>
    {
        private readonly Bench _bench;
        private readonly IEpsoDeviceFinder _finder;

        public RsDeviceTests(Bench bench)
        {
            _bench = bench;
            _finder = EpsoDeviceFinderFactory.Create(new RSConnectionParameters { Port = bench.HostPort, BaudRate = 9600 });
        }

        [Fact]
        public void FindListsTheDevicesOnTheLine()
        {
            // Progress reports every id probed, from 1 to 4 in order, whether or not a device
            // answers there.
            var progress = new List<byte>();
            ((RsEpsoDeviceFinder)_finder).OnRsEpsoDeviceFinderProgress += progress.Add;
            var devices = _finder.Find(1, 4);
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, progress);
            // Only ids 1 and 3 answer, and Find with a single id returns null when nothing
            // answers, as for id 2.
            Assert.Equal(new byte[] { 1, 3 }, devices.Select(d => d.Id));
            Assert.Equal("Controller 3", devices[1].Description);
            Assert.Null(_finder.Find(2));
        }

        [Fact]
        public void BreakStopsTheSearch()
        {
            ((RsEpsoDeviceFinder)_finder).OnRsEpsoDeviceFinderProgress += id => _finder.Break();
            // Break is requested during the progress report for id 1. Device 1 is still returned,
            // but device 3 is no longer found.
            Assert.Equal(new byte[] { 1 }, _finder.Find(1, 4).Select(d => d.Id));
        }

        [Fact]
        public void DeviceIdentityIsRead()
        {
            var view = _finder.Find(3);
            // A found view starts unconnected.
            Assert.False(view.IsConnected());
            Assert.True(view.Connect());
            view.UpdateDevice();
            view.Disconnect();
            Assert.False(view.IsConnected());
            // These identity values were stored by UpdateDevice and stay readable after
            // Disconnect.
            Assert.Equal(new[] { "DEV 0", "3.1.3", "1.0", "5", "003", "1", "127.0.0.3:2101" },
                         new[] { view.Name, view.Firmware, view.Hardware, view.BaudRate, view.SerialNumber, view.ConfigIdentCode, view.DeviceIpPort });
            Assert.Equal(3, view.NumberOfObjects);
        }

        [Fact]
        public void ObjectsAreRead()
        {
            _bench.Devices[0].Table[2]["NA"] = "INP door";
            var view = (RsEpsoDeviceView)_finder.Find(1);
            var steps = new List<int>();
            // Only the max argument is kept. Update reports twelve steps, each with twelve as its
            // maximum.
            view.OnRsEpsoDeviceViewUpdate += (step, max) => steps.Add(max);
            view.Connect();
            view.Update();
            view.Disconnect();
            Assert.Equal(12, steps.Count);
            Assert.All(steps, max => Assert.Equal(12, max));
            Assert.Equal(new[] { ObjectClassCode.Input, ObjectClassCode.Output }, view.Objects.Select(o => o.ClassCode));
            Assert.Equal(new[] { 0, 10 }, view.Objects.Select(o => o.Position));
            // The two listed objects are numbered 2 and 3 on the device, while their Positions are
            // 0 and 10.
            Assert.Equal(new[] { 2, 3 }, view.Objects.Select(o => o.Index));
            Assert.Equal("Door lock", view.Objects[1].Description);
        }

        [Fact]
        public void PropertiesAreReadAndSetAndRefused()
        {
            var view = (RsEpsoDeviceView)_finder.Find(3);
            view.Connect();
            string value = "1";
            Assert.True(view.SetObjectProperty(3, "SV", ref value));
            Assert.True(view.ReadObjectProperty(3, "SV", out value));
            Assert.Equal("1", value);
            value = "Hall";
            Assert.True(view.SetDeviceProperty("CM", ref value));
            Assert.True(view.ReadDeviceProperty("CM", out value));
            Assert.Equal("Hall", value);
            // Refusals put the error code E01 into the value: here for unknown object 9, and below
            // for unknown property XX, where the ref argument is overwritten.
            Assert.False(view.ReadObjectProperty(9, "SV", out value));
            Assert.Equal("E01", value);
            value = "1";
            Assert.False(view.SetObjectProperty(2, "XX", ref value));
            Assert.Equal("E01", value);
            view.Disconnect();
            // The value set on object 3 is checked in Devices[1], the device that answers as id 3.
            Assert.Equal("1", _bench.Devices[1].Table[3]["SV"]);
        }

        [Fact]
        public void ChangedObjectsArePolled()
        {
            var view = _finder.Find(1);
            view.Connect();
            // AnythingChanged returns the indexes of changed objects, and nothing has changed
            // right after connecting.
            Assert.Empty(view.AnythingChanged());
            _bench.Devices[0].Change(2, "SV", "1");
            _bench.Devices[0].Change(3, "SV", "1");
            Assert.Equal(new byte[] { 2, 3 }, view.AnythingChanged());
            _bench.Devices[0].Change(2, "SV", "0");
            // Object 3 was reported by the previous call and is not repeated, so a call returns
            // only the changes made since the previous one.
            Assert.Equal(new byte[] { 2 }, view.AnythingChanged(true));
            // Nothing has changed since the previous call, so this one is empty.
            Assert.Empty(view.AnythingChanged(true));
            view.Disconnect();
        }

        [Fact]
        public void SlowAndLateAnswersGoToTheirOwnRequest()
        {
            // Raises the thread pool minimum to eight so that pool threads start without growth
            // delay while the timings below matter.
            ThreadPool.SetMinThreads(8, 8);
            // A Bench of its own provides a DevicePort that this test opens directly, so the test
            // can act as device 5.
            using (var bench = new Bench(false))
            using (var device = new SerialPort(bench.DevicePort, 9600) { ReadTimeout = 5000 })
            {
                device.Open();
                // Builds a Read answer sent by device 5 that carries the given value; 5 is the id
                // the view below is created with.
                Func<string, byte[]> answer = value => new Epso3Frame(5, SenderCode.Device, FunctionCode.Read, new Epso3FrameOptions(), value).FrameBytes;
                var script = Task.Factory.StartNew(() =>
                {
                    // Each ReadTo waits for the next request up to the 0x03 byte, or at most the 5
                    // s ReadTimeout.
                    device.ReadTo("\x03");
                    // the name comes in two pieces, the first answer of SV after the host has stopped waiting
                    byte[] name = answer("DEV 0");
                    device.Write(name, 0, 4);
                    Thread.Sleep(300);
                    device.Write(name, 4, name.Length - 4);
                    device.ReadTo("\x03");
                    Thread.Sleep(1240);
                    // Only the first seven bytes of each SV answer are written.
                    device.Write(answer("0"), 0, 7);
                    device.ReadTo("\x03");
                    device.Write(answer("1"), 0, 7);
                }, TaskCreationOptions.LongRunning);
                // The view is created for device 5 directly, without a finder.
                var view = new RsEpsoDeviceView(new RSConnectionParameters { Port = bench.HostPort, BaudRate = 9600 }, 5);
                // Connect succeeds even though the name answer arrives in two pieces, 300 ms
                // apart.
                Assert.True(view.Connect());
                string value;
                // This read gives up before its late answer starts, and the next request follows
                // about 100 ms later.
                Assert.False(view.ReadObjectProperty(2, "SV", out value));
                Thread.Sleep(100);
                // The value 1 comes from the answer to this request, not from the late bytes
                // carrying 0 that were sent for object 2.
                Assert.True(view.ReadObjectProperty(3, "SV", out value));
                Assert.Equal("1", value);
                script.Wait();
                view.Disconnect();
            }
        }
    }
}
