/*
 * Scans a serial line for devices by trying each ID in turn. A device counts as found when a
 * connection to its ID succeeds; its data are then refreshed and it is disconnected. The ranged
 * search reports each ID before probing it and stops early once Break is called.
 */
using System.Collections.Generic;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Communication.Implementation;
using Dratara.Infrastructure.Communication.Epso3Net.Core.Protocol;
using Dratara.Infrastructure.Communication.Epso3Net.Views;

namespace Dratara.Infrastructure.Communication.Epso3Net.Core.Finder
{
    public class RsEpsoDeviceFinder : IEpsoDeviceFinder
    {
        #region Public

        public RsEpsoDeviceFinderProgressEvent OnRsEpsoDeviceFinderProgress;

        #endregion

        #region Private Variables

        private readonly ConnectionParameters _currentConnectionParameters;
        /// <summary>
        /// Break sets this and nothing clears it, so after a break this instance returns at once
        /// from every later ranged scan.
        /// </summary>
        private bool _break;

        #endregion

        #region Public


        public RsEpsoDeviceFinder(ConnectionParameters parameters)
        {
            _currentConnectionParameters = parameters;
        }

        public List<IEpsoDeviceView> Find()
        {
            return Find(1, 254);
        }

        public List<IEpsoDeviceView> Find(byte minId, byte maxId) 
        {
            var result = new List<IEpsoDeviceView>();
            // The counter is an int, so a maxId of 255 ends the loop instead of wrapping the byte
            // and looping forever.
            for (int i = minId; i <= maxId; i++)
            {
                if (_break)
                {
                    break;
                }
                if (OnRsEpsoDeviceFinderProgress != null)
                {
                    // Receives the ID about to be probed, for example 5 just before ID 5 is tried.
                    OnRsEpsoDeviceFinderProgress((byte)i);
                }
                var deviceView = Find((byte)i);
                if (deviceView != null)
                {
                    result.Add(deviceView);
                }
            }
            return result; 
        }

        public IEpsoDeviceView Find(byte id)
        {
            RsEpsoDeviceView deviceView = new RsEpsoDeviceView(_currentConnectionParameters, id);
            bool connected = deviceView.Connect();
            if (connected)
            {
                deviceView.UpdateDevice();
                deviceView.Disconnect();
            }
            return connected ? deviceView : null;
        }

        public void Break()
        {
            _break=true; 
        }

        #endregion
    }
}
