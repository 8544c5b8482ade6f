/*
 * Holds one VideoSDK VideoOutput and counts instances: instanceCounter rises on construction and
 * falls in DisposeInternal, giving the live count, while instanceCounterLifeTime only rises. Each
 * property read is checked by ValidateThreadContext, and each write hands the old and new value to
 * SetThreadContext before storing.
 */
using Ixdalin.VideoSDK.Live;

namespace Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper
{
    internal sealed class VsdkVideoOutputWrapper : VsdkWrapperBase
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

        private VideoOutput videoOutput;

        #region Construction/Deconstruction

        internal VsdkVideoOutputWrapper()
        {
            instanceCounter++;
            instanceCounterLifeTime++;
        }

        #endregion

        internal VideoOutput VideoOutput
        {
            get
            {
                ValidateThreadContext(videoOutput);
                return videoOutput;
            }

            set
            {
                SetThreadContext(videoOutput, value);
                videoOutput = value;
            }
        }

        internal override void DisposeInternal()
        {
            // Clears the reference and lowers only the live count; the lifetime count keeps
            // disposed wrappers.
            videoOutput = null;
            instanceCounter--;
        }
    }
}
