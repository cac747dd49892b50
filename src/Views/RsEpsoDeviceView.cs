/*
 * Talks to one Epso device over a serial port, one request at a time. Each read, set or change
 * query builds a frame, and Send writes it and blocks for up to 1200 ms. Meanwhile the port's
 * DataReceived handler appends incoming bytes to a shared buffer and signals once they parse as a
 * frame. Connect must run first, since it opens the port and checks that object 1 answers as a
 * device; Disconnect closes the port. UpdateDevice fills this view's own properties from object 1,
 * and Update then reads six properties from each further object to rebuild Objects, reporting
 * progress through an event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Threading;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation;
using Dratara.Infrastructure.Communication.Racs4Net;

namespace Dratara.Infrastructure.Communication.Epso3Net.Views
{
    /// <summary>
    /// Stands for the device and for its object 1 at once; Id is the bus address put into every
    /// frame, while Index and Position stay 0.
    /// </summary>
    public class RsEpsoDeviceView :IEpsoDeviceView
    {
        /// <summary>
        /// Null when the constructor receives parameters that are not RSConnectionParameters,
        /// because it is assigned with an as cast; OpenSerialPort reads Port and BaudRate from it.
        /// </summary>
        protected readonly RSConnectionParameters CurrentConnectionParameters;
        #region Events
        public event ObjectPropertyChangedEvent OnObjectPropertyChanged;
        public event ObjectDiscovered ObjectDiscovered;
        public event DataSendingFailedEvent DataSendingFailed;
        public event DataSendingDoneEvent DataSendingSucceeded;
        /// <summary>
        /// Raised by Update before each property read, with the step number and the total step
        /// count.
        /// </summary>
        public event RsEpsoDeviceViewUpdateProgress OnRsEpsoDeviceViewUpdate;

        protected virtual void FireOnRsEpsoDeviceViewUpdate(int currentstep, int maxsteps)
        {
            // Copying the delegate to a local keeps an unsubscribe between the null check and the
            // call from causing a null invocation.
            RsEpsoDeviceViewUpdateProgress handler = OnRsEpsoDeviceViewUpdate;
            if (handler != null) handler(currentstep, maxsteps);
        }
        #endregion
        /// <summary>
        /// Set only by Connect after a valid device reply and cleared by Disconnect; Send does not
        /// consult it.
        /// </summary>
        private bool _connected;
        private readonly Object _serialPortLock = new Object();
        /// <summary>
        /// Replaced on every OpenSerialPort call; Send writes to it directly, so Connect must have
        /// run first.
        /// </summary>
        public SerialPort _serialPort;
        /// <summary>
        /// Recreated by each Send and set by SerialPortOnDataReceived once the buffered bytes parse
        /// as a frame.
        /// </summary>
        private ManualResetEvent _waiter;
        /// <summary>
        /// Reply bytes accumulated across DataReceived calls; Send resets it to empty before
        /// writing and hands out the final array.
        /// </summary>
        private Byte[] _received = new Byte[0];
        private Boolean _stop;

        /// <summary>
        /// With this constructor Id stays 0, so frames are addressed to 0 unless the overload
        /// taking an id is used.
        /// </summary>
        public RsEpsoDeviceView(ConnectionParameters connectionParameters)
        {
            ClassCode = ObjectClassCode.Device;
            Position = 0;
            Index = 0;           
            Objects = new List<IEpsoObjectView>();
            CurrentConnectionParameters = connectionParameters as RSConnectionParameters;
        }

        public RsEpsoDeviceView(ConnectionParameters connectionParameters, byte id)
            : this(connectionParameters)
        {
            Id = id;
        }

    /// <summary>
    /// Epso Device Address
    /// </summary>
    public byte Id { get; private set; }
    /// <summary>
    /// Epso Object Class Code
    /// </summary>
    public ObjectClassCode ClassCode { get; private set; }
    /// <summary>
    /// Epso Object Name of Device
    /// </summary>
    public String Name { get; private set; }
    /// <summary>
    /// Epso Object Description of Device
    /// </summary>
    public String Description { get; private set; }
    /// <summary>
    /// Epso Object Default Function of Device
    /// </summary>
    public String DefaultFunction { get; private set; }
    /// <summary>
    /// EpsoObject Type of Device
    /// </summary>
    public String ObjectType { get; private set; }
    /// <summary>
    /// Epso Object Comment of Device
    /// </summary>
    public String Comment { get; private set; }
    /// <summary>
    /// Epso Object stat val (Object property) of Device
    /// </summary>
    public String StatVal { get; private set; }
    /// <summary>
    /// Epso Object Reporting of Device
    /// </summary>
    public String Reporting { get; private set; }
    /// <summary>
    /// Epso Object Position on panel of Device
    /// </summary>
    public int Position { get; private set; }
    /// <summary>
    /// Epso Object Index (Address for MSCP communications)
    /// </summary>
    public int Index { get; private set; }
    /// <summary>
    /// Firmware version of Device
    /// </summary>
    public String Firmware { get; private set; }
    /// <summary>
    /// Hardware version of Device
    /// </summary>
    public String Hardware { get; private set; }
    /// <summary>
    /// Epso Number of Objects connected to Device
    /// </summary>
    public int NumberOfObjects { get; private set; }
    /// <summary>
    /// Connection Baud Rate of Device (0:9600 5:115200)
    /// </summary>
    public String BaudRate { get; private set; }
    /// <summary>
    /// Serial Number of Device
    /// </summary>
    public String SerialNumber { get; private set; }
    /// <summary>
    /// Flag whether Device has modified configuration
    /// </summary>
    public String ConfigIdentCode { get; private set; }
    /// <summary>
    /// IP Address of Device
    /// </summary>
    public String DeviceIpPort { get; private set; }
    /// <summary>
    /// List of connected EpsoObjects to Device if exists(Exclude Device Object)
    /// </summary>
    public List<IEpsoObjectView> Objects { get; private set; }

    /// <summary>
    /// Returns the changed object indexes reported by the device, or an empty array when no bytes
    /// come back or the reply does not parse.
    /// </summary>
    public byte[] AnythingChanged()
    {
        var frame = new AnythingChangedEpso3Frame(Id);
        byte[] received;
        if (!Send(frame.FrameBytes, out received)) return new byte[0];
        return AnythingChangedEpso3Frame.TryParse(received, ref frame) ?  frame.ChangedObjects : new byte[0];
    }

    /// <summary>
    /// Like the overload above, but useCRC goes both to the request frame and to the parser, so
    /// both sides use the same checksum mode.
    /// </summary>
    public byte[] AnythingChanged(bool useCRC)
    {
        var frame = new AnythingChangedEpso3Frame(Id, useCRC);
        byte[] received;
        if (!Send(frame.FrameBytes, out received)) return new byte[0];
        return AnythingChangedEpso3Frame.TryParse(received, useCRC, ref frame) ? frame.ChangedObjects : new byte[0];
    }
    /// <summary>
    /// Update device details from real device
    /// </summary>
    public void Update()
    {
        // UpdateDevice must run first, because the loop bound NumberOfObjects comes from its OB
        // read. If OB yields no frame, the old value is kept; on a new view that is 0, and then no
        // objects are read.
        UpdateDevice();
        // Objects is replaced rather than cleared, so a list obtained earlier from the property
        // keeps its old contents.
        Objects = new List<IEpsoObjectView>();
        string[] readProperties = new string[] { "NA", "DE", "DF", "OT", "CM", "SV" };
        // Total progress steps are objects 2 to NumberOfObjects with six reads each;
        // NumberOfObjects = 4 gives 3 × 6 = 18 steps, numbered 0 to 17.
        var count = (NumberOfObjects - 1) * readProperties.Length;
        // Index 1 is the device itself, read by UpdateDevice, so object reads start at 2.
        for (int i = 2; i <= NumberOfObjects; i++)
        {
            string name = string.Empty;
            string description = string.Empty;
            string function = string.Empty;
            string type = string.Empty;
            string comment = string.Empty;
            string reporting = string.Empty;
            string statval = string.Empty;
            int position=0;
            int index = 0;
            foreach (var readProperty in readProperties)
            {
                // Step number for this read; object 3 with its third property gives (3-2)*6+2 = 8.
                int ncount = ((i - 2) * readProperties.Length) + (index);
                index++;
                FireOnRsEpsoDeviceViewUpdate(ncount, count);
                Epso3Frame frame;
                EpsoReadTransaction(i, readProperty, out frame);
                // Only a missing frame skips the property. The result of EpsoReadTransaction is
                // not checked, so a reply carrying the error flag still supplies its Parameter.
                if (frame == null) continue;
                switch (readProperty)
                {
                    case "NA":
                        name = frame.Parameter;
                        // Without a space, continue moves on to the next property and position
                        // stays 0.
                        if (!name.Contains(" "))
                            continue;
                        // The text after the first space is parsed as hex into position, so a name
                        // ending in " 1A" gives 26; if parsing fails, TryParse sets position to 0.
                        int.TryParse(name.Substring(name.IndexOf(' ')+1),NumberStyles.AllowHexSpecifier,NumberFormatInfo.CurrentInfo,out position);
                        break;
                    case "DE":
                        description = frame.Parameter;
                        break;
                    case "DF":
                        function = frame.Parameter;
                        break;
                    case "OT":
                        type = frame.Parameter;
                        break;
                    case "CM":
                        comment = frame.Parameter;
                        break;
                    case "RP":
                        reporting = frame.Parameter;
                        break;
                    case "SV":
                        statval = frame.Parameter;
                        break;
                }
            }
            // ObjectClass.Parse receives the raw name, which is empty when the NA read produced no
            // frame.
            var epsoObject = new GenericObjectView(ObjectClass.Parse(name), i)
             {
                 Name = name,
                 Description = description,
                 DefaultFunction = function,
                 ObjectType = type,
                 Comment = comment,
                 Reporting = reporting,
                 Position = position,
                 StatVal = statval
             };
            Objects.Add(epsoObject);
        }
    }
    public void UpdateDevice()
    {
        // Every read targets object 1; a property whose read yields no frame keeps its previous
        // value.
        var properties = new[] { "NA", "DE", "DF", "OT", "CM", "SV", "FI", "HA", "OB",  "ID", "BR", "SN", "CC", "IP"};
        foreach (var property in properties)
        {
            Epso3Frame frame;
            EpsoReadTransaction(1, property, out frame);
            if (frame == null) continue;
                switch (property)
                {
                    case "NA":
                        Name = frame.Parameter;
                        break;
                    case "DE":
                        Description = frame.Parameter;
                        break;
                    case "DF":
                        DefaultFunction = frame.Parameter;
                        break;
                    case "OT":
                        ObjectType = frame.Parameter;
                        break;
                    case "CM":
                        Comment = frame.Parameter;
                        break;
                    case "SV":
                        StatVal = frame.Parameter;
                        break;
                    case "RP":
                        Reporting = frame.Parameter;
                        break;
                    case "FI":
                        Firmware = frame.Parameter;
                        break;
                    case "HA":
                        Hardware = frame.Parameter;
                        break;
                    case "OB":
                        // OB is hex, so "0A" gives 10; a parameter that is not hex throws
                        // FormatException out of UpdateDevice.
                        NumberOfObjects = int.Parse(frame.Parameter, NumberStyles.AllowHexSpecifier);
                        break;
                    case "BR":
                        BaudRate = frame.Parameter;
                        break;
                    case "SN":
                        SerialNumber = frame.Parameter;
                        break;
                    case "CC":
                        ConfigIdentCode = frame.Parameter;
                        break;
                    case "IP":
                        DeviceIpPort = frame.Parameter;
                        break;
                }
            }
    }
    /// <summary>
    /// Returns true only when bytes arrive, they parse as a frame and its error flag is clear.
    /// frame is non-null whenever parsing succeeded, even when the flag is set.
    /// </summary>
    private bool EpsoReadTransaction(int objectNo, string property, out Epso3Frame frame)
        {
            frame = null;
          
            byte[] received;
            if (!Send(FrameFactory.CreateReadObjectPropertyFrame(Id, objectNo, property), out received)) return false;
            if (!Epso3Frame.TryParse(received, out frame))
                return false;
            return frame.Options.Error == false;
        }

        /// <summary>
        /// Same contract as EpsoReadTransaction, but the request carries the value to write.
        /// </summary>
        private bool  EpsoSetTransaction(int objectNo, string property, string value,out Epso3Frame frame)
        {
            frame = null;
           
            byte[] received;
            if (!Send(FrameFactory.CreateSetObjectPropertyFrame(Id, objectNo, property, value), out received)) return false;
            if(!Epso3Frame.TryParse(received, out frame))
                return false;
            return frame.Options.Error == false;
        }

        /// <summary>
        /// On failure, value holds the Parameter of the error reply when one parsed, otherwise it
        /// is empty.
        /// </summary>
        public bool ReadDeviceProperty(string property, out string value)
        {
            value = String.Empty;
            Epso3Frame frame;
            if (!EpsoReadTransaction(1, property, out frame))
            {
                if (frame != null)
                    value = frame.Parameter;
                return false;
            }
            value = frame.Parameter;
            return true;
        }

        /// <summary>
        /// value carries the new setting in and the Parameter echoed by the device out; if no reply
        /// parses, it keeps the value passed in.
        /// </summary>
        public bool SetDeviceProperty(string property, ref string value)
        {
            Epso3Frame frame;
            if (!EpsoSetTransaction(1, property, value,out frame))
            {
                if(frame!=null)
                    value = frame.Parameter;
                return false;
            }
            value = frame.Parameter;
            return true;
        }

        /// <summary>
        /// Same as ReadDeviceProperty, but for any object index instead of object 1.
        /// </summary>
        public bool ReadObjectProperty(int index, string property, out string value)
        {
            value = String.Empty;
            Epso3Frame frame;
            if (!EpsoReadTransaction(index, property, out frame))
            {
                if (frame != null)
                    value = frame.Parameter;
                return false;
            }
            value = frame.Parameter;
            return true;
        }

        /// <summary>
        /// Same as SetDeviceProperty, but for any object index; value is left unchanged when no
        /// frame parses.
        /// </summary>
        public bool SetObjectProperty(int index, string property, ref string value)
        {
            Epso3Frame frame;
            if (!EpsoSetTransaction(index, property, value,out frame))
            {
                if (frame != null)
                    value = frame.Parameter;
                return false;
            }
            value = frame.Parameter;
            return true;
        }


        #region IEpsoDevice Members

        public ConnectionParameters ConnectionParameters
        {
            get { return CurrentConnectionParameters; }
        }

        /// <summary>
        /// Opens the port, then reads the NA property of object 1 as a probe. The view counts as
        /// connected only if the reply comes from a device and its name contains DEV; any other
        /// outcome closes the port and returns false.
        /// </summary>
        public bool Connect()
        {
            OpenSerialPort();
            _connected = false;
            byte[] received;
            Epso3Frame frame;
            if (!Send(FrameFactory.CreateReadObjectPropertyFrame(Id, 1, "NA"), out received)
                || !Epso3Frame.TryParse(received,out frame))
            {
                CloseSerialPort();
                return false;
            }
            _connected = frame.Sender == SenderCode.Device && frame.Parameter.Contains("DEV");
            if (_connected) return true;
            CloseSerialPort();
            return false;
        }

        /// <summary>
        /// Always returns false, the value just assigned to _connected.
        /// </summary>
        public bool Disconnect()
        {
            CloseSerialPort();
            return _connected = false;
        }

        public bool IsConnected()
        {
            return _connected;
        }

        private bool Send(Byte[] dataToSend, out Byte[] dataReceived)
        {
            // A fresh event per call keeps a Set left over from the previous exchange from ending
            // this wait early.
            _waiter = new ManualResetEvent(false);
            _received = new Byte[0];
            _stop = false;
            // Drops stale bytes so they are not appended to this reply.
            _serialPort.DiscardInBuffer();
            _serialPort.Write(dataToSend, 0, dataToSend.Length);
            // Waits at most 1200 ms; a timeout alone is not treated as failure.
            _waiter.WaitOne(1200);
            _stop = true;
            dataReceived = _received;
            // Succeeds if any bytes arrived, even if they never formed a complete frame; callers
            // parse the bytes again and reject partial data there.
            return dataReceived.Length != 0;
        }

        /// <summary>
        /// Runs on the serial port's event thread, possibly several times for one reply.
        /// </summary>
        private void SerialPortOnDataReceived(object sender, SerialDataReceivedEventArgs serialDataReceivedEventArgs)
        {
            if (!_serialPort.IsOpen)
                return;
            // Pauses 120 ms so more of the reply is in the input buffer before reading.
            Thread.Sleep(120);
            // Any exception from reading is swallowed, and _received stays as it was, because it
            // is only reassigned after a successful read.
            try
            {
                var length = _serialPort.BytesToRead;

                var received = _received;
                // Grows a copy of the buffer by the waiting byte count and reads into its tail; 5
                // buffered plus 7 waiting gives 12 bytes, with the read at offset 5.
                Array.Resize(ref received, received.Length + length);
                _serialPort.Read(received, received.Length - length, length);
                _received = received;
            }
            catch (Exception)
            {
            }
            // Send is signalled only when the accumulated bytes form a frame; otherwise it keeps
            // waiting for more data or for the timeout.
            Epso3Frame frame;
            if (Epso3Frame.TryParse(_received, out frame))
                _waiter.Set();
        }

        /// <summary>
        /// Does nothing when no port exists or it is already closed; otherwise detaches the handler
        /// before closing.
        /// </summary>
        private void CloseSerialPort()
        {
            if (_serialPort == null) return;
            if (!_serialPort.IsOpen) return;
            _serialPort.DataReceived -= SerialPortOnDataReceived;
            _serialPort.Close();
        }

        /// <summary>
        /// Closes an earlier port if it is open, then builds a new one with 500 ms read and write
        /// timeouts; Open throws if the port cannot be opened.
        /// </summary>
        private void OpenSerialPort()
        {
            if (_serialPort != null)
            {
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
            }
            _serialPort = new SerialPort(CurrentConnectionParameters.Port,
                                         CurrentConnectionParameters.BaudRate)
                          {
                              ReadTimeout = 500,
                              WriteTimeout = 500
                          };
            // Attached before Open, so the handler is in place for the first bytes received.
            _serialPort.DataReceived += SerialPortOnDataReceived;
            _serialPort.Open();
        }
        #endregion IEPsoDevice Members
    }
}
