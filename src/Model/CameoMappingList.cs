/*
 * Keeps the per-channel camera assignments of a monitor wall and the persistent list of known
 * cameras, and guards both with one lock. Callers address a channel by its index; every
 * per-channel method checks the index against the list and logs any exception instead of throwing,
 * so a bad index or a failure gives a neutral fallback value. UpdateChannel looks up or registers
 * the camera in the configured-camera store before copying it into the channel slot. The state
 * methods move a slot through Connecting, Connected, Disconnecting and DisconnectedOnFailure and
 * report whether the caller must send a connect or disconnect command. WriteConfigToFile and
 * Dispose take the same lock, so a write never runs on a disposed store.
 */
namespace Ixdalin.Vms.Client.MonitorWallControl.Model
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using Ixdalin.Vms.Client.MonitorWallControl.Data;
    using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
    using log4net;

    internal sealed partial class CameoMappingList : IDisposable
    {
        /// <summary>
        /// One logger for the class; all caught exceptions end up here as errors rather than
        /// reaching the caller.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CameoMappingList));
        /// <summary>
        /// Guards cameoMappingList, the Disposed flag and the configured-camera calls made inside
        /// locked methods. Monitor locks are reentrant, so methods that call ClearChannel while
        /// holding it do not deadlock.
        /// </summary>
        private readonly object cameoMappingListLockObject = new object();
        /// <summary>
        /// Slots are addressed by position; each per-channel method accepts only indices from 0 to
        /// Count - 1 and treats anything else as "no such channel".
        /// </summary>
        private readonly List<CameoMapping> cameoMappingList = new List<CameoMapping>();

        /// <summary>
        /// The camera configuration lives in the machine-wide common application data folder, under
        /// a fixed subfolder, in the file MonitorWallControl.cfg.
        /// </summary>
        private readonly ConfiguredCameras configuredCameras =
            new ConfiguredCameras(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Northwind\VMS"), "MonitorWallControl.cfg");

        /// <summary>
        /// Set by Dispose; WriteConfigToFile checks it so nothing is written after disposal.
        /// </summary>
        private bool Disposed { get; set; }

        /// <summary>
        /// Disposes the store and runs Cleanup only on the first call; later calls do nothing.
        /// </summary>
        public void Dispose()
        {
            // Under the lock WriteConfigToFile takes, so no write runs on a store being disposed.
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (!this.Disposed)
                    {
                        this.configuredCameras.Dispose();
                        this.Cleanup(null);
                    }
                }
                finally
                {
                    // Set in finally, so even if disposing the store or Cleanup throws, the object
                    // counts as disposed and a second Dispose will not try again.
                    this.Disposed = true;
                }
            }
        }

        /// <summary>
        ///   write a list of discovered cameras to configuration file
        /// </summary>
        /// <param name="fileNameAttachment">
        ///   application identifier
        /// </param>
        internal void WriteConfigToFile(string fileNameAttachment)
        {
            // Holding the lock keeps the write from overlapping Dispose and channel updates that
            // may add cameras to the store.
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    // After disposal the request is silently dropped, without an error log.
                    if (this.Disposed)
                    {
                        return;
                    }

                    this.configuredCameras.WriteToFile(fileNameAttachment);
                }
                catch (Exception e)
                {
                    // Write failures are only logged; the caller gets no signal that the file was
                    // not written.
                    Logger.ErrorFormat("Failed to WriteConfigToFile; {0}", e);
                }
            }
        }

        internal void AddCameraConfigurationIfNew(CameoInfo camera)
        {
            // Delegates straight to the store; duplicates are filtered there by AddIfNew.
            this.configuredCameras.AddIfNew(camera);
        }

        internal int NumberOfChannels
        {
            // Reads Count without taking the lock.
            get { return this.cameoMappingList.Count; }
        }

        /// <returns>
        ///   true if cleared
        /// </returns>
        internal bool ClearChannelDependingOnState(string cameoHashKey, int channelIndex)
        {
            // Clears a channel only when it still shows the expected camera. Example: channel 2
            // holds key "A" and the call passes "B": nothing is cleared and false is returned. An
            // empty or null key skips the comparison and clears unconditionally.
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    // Index checked first so the list lookup in the next condition cannot go out
                    // of range.
                    if (channelIndex >= 0 && channelIndex < this.cameoMappingList.Count)
                    {
                        if (string.IsNullOrEmpty(cameoHashKey) || this.cameoMappingList[channelIndex].Cameo.HashKey == cameoHashKey)
                        {
                            // Returns true only if the slot was not already clear (see
                            // ClearChannel).
                            return this.ClearChannel(channelIndex);
                        }
                    }
                    else
                    {
                        // this can legally happen if the layout is changed and we receive a
                        // video stream which was actually remove. Stupid view would crash here.
                        return this.ClearChannel(channelIndex);
                    }
                }
                catch (Exception e)
                {
                    // Any exception yields false through the return after the lock.
                    Logger.ErrorFormat("Failed get IndexOf; {0}", e);
                }
            }

            return false;
        }

        /// <returns>
        ///   true if cleared
        /// </returns>
        internal bool ClearChannel(int channelIndex)
        {
            // Returns true only when a change actually happened, so callers can tell a real clear
            // from a no-op.
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (channelIndex >= 0 && channelIndex < this.cameoMappingList.Count)
                    {
                        // An already clear slot returns false without clearing again.
                        if (!this.cameoMappingList[channelIndex].Cameo.IsClear()) // prevent endless loop with flicker synchronization 
                        {
                            // The log reads the camera details before Clear resets them.
                            Logger.InfoFormat("Clear channelIndex:{0}# from camera {1} / {2}", channelIndex, this.cameoMappingList[channelIndex].Cameo.EncoderNameOrIpAddressAndPortNo, this.cameoMappingList[channelIndex].Cameo.InputNumber);

                            this.cameoMappingList[channelIndex].Cameo.Clear();
                            return true;
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception is logged and reported to the caller as "not cleared".
                    Logger.ErrorFormat("Failed get IndexOf; {0}", e);
                }
            }

            return false;
        }

        /// <summary>
        /// Switches a channel to the camera given by encoder address and input number, and returns
        /// true if the slot changed. Invalid arguments turn the call into ClearChannel.
        /// </summary>
        internal bool UpdateChannel(int channelIndex, string ipAddressAndPortNo, uint cameraNo /* input no/camera no */)
        {
            // Stays false if an exception is thrown before the switch completes, so the caller
            // sees "not switched".
            bool switchChannel = false;
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    // All of these must hold: index in range, non-empty address, and a camera
                    // number of at least 1. Example: cameraNo 0 falls to the else branch and
                    // clears the channel.
                    if (channelIndex >= 0 && channelIndex < this.cameoMappingList.Count && !string.IsNullOrEmpty(ipAddressAndPortNo) && cameraNo > 0)
                    {
                        // Built from the store's connection string for this address, so the new
                        // camera carries the configured connection data.
                        var switchCameo = new CameraToConnect();
                        switchCameo.SetConnectionString(this.configuredCameras.GetConnectionString(ipAddressAndPortNo));
                        switchCameo.InputNumber = cameraNo;

                        if (Logger.IsDebugEnabled)
                        {
                            // Old values are read before CopyFrom overwrites the slot; the log
                            // shows the switch from old to new.
                            string oldEncoderIpAddressAndPortNo = this.cameoMappingList[channelIndex].Cameo.EncoderNameOrIpAddressAndPortNo;
                            uint oldCameraNumber = this.cameoMappingList[channelIndex].Cameo.InputNumber;
                            Logger.DebugFormat("Switch channelIndex:{0}# from camera {1}/{2} to {3}/{4} ({5})", channelIndex, oldEncoderIpAddressAndPortNo, oldCameraNumber, switchCameo.EncoderNameOrIpAddressAndPortNo, switchCameo.InputNumber, switchCameo.GetInfoString());
                        }

                        if (switchCameo.EncoderNameOrIpAddressAndPortNo.StartsWith("0.0.0.0", StringComparison.OrdinalIgnoreCase))
                        {
                            this.cameoMappingList[channelIndex].Cameo.Clear();
                            return true;
                        }

                        // Looked up by the new camera's hash key; a known camera keeps its stored
                        // name, id and logical number.
                        CameoInfo configured = this.configuredCameras.Get(switchCameo.HashKey);
                        if (configured != null)
                        {
                            switchCameo.CameraName = configured.CameraName;
                            switchCameo.Id = configured.Id;
                            switchCameo.LogicalNumber = configured.LogicalNumber;
                        }
                        else
                        {
                            // An unknown camera is added to the store here, so a later
                            // WriteConfigToFile saves it.
                            this.configuredCameras.AddIfNew(switchCameo);
                        }

                        this.cameoMappingList[channelIndex].Cameo.CopyFrom(switchCameo);
                        // The slot is marked Connected straight away; the connect handshake
                        // methods below are not involved in this path.
                        this.cameoMappingList[channelIndex].Cameo.SetConnectionState(CameoConnection.ConnectionState.Connected);
                        switchChannel = true;
                    }
                    else
                    {
                        // Out-of-range index, empty address or zero camera number: the result is
                        // whatever ClearChannel returns.
                        switchChannel = this.ClearChannel(channelIndex);
                    }
                }
                catch (Exception e)
                {
                    // switchChannel keeps its value at the time of the exception.
                    Logger.ErrorFormat("Failed UpdateChannel; {0}", e);
                }
            }

            return switchChannel;
        }

        internal string GetTooltipString(int channelIndex)
        {
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (channelIndex > -1 && channelIndex < this.cameoMappingList.Count)
                    {
                        // Out-of-range index or an exception returns an empty string, so a caller
                        // cannot tell "no channel" from "empty tooltip".
                        return this.cameoMappingList[channelIndex].Cameo.GetTooltipString();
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
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (channelIndex > -1 && channelIndex < this.cameoMappingList.Count)
                    {
                        // Same fallback as GetTooltipString: an empty string when the index is out
                        // of range or a call fails.
                        return this.cameoMappingList[channelIndex].Cameo.GetDisplayString();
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
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (channelIndex > -1 && channelIndex < this.cameoMappingList.Count)
                    {
                        // Logical number as stored on the cameo, copied from the store by
                        // UpdateChannel when the camera was known.
                        return this.cameoMappingList[channelIndex].Cameo.LogicalNumber;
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
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (channelIndex > -1 && channelIndex < this.cameoMappingList.Count)
                    {
                        // Asks the mapping, not its cameo, unlike the other string getters.
                        return this.cameoMappingList[channelIndex].GetInfoString();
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
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (channelIndex > -1 && channelIndex < this.cameoMappingList.Count)
                    {
                        // Returns the slot's current connection state.
                        return this.cameoMappingList[channelIndex].Cameo.State;
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed GetState; {0}", e);
                }
            }

            // Out of range or on failure, DisconnectedOnFailure is reported, so a missing channel
            // looks like a failed connection.
            return CameoConnection.ConnectionState.DisconnectedOnFailure;
        }

        internal void CopyCameo(int channelIndex, CameraToConnect cameo)
        {
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (channelIndex > -1 && channelIndex < this.cameoMappingList.Count)
                    {
                        // Copies camera data into the slot without touching its connection state,
                        // unlike SetStateConnecting.
                        this.cameoMappingList[channelIndex].Cameo.CopyFrom(cameo);
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed CopyCameo; {0}", e);
                }
            }
        }

        /// <summary>
        ///   Update the 1st figure actually shown on the client regarding
        ///     CameoConnection.ConnectionState.Connecting,
        ///     CameoConnection.ConnectionState.Connected,
        ///     CameoConnection.ConnectionState.Disconnecting,
        ///     CameoConnection.ConnectionState.Reconnecting,
        ///     CameoConnection.ConnectionState.DisconnectedOnFailure
        ///   because in this case it means the connection was NOT established yet thus also not be disconnected
        /// </summary>
        internal void SetStateDisconnectingOrDisconnectDependingOnState(int channelIndex)
        {
            // Connections that never got established are cleared; live or pending ones are marked
            // Disconnecting; any other state is left as it is.
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (channelIndex > -1 && channelIndex < this.cameoMappingList.Count)
                    {
                        // The state is captured once, so the two checks below are exclusive: a
                        // slot cleared by the first check is not then marked Disconnecting by the
                        // second.
                        var actualConState = this.cameoMappingList[channelIndex].Cameo.State;
                        if (actualConState == CameoConnection.ConnectionState.DisconnectedOnFailure || actualConState == CameoConnection.ConnectionState.Reconnecting)
                        {
                            this.cameoMappingList[channelIndex].Cameo.Clear();
                        }

                        if (actualConState == CameoConnection.ConnectionState.Connecting || actualConState == CameoConnection.ConnectionState.Connected)

                        {
                            this.cameoMappingList[channelIndex].Cameo.SetConnectionState(CameoConnection.ConnectionState.Disconnecting);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed SetStateDisconnectingOrDisconnectDependingOnState; {0}", e);
                }
            }
        }

        /// <summary>
        ///   that the VSDK had already given a "dis-connection instruction"
        /// </summary>
        /// <returns>
        ///   true if connected                                  =>   send disconnect command
        /// </returns>
        internal bool ShallSendDisconnectDependingOnState(int channelIndex)
        {
            // Reconnecting, and DisconnectedOnFailure on a slot that never connected, return
            // false, so no disconnect is sent for a connection that was never made.
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (channelIndex > -1 && channelIndex < this.cameoMappingList.Count)
                    {
                        // Example: DisconnectedOnFailure with EverConnected true returns true; the
                        // same state with EverConnected false returns false.
                        return this.cameoMappingList[channelIndex].Cameo.State == CameoConnection.ConnectionState.Connecting
                               || this.cameoMappingList[channelIndex].Cameo.State == CameoConnection.ConnectionState.Connected
                               || this.cameoMappingList[channelIndex].Cameo.State == CameoConnection.ConnectionState.Disconnecting
                               || (this.cameoMappingList[channelIndex].Cameo.State == CameoConnection.ConnectionState.DisconnectedOnFailure && this.cameoMappingList[channelIndex].Cameo.EverConnected);
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed ShallSendDisconnectDependingOnState; {0}", e);
                }
            }

            // An out-of-range index or an exception means "do not send".
            return false;
        }

        /// <summary>
        ///   update the camera to connect, and set its state, as long we do not send the connect to VSDKs
        /// </summary>
        /// <returns>
        ///   true if state was changed                                                    =>   send connect command
        /// </returns>
        internal bool SetStateConnecting(int channelIndex, CameraToConnect cameo)
        {
            // Becomes true only when the slot is updated, which tells the caller to send a connect
            // command.
            bool write = false;
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    // An out-of-range index returns false, so no connect is sent.
                    if (channelIndex > -1 && channelIndex < this.cameoMappingList.Count)
                    {
                        // don't set it new, if it is the same, force a connection retry otherwise
                        if (this.cameoMappingList[channelIndex].Cameo.EncoderNameOrIpAddressAndPortNo != cameo.EncoderNameOrIpAddressAndPortNo
                            || this.cameoMappingList[channelIndex].Cameo.InputNumber != cameo.InputNumber
                            || this.cameoMappingList[channelIndex].Cameo.State != CameoConnection.ConnectionState.Connected)
                        {
                            this.cameoMappingList[channelIndex].Cameo.CopyFrom(cameo);
                            this.cameoMappingList[channelIndex].Cameo.SetConnectionState(CameoConnection.ConnectionState.Connecting);
                            write = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed SetStateConnecting; {0}", e);
                }
            }

            return write;
        }

        internal void SetStateDisconnectedOnFailure(int channelIndex)
        {
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (channelIndex > -1 && channelIndex < this.cameoMappingList.Count)
                    {
                        // Overwrites any current state, with no check on what it was before.
                        this.cameoMappingList[channelIndex].Cameo.SetConnectionState(CameoConnection.ConnectionState.DisconnectedOnFailure);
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
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (channelIndex > -1 && channelIndex < this.cameoMappingList.Count)
                    {
                        // Flag stored on the mapping rather than the cameo, so CopyFrom and Clear
                        // on the cameo do not change it.
                        this.cameoMappingList[channelIndex].IsPartOfSequence = isSequence;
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
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (channelIndex > -1 && channelIndex < this.cameoMappingList.Count)
                    {
                        // An out-of-range index or an exception reads as "not part of a sequence".
                        return this.cameoMappingList[channelIndex].IsPartOfSequence;
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed IsSequence; {0}", e);
                }
            }

            return false;
        }

        internal void GetCameoHashKeyAndConnectionInfo(int channelIndex, out string connectionString, out string hashKey, out string ipAddressAndPortNo, out uint inputNumber)
        {
            // Outputs are preset so the caller gets empty strings and 0 when the index is out of
            // range or reading fails; an exception part-way can leave the earlier outputs filled
            // in.
            connectionString = string.Empty;
            hashKey = string.Empty;
            ipAddressAndPortNo = string.Empty;
            inputNumber = 0;
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    if (channelIndex > -1 && channelIndex < this.cameoMappingList.Count)
                    {
                        connectionString = this.cameoMappingList[channelIndex].Cameo.EncoderConnectionString;
                        hashKey = this.cameoMappingList[channelIndex].Cameo.HashKey;
                        ipAddressAndPortNo = this.cameoMappingList[channelIndex].Cameo.EncoderNameOrIpAddressAndPortNo;
                        inputNumber = this.cameoMappingList[channelIndex].Cameo.InputNumber;
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed GetCameoHashKeyAndConnectionInfo; {0}", e);
                }
            }
        }

        internal List<string> GetConnectedEncodersIpAddressesAndPortNo()
        {
            // Distinct, non-empty encoder addresses in channel order, collected from every slot
            // whatever its connection state. Example: three slots on the same encoder give one
            // entry.
            var result = new List<string>();
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    foreach (CameoMapping mapping in this.cameoMappingList)
                    {
                        string encoderIpAddressAndPortNo = mapping.Cameo.EncoderNameOrIpAddressAndPortNo;
                        // Contains does a case-sensitive, linear scan of the list.
                        if (!string.IsNullOrEmpty(encoderIpAddressAndPortNo) && !result.Contains(encoderIpAddressAndPortNo))
                        {
                            result.Add(encoderIpAddressAndPortNo);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed GetConnectedEncodersIpAddressesAndPortNo; {0}", e);
                }
            }

            return result;
        }

        internal List<string> GetConnectedCameraHashKeys()
        {
            // Only slots in state Connected count; two channels showing the same camera add its
            // key twice.
            var result = new List<string>();
            lock (this.cameoMappingListLockObject)
            {
                try
                {
                    foreach (CameoMapping mapping in this.cameoMappingList)
                    {
                        string hashKey = mapping.Cameo.HashKey;
                        if (!string.IsNullOrEmpty(hashKey) && mapping.Cameo.State == CameoConnection.ConnectionState.Connected)
                        {
                            result.Add(hashKey);
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.ErrorFormat("Failed GetConnectedCameraHashKeys; {0}", e);
                }
            }

            return result;
        }

        /// <summary>
        /// Appends the channel index of every slot whose hash key matches one of the given keys;
        /// the list passed in is not cleared first.
        /// </summary>
        internal void FindConnectedCamerasByHashKey(List<string> hashKeyListNewImages, ref List<int> channelIds)
        {
            // A null argument returns at once, without logging.
            if (hashKeyListNewImages == null || channelIds == null)
            {
                return;
            }

            try
            {
                lock (this.cameoMappingListLockObject)
                {
                    // Outer loop over the keys: a key listed twice adds its matching channels
                    // twice, and empty keys are skipped so they never match cleared slots.
                    foreach (string hashKey in hashKeyListNewImages)
                    {
                        if (!string.IsNullOrEmpty(hashKey))
                        {
                            foreach (CameoMapping mapping in this.cameoMappingList)
                            {
                                if (hashKey == mapping.Cameo.HashKey)
                                {
                                    // Adds the mapping's own ChannelIndex, not the position in the
                                    // list, and the slot's connection state is not checked.
                                    channelIds.Add(mapping.ChannelIndex);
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

        /// <summary>
        /// Appends to the caller's list, without clearing it first, every cameo whose encoder
        /// address equals the argument exactly, as a case-sensitive string comparison.
        /// </summary>
        internal void FindAllCameosByIpAddressAndPortNo(string ipAddressAndPortNo, ref List<CameoConnection> cameos)
        {
            // An empty address returns before the loop, so it never matches slots whose address is
            // empty.
            if (string.IsNullOrEmpty(ipAddressAndPortNo) || cameos == null)
            {
                return;
            }

            try
            {
                lock (this.cameoMappingListLockObject)
                {
                    foreach (CameoMapping mapping in this.cameoMappingList)
                    {
                        if (ipAddressAndPortNo == mapping.Cameo.EncoderNameOrIpAddressAndPortNo)
                        {
                            cameos.Add(mapping.Cameo);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.ErrorFormat("Failed FindAllCameosByIpAddressAndPortNo; {0}", e);
            }
        }
    }
}
