/*
 * Holds an ordered list of sequence steps that starts empty; the list itself cannot be replaced
 * from outside, but its items can be changed.
 */
using System.Collections.Generic;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data.DragDropData
{
    internal sealed class SequenceInfo
    {
        #region Properties

        internal List<SequenceStep> SequenceSteps { get; private set; }
        #endregion

        #region Methods

        internal SequenceInfo()
        {
            this.SequenceSteps = new List<SequenceStep>();
        }
        #endregion
    }
}
