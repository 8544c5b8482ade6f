using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Reflection;
using Ixdalin.Vms.Client.MonitorWallControl.AutomationLayer;
using Ixdalin.Vms.Client.MonitorWallControl.Data;
using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
using Xunit;
using State = Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo.CameoConnection.ConnectionState;

namespace Ixdalin.Vms.Client.MonitorWallControl.Tests
{
    /// <summary>
    /// Thumbnails, the camera file and instance numbers.
    /// </summary>
    public class StartOptionTests
    {
        private static Image Snapshot(MonitorWallController controller, int channelIndex)
        {
            Image overlay, waitSymbol;
            return controller.GetSnapshot(channelIndex, State.Connected, out overlay, out waitSymbol);
        }

        [Fact]
        public void ThumbnailsAreTakenFromTheEncoderAndRefreshedWhenTimedOut()
        {
            using (Wall wall = new Wall("127.0.2.1", showThumbnails: true).Connected())
            {
                MonitorWallController controller = wall.Controller;
                Assert.True(controller.HandleDragAndDrop(0, 4, OperatorTests.DropOf("127.0.2.2")));
                Wall.WaitFor(() => controller.GetState(0) == State.Connected);

                Wall.WaitFor(() => Snapshot(controller, 0) != null);
                Image first = Snapshot(controller, 0);

                IDictionary images = (IDictionary)Wall.Field(Wall.Field(controller, "imageMgr"), "cameraImages");
                CameraImage cameraImage = (CameraImage)images["127.0.2.2/rtsp_tunnel___1"];
                typeof(CameraImage).GetProperty("SnapshotTime", BindingFlags.Instance | BindingFlags.NonPublic)
                    .SetValue(cameraImage, DateTime.UtcNow.AddSeconds(-61));
                Wall.WaitFor(() => !ReferenceEquals(first, Snapshot(controller, 0)));
            }
        }

        [Fact]
        public void WithoutThumbnailsTheCellsDrawTheDefaultImages()
        {
            using (Wall wall = new Wall("127.0.2.3").Connected())
            {
                MonitorWallController controller = wall.Controller;
                Assert.True(controller.HandleDragAndDrop(0, 4, OperatorTests.DropOf("127.0.2.4")));
                Wall.WaitFor(() => controller.GetState(0) == State.Connected);

                Assert.Null(Snapshot(controller, 0));
                Assert.Null(Wall.Field(controller, "imageMgr"));
            }
        }

        [Fact]
        public void CameraFileNamesTheCamerasAndIsReadAgainWhenChanged()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string file = Path.Combine(folder, "cameras.cfg");
            Directory.CreateDirectory(folder);
            File.WriteAllText(file, "50001\tGate\trtsp://admin:pw@127.0.2.5/rtsp_tunnel\t2\n1\tBroken\t127.0.2.5\tx\n");
            using (ConfiguredCameras cameras = new ConfiguredCameras(folder, "cameras.cfg"))
            {
                cameras.InitFromFile();
                Assert.Equal(1, cameras.NumberOfCameras);
                CameoInfo gate = cameras.Get("127.0.2.5/rtsp_tunnel___2");
                Assert.Equal("Gate", gate.CameraName);
                Assert.Equal("5.0001", gate.LogicalNumber);
                Assert.Equal("rtsp://admin:pw@127.0.2.5/rtsp_tunnel", cameras.GetConnectionString("127.0.2.5/rtsp_tunnel"));

                File.WriteAllText(file, "50009\tBack gate\trtsp://admin:new@127.0.2.5/rtsp_tunnel\t2\n");
                Wall.WaitFor(() => cameras.Get("127.0.2.5/rtsp_tunnel___2").CameraName == "Back gate");
                Assert.Equal("rtsp://admin:new@127.0.2.5/rtsp_tunnel", cameras.GetConnectionString("127.0.2.5/rtsp_tunnel"));
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void CameraTheDecoderReportsIsShownWithTheNameFromTheCameraFile()
        {
            using (Wall wall = new Wall("127.0.2.6").Connected())
            {
                Assert.True(wall.Controller.HandleDragAndDrop(0, 4, OperatorTests.DropOf("127.0.2.7")));
                Wall.WaitFor(() => wall.Controller.GetState(0) == State.Connected);
            }

            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Vendor\VMS");
            string file = Path.Combine(folder, "MonitorWallControl.cfg");
            Directory.CreateDirectory(folder);
            string kept = File.Exists(file) ? File.ReadAllText(file) : null;
            File.WriteAllText(file, "70001\tLoading bay\trtsp://127.0.2.7/rtsp_tunnel\t1\n");
            try
            {
                using (Wall wall = new Wall("127.0.2.6").Connected())
                {
                    Wall.WaitFor(() => wall.Controller.GetState(0) == State.Connected);
                    Assert.Equal("Loading bay", wall.Controller.GetDisplayString(0));
                    Assert.Equal("7.0001", wall.Controller.GetLogicalNumber(0));
                }
            }
            finally
            {
                if (kept == null)
                {
                    File.Delete(file);
                }
                else
                {
                    File.WriteAllText(file, kept);
                }
            }
        }
    }
}
