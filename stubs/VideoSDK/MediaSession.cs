// Stand-in for the outside video SDK (Ixdalin.VideoSDK), written for this project because the
// real SDK can't be had here. A media session is what a simulated decoder channel shows.

namespace Ixdalin.VideoSDK
{
    public interface IMediaSession2
    {
        int SourceID { get; }
    }

    public class MediaSession : IMediaSession2
    {
        internal MediaSession(string sourceUrl, int sourceId, int streamNumber)
        {
            SourceURL = sourceUrl;
            SourceID = sourceId;
            StreamNumber = streamNumber;
        }

        /// <summary>
        /// The encoder connection string the stream came from.
        /// </summary>
        public string SourceURL { get; private set; }

        /// <summary>
        /// The encoder input the stream came from.
        /// </summary>
        public int SourceID { get; private set; }

        internal int StreamNumber { get; private set; }
    }
}
