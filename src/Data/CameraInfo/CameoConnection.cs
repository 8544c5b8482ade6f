/*
 * Tracks one output channel's connection state on top of the camera data held by CameoInfo, and
 * passes connect and disconnect notifications from a MediaSession on to subscribers. Every state
 * change goes through SetConnectionState, which logs the transition and maintains EverConnected,
 * so the constructor, CopyFrom and Clear all set state by calling it. Handlers attached to
 * OnConnected and OnDisconnected run inside try blocks, so an exception they throw is logged and
 * does not reach whoever reports the channel event.
 */
using Ixdalin.VideoSDK;
using System;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo
{
    using log4net;
    using Ixdalin.Vms.Client.MonitorWallControl.Application.UI.Resources;

    // This class wraps the data of an output channel (cameo) that can be used for connecting to the stream
    internal sealed class CameoConnection : CameoInfo
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CameoConnection));

        private uint SessionId { get; set; }
        /// <summary>
        /// Set only by the constructor; CopyFrom leaves it unchanged, so a copied cameo keeps its
        /// own channel.
        /// </summary>
        internal int ChannelIndex { get; private set; }
        internal ConnectionState State { get; private set; }
        
        // This is for knowing whether the connection is established before or not.
        internal bool EverConnected { get; private set; }

        internal enum ConnectionState
        {
            Disconnected,
            Connecting,
            Connected,
            Disconnecting,
            DisconnectedOnFailure
        }

        /// <summary>
        /// EverConnected becomes true on Connected and is reset only by Connecting, so any later
        /// state still reports true if Connected was reached since the last connect attempt began.
        /// Example: Connecting, Connected, DisconnectedOnFailure leaves it true; Connecting,
        /// DisconnectedOnFailure leaves it false.
        /// </summary>
        internal void SetConnectionState(ConnectionState state)
        {
            Logger.InfoFormat("channelIndex:{0}# SessionId:{1}: Set state from {2} to {3} for {4}", ChannelIndex, SessionId, State, state, base.GetInfoString());
            if (state == ConnectionState.Connected)
            {
                EverConnected = true;
            }
            else if (state == ConnectionState.Connecting)
            {
                // Reset the flag.
                EverConnected = false;
            }
            
            State = state;
        }

        internal CameoConnection(int channelIndex)
        {
            InitVariables();
            ChannelIndex = channelIndex;
        }

        /// <summary>
        /// EverConnected is not copied directly but follows from replaying the copied State:
        /// copying a Connected cameo sets it true, a Connecting one sets it false, and any other
        /// state keeps this object's own value. Event subscribers are not copied.
        /// </summary>
        internal void CopyFrom(CameoConnection cameo)
        {
            base.CopyFrom(cameo);
            SessionId = cameo.SessionId;
            SetConnectionState(cameo.State);
        }

        private void InitVariables()
        {
            SessionId = 0;
            EverConnected = false;
            SetConnectionState(ConnectionState.Disconnected);
        }

        internal override void Clear()
        {
            base.Clear();
            InitVariables();
        }

        internal override bool IsClear()
        {
            // DisconnectedOnFailure or a non-zero SessionId makes the cameo count as not clear
            // even when the base data is clear.
            return (base.IsClear() && SessionId == 0 && State == ConnectionState.Disconnected);
        }
        
        /// <summary>
        /// Takes the first non-empty of camera name, address text and the localized EmptyAddress
        /// resource.
        /// </summary>
        internal string GetDisplayString()
        {
            if (!string.IsNullOrEmpty(CameraName))
            {
                return CameraName;
            }

            string sAddr = GetIpAddressAndInputNumberAsString(false);
            if (!string.IsNullOrEmpty(sAddr))
            {
                return string.Format("{0}", sAddr);
            }

            return Resources.EmptyAddress;
        }

        /// <summary>
        /// Joins up to three non-empty parts (formatted camera name, address text, formatted
        /// logical number) with CRLF only between parts present; a name and logical number without
        /// address give two lines, and nothing present gives an empty string.
        /// </summary>
        internal string GetTooltipString()
        {
            string sTooltip = string.Empty;

            if (!string.IsNullOrEmpty(CameraName))
            {
                sTooltip = string.Format(Resources.TooltipCameraName, CameraName);
            }

            string sAddr = GetIpAddressAndInputNumberAsString(true);
            if (!string.IsNullOrEmpty(sAddr))
            {
                if(!string.IsNullOrEmpty(sTooltip))
                {
                    sTooltip += "\r\n";
                }
                sTooltip += sAddr;
            }

            if (!string.IsNullOrEmpty(LogicalNumber))
            {
                if (!string.IsNullOrEmpty(sTooltip))
                {
                    sTooltip += "\r\n";
                }
                sTooltip += string.Format(Resources.TooltipLogicalNumber, LogicalNumber);
            }

            return sTooltip;
        }

        internal override string GetInfoString()
        {
            return string.Format("channelIndex:{0}# {1}  SessionId:{2} State:{3}", ChannelIndex, base.GetInfoString(), SessionId, State);
        }
        internal delegate void DelegateOnConnected(CameoConnection cameo, Ixdalin.VideoSDK.MediaSession mediaSession);
        internal event DelegateOnConnected OnConnected;

        /// <summary>
        /// Any exception from an OnConnected handler is logged and swallowed here, so the caller
        /// never sees it.
        /// </summary>
        internal void VideoOutputChannelConnection(MediaSession mediaSession)
        {
            try
            {
                if (OnConnected != null)
                {
                    OnConnected(this, mediaSession);
                }
            }
            catch (Exception exception)
            {
                Logger.ErrorFormat("Failed to handle video channel CONNECT event; {0}", exception);
            }
        }
        internal delegate void DelegateOnDisconnected(CameoConnection cameo, Ixdalin.VideoSDK.MediaSession mediaSession);
        internal event DelegateOnDisconnected OnDisconnected;

        /// <summary>
        /// Same pattern for OnDisconnected; handlers receive the cameo and session but not status.
        /// </summary>
        internal void VideoOutputChannelDisconnection(MediaSession mediaSession, short status)
        {
            try
            {
                if (OnDisconnected != null)
                {
                    OnDisconnected(this, mediaSession);
                }
            }
            catch (Exception exception)
            {
                Logger.ErrorFormat("Failed to handle video channel DISCONNECT event; {0}", exception);
            }
        }
    }
    
    
 }
