/*
 * Disposable contract for driving the monitor wall: per-channel connect, disconnect and state
 * changes, sequence flags, cameo refreshes, and connection checks for the decoder and the
 * encoders.
 */
namespace Ixdalin.Vms.Client.MonitorWallControl.AutomationLayer
{
    using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
    using System;
    using System.Collections.Generic;

    internal interface IMonitorWallController : IDisposable
    {
        void AddCameraConfigurationIfNew(CameoInfo camera);

        void DoDisconnectChannel(int channelIndex);

        void SetStateToFailure(int channelIndex);

        void SetStateToDisconnected(int channelIndex);

        void CheckConnectionToDecoder();

        void CheckConnectionToEncoders();

        void DoUpdateCameos(List<int> channelIdsToUpdate);

        void SetSequence(int channelIndex, bool isSequence);

        /// <summary>
        /// Reads back the flag that SetSequence stores for the same channel index.
        /// </summary>
        bool IsSequence(int channelIndex);

        void DoConnectCamera(CameraToConnect cameo);
    }
}
