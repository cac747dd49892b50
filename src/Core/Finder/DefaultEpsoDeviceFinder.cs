/*
 * Fallback finder that reports no devices: every search returns an empty list or null and Break
 * does nothing. The ranged search only checks that its bounds are in order before returning
 * nothing.
 */
using System;
using System.Collections.Generic;
using Dratara.Infrastructure.Communication.Epso3Net.Views;

namespace Dratara.Infrastructure.Communication.Epso3Net.Core.Finder
{
    public class DefaultEpsoDeviceFinder : IEpsoDeviceFinder 
    {
        public List<IEpsoDeviceView> Find()
        {
            return new List<IEpsoDeviceView>();
        }

        public List<IEpsoDeviceView> Find(byte minId,byte maxId)
        {
            // Equal bounds are accepted; only a minId above maxId throws.
            if (minId > maxId)
            {
                throw new ArgumentOutOfRangeException("minId", minId, "Value higher that maxId");
            }
            return new List<IEpsoDeviceView>();
        }

        public IEpsoDeviceView Find(byte id)
        {
            return null;
        }

        public void Break()
        {
        }
    }
}
