/*
 * Holds one DisplayLayout behind the base class's thread-context checks and keeps a live count and
 * a lifetime count of wrapper instances.
 */
using Ixdalin.VideoSDK.Live;

namespace Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper
{
    internal sealed class VsdkDisplayLayoutWrapper : VsdkWrapperBase
    {
        /// <summary>
        /// Live instances: incremented in the constructor and decremented in DisposeInternal.
        /// </summary>
        private static volatile int instanceCounter = 0;
        private static volatile int instanceCounterLifeTime = 0;
        private DisplayLayout displayLayout;

        internal static int GetInstanceCounter()
        {
            return instanceCounter;
        }

        internal static int GetInstanceCounterLifeTime()
        {
            return instanceCounterLifeTime;
        }

        internal VsdkDisplayLayoutWrapper()
        {
            instanceCounter++;
            instanceCounterLifeTime++;
        }

        internal DisplayLayout DisplayLayout
        {
            get
            {
                ValidateThreadContext(this.displayLayout);
                return this.displayLayout;
            }
            set
            {
                this.SetThreadContext(this.displayLayout, value);
                this.displayLayout = value;
            }
        }

        /// <summary>
        /// Only drops the reference; unlike the data stream wrapper, no COM release call is made
        /// here.
        /// </summary>
        internal override void DisposeInternal()
        {
            this.displayLayout = null;

            instanceCounter--;
        }
    }
}
