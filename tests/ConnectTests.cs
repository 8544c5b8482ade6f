using System.Linq;
using System.Windows.Forms;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using Xunit;

namespace Ixdalin.Vms.Client.MonitorWallControl.Tests
{
    public class ConnectTests
    {
        [Fact]
        public void ConnectsToTheDecoderAndListsItsSupportedLayouts()
        {
            using (Wall wall = new Wall("rtsp://admin:secret@127.0.0.2/config").Connected())
            {
                Wall.WaitFor(() => wall.Status == "Connected to 127.0.0.2/config - monitor 1");
                ComboBox layouts = (ComboBox)wall.Part("cbLayout");
                Assert.True(layouts.Enabled);
                Assert.Equal(new[] { "1 x 1", "2 x 2", "3 x 3", "4 x 4", "1 x 1 + 7 (bottom right)" },
                    layouts.Items.Cast<Layout>().Select(l => l.LayoutName).ToArray());
                Assert.Equal("2 x 2", layouts.Text);
                Assert.Equal(16u, wall.Controller.ChannelCount());
            }
        }

        [Fact]
        public void ChoosingALayoutRegridsTheTableAndSetsItOnTheDecoder()
        {
            using (Wall wall = new Wall("127.0.0.3").Connected())
            {
                ComboBox layouts = (ComboBox)wall.Part("cbLayout");
                Wall.WaitFor(() => layouts.Text == "2 x 2");
                // The decoder's layout event comes back on another thread; each choice waits for it,
                // so a late event can't reselect the layout under the next one.
                int reported = 0;
                wall.OutputManager.SelectedLayoutChanged += id => reported = id;
                layouts.SelectedItem = layouts.Items.Cast<Layout>().Single(l => l.LayoutName == "3 x 3");
                Wall.WaitFor(() => reported == 0x0003);

                TableLayoutPanel table = (TableLayoutPanel)wall.Part("tableLayout");
                Assert.Equal(3, table.ColumnCount);
                Assert.Equal(3, table.RowCount);
                Assert.Equal(0x0003, wall.OutputManager.GetCurrentLayoutId());

                // One big cameo over the top-left 3x3 cells, 7 thumbnails at the right and bottom.
                layouts.SelectedItem = layouts.Items.Cast<Layout>().Single(l => l.LayoutName == "1 x 1 + 7 (bottom right)");
                Wall.WaitFor(() => reported == 0x0271);
                Assert.Equal(4, table.ColumnCount);
                Assert.Equal(4, table.RowCount);
                LayoutMapper mapper = (LayoutMapper)Wall.Field(wall.Ui, "layoutMapper");
                Assert.Equal(0, mapper.CalculateChannelIndexFromGridIndex(mapper.GetGridIndexFromPosition(1, 1)));
                Assert.Equal(0, mapper.CalculateChannelIndexFromGridIndex(mapper.GetGridIndexFromPosition(2, 2)));
                Assert.Equal(4, mapper.CalculateChannelIndexFromGridIndex(mapper.GetGridIndexFromPosition(0, 3)));
            }
        }

        [Fact]
        public void MaxChannelCountCapsTheChannels()
        {
            using (Wall wall = new Wall("127.0.0.4", maxChannelCount: 6).Connected())
            {
                Assert.Equal(6u, wall.Controller.ChannelCount());
            }
        }

        [Fact]
        public void MonitorNumberPastTheDecodersShowsInvalidMonitor()
        {
            using (Wall wall = new Wall("127.0.0.5", videoMonitorNumber: 3))
            {
                Wall.WaitFor(() => wall.Status == "invalid monitor number detected");
                Assert.False(wall.Controller.IsDecoderConnected());
                Assert.False(wall.Part("cbLayout").Enabled);
            }
        }

        [Fact]
        public void AddressThatIsNotThisMachineShowsNotConnected()
        {
            using (Wall wall = new Wall("decoder.example"))
            {
                Wall.WaitFor(() => wall.Status == "Not connected!");
                Assert.False(wall.Controller.IsDecoderConnected());
                Assert.False(wall.Part("cbLayout").Enabled);
                Assert.Empty(((ComboBox)wall.Part("cbLayout")).Items);
            }
        }
    }
}
