using Dratara.Infrastructure.Communication.Epso3Net.Core.Protocol;

namespace Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation
{
    /// <summary>
    /// Parameters of a connection over a network.
    /// </summary>
    public class LanConnectionParameters : ConnectionParameters
    {
        /// <summary>
        /// IP address of the device.
        /// </summary>
        public string IPAddress { get; set; }

        /// <summary>
        /// Port of the device.
        /// </summary>
        public ushort Port { get; set; }

        public override CommunicationChannelType ConnectionChannel
        {
            get { return CommunicationChannelType.Lan; }
        }
    }
}
