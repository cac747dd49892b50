// STAND-IN: replaces the maker's Racs4Net library (a RACS4 network manager), which is not to be had.
// An in-process network with no sockets: its only nodes are the devices attached to it (Attach) under
// 127.0.0.x addresses that the caller chooses. It holds sessions to them, hands data to a device and
// its answer back, times idle sessions out, and queues the frames that a device pushes until a session
// opens. Only the members that Epso3Net calls are here, plus Attach and Push for a device stand-in.
// Every event is raised inside the call that causes it; only the session time-out comes from a timer.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;

namespace Dratara.Infrastructure.Communication.Racs4Net
{
    public delegate void DataSendingDoneEvent(int handle);
    public delegate void DataSendingFailedEvent(int handle, int errorCode);
    public delegate void DataReceivedEvent(int handle, byte[] data);
    public delegate void SessionEvent(int handle);
    public delegate void SessionRejectedEvent(int handle, int errorCode);
    public delegate void SessionRequestedEvent(IPAddress gateIp, ushort gatePort, IPAddress remoteIp, ushort remotePort, string name);
    public delegate void OnlineFoundEvent(IPAddress gateIp, ushort gatePort, IPAddress remoteIp, ushort remotePort, string name, string remoteFirmware, List<string> list);

    public enum SessionState
    {
        Closed,
        Normal
    }

    /// <summary>
    /// Timing of a session, in ms.
    /// </summary>
    public class SessionConfig
    {
        public int SendingTimeout { get; set; }
        public int SessionTimeout { get; set; }
    }

    public class Racs4NetManager
    {
        public const int ErrorNoDevice = 1;
        public const int ErrorSessionClosed = 2;

        #region Private class (types)

        private class Device
        {
            public IPEndPoint EndPoint { get; set; }
            public string Name { get; set; }
            public string Firmware { get; set; }
            public Func<byte[], byte[]> Answer { get; set; }
            public List<byte[]> Waiting { get; set; }
        }

        private class Session
        {
            public int Handle { get; set; }
            public IPEndPoint Remote { get; set; }
            public SessionState State { get; set; }
            public SessionConfig Config { get; set; }
            public Timer Timer { get; set; }
            public Stopwatch Idle { get; set; }
        }

        #endregion

        private readonly object _lock = new object();
        private readonly List<Device> _devices = new List<Device>();
        private readonly Dictionary<int, Session> _sessions = new Dictionary<int, Session>();
        private int _lastHandle;

        #region Public events

        public event DataReceivedEvent OnDataReceived;
        public event DataSendingDoneEvent OnDataSendingDone;
        public event DataSendingFailedEvent OnDataSendingFailed;
        public event SessionEvent OnSessionAccepted;
        public event SessionRejectedEvent OnSessionRejected;
        public event SessionEvent OnSessionReleased;
        public event SessionRequestedEvent OnSessionRequested;
        public event SessionEvent OnSessionTimeout;
        public event OnlineFoundEvent OnDeviceOnlineFound;
        public event OnlineFoundEvent OnServerOnlineFound;

        #endregion

        #region Device side

        /// <summary>
        /// Attaches a device at an address; answer turns the data sent to it into its reply (null: no reply).
        /// </summary>
        public void Attach(IPAddress ip, ushort port, string name, string firmware, Func<byte[], byte[]> answer)
        {
            lock (_lock)
            {
                _devices.Add(new Device { EndPoint = new IPEndPoint(ip, port), Name = name, Firmware = firmware, Answer = answer, Waiting = new List<byte[]>() });
            }
        }

        /// <summary>
        /// A frame that the device at the address sends of its own accord.
        /// </summary>
        public void Push(IPAddress ip, ushort port, byte[] frame)
        {
            var endPoint = new IPEndPoint(ip, port);
            Device device = FindDevice(endPoint);
            Session session;
            lock (_lock)
            {
                session = FindSession(endPoint);
                if (session == null || session.State != SessionState.Normal)
                {
                    device.Waiting.Add(frame);
                    session = null;
                }
            }
            if (session != null)
            {
                Received(session, frame);
            }
            else if (OnSessionRequested != null)
            {
                OnSessionRequested(ip, port, ip, port, device.Name);
            }
        }

        #endregion

        #region Host side

        public void AskForDevicesOnline()
        {
            List<Device> devices;
            lock (_lock)
            {
                devices = new List<Device>(_devices);
            }
            foreach (var device in devices)
            {
                if (OnDeviceOnlineFound != null)
                    OnDeviceOnlineFound(device.EndPoint.Address, (ushort)device.EndPoint.Port, device.EndPoint.Address, (ushort)device.EndPoint.Port, device.Name, device.Firmware, new List<string>());
            }
        }

