using System.Collections.Generic;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation;
using Dratara.Infrastructure.Communication.Racs4Net;

namespace Dratara.Infrastructure.Communication.Epso3Net.Views
{
    public interface IEpsoDeviceView : IEpsoObjectView
    {
        event ObjectPropertyChangedEvent OnObjectPropertyChanged;
        event ObjectDiscovered ObjectDiscovered;
        event DataSendingFailedEvent DataSendingFailed;
        event DataSendingDoneEvent DataSendingSucceeded;
        /// <summary>
        /// Epso Device Address
        /// </summary>
        byte Id { get; }
        /// <summary>
        /// Firmware version of Device
        /// </summary>
        string Firmware { get; }
        /// <summary>
        /// Hardware version of Device
        /// </summary>
        string Hardware { get; }
        /// <summary>
        /// Epso Number of Objects connected to Device
        /// </summary>
        int NumberOfObjects { get; }
        /// <summary>
        /// Connection Baud Rate of Device (0:9600 5:115200)
        /// </summary>
        string BaudRate { get; }
        /// <summary>
        /// Serial Number of Device
        /// </summary>
        string SerialNumber { get; }
        /// <summary>
        /// Flag whether Device has modified configuration
        /// </summary>
        string ConfigIdentCode { get; }
        /// <summary>
        /// IP Address of Device
        /// </summary>
        string DeviceIpPort { get; }
        /// <summary>
        /// List of connected EpsoObjects to Device if exists(Exclude Device Object)
        /// </summary>
        List<IEpsoObjectView> Objects { get;}

        /// <summary>
        /// In RsEpsoDeviceView, Connect opens the serial port and keeps it open only when object 1
        /// answers with a name containing "DEV".
        /// </summary>
        bool Connect();
        bool Disconnect();
        bool IsConnected();
        /// <summary>
        /// RsEpsoDeviceView also returns an empty array when no answer arrives or the answer cannot
        /// be parsed.
        /// </summary>
        byte[] AnythingChanged();
        byte[] AnythingChanged(bool useCRC);
        void Update();
        void UpdateDevice();
        bool ReadObjectProperty(int index, string property, out string value);
        /// <summary>
        /// value is replaced with the parameter the device answers with (RsEpsoDeviceView), also on
        /// failure when an answer frame came back.
        /// </summary>
        bool SetObjectProperty(int index, string property, ref string value);
        ConnectionParameters ConnectionParameters { get; }
    }

    /// <summary>
    /// The values are explicit, so a code keeps its number when members are reordered.
    /// </summary>
    public enum ObjectClassCode
    {
        General = 0,
        Device = 1,
        Input = 2,
        Output = 3,
        Display = 4,
        Credential = 5,
        Keyboard = 6
    }

    public interface IEpsoObjectView
    {
        /// <summary>
        /// Epso Object Class Code
        /// </summary>
        ObjectClassCode ClassCode { get; }
        /// <summary>
        /// Epso Object Index (Address for MSCP communications)
        /// </summary>
        int Index { get; }
        /// <summary>
        /// Epso Object Name of Device
        /// </summary>
        string Name { get; }
        /// <summary>
        /// Epso Object Description of Device
        /// </summary>
        string Description { get; }
        /// <summary>
        /// Epso Object Default Function of Device
        /// </summary>
        string DefaultFunction { get; }
        /// <summary>
        /// EpsoObject Type of Device
        /// </summary>
        string ObjectType { get; }
        /// <summary>
        /// Epso Object Comment of Device
        /// </summary>
        string Comment { get; }
        /// <summary>
        /// Epso Object stat val (Object property) of Device
        /// </summary>
        string StatVal { get; }
        /// <summary>
        /// Epso Object Reporting of Device
        /// </summary>
        string Reporting { get; }
        /// <summary>
        /// Epso Object Position on panel of Device
        /// </summary>
        int Position { get; }
    }

    public delegate void ObjectDiscovered(string objectName);
    public delegate void ObjectPropertyChangedEvent(int objectIndex, string property, string value);
    /// <summary>
    /// In RsEpsoDeviceView.Update, currentStep runs from 0 to maxSteps-1: with 3 objects, maxSteps
    /// is 12 and the last step reported is 11.
    /// </summary>
    public delegate void RsEpsoDeviceViewUpdateProgress(int currentStep, int maxSteps);
}
