// Stand-in for the outside video SDK (Ixdalin.VideoSDK.GCALib), written for this project because
// the real SDK can't be had here. A data stream names one encoder input and stream number of a
// simulated device.

namespace Ixdalin.VideoSDK.GCALib
{
    public interface IDataStream
    {
        int Encoder { get; set; }
    }

    public class DataStream : IDataStream
    {
        internal DataStream(SimulatedDevice device, string connectionString, uint input)
        {
            Device = device;
            ConnectionString = connectionString;
            Input = input;
            Encoder = 1;
        }

        /// <summary>
        /// The encoder stream number; 1 unless set.
        /// </summary>
        public int Encoder { get; set; }

        internal SimulatedDevice Device { get; private set; }

        internal string ConnectionString { get; private set; }

        internal uint Input { get; private set; }
    }
}
