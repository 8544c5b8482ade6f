// Stand-in for the outside video SDK (Ixdalin.VideoSDK), written for this project because the
// real SDK can't be had here. This file holds the simulated devices behind the stand-in: no
// network traffic is made, every answer is computed from the addresses and calls it is given.

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Ixdalin.VideoSDK.Device;

namespace Ixdalin.VideoSDK
{
    /// <summary>
    /// Items of a device numbered from 1 to Count, as the SDK's collections are.
    /// </summary>
    public abstract class NumberedItems<T> : IEnumerable<T>
    {
        private readonly List<T> items;

        internal NumberedItems(List<T> items)
        {
            this.items = items;
        }

        public int Count
        {
            get
            {
                return items.Count;
            }
        }

        protected T At(long number)
        {
            if (number < 1 || number > items.Count)
            {
                throw new ArgumentOutOfRangeException("index", number, "Items are numbered from 1 to Count.");
            }

            return items[(int)number - 1];
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Lets a test make a simulated device go away and come back. Addresses are given the way the
    /// program reduces a connection string (for example "127.0.0.1" or "localhost").
    /// </summary>
    public static class DeviceSimulator
    {
        /// <summary>
        /// The device stops answering: its connected proxies change to
        /// ConnectResult_Server_Unreachable and raise ConnectionStateChanged, new connects are
        /// refused, and calls that change its outputs throw. Its layouts and sessions are kept.
        /// </summary>
        public static void Drop(string address)
        {
            SimulatedDevice.SetReachable(address, false);
        }

        /// <summary>
        /// The device answers again: proxies that were not disconnected change back to
        /// ConnectResult_NoError and raise ConnectionStateChanged.
        /// </summary>
        public static void Restore(string address)
        {
            SimulatedDevice.SetReachable(address, true);
        }
    }

    /// <summary>
    /// The state of one simulated device, shared by every proxy connected to its address: the
    /// current layout of each output and the session of each channel.
    /// </summary>
    internal sealed class SimulatedDevice
    {
        internal const int OutputCount = 2;
        internal const int ChannelCount = 16;
        internal const int InputCount = 4;
        internal const int DefaultLayoutId = 0x0002;

        /// <summary>
        /// Guards every device and proxy; events are raised outside it, on the dispatcher.
        /// </summary>
        internal static readonly object Sync = new object();

        private static readonly Dictionary<string, SimulatedDevice> Devices =
            new Dictionary<string, SimulatedDevice>(StringComparer.OrdinalIgnoreCase);

        internal readonly string Address;
        internal bool Reachable;
        internal readonly List<DeviceProxy> Proxies = new List<DeviceProxy>();
        internal readonly int[] CurrentLayoutIds = new int[OutputCount];
        internal readonly MediaSession[,] Sessions = new MediaSession[OutputCount, ChannelCount];

        private SimulatedDevice(string address)
        {
            Address = address;
            Reachable = true;
            for (int i = 0; i < OutputCount; i++)
            {
                CurrentLayoutIds[i] = DefaultLayoutId;
            }
        }

        /// <summary>
        /// Returns the device for the address, created on first use. Call under Sync.
        /// </summary>
        internal static SimulatedDevice GetOrCreate(string address)
        {
            SimulatedDevice device;
            if (!Devices.TryGetValue(address, out device))
            {
                device = new SimulatedDevice(address);
                Devices.Add(address, device);
            }

            return device;
        }

        internal static void SetReachable(string address, bool reachable)
        {
            if (address == null)
            {
                throw new ArgumentNullException("address");
            }

            string reduced = ReduceConnectionString(address);
            lock (Sync)
            {
                SimulatedDevice device = GetOrCreate(reduced);
                if (device.Reachable == reachable)
                {
                    return;
                }

                device.Reachable = reachable;
                ConnectResultEnum state = reachable
                    ? ConnectResultEnum.ConnectResult_NoError
                    : ConnectResultEnum.ConnectResult_Server_Unreachable;
                foreach (DeviceProxy proxy in device.Proxies)
                {
                    proxy.ChangeState(state);
                }
            }
        }

        /// <summary>
        /// Throws when the device does not answer, the way a call over a lost connection fails.
        /// Call under Sync.
        /// </summary>
        internal void CheckReachable()
        {
            if (!Reachable)
            {
                throw new InvalidOperationException(string.Format("Device '{0}' does not answer.", Address));
            }
        }

        /// <summary>
        /// The live proxies of this device, copied so events can be queued for each.
        /// Call under Sync.
        /// </summary>
        internal List<DeviceProxy> GetProxies()
        {
            return new List<DeviceProxy>(Proxies);
        }

        /// <summary>
        /// The same reduction the program applies to a connection string: everything up to the
        /// last '@' goes, or else everything up to "://".
        /// </summary>
        internal static string ReduceConnectionString(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                return string.Empty;
            }

            int indexAt = connectionString.LastIndexOf("@", StringComparison.Ordinal);
            if (indexAt > -1)
            {
                return connectionString.Substring(indexAt + 1);
            }

            int indexScheme = connectionString.IndexOf("://", StringComparison.Ordinal);
            if (indexScheme > -1)
            {
                return connectionString.Substring(indexScheme + 3);
            }

            return connectionString;
        }

        /// <summary>
        /// True for localhost and 127.x.x.x, with or without a port or path after the host.
        /// </summary>
        internal static bool IsThisMachine(string address)
        {
            string host = address;
            int indexSlash = host.IndexOf('/');
            if (indexSlash > -1)
            {
                host = host.Substring(0, indexSlash);
            }

            int indexColon = host.IndexOf(':');
            if (indexColon > -1)
            {
                host = host.Substring(0, indexColon);
            }

            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            IPAddress ipAddress;
            return host.Split('.').Length == 4
                && IPAddress.TryParse(host, out ipAddress)
                && ipAddress.AddressFamily == AddressFamily.InterNetwork
                && ipAddress.GetAddressBytes()[0] == 127;
        }
    }

    /// <summary>
    /// Delivers the stand-in's events one after another on a single background thread, in the
    /// order they were queued, never on the caller's thread.
    /// </summary>
    internal static class EventDispatcher
    {
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        private static readonly object StartLock = new object();
        private static Thread thread;

        internal static void Post(Action action)
        {
            lock (StartLock)
            {
                if (thread == null)
                {
                    thread = new Thread(Run);
                    thread.IsBackground = true;
                    thread.Name = "VideoSDK stand-in events";
                    thread.Start();
                }
            }

            Queue.Add(action);
        }

        private static void Run()
        {
            foreach (Action action in Queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception)
                {
                    // A failing listener must not stop the delivery of later events.
                }
            }
        }
    }
}
