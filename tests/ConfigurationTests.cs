using System.Threading;
using Ixdalin.Vms.Client.MonitorWallControl.Application;
using Xunit;

namespace Ixdalin.Vms.Client.MonitorWallControl.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void ReadsNamedSwitches()
        {
            Configuration config = new Configuration();
            string error;
            config.ReadFromCommandLine(new[] { "-c", "rtsp://user:pw@127.0.0.1:554/config", "-m", "4", "/v:2", "-t", "-l=de-DE" }, out error);

            Assert.Equal(string.Empty, error);
            Assert.Equal("rtsp://user:pw@127.0.0.1:554/config", config.ConnectionString);
            Assert.Equal(4, config.MaxChannelCount);
            Assert.Equal(2, config.VideoMonitorNumber);
            Assert.True(config.ShowThumbnails);
            Assert.Equal("de-DE", config.Language);
            Assert.Equal("127.0.0.1:554/config", config.GetIpAddress());
        }

        [Fact]
        public void NamedSwitchesWithoutThumbnailsOrMonitorKeepDefaults()
        {
            Configuration config = new Configuration();
            string error;
            config.ReadFromCommandLine(new[] { "-connectionString", "127.0.0.1", "-v", "0" }, out error);

            Assert.Equal("127.0.0.1", config.ConnectionString);
            Assert.Equal(-1, config.MaxChannelCount);
            Assert.Equal(1, config.VideoMonitorNumber);
            Assert.False(config.ShowThumbnails);
            Assert.Equal(string.Empty, config.Language);
        }

        [Fact]
        public void ReadsPositionalForm()
        {
            Configuration config = new Configuration();
            string error;
            config.ReadFromCommandLine(new[] { "127.0.0.1", "6" }, out error);

            Assert.Equal(string.Empty, error);
            Assert.Equal("127.0.0.1", config.ConnectionString);
            Assert.Equal(6, config.MaxChannelCount);
            Assert.False(config.ShowThumbnails);
        }

        [Fact]
        public void PositionalCountThatIsNoNumberResetsCountAndReportsError()
        {
            Configuration config = new Configuration();
            string error;
            config.ReadFromCommandLine(new[] { "127.0.0.1", "six" }, out error);

            Assert.Equal("127.0.0.1", config.ConnectionString);
            Assert.Equal(-1, config.MaxChannelCount);
            Assert.StartsWith("Failed ReadFromCommandLine;", error);
        }

        [Fact]
        public void SecondInstanceForTheSameDecoderGetsTheNextFreeNumber()
        {
            // Each instance takes its number on its own thread, as each program does on its main
            // thread; Mono frees an owned mutex's name only once its thread has ended.
            string error;
            Configuration first = new Configuration();
            first.ReadFromCommandLine(new[] { "-c", "127.0.2.8" }, out error);
            Thread firstInstance = new Thread(() => first.GetInstanceNumber());
            firstInstance.Start();
            firstInstance.Join();
            Configuration second = new Configuration();
            second.ReadFromCommandLine(new[] { "-c", "rtsp://user:pw@127.0.2.8" }, out error);
            Configuration other = new Configuration();
            other.ReadFromCommandLine(new[] { "-c", "127.0.2.9" }, out error);

            Assert.Equal(1, first.GetInstanceNumber());
            Assert.Equal(2, second.GetInstanceNumber());
            Assert.Equal(1, other.GetInstanceNumber());

            first.Dispose();
            Configuration third = new Configuration();
            third.ReadFromCommandLine(new[] { "-c", "127.0.2.8" }, out error);
            Assert.Equal(1, third.GetInstanceNumber());

            second.Dispose();
            third.Dispose();
            other.Dispose();
        }
    }
}
