using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Ixdalin.Vms.Client.MonitorWallControl.Application;
using Ixdalin.Vms.Client.MonitorWallControl.Application.UI;
using Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer;
using Xunit;
using Res = Ixdalin.Vms.Client.MonitorWallControl.Application.UI.Resources.Resources;

namespace Ixdalin.Vms.Client.MonitorWallControl.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowStartsWithItsResources()
        {
            Configuration config = new Configuration();
            string error;
            config.ReadFromCommandLine(new[] { "-c", "127.0.0.1" }, out error);
            using (Wall wall = new Wall(config.ConnectionString, config.MaxChannelCount, config.VideoMonitorNumber, config.ShowThumbnails, config.GetInstanceNumber()))
            {
                Assert.Equal("VSDK and Forms Sample", wall.Ui.Text);
                Assert.Equal(Res.MainWindowSelectLayout, wall.Part("lableSelectLayout").Text);
                Assert.Equal("Status:", wall.Part("labelStatus").Text);
                Assert.Equal(config.GetInstanceNumber().ToString(), wall.Part("labelInstanceNumber").Text);
                Assert.Equal(new Size(24, 16), ImageManager.ImageCameo.Size);
                Assert.IsType<AxHost.State>(new ComponentResourceManager(typeof(MonitorWallUI)).GetObject("axCameo1.OcxState"));
            }
            config.Dispose();
        }

        [Fact]
        public void UnknownLanguageKeepsTheSystemCultureAndStarts()
        {
            ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MonitorWallControl.exe"), "-c 127.0.2.10 -l xx-INVALID") { UseShellExecute = false };
            using (Process program = Process.Start(start))
            {
                Assert.False(program.WaitForExit(3000));
                program.Kill();
            }
        }

        [Fact]
        public void WithoutConnectionStringTheErrorIsShownInRed()
        {
            using (Wall wall = new Wall(string.Empty))
            {
                Assert.Equal("Connection String has an invalid format.", wall.Status);
                Assert.Equal(Color.Red, wall.Part("lableDecoderConnected").ForeColor);
                Assert.False(wall.Part("cbLayout").Enabled);
            }
        }
    }
}
