/*
 * Drives per-channel monitor-wall actions over time from a background worker. Drag-drop strings
 * and disconnect requests become queues of steps, one queue per channel. On each run the worker
 * picks the channels whose current step has finished; for a sequence, its partner channels must
 * have finished too. It then rotates or replaces the current step and collects connect,
 * disconnect, failure and UI-refresh requests. All queue work happens under one lock, and the
 * connect, disconnect, state and UI-update calls to the controller are issued only after that lock
 * is released.
 */
using System;
using System.Collections.Generic;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
using Ixdalin.Vms.Client.MonitorWallControl.AutomationLayer;
using DragDropData = Ixdalin.Vms.Client.MonitorWallControl.Data.DragDropData;
using Helper = Ixdalin.Vms.Client.MonitorWallControl.ViewModel.Helper;
using log4net;
using DragDropDataReader = Ixdalin.Vms.Client.MonitorWallControl.Data.DragDropData.DragDropDataReader;

namespace Ixdalin.Vms.Client.MonitorWallControl.Model
{
  /// <summary>
  /// Init must size the channel list before any handler can act on a channel, because every handler
  /// ignores indexes at or above CameoActions.Count.
  /// </summary>
  internal sealed class CameoActionManager : WorkerThreadBase
  {
    private readonly IMonitorWallController controller;

    /// <summary>
    /// Guards both CameoActions and channelIdListToRefreshUi for the public handlers and the worker
    /// thread. C# lock is re-entrant, so RemoveDependencies and ClearChannel can lock again when
    /// called from a method that already holds it.
    /// </summary>
    private readonly object cameoActionsListLockObject = new object();

    /// <summary>
    /// The outer index is the channel index and each inner list is that channel's queue; element 0
    /// is the step currently running or waiting.
    /// </summary>
    internal readonly List<List<CameoActionSequenceStep>> CameoActions
      = new List<List<CameoActionSequenceStep>>();

    /// <summary>
    /// Channels flagged by OnActionDone for a UI refresh; the next worker run merges them into its
    /// refresh list and empties this list.
    /// </summary>
    private readonly List<int> channelIdListToRefreshUi = new List<int>();

    /// <summary>
    /// Time slot of the last worker run; it starts at -1 so the first run always goes ahead.
    /// </summary>
    private int lastRunMerker = -1;

    private static readonly ILog Logger = LogManager.GetLogger(typeof(CameoActionManager));

    /// <summary>
    /// MinValue makes the first worker run check the connections at once.
    /// </summary>
    private DateTime lastConnectionCheckTime = DateTime.MinValue;

    public CameoActionManager(IMonitorWallController controller)
      : base(CameoActionManager.Logger, "CameoActionManager")
    {
      this.controller = controller;
      // The worker starts before Init has run; until then CameoActions is empty and each run finds
      // no channel to handle.
      this.StartWorkerThread();
    }

    /// <summary>
    /// Resizes the channel list to numberOfCameos. For example, going from 6 to 4 removes indexes 5
    /// and 4, while going from 4 to 6 appends two empty queues.
    /// </summary>
    public void Init(int numberOfCameos)
    {
      if (Disposed)
      {
        return;
      }
      lock (this.cameoActionsListLockObject)
      {
        // Besides trimming surplus channels, Cleanup marks the current step of every kept channel
        // as done.
        this.Cleanup(numberOfCameos);

        for (int index = this.CameoActions.Count; index < numberOfCameos; index++)
        {
          this.CameoActions.Add(new List<CameoActionSequenceStep>());
        }
      }
    }

    /// <summary>
    /// Passing -1 removes every channel, because index &gt;= -1 holds for all indexes and index
    /// &gt; -1 still stops the loop after index 0.
    /// </summary>
    protected override void Cleanup()
    {
      this.Cleanup(-1);
    }

