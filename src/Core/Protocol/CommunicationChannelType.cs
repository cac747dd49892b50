namespace Dratara.Infrastructure.Communication.Epso3Net.Core.Protocol
{
    /// <summary>
    /// The channel over which a device is reached.
    /// </summary>
    public enum CommunicationChannelType
    {
        RS,
        Lan,
        Racs4Net
    }
}
