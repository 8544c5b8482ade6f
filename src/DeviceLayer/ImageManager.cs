/*
 * Fetches and caches camera snapshots on a background worker thread. Callers ask GetSnapshot for
 * an image by hash key; the first request for a connected camera creates a cache entry and queues
 * its key, and VerifyCameraImages queues keys whose snapshot is missing or stale. Each OnWork
 * cycle takes one queued key and drives the subscribed handlers in order: establish the device
 * connection, start the image request, poll for the image, finish the request, all within
 * SnapshotGettingTimeout, and the entry is disabled when that time runs out. The cache and the job
 * queue each have their own lock, and neither is taken while the other is held.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Ixdalin.Vms.Client.MonitorWallControl.AutomationLayer;
using Ixdalin.Vms.Client.MonitorWallControl.Application;
using Ixdalin.Vms.Client.MonitorWallControl.Application.UI.Resources;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using log4net;

namespace Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer
{
    internal sealed class ImageManager : WorkerThreadBase
    {
        // ReSharper disable InconsistentNaming

        internal static readonly Image ImageSequence = Resources.SequencePlay_16;
        /// <summary>
        /// Both images are loaded once and shared by every user of the class.
        /// </summary>
        internal static readonly Image ImageCameo = Resources.CameraBlue_24x16;

        // ReSharper restore InconsistentNaming

        internal delegate void DelegateEstablishDeviceConnection(string connectionString,
            string ipAddress, bool firstCall, out bool established);
        /// <summary>
        /// Called with firstCall true for the first attempt of a job and false for each retry; the
        /// job keeps retrying until established is true.
        /// </summary>
        internal event DelegateEstablishDeviceConnection EstablishDeviceConnection;

        internal delegate void DelegateStartGetImage(string ipAddress, uint inputNumber, out bool success);
        /// <summary>
        /// A successful start is always balanced by a FinishGetImage call in OnWork.
        /// </summary>
        internal event DelegateStartGetImage StartGetImage;

        internal delegate void DelegateGetImage(out Image image);
        /// <summary>
        /// Polled until it yields a non-null image or the job times out.
        /// </summary>
        internal event DelegateGetImage GetImage;

        internal delegate void DelegateFinishGetImage();
        internal event DelegateFinishGetImage FinishGetImage;

        private static readonly ILog Logger = LogManager.GetLogger(typeof(ImageManager));
        private static readonly Image ImageWaitSymbol = Resources.WaitSymbol;
        private static readonly Image OverlayImage = Resources.FailureSymbol;
        /// <summary>
        /// Counts completed fetches for the debug log; only OnWork changes it.
        /// </summary>
        private ulong imageGetCounter;

        public ImageManager()
            : base(Logger, "ImageManager")
        {
            // The thread starts before any handler can be attached, which is why OnWork returns
            // early until all four events have subscribers.
            StartWorkerThread();
        }

        private readonly object cameraImagesLockObject = new object();

        /// <summary>
        /// Keyed by hash key and guarded by cameraImagesLockObject; entries are created in
        /// GetSnapshot and disposed in VerifyAndDeleteTimedOutCameraImageObjects.
        /// </summary>
        private readonly Dictionary<string, CameraImage> cameraImages
            = new Dictionary<string, CameraImage>();

        /// <summary>
        /// A result for a key removed while the worker was fetching is dropped, since only existing
        /// entries are updated.
        /// </summary>
        private void SetSnapshot(string hashKey, Image snapshot)
        {
            if (!string.IsNullOrEmpty(hashKey))
            {
                lock (cameraImagesLockObject)
                {
                    CameraImage cameraImage = null;
                    if (cameraImages.TryGetValue(hashKey, out cameraImage))
                    {
                        cameraImage.SetSnapshot(snapshot);
                    }
                }
            }
        }

        /// <summary>
        /// Only a Connected camera uses the cache; the first request creates the entry and queues a
        /// fetch, so that call still gets the default result. When no image is available,
        /// GetDefaultSnapshot supplies the overlay and wait symbol for the state; when disposed,
        /// all three outputs are null.
        /// </summary>
        internal Image GetSnapshot(string connectionString, 
            string hashKey, 
            string ipAddress, 
            uint inputNumber, 
            Data.CameraInfo.CameoConnection.ConnectionState state,
            out Image overlayImage,
            out Image waitSymbol)
        {
            overlayImage = null;
            waitSymbol = null;
            Image image = null;

           if (!Disposed)
            {
                if (state == Data.CameraInfo.CameoConnection.ConnectionState.Connected)
                {
                    bool addToJobQueue = false;
                    if (!string.IsNullOrEmpty(hashKey))
                    {
                        lock (cameraImagesLockObject)
                        {
                            CameraImage cameraImage = null;
                            if (cameraImages.TryGetValue(hashKey, out cameraImage))
                            {
                                image = cameraImage.GetSnapshot();
                            }
                            else
                            {
                                cameraImage = new CameraImage(connectionString, ipAddress, inputNumber);
                                cameraImages.Add(hashKey, cameraImage);
                                addToJobQueue = true;
                            }
                        }
                    }

                    // The job is queued after the cache lock is released, keeping the two locks
                    // apart.
                    if (addToJobQueue)
                    {
                        AddToJobQueue(hashKey);
                    }
                }

                if (image == null)
                {
                    image = GetDefaultSnapshot(state, out overlayImage, out waitSymbol);
                }
            }

            return image;
        }

        /// <summary>
        /// Always returns null; the state only selects the symbols: the wait symbol for Connecting
        /// and Disconnecting, the failure overlay for DisconnectedOnFailure, nothing otherwise.
        /// </summary>
        internal static Image GetDefaultSnapshot(Data.CameraInfo.CameoConnection.ConnectionState state,
            out Image overlayImage, out Image waitSymbol)
        {
            overlayImage = null;
            waitSymbol = null;

            switch (state)
            {
                case Data.CameraInfo.CameoConnection.ConnectionState.Connecting:
                    waitSymbol = ImageWaitSymbol;
                    break;

                case Data.CameraInfo.CameoConnection.ConnectionState.Disconnecting:
                    waitSymbol = ImageWaitSymbol;
                    break;

                case Data.CameraInfo.CameoConnection.ConnectionState.Connected:
                    break;

                case Data.CameraInfo.CameoConnection.ConnectionState.Disconnected:
                    break;

                case Data.CameraInfo.CameoConnection.ConnectionState.DisconnectedOnFailure:
                    overlayImage = OverlayImage;
                    break;
            }

            return null;
        }

        /// <summary>
        /// Clearing the flag as each key is collected means each new image is reported once; an
        /// exception part way returns the keys gathered so far.
        /// </summary>
        internal List<string> GetAndClearListNewImageInfo()
        {
            List<string> newImageInfo = new List<string>();
            lock (cameraImagesLockObject)
            {
                try
                {
                    foreach (KeyValuePair<string, CameraImage> cameraImage in cameraImages)
                    {
                        if (cameraImage.Value.ImageIsNew)
                        {
                            newImageInfo.Add(cameraImage.Key);
                            cameraImage.Value.ImageIsNew = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("Failed GetAndClearListNewImageInfo; {0}", ex);
                }
            }

            return newImageInfo;
        }

        /// <summary>
        /// Keys not yet in the cache are skipped, since entries are only created by GetSnapshot;
        /// every cached key in the list also gets SetEnabledWhenDisabledAndTimeout, whether or not
        /// a fetch is queued for it.
        /// </summary>
        internal void VerifyCameraImages(List<string> hashKeyListConnectedCameras)
        {
            List<string> hashKeyListToCreate = new List<string>();
            lock (cameraImagesLockObject)
            {
                try
                {
                    foreach (string hashKey in hashKeyListConnectedCameras)
                    {
                        CameraImage cameraImage = null;
                        if (cameraImages.TryGetValue(hashKey, out cameraImage))
                        {
                            if (!cameraImage.HasSnapshot() || cameraImage.IsSnapshotTimedOut())
                            {
                                hashKeyListToCreate.Add(hashKey);
                            }

                            cameraImage.SetEnabledWhenDisabledAndTimeout();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("Failed VerifyCameraImages; {0}", ex);
                }
            }

            foreach (string hashKey in hashKeyListToCreate)
            {
                AddToJobQueue(hashKey);
            }
        }

        /// <summary>
        /// Duplicate keys are ignored, so a key has at most one pending job; the list is served
        /// first in, first out.
        /// </summary>
        private void AddToJobQueue(string hashKey)
        {
            if (!string.IsNullOrEmpty(hashKey))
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
        /// Entries are removed after the enumeration, because a Dictionary cannot change during
        /// foreach; jobs still queued for a removed key end early in OnWork.
        /// </summary>
        internal void VerifyAndDeleteTimedOutCameraImageObjects()
        {
            lock (cameraImagesLockObject)
            {
                try
                {
                    List<string> cameraImagesToRemove = new List<string>();
                    foreach (KeyValuePair<string, CameraImage> keyValuePair in cameraImages)
                    {
                        CameraImage cameraImage = keyValuePair.Value;
                        if ((cameraImage != null) && !string.IsNullOrEmpty(keyValuePair.Key) &&
                            cameraImage.IsSnapshotTimedOutFromCache())
                        {
                            cameraImage.Dispose();
                            cameraImagesToRemove.Add(keyValuePair.Key);
                        }
                    }

                    foreach (string hashKey in cameraImagesToRemove)
                    {
                        cameraImages.Remove(hashKey);
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat("Failed VerifyAndDeleteTimedOutCameraImageObjects; {0}", ex);
                }
            }
        }

        private readonly object jobListLockObject = new object();
        private readonly List<string> jobList = new List<string>();

        /// <summary>
        /// The unlocked count check is only a quick exit; the count is checked again under the lock
        /// before taking the first key. An empty string means no job.
        /// </summary>
        private string GetAndRemoveFirstJobQueueEntry()
        {
            string hashKey = string.Empty;
            if (jobList.Count > 0)
            {
                lock (jobListLockObject)
                {
                    if (jobList.Count > 0)
                    {
                        hashKey = jobList[0];
                        jobList.RemoveAt(0);
                    }
                }
            }

            return hashKey;
        }

        /// <summary>
        /// With jobs pending, the next cycle follows after 1 instead of the configured pause.
        /// </summary>
        protected override int ThreadWaitTime()
        {
            return (jobList.Count > 0) ? 1 : Application.MonitorWallConstants.WaitTimeBetweenWorkerThreadCyclesImageManager;
        }

        /// <summary>
        /// Handles at most one queued job per call.
        /// </summary>
        protected override void OnWork()
        {
            if ((EstablishDeviceConnection == null) ||
                (StartGetImage == null) || (GetImage == null) || (FinishGetImage == null))
            {
                return;
            }

            DateTime startTime = DateTime.UtcNow;
            string hashKey = GetAndRemoveFirstJobQueueEntry();
            if (string.IsNullOrEmpty(hashKey))
            {
                return;
            }

            string connectionString = string.Empty;
            string ipAddress = string.Empty;
            uint inputNumber = 0;

            // Fields are copied under the lock so the slow device calls below run without it,
            // leaving GetSnapshot free to answer meanwhile.
            lock (cameraImagesLockObject)
            {
                CameraImage cameraImage = null;
                if (!cameraImages.TryGetValue(hashKey, out cameraImage))
                {
                    return;
                }

                // A disabled entry, or one that already has a fresh snapshot, needs no fetch.
                if (!cameraImage.IsEnabled())
                {
                    return;
                }

                if (cameraImage.HasSnapshot() && !cameraImage.IsSnapshotTimedOut())
                {
                    return;
                }

                connectionString = cameraImage.ConnectionString;
                ipAddress = cameraImage.IpAddress;
                inputNumber = cameraImage.InputNumber;
                // An entry with incomplete data is disabled, so this and later jobs skip it.
                if (string.IsNullOrEmpty(connectionString) || string.IsNullOrEmpty(ipAddress) || (inputNumber < 1))
                {
                    cameraImage.SetDisabled();
                    return;
                }
            }

            // A zero pause checks for timeout or shutdown without waiting.
            if (IsSnapshotGettingTimedOutOrShutdown(startTime, hashKey, 0)) return;

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Start getting image for {0} {1}", ipAddress, inputNumber);
            }

            bool establishDeviceConnectionSuccessful = false;
            EstablishDeviceConnection(connectionString, ipAddress, true, out establishDeviceConnectionSuccessful);
            // Retries with firstCall false, pausing 50 between attempts, until connected or until
            // the overall job time runs out.
            while (!establishDeviceConnectionSuccessful)
            {
                if (IsSnapshotGettingTimedOutOrShutdown(startTime, hashKey, 50))
                {
                    Logger.DebugFormat("Cancel(1) getting image for {0} {1}", ipAddress, inputNumber);
                    return;
                }

                EstablishDeviceConnection(connectionString, ipAddress, false, out establishDeviceConnectionSuccessful);
            }

            if (IsSnapshotGettingTimedOutOrShutdown(startTime, hashKey, 0))
            {
                Logger.DebugFormat("Cancel(2) getting image for {0} {1}", ipAddress, inputNumber);
                return;
            }

            bool startGetImageSuccessful;
            StartGetImage(ipAddress, inputNumber, out startGetImageSuccessful);
            // If the start succeeded but time ran out, FinishGetImage is still called so the
            // started request is closed.
            if (!startGetImageSuccessful || IsSnapshotGettingTimedOutOrShutdown(startTime, hashKey, 0))
            {
                if (startGetImageSuccessful)
                {
                    FinishGetImage();
                }
                Logger.DebugFormat("Cancel(3) getting image for {0} {1}", ipAddress, inputNumber);
                return;
            }

            Image image = null;
            GetImage(out image);
            // Polls with a pause of 20; on timeout the request is finished before giving up.
            while (image == null)
            {
                if (IsSnapshotGettingTimedOutOrShutdown(startTime, hashKey, 20))
                {
                    FinishGetImage();
                    Logger.DebugFormat("Cancel(4) getting image for {0} {1}", ipAddress, inputNumber);
                    return;
                }

                GetImage(out image);
            }

            // FinishGetImage runs on this path and on each cancel after a started request.
            SetSnapshot(hashKey, image);

            FinishGetImage();

            imageGetCounter++;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("Finish getting image for {0} {1} - counter:{2}",
                    ipAddress, inputNumber, imageGetCounter);
            }
        }

        /// <summary>
        /// The timeout is measured from the job's start, so it bounds all steps together; once it
        /// has passed, the entry is disabled and true is returned without waiting. Otherwise the
        /// result of WaitForShutdown with the given pause decides.
        /// </summary>
        private bool IsSnapshotGettingTimedOutOrShutdown(DateTime startTime, string hashKey, int timeoutTime)
        {
            if (Helper.IsTimedOut(startTime, Application.MonitorWallConstants.SnapshotGettingTimeout))
            {
                if (!string.IsNullOrEmpty(hashKey))
                {
                    lock (cameraImagesLockObject)
                    {
                        CameraImage cameraImage = null;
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
    }
}