    /// <summary>
    /// Removes channels from the end down to index channelsToKeep; a value at or above Count
    /// removes nothing. It also drops every pending UI refresh request.
    /// </summary>
    public void Cleanup(int channelsToKeep)
    {
      lock (this.cameoActionsListLockObject)
      {
        if (this.CameoActions != null)
        {
          // Walking backwards keeps the lower indexes valid while RemoveAt shrinks the list.
          for (int index = this.CameoActions.Count - 1; index >= channelsToKeep && index > -1; index--)
          {
            List<CameoActionSequenceStep> cameoActionSequenceSteps = this.CameoActions[index];
            cameoActionSequenceSteps.Clear();
            this.CameoActions.RemoveAt(index);
          }

          foreach (List<CameoActionSequenceStep> cameoActionSequenceSteps in this.CameoActions)
          {
            if (cameoActionSequenceSteps.Count > 0)
            {
              // Each surviving channel with a queue gets its current step marked done.
              cameoActionSequenceSteps[0].ActionDone();
            }
          }
        }

        this.channelIdListToRefreshUi.Clear();
      }
    }

    /// <summary>
    /// Deletes the channel from the partner set of every step in every channel, so no sequence
    /// keeps waiting on it. The range check makes the uint cast safe from negative values.
    /// </summary>
    private void RemoveDependencies(int channelIndex)
    {
      if (this.Disposed)
      {
        return;
      }
      lock (this.cameoActionsListLockObject)
      {
        if (channelIndex > -1 && channelIndex < this.CameoActions.Count)
        {
          foreach (List<CameoActionSequenceStep> cameoActionSequenceSteps in this.CameoActions)
          {
            foreach (CameoActionSequenceStep cameoActionSequenceStep in cameoActionSequenceSteps)
            {
              cameoActionSequenceStep.CameosOfThisSequence.Remove((uint)channelIndex);
            }
          }
        }
      }
    }

    /// <summary>
    /// Empties the channel's queue; an out-of-range index is ignored.
    /// </summary>
    private void ClearChannel(int channelIndex)
    {
      if (this.Disposed)
      {
        return;
      }
      lock (this.cameoActionsListLockObject)
      {
        if (channelIndex > -1 && channelIndex < this.CameoActions.Count)
        {
          this.CameoActions[channelIndex].Clear();
        }
      }
    }

    /// <summary>
    /// Queues a disconnect behind whatever the channel is doing. For a sequence, only the current
    /// step is kept: it loses its partners, gets zero dwell time and is flagged DeleteWhenDone, so
    /// the worker drops it instead of rotating it to the end, and the disconnect then becomes the
    /// head. Otherwise the queue is emptied and the disconnect becomes the head at once.
    /// </summary>
    public void HandleActionDisconnect(int channelIndex)
    {
      if (this.Disposed)
      {
        return;
      }
      lock (this.cameoActionsListLockObject)
      {
        if (channelIndex > -1 && channelIndex < this.CameoActions.Count)
        {
          this.RemoveDependencies(channelIndex);

          // The Count > 0 check matters because RemoveRange(1, Count - 1) on an empty list would
          // be given a negative count and throw.
          if (this.controller.IsSequence(channelIndex) && this.CameoActions[channelIndex].Count > 0)
          {
            // clean whole sequence
            this.CameoActions[channelIndex].RemoveRange(1, this.CameoActions[channelIndex].Count - 1);
            this.CameoActions[channelIndex][0].CameosOfThisSequence.Clear();
            this.CameoActions[channelIndex][0].SetDwellTime(0);
            this.CameoActions[channelIndex][0].CalculateUntilTime();
            this.CameoActions[channelIndex][0].DeleteWhenDone = true;
          }
          else
          {
            this.ClearChannel(channelIndex);
          }

          this.CameoActions[channelIndex].Add(new CameoActionDisconnect());
        }
      }
    }

