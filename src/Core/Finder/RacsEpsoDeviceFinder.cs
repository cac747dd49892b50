/*
 * Discovers devices through a Racs4Net manager. Find subscribes to its online-found event, sends
 * three discovery requests, and blocks until one second passes with no new reply, because each
 * reply pushes the timer back. Replies whose name contains racs or mct are kept and duplicates by
 * address and port are dropped. Each remaining device is connected, refreshed and disconnected
 * before it is returned. The list, timer and event are fields that each call replaces, so
 * concurrent calls on one instance share them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation;
using Dratara.Infrastructure.Communication.Epso3Net.Views;
using Dratara.Infrastructure.Communication.Racs4Net;

namespace Dratara.Infrastructure.Communication.Epso3Net.Core.Finder
{
    public class RacsEpsoDeviceFinder : IEpsoDeviceFinder
    {
        #region Private Variables

        /// <summary>
        /// Supplies the password, timeout and shared manager that are copied into every per-device
        /// parameter set.
        /// </summary>
        private readonly Racs4NetConnectionParameters _currentConnectionParameters;
        private List<Device> _list;
        private Timer _searchTimer;
        private AutoResetEvent _searchEvent;

        #endregion

        #region Public

        public RacsEpsoDeviceFinder(Racs4NetConnectionParameters parameters)
        {
            _currentConnectionParameters = parameters;
        }

        private void DeviceFound(IPAddress gateIp, ushort gatePort, IPAddress remoteIp, ushort remotePort, string name, string remoteFirmware, List<string> list)
        {
            // Restarts the one-second quiet window, so the wait in Find ends only after replies
            // stop arriving.
            _searchTimer.Change(1000, Timeout.Infinite);
            // Matching ignores case, so a name such as RACS-5 passes; other names are dropped but
            // still extend the window.
            if (name.ToLower().Contains("racs") || name.ToLower().Contains("mct"))
            {
                Device device = new Device
                    {
                        Ip = remoteIp,
                        Port = remotePort
                    };
                _list.Add(device);
            }
        }

        private void SearchTimerCallback(object state)
        {
            _searchEvent.Set();
        }
        public List<IEpsoDeviceView> Find()
        {
            _list=new List<Device>();
            _searchTimer = new Timer(SearchTimerCallback);
            _searchEvent=new AutoResetEvent(false);

            // Subscribing before the requests go out means no early reply is missed.
            _currentConnectionParameters.Racs4NetManager.OnDeviceOnlineFound +=DeviceFound;
            _searchTimer.Change(1000, Timeout.Infinite);
            _currentConnectionParameters.Racs4NetManager.AskForDevicesOnline();
            Thread.Sleep(50);
            _currentConnectionParameters.Racs4NetManager.AskForDevicesOnline();
            Thread.Sleep(50);
            _currentConnectionParameters.Racs4NetManager.AskForDevicesOnline();
            Thread.Sleep(500);
            // Without any reply the wait ends about one second after the timer was first armed,
            // because the sleeps run alongside the timer.
            _searchEvent.WaitOne();

            _currentConnectionParameters.Racs4NetManager.OnDeviceOnlineFound -= DeviceFound;

            // Repeated requests can produce the same reply more than once; Device equality on IP
            // and port collapses these.
            List<Device> list = new List<Device>();
            foreach (var item in _list)
            {
                if (list.Contains(item) == false)
                {
                    list.Add(item);
                }
            }

            var result = new List<IEpsoDeviceView>();
            foreach (var item in list)
            {
                Racs4NetConnectionParameters parameters = new Racs4NetConnectionParameters();
                parameters.CommunicationPassword = _currentConnectionParameters.CommunicationPassword;
                parameters.IPAddress = item.Ip.ToString();
                parameters.Port = (ushort)item.Port;
                parameters.Racs4NetManager = _currentConnectionParameters.Racs4NetManager;
                parameters.CommunicationTimeout = _currentConnectionParameters.CommunicationTimeout;

                RacsEpsoDeviceView device = new RacsEpsoDeviceView(parameters);
                // Devices that refuse the connection are left out of the result.
                if (device.Connect())
                {
                    device.UpdateDevice();
                    device.Disconnect();
                    result.Add(device);
                }
            }
            return result;
        }

        public List<IEpsoDeviceView> Find(byte minId, byte maxId)
        {
            // The ID range is ignored, and a network search returns every device it finds.
            return Find();
        }

        public IEpsoDeviceView Find(byte id)
        {
            return null;
        }


        public void Break()
        {

        }

        

        #endregion

        /// <summary>
        /// Holds the address and port of one reply; equality and hashing use both, so duplicates
        /// collapse.
        /// </summary>
        private class Device
        {
            public IPAddress Ip { get; set; }
            public int Port { get; set; }

            protected bool Equals(Device other)
            {
                return Equals(Ip, other.Ip) && Port == other.Port;
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                if (ReferenceEquals(this, obj)) return true;
                if (obj.GetType() != GetType()) return false;
                return Equals((Device)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // The multiplier mixes the address hash with the port, and a null address
                    // counts as 0.
                    return ((Ip != null ? Ip.GetHashCode() : 0)*397) ^ Port;
                }
            }
        }
    }
}
