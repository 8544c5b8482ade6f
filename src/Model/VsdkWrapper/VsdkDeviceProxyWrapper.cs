using System.Windows.Forms;
using Ixdalin.VideoSDK.Device;
using log4net;

namespace Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper
{
    /// <summary>
    /// Holds one device proxy for an address and port, guards it with the thread check, and
    /// disconnects it on dispose.
    /// </summary>
    internal class VsdkDeviceProxyWrapper : VsdkWrapperBase
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(VsdkDeviceProxyWrapper));
        private delegate ConnectResultEnum GetConnectionStateDelegate(Control control);

        private static volatile int instanceCounter = 0;
        private static volatile int instanceCounterLifeTime = 0;
        private readonly string ipAddressAndPortNo;
        private DeviceProxy deviceProxy;
        private GetConnectionStateDelegate delegateGetConnectionState;

        internal static int GetInstanceCounter()
        {
            return instanceCounter;
        }

        internal static int GetInstanceCounterLifeTime()
        {
            return instanceCounterLifeTime;
        }


        internal VsdkDeviceProxyWrapper(string ipAddressAndPortNo)
        {
            instanceCounter++;
            instanceCounterLifeTime++;

            this.ipAddressAndPortNo = ipAddressAndPortNo;
        }

        internal DeviceProxy DeviceProxy
        {
            get
            {
                // We never should use anything but the thread-specific DeviceProxy Wrapper object
                ValidateThreadContext(this.deviceProxy);
                return this.deviceProxy;
            }
            set
            {
                SetThreadContext(this.deviceProxy, value);
                this.deviceProxy = value;
                // Cached so the address can be read without the thread check; an empty string when
                // no proxy is set.
                IpAddressString = this.deviceProxy == null ? "" : this.deviceProxy.Info.IPAddress;
            }
        }

        internal override void DisposeInternal()
        {
            if (this.deviceProxy != null)
            {
                Logger.InfoFormat("Disconnecting device {0}", this.ipAddressAndPortNo);
                // Disconnect returns before the connection ends, and the field is cleared right
                // away so this proxy is not used again.
                this.deviceProxy.Disconnect(); // is async therefore these connections will be terminated sequentially
                this.deviceProxy = null;
            }

            instanceCounter--;
        }

        public string IpAddressString { get; private set; }

        // Helper to get the device.ConnectionState = ConnectResultEnum.ConnectStateConnected,
        // which must be called from the GUI thread. Invoke this method at the time, you need the information. 
        // Possible state changes might be in between and this is even more error pronic.
        internal ConnectResultEnum GetConnectionState(Control control)
        {
            if (control != null)
            {
                if (control.InvokeRequired)
                {
                    // The delegate is created once and reused for every call made through Invoke.
                    if (this.delegateGetConnectionState == null)
                    {
                        this.delegateGetConnectionState = this.GetConnectionState;
                    }

                    // Runs this method again on the control's thread and returns its result.
                    return (ConnectResultEnum)control.Invoke(this.delegateGetConnectionState, control);
                }

                if (this.DeviceProxy != null)
                {
                    return this.DeviceProxy.ConnectionState;
                }
            }

            // Without a control or a proxy the state is reported as failed.
            return ConnectResultEnum.ConnectStateFailed;
        }
    }
}