    /// <summary>
    /// Parses the drag-drop string and assigns item i to channel channelStartIndex + i. Sequences
    /// are used if the data has any; otherwise cameras are used. Targets that are negative, not
    /// visible or beyond the list are skipped. For example, start 2 with 4 visible and three
    /// sequences fills channels 2 and 3 and drops the third sequence. Returns true if at least one
    /// step was queued.
    /// </summary>
    public bool HandleActionSequenceStep(
      int channelStartIndex,
      int numberOfVisibleCameos,
      string dragDropDataString)
    {
      if (this.Disposed)
      {
        return false;
      }

      bool result = false;


      Helper.TraceDragDropString(channelStartIndex, numberOfVisibleCameos, dragDropDataString);

      lock (this.cameoActionsListLockObject)
      {
        using (DragDropDataReader dataReader = new DragDropDataReader())
        {
          dataReader.Read(dragDropDataString);

          // Sequences take precedence; the camera list is read only when the data holds none.
          int sequenceCount = dataReader.SequenceList.Count;

          if (sequenceCount > 0)
          {
            // Sequence
            for (int i = 0; i < sequenceCount; i++)
            {
              // All targets are cleared in a first pass, before any step is added. Clearing inside
              // the second loop would let RemoveDependencies on a later channel strip that channel
              // from the partner sets just built for earlier channels.
              int channelIndextoClear = channelStartIndex + i;

              if (channelIndextoClear < numberOfVisibleCameos &&
                  channelIndextoClear > -1 &&
                  channelIndextoClear < this.CameoActions.Count)
              {
                this.RemoveDependencies(channelIndextoClear);
                this.ClearChannel(channelIndextoClear);
              }
            }

            for (int sequenceIndex = 0; sequenceIndex < sequenceCount; sequenceIndex++)
            {
              int targetChannelIndex = channelStartIndex + sequenceIndex;

              if (targetChannelIndex < numberOfVisibleCameos
                  && targetChannelIndex > -1
                  && targetChannelIndex < this.CameoActions.Count)
              {
                // Starts at -1 so the first step of each sequence gets SequenceIndex 0.
                int stepIndexOfSequence = -1;

                foreach (DragDropData.SequenceStep sequenceStep in dataReader.SequenceList[sequenceIndex].SequenceSteps)
                {
                  stepIndexOfSequence++;
                  CameoActionSequenceStep itemToAdd = null;

                  DragDropData.SequenceStepConnectCamera connectCamera
                    = sequenceStep as DragDropData.SequenceStepConnectCamera;

                  // A connect step that carries a camera becomes a single step tagged with its
                  // position in the sequence. Its camera configuration is registered with the
                  // controller.
                  if (connectCamera != null
                      && connectCamera.CameoToConnect != null)
                  {
                    itemToAdd = new CameoActionSingleStep { SequenceIndex = stepIndexOfSequence };
                    itemToAdd.CopyFrom(connectCamera.CameoToConnect);
                    this.controller.AddCameraConfigurationIfNew(itemToAdd);
                  }

                  // Any step that is not a usable connect, and every clean-cameo step, is queued
                  // as a disconnect instead.
                  if (itemToAdd == null
                      || sequenceStep.GetType() == typeof(DragDropData.SequenceStepCleanCameo))
                  {
                    itemToAdd = new CameoActionDisconnect();
                  }

                  itemToAdd.SetDwellTime(sequenceStep.DwellTime);

                  // Each step lists every other channel of the dropped block as a partner. For
                  // example, a start of 2 with 3 sequences gives channel 3 the partners {2, 4},
                  // limited to visible and existing channels.
                  for (uint i = (uint)channelStartIndex;
                      i < channelStartIndex + sequenceCount && i < numberOfVisibleCameos && i < this.CameoActions.Count;
                      i++)
                  {
                    if (i != targetChannelIndex)
                    {
                      itemToAdd.CameosOfThisSequence.Add(i);
                    }
                  }

                  // Steps are appended in their order in the sequence, so the first one becomes
                  // the channel's head.
                  this.CameoActions[targetChannelIndex].Add(itemToAdd);

                  Logger.InfoFormat("SEQUENCE: Add sequence step for channelIndex:{0}#; {1}", targetChannelIndex,
                    itemToAdd.GetInfoString());

                  result = true;
                }
              }
            }
          }
          else
          {
            // no sequence

            int cameraCount = dataReader.CameraList.Count;

            // Without sequences, each camera replaces the whole queue of its target channel with
            // one single step that has no partners.
            if (cameraCount > 0)
            {
              for (int cameraIndex = 0; cameraIndex < cameraCount; cameraIndex++)
              {
                int targetChannelIndex = channelStartIndex + cameraIndex;

                if (targetChannelIndex < numberOfVisibleCameos
                    && targetChannelIndex > -1
                    && targetChannelIndex < this.CameoActions.Count)
                {
                  // Existing partner references and queued steps for this channel are dropped
                  // before the camera is queued.
                  this.RemoveDependencies(targetChannelIndex);
                  this.ClearChannel(targetChannelIndex);

                  CameoActionSingleStep newCameoAction = new CameoActionSingleStep();

                  newCameoAction.CopyFrom(dataReader.CameraList[cameraIndex]);

                  this.controller.AddCameraConfigurationIfNew(newCameoAction);

                  this.CameoActions[targetChannelIndex].Add(newCameoAction);

                  Logger.InfoFormat("SEQUENCE: Add single camera for channelIndex:{0}#; {1}", targetChannelIndex,
                    newCameoAction.GetInfoString());

                  result = true;
                }
              }
            }
          }
        }
      }

      return result;
    }

