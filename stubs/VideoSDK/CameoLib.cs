// Stand-in for the outside video SDK (Ixdalin.VideoSDK.CameoLib), written for this project because
// the real SDK can't be had here.

namespace Ixdalin.VideoSDK.CameoLib
{
    public enum OverlayModeEnum
    {
        None = 0
    }

    /// <summary>
    /// A picture the cameo control shows, with a description of where it comes from.
    /// </summary>
    public interface ICameoImageObject
    {
        object Image { get; }

        object Information { get; }
    }
}
