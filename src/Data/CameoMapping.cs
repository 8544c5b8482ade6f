/*
 * Holds one mapping between a cameo connection, a video output channel and that channel's index,
 * plus a flag marking whether the mapping is used by a sequence. Dispose drops both references and
 * sets the index to -1, once only. GetInfoString reads Cameo, so call it only before Dispose.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using VSDK = Ixdalin.VideoSDK.Live;

using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data
{
    /// <summary>
    /// Container for a single mapping entry.
    /// </summary>
    internal sealed class CameoMapping : IDisposable
    {
        internal CameoConnection Cameo { get; private set; }
        internal VSDK.VideoOutputChannel Channel { get; private set; }
        internal int ChannelIndex { get; private set; }
        /// <summary>
        /// Volatile so that a write from one thread is seen by readers on other threads without a
        /// lock; starts false in the constructor.
        /// </summary>
        internal volatile bool IsPartOfSequence;

        #region IDisposable members
        private bool Disposed { get; set; }
        #endregion

        internal CameoMapping(CameoConnection cameo, VSDK.VideoOutputChannel channel, int channelIndex)
        {
            this.Cameo = cameo;
            this.Channel = channel;
            this.ChannelIndex = channelIndex;
            this.IsPartOfSequence = false;
        }

        public void Dispose()
        {
            try
            {
                if (!Disposed)
                {
                    this.Cameo = null;
                    this.Channel = null;
                    // -1 marks the mapping as disposed.
                    this.ChannelIndex = -1;
                }
            }
            finally
            {
                // Set in finally so that any later Dispose call skips the clearing.
                Disposed = true;
            }
        }

        [SuppressMessage("Microsoft.Globalization", "CA1303:Do not pass literals as localized parameters", MessageId = "System.String.Format(System.String,System.Object,System.Object,System.Object)", Justification = "Reviewed. Suppression is OK here.")]
        internal string GetInfoString()
        {
            return string.Format("ChannelIndex:{0} Cameo:{1} IsPartOfSequence:{2}", ChannelIndex, Cameo.GetInfoString(), IsPartOfSequence);
        }

    }
}