        public int GetSessionHandle(IPAddress gateIp, ushort gatePort, IPAddress remoteIp, ushort remotePort)
        {
            lock (_lock)
            {
                var remote = new IPEndPoint(remoteIp, remotePort);
                Session session = FindSession(remote);
                if (session == null)
                {
                    session = new Session { Handle = ++_lastHandle, Remote = remote, State = SessionState.Closed, Idle = new Stopwatch(),
                                            Config = new SessionConfig { SendingTimeout = 250, SessionTimeout = 10000 } };
                    session.Timer = new Timer(SessionTimerCallback, session, Timeout.Infinite, Timeout.Infinite);
                    _sessions.Add(session.Handle, session);
                }
                return session.Handle;
            }
        }

        public void RequestSession(int handle)
        {
            Session session = GetSession(handle);
            if (session != null && FindDevice(session.Remote) != null)
            {
                Open(session);
                if (OnSessionAccepted != null) OnSessionAccepted(handle);
            }
            else if (OnSessionRejected != null)
            {
                OnSessionRejected(handle, ErrorNoDevice);
            }
        }

        public void AcceptSession(int handle)
        {
            Session session = GetSession(handle);
            if (session == null) return;
            Open(session);
            Device device = FindDevice(session.Remote);
            var packet = new List<byte>();
            lock (_lock)
            {
                if (device.Waiting.Count == 1)
                {
                    packet.AddRange(device.Waiting[0]);
                }
                else
                {
                    foreach (var frame in device.Waiting)
                    {
                        packet.Add((byte)'>');
                        packet.Add((byte)frame.Length);
                        packet.AddRange(frame);
                    }
                }
                device.Waiting.Clear();
            }
            if (packet.Count > 0) Received(session, packet.ToArray());
        }

        public void RejectSession(IPAddress gateIp, ushort gatePort, IPAddress remoteIp, ushort remotePort, int errorCode)
        {
            Device device = FindDevice(new IPEndPoint(remoteIp, remotePort));
            lock (_lock)
            {
                if (device != null) device.Waiting.Clear();
            }
        }

        public SessionState GetSessionState(int handle)
        {
            Session session = GetSession(handle);
            return session == null ? SessionState.Closed : session.State;
        }

        public SessionConfig GetSessionConfig(int handle)
        {
            Session session = GetSession(handle);
            var config = session == null ? new SessionConfig() : session.Config;
            return new SessionConfig { SendingTimeout = config.SendingTimeout, SessionTimeout = config.SessionTimeout };
        }

        public void SetSessionConfig(int handle, SessionConfig config)
        {
            Session session = GetSession(handle);
            if (session == null) return;
            session.Config = new SessionConfig { SendingTimeout = config.SendingTimeout, SessionTimeout = config.SessionTimeout };
            if (session.State == SessionState.Normal) Touch(session);
        }

        public void SendData(int handle, byte[] data)
        {
            Session session = GetSession(handle);
            Device device = session == null ? null : FindDevice(session.Remote);
            if (device == null || session.State != SessionState.Normal)
            {
                if (OnDataSendingFailed != null) OnDataSendingFailed(handle, ErrorSessionClosed);
                return;
            }
            Touch(session);
            byte[] answer = device.Answer(data);
            if (OnDataSendingDone != null) OnDataSendingDone(handle);
            if (answer != null) Received(session, answer);
        }

        public void ReleaseSession(int handle)
        {
            Session session = GetSession(handle);
            if (session == null) return;
            Close(session);
            if (OnSessionReleased != null) OnSessionReleased(handle);
        }

        public void RemoveSession(int handle)
        {
            Session session = GetSession(handle);
            if (session == null) return;
            Close(session);
            lock (_lock)
            {
                _sessions.Remove(handle);
            }
            session.Timer.Dispose();
        }

        #endregion

        #region Private methods

        private Device FindDevice(IPEndPoint endPoint)
        {
            lock (_lock)
            {
                return _devices.Find(d => d.EndPoint.Equals(endPoint));
            }
        }

        private Session FindSession(IPEndPoint remote)
        {
            foreach (var session in _sessions.Values)
            {
                if (session.Remote.Equals(remote)) return session;
            }
            return null;
        }

        private Session GetSession(int handle)
        {
            lock (_lock)
            {
                Session session;
                return _sessions.TryGetValue(handle, out session) ? session : null;
            }
        }

        private void Open(Session session)
        {
            session.State = SessionState.Normal;
            Touch(session);
        }

        private void Close(Session session)
        {
            session.State = SessionState.Closed;
            session.Timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void Received(Session session, byte[] data)
        {
            Touch(session);
            if (OnDataReceived != null) OnDataReceived(session.Handle, data);
        }

        private void Touch(Session session)
        {
            session.Idle.Restart();
            if (session.Config.SessionTimeout > 0)
                session.Timer.Change(session.Config.SessionTimeout, Timeout.Infinite);
        }

        private void SessionTimerCallback(object state)
        {
            var session = (Session)state;
            long left = session.Config.SessionTimeout - session.Idle.ElapsedMilliseconds;
            if (session.State != SessionState.Normal || session.Config.SessionTimeout <= 0) return;
            if (left > 0)
            {
                session.Timer.Change(left, Timeout.Infinite);
                return;
            }
            session.State = SessionState.Closed;
            if (OnSessionTimeout != null) OnSessionTimeout(session.Handle);
        }

        #endregion
    }
}
