/*
 * Holds one VideoSDK VideoOutputChannel and counts instances: instanceCounter rises on
 * construction and falls in DisposeInternal, giving the live count, while instanceCounterLifeTime
 * only rises. Every read of the property goes through ValidateThreadContext, and every write
 * passes the old and new value to SetThreadContext before storing it.
 */
using Ixdalin.VideoSDK.Live;

namespace Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper
{
    internal sealed class VsdkVideoOutputChannelWrapper : VsdkWrapperBase
    {
        #region Static members

        private static volatile int instanceCounter = 0;
        private static volatile int instanceCounterLifeTime = 0;

        internal static int GetInstanceCounter()
        {
            return instanceCounter;
        }

        internal static int GetInstanceCounterLifeTime()
        {
            return instanceCounterLifeTime;
        }

        #endregion

        private VideoOutputChannel videoOutputChannel;

        #region Construction/Deconstruction

        internal VsdkVideoOutputChannelWrapper()
        {
            instanceCounter++;
            instanceCounterLifeTime++;
        }

        #endregion

        internal VideoOutputChannel VideoOutputChannel
        {
            get
            {
                ValidateThreadContext(videoOutputChannel);
                return videoOutputChannel;
            }

            set
            {
                SetThreadContext(videoOutputChannel, value);
                videoOutputChannel = value;
            }
        }

        internal override void DisposeInternal()
        {
            // Clears the reference and lowers only the live count, so the lifetime count still
            // includes disposed wrappers.
            videoOutputChannel = null;
            instanceCounter--;
        }
    }
}
