/*
 * Member-free step type; IsSameAction tells it apart only by its runtime type.
 */
namespace Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo
{
    internal sealed class CameoActionWaitForDisconnect : CameoActionSequenceStep
    {
    }
}
