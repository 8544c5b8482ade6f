/*
 * Creates a device connector and a device proxy cache and routes their connect results and encoder
 * state changes to this manager's handlers. Dispose undoes that wiring: it unhooks the connector,
 * empties both pending lists, then unhooks and disposes the cache.
 */
using Ixdalin.VideoSDK.Device;

namespace Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer
{
    /// <summary>
    /// Creation and teardown of the device proxy manager.
    /// </summary>
    internal sealed partial class DeviceProxyManager
    {
        internal DeviceProxyManager()
        {
            deviceConnector = new DeviceConnector();
            deviceConnector.ConnectResult += DeviceConnectorConnectResult;
            deviceProxyCache = new DeviceProxyCache();
            deviceProxyCache.ConnectionStateChangedEncoder += ConnectionStateChangedEncoderEventHandler;
        }

        public void Dispose()
        {
            try
            {
                if (!Disposed)
                {
                    // The connector is detached first so that no connect result arrives while the
                    // pending lists are cleared.
                    deviceConnector.ConnectResult -= DeviceConnectorConnectResult;

                    lock (camerasToConnect)
                    {
                        camerasToConnect.Clear();
                    }

                    lock (decodersToConnect)
                    {
                        decodersToConnect.Clear();
                    }

                    deviceProxyCache.ConnectionStateChangedEncoder -= ConnectionStateChangedEncoderEventHandler;
                    // Unhooked before disposal, so anything the cache raises while disposing no
                    // longer reaches this manager.
                    deviceProxyCache.Dispose();
                }
            }
            finally
            {
                // Set in finally, so a teardown that throws is not run again by a later Dispose
                // call.
                Disposed = true;
            }
        }
    }
}
