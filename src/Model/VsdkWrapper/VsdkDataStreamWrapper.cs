/*
 * Wraps one IDataStream COM object behind the base class's thread-context checks and keeps static
 * counts of wrapper instances. DisposeInternal releases the COM reference and lowers the live
 * count, while the lifetime count only grows.
 */
using System.Runtime.InteropServices;
using Ixdalin.VideoSDK.GCALib;

namespace Ixdalin.Vms.Client.MonitorWallControl.Model.VsdkWrapper
{
    internal sealed class VsdkDataStreamWrapper : VsdkWrapperBase
    {
        /// <summary>
        /// Incremented in the constructor and decremented in DisposeInternal.
        /// </summary>
        private static volatile int instanceCounter;
        /// <summary>
        /// Total number created, never decremented.
        /// </summary>
        private static volatile int instanceCounterLifeTime;
        private IDataStream mediaStream;

        internal static int GetInstanceCounter()
        {
            return instanceCounter;
        }

        internal static int GetInstanceCounterLifeTime()
        {
            return instanceCounterLifeTime;
        }

        internal VsdkDataStreamWrapper()
        {
            instanceCounter++;
            instanceCounterLifeTime++;
        }

        internal IDataStream MediaStream
        {
            get
            {
                ValidateThreadContext(this.mediaStream);
                return this.mediaStream;
            }
            set
            {
                this.SetThreadContext(this.mediaStream, value);
                this.mediaStream = value;
            }
        }

        /// <summary>
        /// ReleaseComObject drops this wrapper's runtime-callable-wrapper reference, and the field
        /// is cleared so the getter no longer returns it.
        /// </summary>
        internal override void DisposeInternal()
        {
            if (this.mediaStream != null)
            {
                // Release the media stream
                Marshal.ReleaseComObject(this.mediaStream);
                this.mediaStream = null;
            }

            instanceCounter--;
        }
    }
}
