/*
 * Caches one snapshot per camera key and fills the cache from a background worker that fetches one
 * image per cycle through four event hooks. Callers ask GetSnapshot for an image. For a connected
 * camera with an unknown key, that call creates a cache entry and queues a job, and until a
 * snapshot exists the caller gets a wait symbol or failure overlay instead. OnWork takes queued
 * keys in order, connects to the device, starts the request, polls for the image and stores it,
 * and gives up once the snapshot timeout passes. VerifyCameraImages requeues stale entries,
 * VerifyAndDeleteTimedOutCameraImageObjects drops expired ones for cameras no longer connected,
 * and GetAndClearListNewImageInfo reports keys with a fresh image. Two separate locks guard the
 * cache and the job queue.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using Ixdalin.Vms.Client.MonitorWallControl.View.Resources;
using Ixdalin.Vms.Client.MonitorWallControl.ViewModel;
using log4net;

namespace Ixdalin.Vms.Client.MonitorWallControl.Model
{
    /// <summary>
    /// This component gets snapshot images from device.
    /// Images are temporarily stored in cache to NOT request device again.
    /// </summary>
    internal sealed class ImageManager : WorkerThreadBase
    {
        #region Fields

        private static readonly ILog Logger = LogManager.GetLogger(typeof(ImageManager));

        /// <summary>
        /// Returned only through GetDefaultSnapshot: the wait symbol while connecting or
        /// disconnecting, the failure overlay after a failed connection.
        /// </summary>
        private static readonly Image ImageWaitSymbol = Resources.WaitSymbol;
        private static readonly Image OverlayImage = Resources.FailureSymbol;

        internal static readonly Image ImageSequence = Resources.SequencePlay_16;
        internal static readonly Image ImageCameo = Resources.CameraBlue_24x16;

        /// <summary>
        /// Guards cameraImages and the state of each CameraImage in it; jobListLockObject is never
        /// taken while this lock is held, because keys are queued only after it is released.
        /// </summary>
        private readonly object cameraImagesLockObject = new object();
        /// <summary>
        /// Keyed by the caller's hash key; entries are added by GetSnapshot, filled by SetSnapshot
        /// and removed only by VerifyAndDeleteTimedOutCameraImageObjects.
        /// </summary>
        private readonly Dictionary<String, CameraImage> cameraImages = new Dictionary<string, CameraImage>();

        private readonly object jobListLockObject = new object();
        /// <summary>
        /// Pending fetches as hash keys in FIFO order with no duplicates; OnWork takes the first
        /// entry per call.
        /// </summary>
        private readonly List<String> jobList = new List<string>();

        /// <summary>
        /// If this delegate is defined a connection must be established when it is called.
        /// </summary>
        internal delegate void DelegateEstablishDeviceConnection(String connectionString, String ipAddressAndPortNo, bool firstCall, out bool established);

        /// <summary>
        /// If this delegate is defined the image manager requests the snapshot for the given input.
        /// </summary>
        internal delegate bool DelegateStartGetImage(String ipAddressAndPortNo, uint inputNumber);

        /// <summary>
        /// If this delegate is defined the image is requested. It returns null is not ready.
        /// </summary>
        /// <param name="image">null if not ready</param>
        internal delegate void DelegateGetImage(out Image image);

        /// <summary>
        /// If this delegate is defined it indicates an end of the current image request.
        /// </summary>
        internal delegate void DelegateFinishGetImage();

        /// <summary>
        /// OnWork does nothing while any of the four events is null, so queued jobs wait until all
        /// are attached; it calls them in the order EstablishDeviceConnection, StartGetImage,
        /// GetImage, FinishGetImage.
        /// </summary>
        internal event DelegateEstablishDeviceConnection EstablishDeviceConnection;

        internal event DelegateStartGetImage StartGetImage;

        internal event DelegateGetImage GetImage;

        internal event DelegateFinishGetImage FinishGetImage;

        #endregion

        #region Construction/Deconstruction

        public ImageManager() : base(Logger, "ImageManager")
        {
            // The worker runs from construction on, but OnWork returns at once until all four
            // events are attached.
            this.StartWorkerThread();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The image is stored only if the entry still exists; if the entry was removed while the
        /// device was being queried, the image is dropped.
        /// </summary>
        private void SetSnapshot(String hashKey, Image snapshot)
        {
            if (!String.IsNullOrEmpty(hashKey))
            {
                CameraImage cameraImage = null;
                lock (cameraImagesLockObject)
                {
                    if (cameraImages.TryGetValue(hashKey, out cameraImage))
                    {
                        cameraImage.SetSnapshot(snapshot);
                    }
                }
            }
        }

        /// <summary>
        /// Outputs overlay image and waiting symbol even if snapshot is avaialable.
        /// </summary>
        /// <param name="overlayImage">INOUT:NOT LOCKED. Also outputs overlay image even if snapshot is available.</param>
        /// <param name="waitSymbol">INOUT:NOT LOCKED.Also outputs waiting if snapshot is available.</param>
        internal Image GetSnapshot(String connectionString, String hashKey, String ipAddressAndPortNo, uint inputNumber,
                                   CameraInfo.CameoConnection.ConnectionState state, out Image overlayImage, out Image waitSymbol)
        {
            // The out values are set only on the path where no cached image is returned, so a
            // caller that receives a snapshot gets null overlay and wait symbols.
            overlayImage = null;
            waitSymbol = null;

            Image image = null;

            // After disposal, the image and both symbols stay null and nothing is cached or
            // queued.
            if (!Disposed)
            {
                // in any case start a job if snapshot is not available
                if (state == CameraInfo.CameoConnection.ConnectionState.Connected)
                {
                    bool connectDevice = false;
                    // An empty hash key skips the cache and the queue; for a connected camera the
                    // caller then gets a null image and no symbols at all.
                    if (!String.IsNullOrEmpty(hashKey))
                    {
                        lock (cameraImagesLockObject)
                        {
                            CameraImage cameraImage;
                            if (cameraImages.TryGetValue(hashKey, out cameraImage))
                            {
                                image = cameraImage.GetSnapshot();
                            }
                            else
                            {
                                // On the first request for a key, the entry is created empty, so
                                // this call still returns no image; the fetch is queued below,
                                // outside the cache lock.
                                cameraImage = new CameraImage(connectionString, ipAddressAndPortNo, inputNumber);
                                cameraImages.Add(hashKey, cameraImage);
                                connectDevice = true;
                            }
                        }
                    }

                    if (connectDevice)
                    {
                        AddToJobQueue(hashKey);
                    }
                }

                // ouput overlay icon or wait symbol
                if (image == null)
                {
                    // Reached when the state is not Connected or the entry gives no image yet; for
                    // Connected this yields no symbol, for DisconnectedOnFailure the overlay.
                    image = GetDefaultSnapshot(state, out overlayImage, out waitSymbol);
                }
            }

            return image;
        }

        /// <summary>
        /// Maps a connection state to the symbol to draw and returns null in every case. Connecting
        /// and Disconnecting give the wait symbol, DisconnectedOnFailure gives the failure overlay,
        /// and any other state gives nothing.
        /// </summary>
        internal static Image GetDefaultSnapshot(CameraInfo.CameoConnection.ConnectionState state, out Image overlayImage, out Image waitSymbol)
        {
            overlayImage = null;
            waitSymbol = null;

            switch (state)
            {
                case CameraInfo.CameoConnection.ConnectionState.Connecting:
                    // waiting symbol on first call
                    waitSymbol = ImageWaitSymbol;
                    break;

                case CameraInfo.CameoConnection.ConnectionState.Disconnecting:
                    // waiting symbol on first call
                    waitSymbol = ImageWaitSymbol;
                    break;

                case CameraInfo.CameoConnection.ConnectionState.Connected:
                    break;

                case CameraInfo.CameoConnection.ConnectionState.Disconnected:
                    break;

                case CameraInfo.CameoConnection.ConnectionState.DisconnectedOnFailure:
                    overlayImage = OverlayImage;
                    break;
            }

            return null;
        }

        /// <summary>
        /// Collects each key whose image arrived since the last call and clears its flag, so each
        /// new image is reported once; after an exception the keys gathered so far are returned.
        /// </summary>
        internal List<String> GetAndClearListNewImageInfo()
        {
            var updateWallImages = new List<String>();

            lock (cameraImagesLockObject)
            {
                try
                {
                    foreach (KeyValuePair<String, CameraImage> cameraImage in cameraImages)
                    {
                        if (cameraImage.Value.ImageIsNew)
                        {
                            updateWallImages.Add(cameraImage.Key);
                            cameraImage.Value.ImageIsNew = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("Failed GetAndClearListNewImageInfo; {0}", ex);
                }
            }

            return updateWallImages;
        }

        /// <summary>
        /// Verify every camera image for a new job.
        /// </summary>
        internal void VerifyCameraImages(List<String> hashKeyListConnectedCameras)
        {
            // Keys come only from the given list. Listed keys with no cache entry are skipped, and
            // cached keys missing from the list are neither requeued nor re-enabled.
            var listHashKey = new List<String>();

            lock (cameraImagesLockObject)
            {
                try
                {
                    foreach (String hashKey in hashKeyListConnectedCameras)
                    {
                        CameraImage cameraImage = null;
                        if (cameraImages.TryGetValue(hashKey, out cameraImage))
                        {
                            if (!cameraImage.HasSnapshot() || cameraImage.IsSnapshotTimedOut())
                            {
                                listHashKey.Add(hashKey);
                            }
                            // Called for every cached connected key, whether or not it is
                            // requeued; OnWork skips an entry until it is enabled again.
                            cameraImage.SetEnabledWhenDisabledAndTimeout();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("Failed VerifyCameraImages; {0}", ex);
                }
            }

            // start a job for every outdated snapshot
            foreach (String hashKey in listHashKey)
            {
                // Queued after the cache lock is released so the two locks are never held
                // together; AddToJobQueue ignores keys already pending.
                AddToJobQueue(hashKey);
            }
        }

        /// <summary>
        /// Empty keys and keys already pending are ignored; for example, adding A, B, A leaves the
        /// queue as A, B.
        /// </summary>
        private void AddToJobQueue(String hashKey)
        {
            if (!String.IsNullOrEmpty(hashKey))
            {
                lock (jobListLockObject)
                {
                    if (!jobList.Contains(hashKey))
                    {
                        jobList.Add(hashKey);
                    }
                }
            }
        }

        /// <summary>
        /// Removes entries whose cache time has run out unless their key is still in the connected
        /// list; a null list removes every such entry. Example: A and B have both expired and the
        /// list holds A, so only B is disposed and removed.
        /// </summary>
        internal void VerifyAndDeleteTimedOutCameraImageObjects(List<String> hashKeyListConnectedCameras)
        {
            lock (cameraImagesLockObject)
            {
                try
                {
                    var listDelete = new List<String>();

                    // find outdated elements and set flag
                    foreach (KeyValuePair<String, CameraImage> pair in cameraImages)
                    {
                        CameraImage cameraImage = pair.Value;
                        if (cameraImage != null && !String.IsNullOrEmpty(pair.Key) && cameraImage.IsSnapshotTimedOutFromCache())
                        {
                            if (hashKeyListConnectedCameras == null || !hashKeyListConnectedCameras.Contains(pair.Key))
                            {
                                // delete it
                                cameraImage.Dispose();
                                cameraImage = null;
                                listDelete.Add(pair.Key);
                            }
                        }
                    }

                    // finally delete them
                    foreach (String hashKey in listDelete)
                    {
                        // Removal runs after the loop because a Dictionary cannot be changed while
                        // it is being enumerated.
                        cameraImages.Remove(hashKey);
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("Failed VerifyAndDeleteTimedOutCameraImageObjects; {0}", ex);
                }
            }
        }
        
        #endregion

        #region Overwritten methods

        /// <summary>
        /// Returns 1 while any job is pending and the configured cycle wait otherwise; for example,
        /// three queued keys give 1, and an empty queue gives
        /// WaitTimeBetweenWorkerThreadCyclesImageManager.
        /// </summary>
        protected override int ThreadWaitTime()
        {
            // start fast if a job is pending
            return (jobList.Count > 0) ? 1 : MonitorWallConstants.WaitTimeBetweenWorkerThreadCyclesImageManager;
        }

        /// <summary>
        /// Counts images stored by OnWork, for the debug log only.
        /// </summary>
        private ulong imageGetCounter = 0;

        protected override void OnWork()
        {
            // Handles at most one job per call; while any event is missing, the queue is left
            // untouched.
            if (EstablishDeviceConnection != null && StartGetImage != null && GetImage != null && FinishGetImage != null)
            {
                // The snapshot timeout for this job is measured from here, across connecting,
                // starting and polling.
                DateTime startTime = DateTime.UtcNow;
                String hashKey = GetAndRemoveFirstJobQueueEntry();
                if (String.IsNullOrEmpty(hashKey))
                {
                    // do nothing if list is empty
                    return;
                }

                string connectionString = string.Empty;
                string ipAddressAndPortNo = string.Empty;
                uint inputNumber = 0;

                // The skip check and the copy of device data happen under the cache lock, which is
                // released before any device call so GetSnapshot and the verify methods are not
                // blocked while the device responds.
                lock (cameraImagesLockObject)
                {
                    CameraImage cameraImage;
                    // do only a request if state is not disabled and update is needed
                    if (!cameraImages.TryGetValue(hashKey, out cameraImage) || !cameraImage.IsEnabled()
                        || (cameraImage.HasSnapshot() && !cameraImage.IsSnapshotTimedOut()))
                    {
                        // The entry is gone, disabled, or holds a snapshot that has not timed out;
                        // the key was already dequeued, so the job is simply dropped.
                        return;
                    }

                    // request snapshot
                    connectionString = cameraImage.ConnectionString;
                    ipAddressAndPortNo = cameraImage.IpAddressAndPortNo;
                    inputNumber = cameraImage.InputNumber;

                    // Incomplete device data disables the entry, so this and later jobs skip it.
                    if (String.IsNullOrEmpty(connectionString) || String.IsNullOrEmpty(ipAddressAndPortNo) || inputNumber < 1)
                    {
                        cameraImage.SetDisabled();
                        return;
                    }
                }

                // Checks the timeout and shutdown with a wait of 0 before contacting the device.
                if (IsSnapshotGettingTimedOutOrShutdown(startTime, hashKey, 0))
                {
                    return;
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Start getting image for {0} {1}", ipAddressAndPortNo, inputNumber);
                }

                bool established = false;
                // The first attempt passes firstCall true; each retry passes false after a wait of
                // 50 inside the timeout check, until the hook reports the connection established
                // or the job is cancelled.
                EstablishDeviceConnection(connectionString, ipAddressAndPortNo, true, out established);
                while (!established)
                {
                    if (IsSnapshotGettingTimedOutOrShutdown(startTime, hashKey, 50))
                    {
                        Logger.DebugFormat("Cancel(1) getting image for {0} {1}", ipAddressAndPortNo, inputNumber);
                        return;
                    }

                    EstablishDeviceConnection(connectionString, ipAddressAndPortNo, false, out established);
                }

                if (IsSnapshotGettingTimedOutOrShutdown(startTime, hashKey, 0))
                {
                    Logger.DebugFormat("Cancel(2) getting image for {0} {1}", ipAddressAndPortNo, inputNumber);
                    return;
                }

                // start getting image
                bool requestStarted = StartGetImage(ipAddressAndPortNo, inputNumber);
                // FinishGetImage is called on each exit once the request has started.
                if (!requestStarted || IsSnapshotGettingTimedOutOrShutdown(startTime, hashKey, 0))
                {
                    // A request that did not start is cancelled without FinishGetImage.
                    if (requestStarted)
                    {
                        FinishGetImage();
                    }

                    Logger.DebugFormat("Cancel(3) getting image for {0} {1}", ipAddressAndPortNo, inputNumber);
                    return;
                }

                // get the image
                Image image = null;
                // GetImage is polled with a wait of 20 between tries until it yields an image or
                // the timeout or shutdown cancels the job.
                GetImage(out image);
                while (image == null)
                {
                    if (IsSnapshotGettingTimedOutOrShutdown(startTime, hashKey, 20))
                    {
                        FinishGetImage();
                        Logger.DebugFormat("Cancel(4) getting image for {0} {1}", ipAddressAndPortNo, inputNumber);
                        return;
                    }

                    GetImage(out image);
                }

                // The image is stored before FinishGetImage is called and the counter is raised.
                SetSnapshot(hashKey, image);
                FinishGetImage();

                imageGetCounter++;
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Finish getting image for {0} {1} - counter:{2}", ipAddressAndPortNo, inputNumber, imageGetCounter);
                }
            }
        }

        /// <summary>
        /// Returns true once the time since startTime exceeds SnapshotGettingTimeout; otherwise it
        /// returns what WaitForShutdown gives for timeoutTime, and that wait paces OnWork's retry
        /// loops.
        /// </summary>
        private bool IsSnapshotGettingTimedOutOrShutdown(DateTime startTime, String hashKey, int timeoutTime)
        {
            // After 30 seconds the entry is disabled, so it is not fetched again right away.
            if (Helper.IsTimedOut(startTime, MonitorWallConstants.SnapshotGettingTimeout))
            {
                if (!String.IsNullOrEmpty(hashKey))
                {
                    lock (cameraImagesLockObject)
                    {
                        CameraImage cameraImage;
                        if (cameraImages.TryGetValue(hashKey, out cameraImage))
                        {
                            cameraImage.SetDisabled();
                        }
                    }
                }
                return true;
            }

            return WaitForShutdown(timeoutTime);
        }

        /// <summary>
        /// Takes the oldest key, or String.Empty when the queue is empty; the unlocked count check
        /// only skips taking the lock when there is nothing to do.
        /// </summary>
        private String GetAndRemoveFirstJobQueueEntry()
        {
            String hashKey = String.Empty;

            if (jobList.Count > 0)
            {
                lock (jobListLockObject)
                {
                    // check again under lock
                    if (jobList.Count > 0)
                    {
                        hashKey = jobList[0];
                        jobList.RemoveAt(0);
                    }
                }
            }

            return hashKey;
        }

        #endregion
    }
}
