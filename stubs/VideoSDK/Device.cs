// Stand-in for the outside video SDK (Ixdalin.VideoSDK.Device), written for this project because
// the real SDK can't be had here. Devices are simulated in-process (see Simulator.cs); only an
// address on this machine connects, and no network traffic is made.

using System;
using System.Collections.Generic;
using Ixdalin.VideoSDK.GCALib;
using Ixdalin.VideoSDK.Live;

namespace Ixdalin.VideoSDK.Device
{
    public enum ConnectResultEnum
    {
        ConnectResult_NoError,
        ConnectResult_NoError_ProtocolFailure,
        ConnectResult_Server_Unreachable,
        ConnectResult_Server_Timeout
    }

    public delegate void _IDeviceConnectorEvents_ConnectResultEventHandler(ConnectResultEnum connectResult, string connectionString, DeviceProxy deviceProxy);

    public delegate void _IDeviceProxyEvents_ConnectionStateChangedEventHandler(object eventSource, ConnectResultEnum state);

    /// <summary>
    /// Connects to devices; each result comes later through ConnectResult, carrying the
    /// connection string exactly as it was given.
    /// </summary>
    public class DeviceConnector
    {
        public event _IDeviceConnectorEvents_ConnectResultEventHandler ConnectResult;

        /// <summary>
        /// A device whose reduced address is this machine (localhost, 127.x.x.x) and that has not
        /// been dropped connects; any other answers ConnectResult_Server_Unreachable with a proxy
        /// that is not connected. The progId is not used.
        /// </summary>
        public void ConnectAsync(string url, string progId)
        {
            if (url == null)
            {
                throw new ArgumentNullException("url");
            }

            string address = SimulatedDevice.ReduceConnectionString(url);
            DeviceProxy deviceProxy;
            lock (SimulatedDevice.Sync)
            {
                SimulatedDevice device = null;
                if (SimulatedDevice.IsThisMachine(address))
                {
                    device = SimulatedDevice.GetOrCreate(address);
                    if (!device.Reachable)
                    {
                        device = null;
                    }
                }

                deviceProxy = new DeviceProxy(url, address, device);
                if (device != null)
                {
                    device.Proxies.Add(deviceProxy);
                }
            }

            ConnectResultEnum result = deviceProxy.ConnectionState;
            EventDispatcher.Post(() =>
            {
                _IDeviceConnectorEvents_ConnectResultEventHandler handler = ConnectResult;
                if (handler != null)
                {
                    handler(result, url, deviceProxy);
                }
            });
        }
    }

    public class DeviceInfo
    {
        internal DeviceInfo(string ipAddress)
        {
            IPAddress = ipAddress;
        }

        /// <summary>
        /// The address as the program reduces the connection string.
        /// </summary>
        public string IPAddress { get; private set; }
    }

    /// <summary>
    /// One connection to a device. Its outputs and inputs read and change the state of the
    /// simulated device, so another proxy to the same address sees the same layouts and sessions.
    /// </summary>
    public class DeviceProxy
    {
        private readonly SimulatedDevice device;
        private ConnectResultEnum connectionState;
        private bool disconnected;

        internal DeviceProxy(string connectionString, string address, SimulatedDevice device)
        {
            this.device = device;
            ConnectionString = connectionString;
            Info = new DeviceInfo(address);
            connectionState = device != null
                ? ConnectResultEnum.ConnectResult_NoError
                : ConnectResultEnum.ConnectResult_Server_Unreachable;

            var outputs = new List<VideoOutput>();
            var inputs = new List<VideoInput>();
            if (device != null)
            {
                for (int i = 0; i < SimulatedDevice.OutputCount; i++)
                {
                    outputs.Add(new VideoOutput(this, i));
                }

                for (uint i = 1; i <= SimulatedDevice.InputCount; i++)
                {
                    inputs.Add(new VideoInput(this, i));
                }
            }

            VideoOutputs = new VideoOutputs(outputs);
            VideoInputs = new VideoInputs(inputs);
        }

        public event _IDeviceProxyEvents_ConnectionStateChangedEventHandler ConnectionStateChanged;

        public ConnectResultEnum ConnectionState
        {
            get
            {
                lock (SimulatedDevice.Sync)
                {
                    return connectionState;
                }
            }
        }

        public DeviceInfo Info { get; private set; }

        public VideoOutputs VideoOutputs { get; private set; }

        public VideoInputs VideoInputs { get; private set; }

        internal string ConnectionString { get; private set; }

        internal SimulatedDevice Device
        {
            get
            {
                return device;
            }
        }

        /// <summary>
        /// Ends this connection: the proxy is no longer connected, it raises no more events and
        /// its outputs and inputs refuse calls. The device keeps its state.
        /// </summary>
        public void Disconnect()
        {
            lock (SimulatedDevice.Sync)
            {
                disconnected = true;
                connectionState = ConnectResultEnum.ConnectResult_Server_Unreachable;
                if (device != null)
                {
                    device.Proxies.Remove(this);
                }
            }
        }

        /// <summary>
        /// Throws unless the proxy is connected to a device that answers. Call under Sync.
        /// </summary>
        internal SimulatedDevice CheckUsable()
        {
            if (disconnected || device == null)
            {
                throw new InvalidOperationException("The device proxy is not connected.");
            }

            device.CheckReachable();
            return device;
        }

        /// <summary>
        /// Called under Sync when the device goes away or comes back.
        /// </summary>
        internal void ChangeState(ConnectResultEnum state)
        {
            if (disconnected || connectionState == state)
            {
                return;
            }

            connectionState = state;
            EventDispatcher.Post(() =>
            {
                _IDeviceProxyEvents_ConnectionStateChangedEventHandler handler = ConnectionStateChanged;
                if (handler != null)
                {
                    handler(this, state);
                }
            });
        }
    }

    /// <summary>
    /// The video outputs of a device, indexed from 1.
    /// </summary>
    public class VideoOutputs : NumberedItems<VideoOutput>
    {
        internal VideoOutputs(List<VideoOutput> items) : base(items)
        {
        }

        public VideoOutput this[int index]
        {
            get
            {
                return At(index);
            }
        }
    }

    /// <summary>
    /// The video inputs (cameras) of an encoder, indexed from 1; an index past Count is refused.
    /// </summary>
    public class VideoInputs : NumberedItems<VideoInput>
    {
        internal VideoInputs(List<VideoInput> items) : base(items)
        {
        }

        public VideoInput this[uint index]
        {
            get
            {
                return At(index);
            }
        }
    }

    public class VideoInput
    {
        private readonly DeviceProxy deviceProxy;
        private readonly uint inputNumber;

        internal VideoInput(DeviceProxy deviceProxy, uint inputNumber)
        {
            this.deviceProxy = deviceProxy;
            this.inputNumber = inputNumber;
        }

        /// <summary>
        /// A new stream of this input on each read, set to encoder stream 1.
        /// </summary>
        public DataStream Stream
        {
            get
            {
                lock (SimulatedDevice.Sync)
                {
                    SimulatedDevice device = deviceProxy.CheckUsable();
                    return new DataStream(device, deviceProxy.ConnectionString, inputNumber);
                }
            }
        }
    }
}
