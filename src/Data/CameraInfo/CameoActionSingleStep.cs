/*
 * Member-free step type; it keeps the base step's timing and camera data unchanged.
 */
namespace Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo
{
    internal sealed class CameoActionSingleStep : CameoActionSequenceStep
    {
    }
}