    protected override int ThreadWaitTime()
    {
      return MonitorWallConstants.WaitTimeBetweenWorkerThreadCycles;
    }

    protected override void OnWork()
    {
      DateTime nowUtc = DateTime.UtcNow;
      // Only the millisecond part of the time is used, so slot numbers repeat every second, and a
      // run is skipped only when its slot equals the previous run's slot. For example, with a slot
      // length of 250, 730 ms gives slot 2 and a run at 810 ms gives slot 3, so that run goes
      // ahead.
      int refreshIndex = nowUtc.Millisecond / MonitorWallConstants.TimeBetweenCameoActions;

      if (this.lastRunMerker != refreshIndex)
      {
        this.lastRunMerker = refreshIndex;
      }
      else
      {
        return;
      }

      if (Logger.IsDebugEnabled)
      {
        Logger.Debug("SEQUENCE: DoWork starting next loop");
      }

      // Connection checks run at most once per TimeBetweenConnectionChecks seconds, whatever the
      // worker cycle length.
      if (nowUtc > this.lastConnectionCheckTime + System.TimeSpan.FromSeconds(MonitorWallConstants.TimeBetweenConnectionChecks))
      {
        this.controller.CheckConnectionToDecoder();
        this.controller.CheckConnectionToEncoders();
        this.lastConnectionCheckTime = nowUtc;
      }

      // These lists are filled under the lock and used after it is released, so the controller
      // calls below do not hold the lock the handlers need.
      List<int> channelIndexToRefreshUi = null;
      List<int> channelIndexToDisconnect = null;
      List<CameraToConnect> camerasToConnect = null;
      List<int> channelIndexToSetStateToFailure = null;
      List<int> channelIndexToSetStateToDisconnected = null;

      lock (this.cameoActionsListLockObject)
      {
        if (this.CameoActions != null)
        {
          DateTime now = CameoActionSequenceStep.GetTimeNow();

          List<int> channelIdsToHandle;

          this.GetChannelsToHandleNow(now, out channelIdsToHandle);

          this.GetActionsToDoNow(now, channelIdsToHandle,
            out channelIndexToRefreshUi,
            out channelIndexToDisconnect,
            out camerasToConnect,
            out channelIndexToSetStateToFailure,
            out channelIndexToSetStateToDisconnected);
        }

        // Adds the channels flagged by OnActionDone to this run's refresh list; the pending list
        // is emptied on every run.
        if (channelIndexToRefreshUi != null)
        {
          channelIndexToRefreshUi.AddRange(this.channelIdListToRefreshUi);
        }

        this.channelIdListToRefreshUi.Clear();
      }

      // Requests go out in a fixed order: disconnects, connects, failure states, disconnected
      // states, then one UI update. The UI update comes last and covers every flagged channel,
      // which may appear more than once.
      if (channelIndexToDisconnect != null)
      {
        foreach (int idx in channelIndexToDisconnect)
        {
          this.controller.DoDisconnectChannel(idx);
        }

        channelIndexToDisconnect.Clear();
      }

      if (camerasToConnect != null)
      {
        foreach (CameraToConnect cameraToConnect in camerasToConnect)
        {
          this.controller.DoConnectCamera(cameraToConnect);
        }

        camerasToConnect.Clear();
      }

      if (channelIndexToSetStateToFailure != null)
      {
        foreach (int idx in channelIndexToSetStateToFailure)
        {
          this.controller.SetStateToFailure(idx);
        }

        channelIndexToSetStateToFailure.Clear();
      }

      if (channelIndexToSetStateToDisconnected != null)
      {
        foreach (int idx in channelIndexToSetStateToDisconnected)
        {
          this.controller.SetStateToDisconnected(idx);
        }

        channelIndexToSetStateToDisconnected.Clear();
      }

      if (channelIndexToRefreshUi != null)
      {
        this.controller.DoUpdateCameos(channelIndexToRefreshUi);

        channelIndexToRefreshUi.Clear();
      }

      if (Logger.IsDebugEnabled)
      {
        Logger.Debug("SEQUENCE: DoWork loop finished");
      }
    }

