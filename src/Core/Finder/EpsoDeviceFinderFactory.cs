/*
 * Chooses a device finder from the channel in the connection parameters: RS gets the finder that
 * probes IDs one by one, Racs4Net gets the network discovery finder, and any other channel gets
 * the finder that reports nothing.
 */
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Protocol;
using Dratara.Infrastructure.Communication.Epso3Net.Views;

namespace Dratara.Infrastructure.Communication.Epso3Net.Core.Finder
{
    public static class EpsoDeviceFinderFactory
    {
        public static IEpsoDeviceFinder Create(ConnectionParameters parameters)
        {
            if (parameters.ConnectionChannel == CommunicationChannelType.RS)
            {
                return new RsEpsoDeviceFinder(parameters);
            }
            else if (parameters.ConnectionChannel == CommunicationChannelType.Racs4Net)
            {
                // The cast throws if a Racs4Net channel comes on parameters of another type.
                return new RacsEpsoDeviceFinder((Racs4NetConnectionParameters)parameters);
            }
            else
            {
                return new DefaultEpsoDeviceFinder();
            }
        }
    }
}
