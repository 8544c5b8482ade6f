/*
 * Tracks the timing of one step in a camera sequence, on top of the camera data it inherits.
 * StepStarted fixes the start, derives the planned end (start plus dwell seconds) and a later hard
 * timeout, and clears any earlier completion mark. ActionDone then records completion.
 * SetDwellTime must run before StepStarted, because both end times are computed from the dwell
 * value at that moment.
 */
using System;
using System.Collections.Generic;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo
{
    internal class CameoActionSequenceStep : CameoInfo
    {
        #region Private Members
        private int dwellTime;                        // Sekunden bis zum nächsten Schritt
        private DateTime timeStepStarted;             // zeitpunkt des Schrittanfangs
        private DateTime timeStepUntil;               // geplanter Zeitpunkt: Aktionsschrittende
        private DateTime timeStepUntilTimeout;        // spätester Zeitpunkt: Aktionsschrittende
        private DateTime timeStepFinished;            // tatsächlicher Zeitpunkt des Aktionsschrittende

        internal readonly List<uint> CameosOfThisSequence;
        internal int SequenceIndex;
        internal bool DeleteWhenDone;

        /// <return>Liefert aktuelle zeitinformation.</return>
        internal static DateTime GetTimeNow()
        {
            return DateTime.UtcNow;
        }
        #endregion Private Members

        /// <summary>
        /// Ctor
        /// </summary>
        internal CameoActionSequenceStep()
        {
            // A dwell of -1 marks a step outside any sequence; IsPartOfSequence treats any value
            // of 0 or more as a sequence step.
            dwellTime = -1;
            timeStepStarted = DateTime.MinValue;
            timeStepUntil = DateTime.MinValue;
            timeStepUntilTimeout = DateTime.MinValue;
            timeStepFinished = DateTime.MinValue;
            CameosOfThisSequence = new List<uint>();
            SequenceIndex = -1;
            DeleteWhenDone = false;
        }

        internal bool IsPartOfSequence()
        {
            return dwellTime > -1;
        }

        internal void SetDwellTime(int newDwellTime)
        {
            dwellTime = newDwellTime;
        }

        internal void StepStarted(DateTime now)
        {
            timeStepStarted = now;
            timeStepFinished = DateTime.MinValue;
            CalculateUntilTime();
        }

        /// <summary>
        /// Keeps the sequence on its planned cadence while it is at most one dwell late, and
        /// otherwise restarts from now. For example, with a start at 10:00:00 and 5 s dwell the
        /// planned end is 10:00:05, so at 10:00:08 the next step starts at 10:00:05, but at
        /// 10:00:12 it starts at 10:00:12.
        /// </summary>
        internal DateTime GetStartTimeNextStep(DateTime now)
        {
            return now <= timeStepUntil + new TimeSpan(0, 0, dwellTime) ? timeStepUntil : now;
        }

        internal void CalculateUntilTime()
        {
            timeStepUntil = timeStepStarted + new TimeSpan(0, 0, dwellTime);
            timeStepUntilTimeout = timeStepUntil + new TimeSpan(0, 0, MonitorWallConstants.TimeoutToFinishSequenceStep);
        }

        internal void ActionDone()
        {
            timeStepFinished = GetTimeNow();
        }

        internal bool IsInitialFirstStep()
        {
            return timeStepStarted == DateTime.MinValue;
        }

        internal bool TimedOut(DateTime now)
        {
            return now >= timeStepUntilTimeout;
        }

        internal bool LastStepFinished(DateTime now)
        {
            // Until ActionDone is called the step ends only at the hard timeout; once it is done
            // it ends at the planned time.
            return timeStepFinished == DateTime.MinValue ? TimedOut(now) : now >= timeStepUntil;
        }

        internal override string GetInfoString()
        {
            return string.Format("ActionType:SingleStep, DwellTime:{0}, timeStepStarted:{1}, timeStepUntil:{2}, timeStepFinished:{3}, CameosOfThisSequence.Count:{4}, sequenceId:{5}, DeleteWhenDone:{6}  {7}"
                                 , dwellTime, timeStepStarted, timeStepUntil, timeStepFinished, CameosOfThisSequence.Count, SequenceIndex, DeleteWhenDone, base.GetInfoString());
        }

        /// <summary>
        /// Requires the exact same runtime type, so a disconnect step and a single step for the
        /// same encoder input are different actions.
        /// </summary>
        internal bool IsSameAction(CameoActionSequenceStep other)
        {
            var myType = GetType();
            var otherType = other.GetType();

            return myType == otherType && EncoderNameOrIpAddress == other.EncoderNameOrIpAddress && InputNumber == other.InputNumber;
        }
    }
}