    /// <summary>
    /// A channel is due when its head step's LastStepFinished(refTime) is true. For a sequence
    /// step, the head step of every partner channel that still has steps must be finished too;
    /// partners beyond the list or with an empty queue do not block. For example, if channel 3 has
    /// partners {2, 4} and channel 4 is still running, channel 3 waits, so a dropped block of
    /// sequences advances in step.
    /// </summary>
    private void GetChannelsToHandleNow(DateTime refTime, out List<int> channelIdsToHandle)
    {
      channelIdsToHandle = new List<int>();

      int channelIndex = -1;

      foreach (List<CameoActionSequenceStep> cameoActions in this.CameoActions)
      {
        channelIndex++;

        if (cameoActions.Count == 0)
        {
          continue;
        }

        if (cameoActions[0].IsPartOfSequence())
        {
          // is sequence of another cameo

          if (!cameoActions[0].LastStepFinished(refTime))
          {
            continue;
          }

          bool isFinished = true;

          foreach (uint cameoIndex in cameoActions[0].CameosOfThisSequence)
          {
            if ((int)cameoIndex < this.CameoActions.Count)
            {
              if (this.CameoActions[(int)cameoIndex].Count > 0)
              {
                if (!this.CameoActions[(int)cameoIndex][0].LastStepFinished(refTime))
                {
                  isFinished = false;

                  if (Logger.IsDebugEnabled)
                  {
                    Logger.DebugFormat(
                      "SEQUENCE: channelIndex:{0}# / SequenceId:{1}: wait for finishing other cameos of this sequence (channelIndex:{2} / SequenceId:{3})",
                      channelIndex,
                      cameoActions[0].SequenceIndex,
                      cameoIndex,
                      this.CameoActions[(int)cameoIndex][0].SequenceIndex);
                  }

                  // One unfinished partner is enough to hold the channel back, so the remaining
                  // partners are not checked.
                  break;
                }

                if (Logger.IsDebugEnabled)
                {
                  Logger.DebugFormat(
                    "SEQUENCE: channelIndex:{0}# / SequenceId:{1}: other cameo of this sequence (channelIndex:{2} / SequenceId:{3}) finished   {4}",
                    channelIndex,
                    cameoActions[0].SequenceIndex,
                    cameoIndex,
                    this.CameoActions[(int)cameoIndex][0].SequenceIndex,
                    cameoActions[0].GetInfoString());
                }
              }
            }
          }

          if (!isFinished)
          {
            continue;
          }
        }
        else
        {
          if (!cameoActions[0].LastStepFinished(refTime))
          {
            continue;
          }
        }

        channelIdsToHandle.Add(channelIndex);
      }
    }

