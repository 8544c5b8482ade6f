/*
 * Runs a background scheduler that switches cameras on the tiles of a monitor wall, one queue of
 * timed steps per channel. Callers on other threads fill these queues from drag-and-drop data or
 * disconnect requests, and signal finished actions through OnActionDone, all under one lock. Each
 * worker cycle picks the channels whose head step has finished, and for linked sequences waits
 * until the linked channels have finished too. It then rotates or replaces steps and collects
 * connect, disconnect, state and refresh requests, which go to the controller only after the lock
 * is released. Init must size the channel list first, because every entry point ignores channel
 * indexes at or beyond its count.
 */
using System;
using System.Collections.Generic;
using Ixdalin.Vms.Client.MonitorWallControl.Application;
using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
using Ixdalin.Vms.Client.MonitorWallControl.Data.DragDropData;
using log4net;

namespace Ixdalin.Vms.Client.MonitorWallControl.AutomationLayer
{
    internal sealed class CameoActionManager : WorkerThreadBase
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(CameoActionManager));

        /// <summary>
        /// Receives every connect, disconnect, state and UI refresh request that a cycle produces,
        /// and also answers IsSequence and registers new camera configurations.
        /// </summary>
        private readonly IMonitorWallController controller;

        /// <summary>
        /// Guards CameoActions and channelIdListToRefreshUi; it is a Monitor lock, so methods that
        /// already hold it can call RemoveDependencies and ClearChannel, which lock it again.
        /// </summary>
        private readonly Object cameoActionsListLockObject = new Object();
        /// <summary>
        /// Outer index is the channel index; each inner list is that channel's step queue, and
        /// element 0 is the step that is running or being waited on.
        /// </summary>
        internal readonly List<List< CameoActionSequenceStep>> CameoActions = new List<List<CameoActionSequenceStep>>();

        /// <summary>
        /// Channels queued by OnActionDone between cycles; OnWork merges them into its own refresh
        /// list and then empties this list.
        /// </summary>
        private readonly List<int> channelIdListToRefreshUi = new List<int>();

        /// <summary>
        /// Slot index of the last cycle that did work; -1 can never equal a computed slot, so the
        /// first cycle always runs.
        /// </summary>
        private int lastRunMerker = -1;
        /// <summary>
        /// MinValue makes the first cycle check the decoder and encoder connections at once.
        /// </summary>
        private DateTime lastConnectionCheckTime = DateTime.MinValue;

        public CameoActionManager(IMonitorWallController controller) : base(Logger, "CameoActionManager")
        {
            this.controller = controller;
            // The worker starts at construction, and its cycles find nothing to do until Init has
            // added channel lists.
            StartWorkerThread();
        }

        /// <summary>
        /// Resizes the channel list to exactly numberOfCameos entries, dropping higher channels and
        /// appending empty queues for new ones; for example, going from 6 channels to 4 removes
        /// indexes 5 and 4, and going from 4 to 6 appends two empty lists.
        /// </summary>
        public void Init(int numberOfCameos)
        {
            if (Disposed) return;
            lock (cameoActionsListLockObject)
            {
                Cleanup(numberOfCameos);

                for (var idx = CameoActions.Count; idx < numberOfCameos; idx++)
                {
                    CameoActions.Add(new List<CameoActionSequenceStep>());
                }
            }
        }

        protected override void Cleanup()
        {
            // Passing -1 makes the removal loop in Cleanup(int) run down to index 0, so every
            // channel is removed and no head step is left to notify.
            Cleanup(-1);
        }

        /// <summary>
        /// Removes every channel whose index is channelsToKeep or higher, then marks the head step
        /// of each remaining channel as done; the refresh queue is emptied in both cases.
        /// </summary>
        public void Cleanup(int channelsToKeep)
        {
            lock (cameoActionsListLockObject)
            {
                if (CameoActions != null)
                {
                    // Walks from the end so that RemoveAt does not shift indexes still to be
                    // visited; the second condition stops at index 0 when channelsToKeep is -1.
                    for (var channelIndex = CameoActions.Count-1; channelIndex >= channelsToKeep && channelIndex > -1; channelIndex--)
                    {
                        var sequence = CameoActions[channelIndex];
                        sequence.Clear();
                        CameoActions.RemoveAt(channelIndex);
                    }

                    // call observers waiting on closed channel, cause the done call will not be called by the UI anymore
                    foreach (var sequence in CameoActions)
                    {
                        if (sequence.Count > 0)
                        {
                            // Only the head step is marked done, because it is the only step that
                            // waits for a completion call.
                            sequence[0].ActionDone();
                        }
                    }
                }
                // Queued refresh ids may refer to removed channels, so they are dropped here.
                channelIdListToRefreshUi.Clear();
            }
        }

        /// <summary>
        /// Removes this channel from the link set of every step in every channel, so linked
        /// channels stop waiting for it in GetChannelsToHandleNow.
        /// </summary>
        private void RemoveDependencies(int channelIndex)
        {
            if (Disposed) return;
            lock (cameoActionsListLockObject)
            {
                if (channelIndex > -1 && channelIndex < CameoActions.Count)
                {
                    // delete dependencies
                    foreach (var sequence in CameoActions)
                    {
                        foreach (var step in sequence)
                        {
                            // Link sets hold channel indexes as uint, so the index is cast before
                            // removal.
                            step.CameosOfThisSequence.Remove((uint)channelIndex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Empties one channel's queue; an out-of-range index is ignored.
        /// </summary>
        private void ClearChannel(int channelIndex)
        {
            if (Disposed) return;
            lock (cameoActionsListLockObject)
            {
                if (channelIndex > -1 && channelIndex < CameoActions.Count)
                {
                    CameoActions[channelIndex].Clear();
                }
            }
        }


        /// <summary>
        /// Queues a disconnect for one channel, unlinks it from all sequences, and either truncates
        /// a running sequence or empties the queue before appending the disconnect step.
        /// </summary>
        public void HandleActionDisconnect(int channelIndex)
        {
            if (Disposed) return;
            lock (cameoActionsListLockObject)
            {
                if (channelIndex > -1 && channelIndex < CameoActions.Count)
                {
                    RemoveDependencies(channelIndex);

                    // The controller's sequence flag is taken, not the queue contents, because
                    // GetActionsToDoNow sets that flag for the step that is currently running.
                    if (controller.IsSequence(channelIndex) && CameoActions[channelIndex].Count > 0)
                    {
                        // if old UI command is sequence, then disconnect should interrupt this sequence as cooperative check thread does not check ticks anymore
                        CameoActions[channelIndex].RemoveRange(1, CameoActions[channelIndex].Count-1);
                        // With no links, a dwell time of zero, a recomputed end time and
                        // DeleteWhenDone set, the current head can finish at once and is dropped
                        // rather than rotated back, so the appended disconnect becomes the next
                        // head.
                        CameoActions[channelIndex][0].CameosOfThisSequence.Clear();
                        CameoActions[channelIndex][0].SetDwellTime(0);
                        CameoActions[channelIndex][0].CalculateUntilTime();
                        CameoActions[channelIndex][0].DeleteWhenDone = true;
                    }
                    else
                    {
                        // A single camera or an empty queue has nothing to let finish, so the
                        // channel is emptied and the disconnect becomes the head directly.
                        ClearChannel(channelIndex);
                    }

                    CameoActions[channelIndex].Add(new CameoActionDisconnect());
                }
            }
        }


        /// <summary>
        /// Parses the drop data and fills the channels from channelStartIndex onward, either with
        /// one sequence per channel or with one camera per channel; only channels that are visible
        /// and exist are touched, and it returns whether any step was added.
        /// </summary>
        public bool HandleActionSequenceStep(int channelStartIndex, int numberOfVisibleCameos, string dragDropDataString)
        {
            if (Disposed) return false;
            var somethingAdded = false;

            lock (cameoActionsListLockObject)
            {
                var dragDropDataReader = new DragDropDataReader();
                dragDropDataReader.Read(dragDropDataString);

                // remove old sequence items first, 
                var numberOfSequences = dragDropDataReader.SequenceList.Count;
                // All target channels are unlinked and cleared before any new step is added,
                // because RemoveDependencies on a later channel would otherwise strip that channel
                // from the link sets of steps just added to an earlier one.
                if (numberOfSequences > 0)
                {
                    for (var sequenceIndex = 0; sequenceIndex < numberOfSequences; sequenceIndex++)
                    {
                        var channelIndex = channelStartIndex + sequenceIndex;
                        if (channelIndex < numberOfVisibleCameos && channelIndex > -1 && channelIndex < CameoActions.Count)
                        {
                            RemoveDependencies(channelIndex);
                            ClearChannel(channelIndex);
                        }
                    }
                }

                // now add new...
                if (numberOfSequences > 0)
                {
                    for (var sequenceIndex = 0; sequenceIndex < numberOfSequences; sequenceIndex++)
                    {
                        var channelIndex = channelStartIndex + sequenceIndex;
                        if (channelIndex < numberOfVisibleCameos && channelIndex > -1 && channelIndex < CameoActions.Count)
                        {
                            var sequenceStep = -1;
                            foreach (var sequenceItem in dragDropDataReader.SequenceList[sequenceIndex].SequenceSteps)
                            {
                                // The step's position within its sequence; it is only assigned to
                                // camera steps, not to the disconnect steps made below.
                                sequenceStep++;
                                CameoActionSequenceStep actionSequenceStep = null;

                                var addCameraAction = sequenceItem as SequenceStepConnectCamera;
                                // A connect item with no camera, or any item of the clean type,
                                // ends up as a disconnect step.
                                if ((addCameraAction != null) && (addCameraAction.CameoToConnect != null))
                                {
                                    actionSequenceStep = new CameoActionSingleStep();
                                    actionSequenceStep.SequenceIndex = sequenceStep;
                                    actionSequenceStep.CopyFrom(addCameraAction.CameoToConnect);
                                    // Registers the camera's stream or channel with the controller
                                    // before the step is queued, so it is known when the step
                                    // later connects.
                                    controller.AddCameraConfigurationIfNew(actionSequenceStep); // stream or channel not in CamoData => add
                                }

                                // as there is no real SequenceStepCleanCameo, it is realized with an empty CameraToConnect... => treat it as SequenceStepCleanCameo 
                                if ((actionSequenceStep == null) || (sequenceItem.GetType() == typeof (SequenceStepCleanCameo)))
                                {
                                    actionSequenceStep = new CameoActionDisconnect();
                                }
                                // The dwell time comes from every item, including those turned
                                // into disconnect steps.
                                actionSequenceStep.SetDwellTime(sequenceItem.DwellTime);

                                // Each step links to every other channel that receives part of the
                                // same drop, capped at the visible tiles and the channel count.
                                for (var localChannelIndex = (uint)channelStartIndex; (localChannelIndex < channelStartIndex + numberOfSequences) && (localChannelIndex < numberOfVisibleCameos) && (localChannelIndex < CameoActions.Count); localChannelIndex++)
                                {
                                    // For example, start 2 with three sequences and four visible
                                    // tiles fills channels 2 and 3 only; channel 2's steps link to
                                    // 3 and channel 3's steps link to 2, while channel 4 is
                                    // skipped on both passes.
                                    if (localChannelIndex == channelIndex) continue;
                                    actionSequenceStep.CameosOfThisSequence.Add(localChannelIndex);
                                }

                                // Steps are appended in drop order, so the first item becomes the
                                // head that the worker handles first.
                                CameoActions[channelIndex].Add(actionSequenceStep);
                                Logger.InfoFormat("SEQUENCE: Add sequence step for channelIndex:{0}#; {1}", channelIndex, actionSequenceStep.GetInfoString());
                                somethingAdded = true;
                            }
                        }
                    }
                }
                else
                {
                    // Plain camera drops have no dwell time or links; each target channel gets
                    // exactly one single step.
                    var numberOfCameras = dragDropDataReader.CameraList.Count;
                    if (numberOfCameras > 0)
                    {
                        for (var cameraIndex = 0; cameraIndex < numberOfCameras; cameraIndex++)
                        {
                            var channelIndex = channelStartIndex + cameraIndex;
                            if (channelIndex < numberOfVisibleCameos && channelIndex > -1 && channelIndex < CameoActions.Count)
                            {
                                RemoveDependencies(channelIndex);
                                ClearChannel(channelIndex);

                                var actionSequenceStep = new CameoActionSingleStep();
                                actionSequenceStep.CopyFrom(dragDropDataReader.CameraList[cameraIndex]);
                                controller.AddCameraConfigurationIfNew(actionSequenceStep);	// stream or channel not in CamoData => add
                                CameoActions[channelIndex].Add(actionSequenceStep);
                                Logger.InfoFormat("SEQUENCE: Add single camera for channelIndex:{0}#; {1}", channelIndex, actionSequenceStep.GetInfoString());
                                somethingAdded = true;
                            }
                        }
                    }
                }

                // The reader is disposed only after both branches have copied what they need from
                // its lists.
                dragDropDataReader.Dispose();
                dragDropDataReader = null;
            }

            return somethingAdded;
        }


        /// <summary>
        /// Supplies the constant wait time between worker cycles.
        /// </summary>
        protected override int ThreadWaitTime()
        {
            return MonitorWallConstants.WaitTimeBetweenWorkerThreadCycles;
        }

        /// <summary>
        /// Performs one scheduling cycle. It decides under the lock what must happen and applies
        /// the results through the controller afterwards, in this order: disconnects, connects,
        /// failure states, disconnected states, then UI refresh.
        /// </summary>
        protected override void OnWork()
        {
            var timeNow = DateTime.UtcNow;
            // Divides the millisecond part of the clock into slots. If the constant were 250, a
            // cycle at .620 s falls in slot 2 and a following cycle at .700 s in the same slot
            // returns early, so work happens at most once per slot.
            var currentIndex = timeNow.Millisecond / MonitorWallConstants.TimeBetweenCameoActions;
            if (lastRunMerker != currentIndex)
            {
                lastRunMerker = currentIndex;
            }
            else
            {
                return;
            }
            if (Logger.IsDebugEnabled) Logger.Debug("SEQUENCE: DoWork starting next loop");

            // Connection checks run on their own, longer interval, measured from the cycle that
            // last ran them.
            if (timeNow > (lastConnectionCheckTime + TimeSpan.FromSeconds(MonitorWallConstants.TimeBetweenConnectionChecks)))
            {
                controller.CheckConnectionToDecoder();
                controller.CheckConnectionToEncoders();

                lastConnectionCheckTime = timeNow;
            }

            List<int> channelIdsToRefreshUi = null;
            List<int> channelIdsToDisconnect = null;
            List<CameraToConnect> cameraToConnectList = null;
            List<int> channelIdsToSetStateToFailure = null;
            List<int> channelIdsToSetStateToDisconnected = null;

            // Only the selection of channels and the changes to the step queues happen under the
            // lock; the controller is called after release, so the locked public methods are not
            // blocked by those calls.
            lock (cameoActionsListLockObject)
            {
                if (CameoActions != null)
                {

                    var timeNowUniversal = CameoActionSequenceStep.GetTimeNow();

                    List<int> channelIdsToHandle;
                    GetChannelsToHandleNow(timeNowUniversal, out channelIdsToHandle);

                    GetActionsToDoNow(timeNowUniversal, channelIdsToHandle, out channelIdsToRefreshUi, out channelIdsToDisconnect, out cameraToConnectList, out channelIdsToSetStateToFailure, out channelIdsToSetStateToDisconnected);
                }

                if (channelIdsToRefreshUi != null)
                {
                    // Refresh requests from OnActionDone are applied in this cycle together with
                    // the ones the scheduler itself produced.
                    channelIdsToRefreshUi.AddRange(channelIdListToRefreshUi); // add externally eg. by OnActionDone
                }
                channelIdListToRefreshUi.Clear();
            }

            // Disconnects are sent before connects, so a channel freed in this cycle is
            // disconnected before new cameras are connected.
            if (channelIdsToDisconnect != null)
            {
                foreach (var channelIndex in channelIdsToDisconnect)
                {
                    controller.DoDisconnectChannel(channelIndex);
                }
                channelIdsToDisconnect.Clear();
            }

            if (cameraToConnectList != null)
            {
                foreach (var cameraToConnect in cameraToConnectList)
                {
                    controller.DoConnectCamera(cameraToConnect);
                }
                cameraToConnectList.Clear();
            }

            if (channelIdsToSetStateToFailure != null)
            {
                foreach (var channelIndex in channelIdsToSetStateToFailure)
                {
                    controller.SetStateToFailure(channelIndex);
                }
                channelIdsToSetStateToFailure.Clear();
            }

            if (channelIdsToSetStateToDisconnected != null)
            {
                foreach (var channelIndex in channelIdsToSetStateToDisconnected)
                {
                    controller.SetStateToDisconnected(channelIndex);
                }
                channelIdsToSetStateToDisconnected.Clear();
            }

            if (channelIdsToRefreshUi != null)
            {
                controller.DoUpdateCameos(channelIdsToRefreshUi);
                channelIdsToRefreshUi.Clear();
            }
            if (Logger.IsDebugEnabled) Logger.Debug("SEQUENCE: DoWork loop finished");
        }

        /// <summary>
        /// Lists every channel whose head step has finished at refTime. For a head that belongs to
        /// a sequence, every linked channel that still has steps must also have a finished head,
        /// which keeps the tiles of one sequence switching together.
        /// </summary>
        private void GetChannelsToHandleNow(DateTime refTime, out List<int> channelIdsToHandle)
        {
            channelIdsToHandle = new List<int>();

            var channelIndex = -1;
            foreach (var sequence in CameoActions)
            {
                channelIndex++;
                if (sequence.Count == 0) continue;

                if (sequence[0].IsPartOfSequence())
                {
                    if (! sequence[0].LastStepFinished(refTime))
                    {
                        continue;   // last step not finished - wait more
                    }

                    var allSequencesReady = true;
                    // Linked indexes beyond the channel count, or pointing at empty queues, are
                    // skipped, so they never block the sequence.
                    foreach (var otherChannelIndex in sequence[0].CameosOfThisSequence)
                    {
                        if (otherChannelIndex < CameoActions.Count && (CameoActions[(int)otherChannelIndex].Count > 0))
                        {
                            if (!CameoActions[(int)otherChannelIndex][0].LastStepFinished(refTime))
                            {
                                allSequencesReady = false; 
                                if (Logger.IsDebugEnabled) Logger.DebugFormat("SEQUENCE: channelIndex:{0}# / SequenceId:{1}: wait for finishing other cameos of this sequence (channelIndex:{2} / SequenceId:{3})", channelIndex, sequence[0].SequenceIndex, otherChannelIndex, CameoActions[(int)otherChannelIndex][0].SequenceIndex);
                                break; // wait for others of this sequence
                            }
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("SEQUENCE: channelIndex:{0}# / SequenceId:{1}: other cameo of this sequence (channelIndex:{2} / SequenceId:{3}) finished   {4}", channelIndex, sequence[0].SequenceIndex, otherChannelIndex, CameoActions[(int)otherChannelIndex][0].SequenceIndex, sequence[0].GetInfoString());
                        }
                    }

                    if (!allSequencesReady) continue;   // wait
                }
                else
                {
                    if (!sequence[0].LastStepFinished(refTime))
                    {
                        continue;   // last step not finished - wait more
                    }
                }

                // DO NEXT SEQUENCE STEP for this channel
                channelIdsToHandle.Add(channelIndex);
            }
        }


        /// <summary>
        /// For each ready channel, advances its queue and turns the new head into requests. A
        /// finished sequence step is rotated to the back unless DeleteWhenDone is set, and a
        /// non-sequence step is replaced by a wait step that watches for the connect or disconnect
        /// to time out. The five output lists are always created, even when there is nothing to
        /// handle.
        /// </summary>
        private void GetActionsToDoNow(DateTime refTime, List<int> channelIdsToHandle, out List<int> channelIdsToRefreshUi, out List<int> channelIdsToDisconnect, out List<CameraToConnect> camerasToConnect, out List<int> channelIdsToSetStateToFailure, out List<int> channelIdsToSetStateToDisconnected)
        {
            channelIdsToRefreshUi = new List<int>();
            channelIdsToDisconnect = new List<int>();
            camerasToConnect = new List<CameraToConnect>();
            channelIdsToSetStateToFailure = new List<int>();
            channelIdsToSetStateToDisconnected = new List<int>();

            if (channelIdsToHandle == null) return;

            foreach (var channelIndex in channelIdsToHandle)
            {
                var isPartOfSequence = CameoActions[channelIndex][0].IsPartOfSequence();
                if (isPartOfSequence)
                {
                    Logger.InfoFormat("SEQUENCE: Continue with next sequence step; channelIndex:{0}# / last SequenceId:{1}", channelIndex, CameoActions[channelIndex][0].SequenceIndex);

                    var sameAction = false;   // merker  
                    var isInitialStep = CameoActions[channelIndex][0].IsInitialFirstStep();

                    var refTimeToUse = refTime;

                    // The initial step is started in place; any later step means the head has
                    // completed its dwell and must leave the front.
                    if (!isInitialStep)
                    {
                        var stepToRemove = CameoActions[channelIndex][0];
                        CameoActions[channelIndex].RemoveAt(0);
                        if (!stepToRemove.DeleteWhenDone)
                        {
                            CameoActions[channelIndex].Add(stepToRemove);
                            // The next step's start time is taken from the finished step, not from
                            // the current clock.
                            refTimeToUse = stepToRemove.GetStartTimeNextStep(refTime);
                        }

                        // An emptied queue means a DeleteWhenDone head was the last step, so the
                        // channel stops being a sequence and is unlinked.
                        if (CameoActions[channelIndex].Count == 0)
                        {
                            controller.SetSequence(channelIndex, false);    // conncted channel is a sinle camera from now on
                            RemoveDependencies(channelIndex);
                            continue;
                        }

                        isPartOfSequence = CameoActions[channelIndex][0].IsPartOfSequence();
                        if (!isPartOfSequence)
                        {
                            channelIdsToRefreshUi.Add(channelIndex);    // start playing icon
                        }

                        // A single remaining step, or the same action as before, needs no new
                        // completion from the UI.
                        if (CameoActions[channelIndex].Count == 1 || CameoActions[channelIndex][0].IsSameAction(stepToRemove)) // no other steps left or same step again ( repetition action )
                        {
                            sameAction = true;
                        }
                    }

                    // Starting the step only sets its timing; the connect or disconnect is
                    // requested further down from its type.
                    CameoActions[channelIndex][0].StepStarted(refTimeToUse); // no action done here. next parameter checks are necessary ( e.g. connecting another camera to another channel ) and update UI of next cameo controls
                    // These cases are marked done right away, because no OnActionDone is expected
                    // for them; otherwise LastStepFinished could keep the channel waiting.
                    if (isInitialStep || sameAction)
                    {
                        CameoActions[channelIndex][0].ActionDone();
                    }

                    if (isInitialStep)
                    {
                        channelIdsToRefreshUi.Add(channelIndex);    // start playing icon
                    }
                }

                // Records whether the channel now runs a sequence, which HandleActionDisconnect
                // later reads back through IsSequence.
                controller.SetSequence(channelIndex, isPartOfSequence);

                CameoActionSequenceStep stepToAdd = null;

                // Exact type checks are used, so subclasses of these step types match none of the
                // branches.
                if (CameoActions[channelIndex][0].GetType() == typeof(CameoActionSingleStep))
                {
                    var cameraToConnect = new CameraToConnect();
                    cameraToConnect.CopyFrom(CameoActions[channelIndex][0]);
                    cameraToConnect.ChannelIndex = channelIndex;
                    Logger.InfoFormat("SEQUENCE: Connect channelIndex:{0}# / new SequenceId:{1}  {2}", channelIndex, CameoActions[channelIndex][0].SequenceIndex, cameraToConnect.GetInfoString());
                    camerasToConnect.Add(cameraToConnect);

                    // A single step outside a sequence is followed by a wait step copied from it
                    // and started now; the final block below makes that wait step the channel's
                    // only entry.
                    if (!isPartOfSequence)
                    {
                        // one step sequence => wait
                        stepToAdd = new CameoActionWaitForConnect();
                        stepToAdd.CopyFrom(CameoActions[channelIndex][0]);
                        stepToAdd.StepStarted(refTime);
                        CameoActions[channelIndex].Add(stepToAdd);
                    }
                }
                else if (CameoActions[channelIndex][0].GetType() == typeof(CameoActionDisconnect))
                {
                    var cameraDisconnect = (CameoActionDisconnect)CameoActions[channelIndex][0];
                    Logger.InfoFormat("SEQUENCE: Disconnect channelIndex:{0}#  {1}", channelIndex, cameraDisconnect.GetInfoString());
                    channelIdsToDisconnect.Add(channelIndex);

                    if (!isPartOfSequence)
                    {
                        // one step sequence => wait
                        stepToAdd = new CameoActionWaitForDisconnect();
                        stepToAdd.CopyFrom(CameoActions[channelIndex][0]);
                        stepToAdd.StepStarted(refTime);
                        CameoActions[channelIndex].Add(stepToAdd);
                    }
                }
                else if (CameoActions[channelIndex][0].GetType() == typeof(CameoActionWaitForConnect))
                {
                    // A handled wait step that has not timed out produces no request, but it is
                    // still removed below.
                    if (CameoActions[channelIndex][0].TimedOut(refTime))
                    { // new action did not start in time => show failure symbol
                        channelIdsToSetStateToFailure.Add(channelIndex);
                        channelIdsToRefreshUi.Add(channelIndex);
                    }
                }
                else if (CameoActions[channelIndex][0].GetType() == typeof(CameoActionWaitForDisconnect))
                {
                    // A disconnect wait that times out sets both the failure state and the
                    // disconnected state, then refreshes the tile.
                    if (CameoActions[channelIndex][0].TimedOut(refTime))
                    { // switch from disconnect sign to black image after waittime
                        channelIdsToSetStateToFailure.Add(channelIndex);
                        channelIdsToSetStateToDisconnected.Add(channelIndex);
                        channelIdsToRefreshUi.Add(channelIndex);
                    }
                }

                // Any channel that is not running a sequence is emptied and keeps only its new
                // wait step if one was made; a handled wait step therefore leaves an empty queue.
                if (!isPartOfSequence)
                {
                    // remove dependencies from other sequence items - so the repetition using DeleteWhenDone can show up is also detectable
                    RemoveDependencies(channelIndex);
                    ClearChannel(channelIndex);
                    if (stepToAdd != null)
                    {
                        CameoActions[channelIndex].Add(stepToAdd);
                    }
                }
            }
        }

        /// <summary>
        /// Called when the UI finishes an action on a channel: it marks the head step done, which
        /// lets LastStepFinished succeed, and optionally queues the tile for refresh in the next
        /// cycle.
        /// </summary>
        public void OnActionDone(int channelIndex, bool updateChannel)
        {
            if (Disposed) return;
            lock (cameoActionsListLockObject)
            {
                try
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat( "OnActionDone (channelIndex:{0}#)", channelIndex);

                    if (channelIndex > -1 && channelIndex < CameoActions.Count)
                    {
                        if (CameoActions[channelIndex].Count > 0)
                        {
                            CameoActions[channelIndex][0].ActionDone();
                        }

                        if (updateChannel)
                        {
                            // The refresh is deferred to OnWork, which sends it to the controller
                            // outside the lock.
                            channelIdListToRefreshUi.Add(channelIndex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are only logged, so the caller never sees an exception from this
                    // method.
                    Logger.ErrorFormat("Failed OnActionDone; {0}", ex);
                }
            }
        }
    }
}
