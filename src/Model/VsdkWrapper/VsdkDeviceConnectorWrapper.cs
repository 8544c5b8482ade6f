/*
 * Owns a DeviceConnector created with a timeout and a ping setting, and optionally subscribes a
 * ConnectResult handler. The handler is remembered so that DisposeInternal can unsubscribe exactly
 * that handler before dropping the connector. Connection attempts are always started on the thread
 * that owns a given control, marshalled there through Invoke, to fit the base class's
 * thread-context rules.
 */
using System.Windows.Forms;
using Ixdalin.VideoSDK.Device;
using Ixdalin.VideoSDK.GCALib;

namespace Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper
{
    internal sealed class VsdkDeviceConnectorWrapper : VsdkWrapperBase
    {
        /// <summary>
        /// Live instances: incremented in the constructor and decremented in DisposeInternal; the
        /// lifetime counter below is never decremented.
        /// </summary>
        private static volatile int instanceCounter;
        private static volatile int instanceCounterLifeTime;
        /// <summary>
        /// The same delegate that was subscribed to ConnectResult, or null when none was given.
        /// </summary>
        private _IDeviceConnectorEvents_ConnectResultEventHandler handlerCache;
        private DeviceConnector deviceConnector;

        internal static int GetInstanceCounter()
        {
            return instanceCounter;
        }

        internal static int GetInstanceCounterLifeTime()
        {
            return instanceCounterLifeTime;
        }

        internal VsdkDeviceConnectorWrapper(int defaultTimeout, bool enablePing,
                                                _IDeviceConnectorEvents_ConnectResultEventHandler deviceConnectorConnectResult)
        {
            instanceCounter++;
            instanceCounterLifeTime++;

            // Assigned through the property, so the base class records the thread context of the
            // new connector.
            this.DeviceConnector = new DeviceConnectorClass { DefaultTimeout = defaultTimeout, EnablePing = enablePing };
            if (deviceConnectorConnectResult != null)
            {
                this.DeviceConnector.ConnectResult += deviceConnectorConnectResult;
            }

            this.handlerCache = deviceConnectorConnectResult;
        }

        private DeviceConnector DeviceConnector
        {
            get
            {
                ValidateThreadContext(this.deviceConnector);
                return this.deviceConnector;
            }
            set
            {
                this.SetThreadContext(this.deviceConnector, value);
                this.deviceConnector = value;
            }
        }

        /// <summary>
        /// Returns silently when control is null. Off the control's thread, it re-enters itself
        /// through the blocking Invoke, so ConnectAsync only runs on that thread; no attempt is
        /// made if the connector has already been cleared.
        /// </summary>
        internal void ConnectDeviceAsync(string connectionString, Control control)
        {
            if (control == null)
            {
                return;
            }

            // The ConnectAsync method is not called from the VSDK-Background-thread,
            // as this would violate the thread contexts in VsdkWrapperBase.
            if (control.InvokeRequired)
            {
                control.Invoke(new MethodInvoker(() => { ConnectDeviceAsync(connectionString, control); }));
            }
            else
            {
                if (this.DeviceConnector != null)
                {
                    this.DeviceConnector.ConnectAsync(connectionString, string.Empty);
                }
            }
        }

        /// <summary>
        /// The handler must be removed before the connector is set to null, because afterwards the
        /// property no longer yields the object it was attached to.
        /// </summary>
        internal override void DisposeInternal()
        {
            if (this.handlerCache != null)
            {
                this.DeviceConnector.ConnectResult -= this.handlerCache;
                this.handlerCache = null;
            }

            this.DeviceConnector = null;

            instanceCounter--;
        }
    }
}
