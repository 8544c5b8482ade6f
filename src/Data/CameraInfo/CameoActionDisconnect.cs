/*
 * Marks a sequence step as a disconnect action and puts that action type first in its debug info
 * string.
 */
namespace Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo
{
    internal sealed class CameoActionDisconnect : CameoActionSequenceStep
    {
        internal override string GetInfoString()
        {
            return string.Format("ActionType:Disconnect,  {0}", base.GetInfoString());
        }
    }
}
