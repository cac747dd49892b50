/*
 * Declares a finder that returns Epso device views for all ids, a byte id range or one id, with
 * Break and a progress delegate carrying the current id.
 */
using System.Collections.Generic;
using Dratara.Infrastructure.Communication.Epso3Net.Views;

namespace Dratara.Infrastructure.Communication.Epso3Net.Core.Finder
{
    public interface IEpsoDeviceFinder
    {
        List<IEpsoDeviceView> Find();
        List<IEpsoDeviceView> Find(byte minId, byte maxId);
        IEpsoDeviceView Find(byte id);
        void Break();
    }

    public delegate void RsEpsoDeviceFinderProgressEvent(byte currentId);
}
