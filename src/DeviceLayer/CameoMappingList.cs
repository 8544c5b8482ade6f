/*
 * Keeps the per-channel list of camera mappings for the monitor wall, together with a store of
 * configured cameras that is written to a file. Every channel operation takes the same lock,
 * checks the index against the list, and catches and logs any exception; after a failure it
 * returns a neutral result such as false, an empty string or DisconnectedOnFailure. A channel
 * reaches Connecting through SetStateConnecting or Connected through UpdateChannel, and
 * SetStateDisconnectingOrDisconnectDependingOnState moves it to Disconnecting on one call and
 * clears it on the next. Dispose and WriteConfigToFile share the lock, so the store is not written
 * once it is disposed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
using log4net;

namespace Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer
{
    /// <summary>
    /// liste für Channel -> Monitor-Eintrag 
    /// </summary>
    internal sealed partial class CameoMappingList : IDisposable
    {
        #region Private Members

        private static readonly ILog Logger = LogManager.GetLogger(typeof(CameoMappingList));

        /// <summary>
        /// Guards the channel list and the Disposed flag. The per-channel methods, Dispose and
        /// WriteConfigToFile all take it, so a caller sees each channel change as a whole.
        /// </summary>
        private readonly object cameoMappingListLockObject = new object();

        /// <summary>
        /// Indexed by channel; the channelIndex passed to the methods below is a position in this
        /// list.
        /// </summary>
        private readonly List<CameoMapping> cameoMappingList = new List<CameoMapping>();

        /// <summary>
        /// Configured cameras kept in a config file under the common application data folder.
        /// UpdateChannel takes connection strings, names, ids and logical numbers from it.
        /// </summary>
        private readonly ConfiguredCameras configuredCameras = new ConfiguredCameras(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Vendor\VMS"), "MonitorWallControl.cfg");

        private bool Disposed { get; set; }
        #endregion Private Members

        #region Public Methods
        public void Dispose()
        {
            // Under the lock WriteConfigToFile takes, so no write runs on a store being disposed.
            lock (cameoMappingListLockObject)
            {
                try
                {
                    // Disposed is set in the finally block even if disposing the store throws, so
                    // a later call does not try again; the exception still reaches the caller,
                    // since nothing here catches it.
                    if (!Disposed)
                    {
                        configuredCameras.Dispose();
                        Cleanup(null);
                    }
                }
                finally
                {
                    Disposed = true;
                }
            }
        }

        internal void WriteConfigToFile(string fileNameAttachment)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    // Does nothing after Dispose; write failures are logged and not thrown.
                    if (!Disposed)
                    {
                        // update file
                        configuredCameras.WriteToFile(fileNameAttachment);
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed to WriteConfigToFile; {0}", e);
                }
            }
        }

        // falls eine verbundene kamera noch nicht in der liste ist, hinzufügen
        internal void AddCameraConfigurationIfNew(CameoInfo camera)
        {
            configuredCameras.AddIfNew(camera);
        }

        internal int NumberOfChannels
        {
            get
            {
                return cameoMappingList.Count;
            }
        }

        internal bool ClearChannelDependingOnState(string cameoHashKey, int channelIndex)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    // With a valid index and a key, the channel is cleared only if it still shows
                    // that camera, so a channel already switched to another camera keeps it.
                    // Without a key, a valid channel is cleared unconditionally. An invalid index
                    // falls through to ClearChannel, which returns false.
                    if ((channelIndex >= 0) && (channelIndex < cameoMappingList.Count) && (!string.IsNullOrEmpty(cameoHashKey)))
                    {
                        if (cameoMappingList[channelIndex].Cameo.HashKey == cameoHashKey)
                        {
                            return ClearChannel(channelIndex);
                        }
                    }
                    else
                    {
                        return ClearChannel(channelIndex);
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed get IndexOf; {0}", e);
                }
            }

            return false;
        }

        internal bool ClearChannel(int channelIndex)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    // Returns true only when the channel held data, so clearing an already clear
                    // channel reports no change. The C# lock is re-entrant, so calls from the
                    // other locked methods here do not block.
                    if ((channelIndex >= 0) && (channelIndex < cameoMappingList.Count) && !cameoMappingList[channelIndex].Cameo.IsClear())
                    {
                        Logger.InfoFormat("Clear channelIndex:{0}# from camera {1} / {2}", channelIndex, cameoMappingList[channelIndex].Cameo.EncoderNameOrIpAddress, cameoMappingList[channelIndex].Cameo.InputNumber);
                        cameoMappingList[channelIndex].Cameo.Clear();
                        return true;
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed get IndexOf; {0}", e);
                }
            }

            return false;
        }

        internal bool UpdateChannel(int channelIndex, string ipAddress, uint cameraNo)
        {
            bool cameoHasChanged = false;

            lock (cameoMappingListLockObject)
            {
                try
                {
                    // Needs a valid index, a non-empty address and an input number of at least 1.
                    // Otherwise the channel is cleared, and the result says whether it held data.
                    if ((channelIndex >= 0) && (channelIndex < cameoMappingList.Count) && (!string.IsNullOrEmpty(ipAddress)) && (cameraNo > 0))
                    {
                        var cameoNew = new CameraToConnect();
                        // The connection string comes from the configured store for this address,
                        // so host and credentials are parsed from that string rather than taken
                        // from ipAddress directly.
                        cameoNew.SetConnectionString(configuredCameras.GetConnectionString(ipAddress));
                        cameoNew.InputNumber = cameraNo;
                        // The check keeps the extra reads and the GetInfoString call off the path
                        // when debug logging is off.
                        if (Logger.IsDebugEnabled)
                        {
                            var oldIpAddress = cameoMappingList[channelIndex].Cameo.EncoderNameOrIpAddress;
                            var oldInputNumber = cameoMappingList[channelIndex].Cameo.InputNumber;
                            Logger.DebugFormat("Switch channelIndex:{0}# from camera {1}/{2} to {3}/{4} ({5})", channelIndex, oldIpAddress, oldInputNumber, cameoNew.EncoderNameOrIpAddress, cameoNew.InputNumber, cameoNew.GetInfoString());
                        }

                        // An all-zero host clears the channel and reports a change, even if the
                        // channel was already clear.
                        if (cameoNew.EncoderNameOrIpAddress == @"0.0.0.0")
                        {
                            cameoMappingList[channelIndex].Cameo.Clear();
                            return true;
                        }

                        // A known camera supplies its name, id and logical number; an unknown one
                        // is added to the store, so later lookups by the same hash key find it.
                        var existingCamera = configuredCameras.Get(cameoNew.HashKey);
                        if (existingCamera != null)
                        {
                            cameoNew.CameraName = existingCamera.CameraName;
                            cameoNew.Id = existingCamera.Id;
                            cameoNew.LogicalNumber = existingCamera.LogicalNumber;
                        }
                        else
                        {
                            configuredCameras.AddIfNew(cameoNew);
                        }

                        // The channel is marked Connected directly, without passing through
                        // Connecting as SetStateConnecting does.
                        cameoMappingList[channelIndex].Cameo.CopyFrom(cameoNew);
                        cameoMappingList[channelIndex].Cameo.SetConnectionState(CameoConnection.ConnectionState.Connected);
                        cameoHasChanged = true;
                    }
                    else
                    {
                        cameoHasChanged = ClearChannel(channelIndex);
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed UpdateChannel; {0}", e);
                }
            }

            return cameoHasChanged;
        }

        internal string GetTooltipString(int channelIndex)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    // An out-of-range index returns an empty string, the same result as a failure.
                    if ((channelIndex > -1) && (channelIndex < cameoMappingList.Count))
                    {
                        return cameoMappingList[channelIndex].Cameo.GetTooltipString();
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed GetTooltipString; {0}", e);
                }
            }

            return string.Empty;
        }

        internal string GetDisplayString(int channelIndex)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    if ((channelIndex > -1) && (channelIndex < cameoMappingList.Count))
                    {
                        return cameoMappingList[channelIndex].Cameo.GetDisplayString();
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed GetDisplayString; {0}", e);
                }
            }

            return string.Empty;
        }

        internal string GetLogicalNumber(int channelIndex)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    if ((channelIndex > -1) && (channelIndex < cameoMappingList.Count))
                    {
                        return cameoMappingList[channelIndex].Cameo.LogicalNumber;
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed GetLogicalNumber; {0}", e);
                }
            }

            return string.Empty;
        }

        internal string GetInfoString(int channelIndex)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    if ((channelIndex > -1) && (channelIndex < cameoMappingList.Count))
                    {
                        return cameoMappingList[channelIndex].GetInfoString();
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed GetInfoString; {0}", e);
                }
            }

            return string.Empty;
        }

        internal CameoConnection.ConnectionState GetState(int channelIndex)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    if ((channelIndex > -1) && (channelIndex < cameoMappingList.Count))
                    {
                        return cameoMappingList[channelIndex].Cameo.State;
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed GetState; {0}", e);
                }
            }

            // An out-of-range index or a failure reports DisconnectedOnFailure, so callers treat
            // an unknown channel like a failed one.
            return CameoConnection.ConnectionState.DisconnectedOnFailure;
        }

        internal void CopyCameo(int channelIndex, CameraToConnect cameo)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    // An invalid index is ignored without logging.
                    if ((channelIndex > -1) && (channelIndex < cameoMappingList.Count))
                    {
                        cameoMappingList[channelIndex].Cameo.CopyFrom(cameo);
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed CopyCameo; {0}", e);
                }
            }
        }

        internal void SetStateDisconnectingOrDisconnectDependingOnState(int channelIndex)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    if ((channelIndex > -1) && (channelIndex < cameoMappingList.Count))
                    {
                        // The state is read once, so a single call makes at most one step.
                        // Connecting or Connected becomes Disconnecting, and Disconnecting or
                        // DisconnectedOnFailure is cleared; any other state is left alone.
                        var cameoState = cameoMappingList[channelIndex].Cameo.State;

                        if (cameoState == CameoConnection.ConnectionState.DisconnectedOnFailure || cameoState == CameoConnection.ConnectionState.Disconnecting)
                        {
                            cameoMappingList[channelIndex].Cameo.Clear();
                        }

                        if (cameoState == CameoConnection.ConnectionState.Connecting || cameoState == CameoConnection.ConnectionState.Connected)
                        {
                            cameoMappingList[channelIndex].Cameo.SetConnectionState(CameoConnection.ConnectionState.Disconnecting);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed SetStateDisconnectingOrDisconnectDependingOnState; {0}", e);
                }
            }
        }

        internal bool ShallSendDisconnectDependingOnState(int channelIndex)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    if ((channelIndex > -1) && (channelIndex < cameoMappingList.Count))
                    {
                        // A failed channel is told to disconnect only if it was connected at some
                        // point.
                        return cameoMappingList[channelIndex].Cameo.State == CameoConnection.ConnectionState.Connecting ||
                               cameoMappingList[channelIndex].Cameo.State == CameoConnection.ConnectionState.Connected ||
                               cameoMappingList[channelIndex].Cameo.State == CameoConnection.ConnectionState.Disconnecting ||
                               (cameoMappingList[channelIndex].Cameo.State == CameoConnection.ConnectionState.DisconnectedOnFailure && cameoMappingList[channelIndex].Cameo.EverConnected);
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed ShallSendDisconnectDependingOnState; {0}", e);
                }
            }

            return false;
        }

        /// <summary>
        /// Set Connect state
        /// </summary>
        /// <param name="channelIndex">my index</param>
        /// <param name="cameo">hold information to connect the device in case a timer or reconnect event triggers a new connect</param>
        /// <returns>True if the state changed, false when there are no changes and the image can be left.</returns>
        internal bool SetStateConnecting(int channelIndex, CameraToConnect cameo)
        {
            bool cameoHasChanged = false;

            lock (cameoMappingListLockObject)
            {
                try
                {
                    if ((channelIndex > -1) && (channelIndex < cameoMappingList.Count))
                    {
                        // A channel already Connected to the same host and input is left alone and
                        // false is returned, so its image can stay. A different camera or any
                        // other state copies the camera in and sets Connecting.
                        if ((cameoMappingList[channelIndex].Cameo.EncoderNameOrIpAddress != cameo.EncoderNameOrIpAddress)
                            || (cameoMappingList[channelIndex].Cameo.InputNumber != cameo.InputNumber)
                            || (cameoMappingList[channelIndex].Cameo.State != CameoConnection.ConnectionState.Connected))
                        {
                            cameoMappingList[channelIndex].Cameo.CopyFrom(cameo);
                            cameoMappingList[channelIndex].Cameo.SetConnectionState(CameoConnection.ConnectionState.Connecting);
                            cameoHasChanged = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed SetStateConnecting; {0}", e);
                }
            }

            return cameoHasChanged;
        }

        internal void SetStateDisconnectedOnFailure(int channelIndex)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    if ((channelIndex > -1) && (channelIndex < cameoMappingList.Count))
                    {
                        cameoMappingList[channelIndex].Cameo.SetConnectionState(CameoConnection.ConnectionState.DisconnectedOnFailure);
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed SetStateDisconnectedOnFailure; {0}", e);
                }
            }
        }

        internal void SetSequence(int channelIndex, bool isSequence)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    if ((channelIndex > -1) && (channelIndex < cameoMappingList.Count))
                    {
                        // The flag is set on the mapping itself rather than on its camera.
                        cameoMappingList[channelIndex].IsPartOfSequence = isSequence;
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed SetSequence; {0}", e);
                }
            }
        }

        internal bool IsSequence(int channelIndex)
        {
            lock (cameoMappingListLockObject)
            {
                try
                {
                    if ((channelIndex > -1) && (channelIndex < cameoMappingList.Count))
                    {
                        return cameoMappingList[channelIndex].IsPartOfSequence;
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed IsSequence; {0}", e);
                }
            }

            return false;
        }

        internal void GetCameoHashKeyAndConnectionInfo(int channelIndex, out string connectionString, out string hashKey, out string ipAddress, out uint inputNumber)
        {
            // The outputs are set before the lock, so an invalid index or a failure still yields
            // empty strings and input 0. A valid index gives all four values read under one lock,
            // so they belong to the same camera.
            connectionString = string.Empty;
            hashKey = string.Empty;
            ipAddress = string.Empty;
            inputNumber = 0;

            lock (cameoMappingListLockObject)
            {
                try
                {
                    if ((channelIndex > -1) && (channelIndex < cameoMappingList.Count))
                    {
                        connectionString = cameoMappingList[channelIndex].Cameo.EncoderConnectionString;
                        hashKey = cameoMappingList[channelIndex].Cameo.HashKey;
                        ipAddress = cameoMappingList[channelIndex].Cameo.EncoderNameOrIpAddress;
                        inputNumber = cameoMappingList[channelIndex].Cameo.InputNumber;
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed GetCameoHashKeyAndConnectionInfo; {0}", e);
                }
            }
        }

        internal List<string> GetConnectedEncodersIpAddresses()
        {
            List<string> ipAddressesList = new List<string>();

            lock (cameoMappingListLockObject)
            {
                try
                {
                    // Takes every channel with a non-empty host, whatever its state, and lists
                    // each host once in the order first seen; two channels on inputs of one
                    // encoder give one entry.
                    foreach (CameoMapping cameoMapping in cameoMappingList)
                    {
                        string ipAddress = cameoMapping.Cameo.EncoderNameOrIpAddress;
                        if (!string.IsNullOrEmpty(ipAddress))
                        {
                            if (!ipAddressesList.Contains(ipAddress))
                            {
                                ipAddressesList.Add(ipAddress);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed GetConnectedEncodersIpAddresses; {0}", e);
                }
            }

            return ipAddressesList;
        }

        internal List<string> GetConnectedCameraHashKeys()
        {
            List<string> cameraHashKeyList = new List<string>();

            lock (cameoMappingListLockObject)
            {
                try
                {
                    foreach (CameoMapping cameoMapping in cameoMappingList)
                    {
                        string hashKey = cameoMapping.Cameo.HashKey;
                        if (!string.IsNullOrEmpty(hashKey))
                        {
                            // Unlike the address list, only Connected channels count and keys are
                            // not deduplicated, so a camera shown on two channels appears twice.
                            if (cameoMapping.Cameo.State == CameoConnection.ConnectionState.Connected)
                            {
                                cameraHashKeyList.Add(hashKey);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed GetConnectedCameraHashKeys; {0}", e);
                }
            }

            return cameraHashKeyList;
        }

        internal void FindConnectedCamerasByHashKey(List<string> hashKeyListNewImages, ref List<int> channelIds)
        {
            // Results are appended to the caller's list, which is not cleared first; a null key
            // list or result list returns at once.
            if (hashKeyListNewImages == null || channelIds == null)
            {
                return;
            }

            try
            {
                lock (cameoMappingListLockObject)
                {
                    foreach (string cameraHashKey in hashKeyListNewImages)
                    {
                        if (!string.IsNullOrEmpty(cameraHashKey))
                        {
                            foreach (CameoMapping cameoMapping in cameoMappingList)
                            {
                                // Matches channels in any state, and a key repeated in the input
                                // adds its channels again.
                                if (cameraHashKey == cameoMapping.Cameo.HashKey)
                                {
                                    channelIds.Add(cameoMapping.ChannelIndex);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ErrorFormat("Failed FindConnectedCamerasByHashKey; {0}", e);
            }
        }

        internal void FindAllCameosByIpAddress(string address, ref List<CameoConnection> cameos)
        {
            if (string.IsNullOrEmpty(address) || cameos == null)
            {
                return;
            }

            try
            {
                lock (cameoMappingListLockObject)
                {
                    foreach (CameoMapping cameoMapping in cameoMappingList)
                    {
                        // Adds the camera of every channel on that host to the caller's list, one
                        // entry per matching channel, without clearing the list first.
                        if (address == cameoMapping.Cameo.EncoderNameOrIpAddress)
                        {
                            cameos.Add(cameoMapping.Cameo);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ErrorFormat("Failed FindAllCameosByIpAddress; {0}", e);
            }
        }
        #endregion Public Methods
    }
}
