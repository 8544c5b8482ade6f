/*
 * Defines sequence step types that all carry a dwell time: a base step, a derived step with no
 * extra data, and a step holding the camera info to connect. The two derived types differ only by
 * their runtime type and by CameoToConnect.
 */
using System.Diagnostics.CodeAnalysis;

using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;

namespace Ixdalin.Vms.Client.MonitorWallControl.Data.DragDropData
{
    [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification =
        "Reviewed. Suppression is OK here. This is a DTO.")]
    internal class SequenceStep
    {
        #region Properties
        
        /// <summary>
        /// No unit or range check is made here; any int, including zero or a negative value, is
        /// accepted.
        /// </summary>
        internal int DwellTime { get; set; }
        #endregion
    }


    [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification =
        "Reviewed. Suppression is OK here. This is a DTO.")]
    internal sealed class SequenceStepCleanCameo : SequenceStep
    {
    }

    [SuppressMessage("Microsoft.StyleCop.CSharp.MaintainabilityRules", "SA1401:FieldsMustBePrivate", Justification =
        "Reviewed. Suppression is OK here. This is a DTO.")]
    internal sealed class SequenceStepConnectCamera : SequenceStep
    {
        #region Properties

        internal CameoInfo CameoToConnect { get; private set; }
        #endregion

        #region Methods

        /// <summary>
        /// The reference is stored as given, may be null, and cannot be replaced from outside the
        /// class afterwards.
        /// </summary>
        internal SequenceStepConnectCamera(CameoInfo cameoToConnect)
        {
            this.CameoToConnect = cameoToConnect;
        }
        #endregion
    }
}
