using Dratara.Infrastructure.Communication.Epso3Net.Core.Protocol;
using Dratara.Infrastructure.Communication.Racs4Net;

namespace Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation
{
    /// <summary>
    /// Parameters of a connection through a RACS4 network manager.
    /// </summary>
    public class Racs4NetConnectionParameters : LanConnectionParameters
    {
        /// <summary>
        /// The manager that holds the sessions.
        /// </summary>
        public Racs4NetManager Racs4NetManager { get; set; }

        /// <summary>
        /// Password of the RACS4 network.
        /// </summary>
        public string CommunicationPassword { get; set; }

        /// <summary>
        /// Session time-out, in ms.
        /// </summary>
        public int CommunicationTimeout { get; set; }

        public override CommunicationChannelType ConnectionChannel
        {
            get { return CommunicationChannelType.Racs4Net; }
        }
    }
}
