/*
 * Holds the latest snapshot of one camera input with the times used for caching and re-enabling.
 * SetSnapshot disposes the previous image, stores the new one, marks it new and re-enables the
 * camera. GetSnapshot refreshes the request time that IsSnapshotTimedOutFromCache measures from.
 * SetDisabled records when the camera was disabled, and SetEnabledWhenDisabledAndTimeout
 * re-enables it once DisabledDeviceTimeout has passed.
 */
using System;
using System.Drawing;
using Ixdalin.Vms.Client.MonitorWallControl.Application;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data
{
    internal sealed class CameraImage : IDisposable
    {
        #region Data Members

        public readonly String IpAddress;
        public readonly String ConnectionString;
        public readonly uint InputNumber;

        /// <summary>
        /// Only SetSnapshot sets this to true; nothing else here clears it after construction.
        /// </summary>
        public bool ImageIsNew;
        #endregion

        #region Properties
        private DateTime SnapshotTime { get; set; }
        private Image Snapshot { get; set; }
        private DateTime DisablingTime { get; set; }
        private DateTime LastRequestTime { get; set; }
        private bool Disposed { get; set; }
        #endregion

        #region Constructor /Dispose
        /// <summary>
        /// Disposes the stored image. Any image obtained from GetSnapshot becomes unusable after
        /// this or after the next SetSnapshot.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (!Disposed)
                {
                    if (Snapshot != null)
                    {
                        Snapshot.Dispose();
                    }
                }
            }
            finally
            {
                Disposed = true;
            }
        }

        /// <summary>
        /// DateTime.MinValue in DisablingTime means enabled.
        /// </summary>
        private bool Enabled
        {
            get { return DisablingTime == DateTime.MinValue; }
        }
        #endregion

        #region Public Methods
        internal bool HasSnapshot()
        {
            return Snapshot != null;
        }

        internal Image GetSnapshot()
        {
            if (HasSnapshot())
            {
                // Each read counts as use, which postpones the cache timeout.
                LastRequestTime = DateTime.UtcNow;
                return Snapshot;
            }
            return null;
        }
        #endregion

        #region Constructor
        internal CameraImage(String connectionString, String ipAddress, uint inputNumber)
        {
            ConnectionString = connectionString;
            IpAddress = ipAddress;
            InputNumber = inputNumber;
            SnapshotTime = DateTime.MinValue;
            Snapshot = null;
            ImageIsNew = false;
            SetEnabled();
            LastRequestTime = DateTime.MinValue;
        }
        #endregion

        #region Other Public Methods
        internal void SetSnapshot(System.Drawing.Image snapshot)
        {
            if (Snapshot != null)
            {
                // The replaced image is disposed, not returned.
                Snapshot.Dispose();
            }

            Snapshot = snapshot;
            SnapshotTime = DateTime.UtcNow;
            // A new snapshot counts as a request, so it does not start out already timed out of
            // the cache.
            LastRequestTime = SnapshotTime;
            ImageIsNew = true;
            SetEnabled();
        }

        internal bool IsSnapshotTimedOut()
        {
            return Helper.IsTimedOut(SnapshotTime, MonitorWallConstants.SnapshotTimeout);
        }

        private void SetEnabled()
        {
            DisablingTime = DateTime.MinValue;
        }

        internal void SetDisabled()
        {
            DisablingTime = DateTime.UtcNow;
        }

        internal bool IsEnabled()
        {
            return Enabled;
        }

        internal bool IsSnapshotTimedOutFromCache()
        {
            return Helper.IsTimedOut(LastRequestTime, MonitorWallConstants.CachingTimeoutWhenSnapshotNotNeeded);
        }

        internal bool SetEnabledWhenDisabledAndTimeout()
        {
            // Re-enables only when disabled and DisabledDeviceTimeout has passed since
            // SetDisabled. It returns true only on that transition.
            if (!Enabled && Helper.IsTimedOut(DisablingTime, MonitorWallConstants.DisabledDeviceTimeout))
            {
                SetEnabled();
                return true;
            }
            return false;
        }
        #endregion
    }
}
