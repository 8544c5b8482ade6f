/*
 * Keeps one bit per cameo index under a lock. Set marks indices, repeats collapse into the same
 * bit, and GetCopyAndClear returns the marked indices in ascending order and resets them all in
 * one locked step. A mark made between the read and the clear therefore cannot be lost. Init
 * replaces the array and drops pending marks.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data
{
    /// <summary>
    /// stores and returns all changed channels (cameos) without duplications; thread safe
    /// </summary>
    internal sealed class ChannelsToUpdate
    {
        #region Data Members

        private BitArray channelsToUpdate;
        private readonly Object internalLockObject = new Object();
        #endregion

        #region Constructor

        internal ChannelsToUpdate(int numberOfCameos)
        {
            Init(numberOfCameos);
        }
        #endregion

        #region Methods

        internal void Init(int numberOfCameos)
        {
            lock (internalLockObject)
            {
                channelsToUpdate = new BitArray(numberOfCameos, false);
            }
        }

        internal void Set(int channelIdToUpdate)
        {
            lock (internalLockObject)
            {
                // Indices at or beyond the length are ignored; a negative index makes BitArray
                // throw.
                if (channelIdToUpdate < channelsToUpdate.Length)
                {
                    channelsToUpdate.Set(channelIdToUpdate, true);
                }
            }
        }

        internal void Set(List<int> channelIdsToUpdate)
        {
            // An empty list returns without taking the lock.
            if (channelIdsToUpdate.Count > 0)
            {
                int length;

                lock (internalLockObject)
                {
                    length = channelsToUpdate.Length;

                    foreach (int i in channelIdsToUpdate)
                    {
                        if (i < length)
                        {
                            channelsToUpdate.Set(i, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Example: with 5 cameos, Set(3), Set(1), Set(3) returns [1, 3], and an immediate second
        /// call returns an empty list.
        /// </summary>
        internal List<int> GetCopyAndClear()
        {
            var tempChannelsToUpdate = new List<int>();
            int length;

            lock (internalLockObject)
            {
                length = channelsToUpdate.Length;

                for (int i = 0; i < length; ++i)
                {
                    if (channelsToUpdate.Get(i))
                    {
                        tempChannelsToUpdate.Add(i);
                    }
                }

                channelsToUpdate.SetAll(false);
            }

            return tempChannelsToUpdate;
        }
        #endregion
    }
}
