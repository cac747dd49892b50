using Dratara.Infrastructure.Communication.Epso3Net.Core.Protocol;

namespace Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation
{
    /// <summary>
    /// Parameters of a connection to a device.
    /// </summary>
    public abstract class ConnectionParameters
    {
        /// <summary>
        /// Gets the channel over which the device is reached.
        /// </summary>
        public abstract CommunicationChannelType ConnectionChannel { get; }
    }
}
