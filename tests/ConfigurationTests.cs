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
    }
}