    /// <summary>
    /// For each due channel, a sequence first rotates its queue; then the head step's exact type
    /// decides what happens. A single step gives a connect request, a disconnect step gives a
    /// disconnect request, and a wait step that has timed out gives failure states and a refresh. A
    /// channel that is not in a sequence is then emptied and refilled only with its new wait step,
    /// if one was made.
    /// </summary>
    private void GetActionsToDoNow(
      DateTime refTime,
      List<int> channelIdsToHandle,
      out List<int> channelIdsToRefreshUi,
      out List<int> channelIdsToDisconnect,
      out List<CameraToConnect> camerasToConnect,
      out List<int> channelIdsToSetStateToFailure,
      out List<int> channelIdsToSetStateToDisconnected)
    {
      channelIdsToRefreshUi = new List<int>();
      channelIdsToDisconnect = new List<int>();
      camerasToConnect = new List<CameraToConnect>();
      channelIdsToSetStateToFailure = new List<int>();
      channelIdsToSetStateToDisconnected = new List<int>();

      if (channelIdsToHandle == null)
      {
        return;
      }

      foreach (int channelId in channelIdsToHandle)
      {
        // Each id comes from GetChannelsToHandleNow, which only lists channels with a non-empty
        // queue, so index 0 exists.
        bool isSequence = this.CameoActions[channelId][0].IsPartOfSequence();

        if (isSequence)
        {
          // continue with next step

          Logger.InfoFormat("SEQUENCE: Continue with next sequence step; channelIndex:{0}# / last SequenceId:{1}",
            channelId, this.CameoActions[channelId][0].SequenceIndex);

          bool isSameAsBefore = false;

          // An initial first step stays at the head; it is started at refTime, marked done right
          // away and flagged for a UI refresh.
          bool isFirstStep = this.CameoActions[channelId][0].IsInitialFirstStep();

          DateTime setStartTime = refTime;

          // Later steps rotate: the head is removed and put back at the end unless it is flagged
          // DeleteWhenDone. If it goes back, the next step's start time comes from
          // GetStartTimeNextStep instead of refTime.
          if (!isFirstStep)
          {
            // remove first step, if not repeated or hold
            CameoActionSequenceStep lastCameoAction = this.CameoActions[channelId][0];

            this.CameoActions[channelId].RemoveAt(0);

            if (!lastCameoAction.DeleteWhenDone)
            {
              // add at end, if not exit-sequence-step
              this.CameoActions[channelId].Add(lastCameoAction);

              setStartTime = lastCameoAction.GetStartTimeNextStep(refTime);
            }

            // The queue can only be empty here if the removed step was flagged DeleteWhenDone and
            // was the only one left. The channel then leaves sequence mode and its partner
            // references are dropped.
            if (this.CameoActions[channelId].Count == 0)
            {
              // sequence empty

              this.controller.SetSequence(channelId, false);

              this.RemoveDependencies(channelId);

              continue;
            }

            isSequence = this.CameoActions[channelId][0].IsPartOfSequence();

            if (!isSequence)
            {
              // last sequence step finished -> sequence ending -> next activity needs UI update
              channelIdsToRefreshUi.Add(channelId);
            }

            // With a single step left, or a new head equal to the previous action, the started
            // step is marked done at once.
            if (this.CameoActions[channelId].Count == 1 || this.CameoActions[channelId][0].IsSameAction(lastCameoAction))

            {
              // repeat action on cameo (same as what is currently running) -> don't change anything
              isSameAsBefore = true;
            }
          }

          this.CameoActions[channelId][0].StepStarted(setStartTime);

          if (isFirstStep || isSameAsBefore)
          {
            this.CameoActions[channelId][0].ActionDone();
          }

          if (isFirstStep)
          {
            // at beginning of sequence -> update needs UI update
            channelIdsToRefreshUi.Add(channelId);
          }
        }

        // The controller is told the current mode of every due channel, including one whose
        // sequence has just ended.
        this.controller.SetSequence(channelId, isSequence);

        CameoActionSequenceStep itemToAdd = null;

        // Exact type comparisons are used, so a subclass of these step types matches none of the
        // branches.
        if (this.CameoActions[channelId][0].GetType() == typeof(CameoActionSingleStep))
        {
          CameraToConnect cameraToConnect = new CameraToConnect();
          cameraToConnect.CopyFrom(this.CameoActions[channelId][0]);
          cameraToConnect.ChannelIndex = channelId;

          Logger.InfoFormat("SEQUENCE: Connect channelIndex:{0}# / new SequenceId:{1}  {2}",
            channelId, this.CameoActions[channelId][0].SequenceIndex, cameraToConnect.GetInfoString());

          camerasToConnect.Add(cameraToConnect);

          // For a one-shot connect, a started wait-for-connect copy is appended. The clear below
          // then removes it together with the connect step, and it is added back, leaving the wait
          // step as the only entry.
          if (!isSequence)
          {
            itemToAdd = new CameoActionWaitForConnect();
            itemToAdd.CopyFrom(this.CameoActions[channelId][0]);
            itemToAdd.StepStarted(refTime);
            this.CameoActions[channelId].Add(itemToAdd);
          }
        }
        else if (this.CameoActions[channelId][0].GetType() == typeof(CameoActionDisconnect))
        {
          CameoActionDisconnect cameoAction = (CameoActionDisconnect)this.CameoActions[channelId][0];
          Logger.InfoFormat("SEQUENCE: Disconnect channelIndex:{0}#  {1}", channelId, cameoAction.GetInfoString());

          channelIdsToDisconnect.Add(channelId);

          if (!isSequence)
          {
            itemToAdd = new CameoActionWaitForDisconnect();
            itemToAdd.CopyFrom(this.CameoActions[channelId][0]);
            itemToAdd.StepStarted(refTime);
            this.CameoActions[channelId].Add(itemToAdd);
          }
        }
        else if (this.CameoActions[channelId][0].GetType() == typeof(CameoActionWaitForConnect))
        {
          // Whether or not it timed out, a due wait step that is not in a sequence is cleared from
          // the queue below; the timeout only adds the failure state and a refresh.
          if (this.CameoActions[channelId][0].TimedOut(refTime))
          {
            channelIdsToSetStateToFailure.Add(channelId);
            channelIdsToRefreshUi.Add(channelId);
          }
        }
        else if (this.CameoActions[channelId][0].GetType() == typeof(CameoActionWaitForDisconnect))
        {
          // A timed-out disconnect sets both failure and disconnected states.
          if (this.CameoActions[channelId][0].TimedOut(refTime))
          {
            channelIdsToSetStateToFailure.Add(channelId);
            channelIdsToSetStateToDisconnected.Add(channelId);
            channelIdsToRefreshUi.Add(channelId);
          }
        }

        // One-shot channels keep at most the new wait step, and they are removed from every
        // partner set.
        if (!isSequence)
        {
          this.RemoveDependencies(channelId);
          this.ClearChannel(channelId);

          if (itemToAdd != null)
          {
            this.CameoActions[channelId].Add(itemToAdd);
          }
        }
      }
    }

    /// <summary>
    /// Called when the controller reports an action as finished. It marks the channel's head step
    /// done and, if asked, queues a UI refresh for the next worker run. Out-of-range indexes are
    /// ignored, and any exception is logged, not rethrown.
    /// </summary>
    public void OnActionDone(int channelIndex, bool updateChannel)
    {
      if (this.Disposed)
      {
        return;
      }
      lock (this.cameoActionsListLockObject)
      {
        try
        {
          if (Logger.IsDebugEnabled)
          {
            Logger.DebugFormat("OnActionDone (channelIndex:{0}#)", channelIndex);
          }

          if (channelIndex > -1 && channelIndex < this.CameoActions.Count)
          {
            if (this.CameoActions[channelIndex].Count > 0)
            {
              this.CameoActions[channelIndex][0].ActionDone();
            }

            if (updateChannel)
            {
              this.channelIdListToRefreshUi.Add(channelIndex);
            }
          }
        }
        catch (Exception e)
        {
          Logger.ErrorFormat("Failed OnActionDone; {0}", e);
        }
      }
    }
  }
}
