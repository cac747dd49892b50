using Dratara.Infrastructure.Communication.Epso3Net.Core.Protocol;

namespace Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation
{
    /// <summary>
    /// Parameters of a connection over an RS-485 serial line.
    /// </summary>
    public class RSConnectionParameters : ConnectionParameters
    {
        /// <summary>
        /// Name of the serial port.
        /// </summary>
        public string Port { get; set; }

        /// <summary>
        /// Baud rate, in bits per second.
        /// </summary>
        public int BaudRate { get; set; }

        public override CommunicationChannelType ConnectionChannel
        {
            get { return CommunicationChannelType.RS; }
        }
    }
}
