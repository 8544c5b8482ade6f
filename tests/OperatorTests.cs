using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Ixdalin.VideoSDK;
using Ixdalin.VideoSDK.Device;
using Ixdalin.Vms.Client.MonitorWallControl.AutomationLayer;
using Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo;
using Ixdalin.Vms.Client.MonitorWallControl.Data.DragDropData;
using Xunit;
using State = Ixdalin.Vms.Client.MonitorWallControl.Data.CameraInfo.CameoConnection.ConnectionState;

namespace Ixdalin.Vms.Client.MonitorWallControl.Tests
{
    /// <summary>
    /// The operator's jobs on the cameo table, through the controller and its action manager.
    /// </summary>
    public class OperatorTests
    {
        private const string Encoder = "<Encoder Id=\"{{e1}}\" EncoderConnectionString=\"rtsp://{0}/rtsp_tunnel\" />";
        private const string Cameras =
            "<CameraList>" +
            "<Camera Id=\"c1\" EncoderIdRef=\"{e1}\" LogicalNumber=\"50001\" InputNumber=\"1\" StreamNumber=\"1\" DisplayName=\"Entrance\" />" +
            "<Camera Id=\"c2\" EncoderIdRef=\"{e1}\" LogicalNumber=\"50002\" InputNumber=\"2\" StreamNumber=\"2\" DisplayName=\"Yard\" />" +
            "</CameraList>";

        internal static string Drop(string encoderList, string rest = "")
        {
            return "<VmsConfig formatversion=\"1\"><Content><EncoderList>" + encoderList + "</EncoderList>" + Cameras + rest + "</Content></VmsConfig>";
        }

        internal static string DropOf(string encoderAddress, string rest = "")
        {
            return Drop(string.Format(Encoder, encoderAddress), rest);
        }

        [Fact]
        public void DroppedCamerasFillCellsFromTheDropCell()
        {
            using (Wall wall = new Wall("127.0.1.1").Connected())
            {
                MonitorWallController controller = wall.Controller;
                Assert.False(controller.HandleDragAndDrop(-2, 4, DropOf("127.0.1.2")));
                Assert.True(controller.HandleDragAndDrop(2, 4, DropOf("127.0.1.2")));

                Wall.WaitFor(() => controller.GetState(2) == State.Connected && controller.GetState(3) == State.Connected);
                Assert.Equal("Entrance", controller.GetDisplayString(2));
                Assert.Equal("5.0001", controller.GetLogicalNumber(2));
                Assert.Equal("Yard", controller.GetDisplayString(3));
                Assert.Equal("Camera name: Yard\r\nIP-address: 127.0.1.2/rtsp_tunnel / 2\r\nLogical number: 5.0002", controller.GetTooltipString(3));
                Assert.Equal(State.Disconnected, controller.GetState(0));
            }
        }

        [Fact]
        public void CameraOnAnEncoderThatCannotBeReachedFails()
        {
            using (Wall wall = new Wall("127.0.1.3").Connected())
            {
                MonitorWallController controller = wall.Controller;
                Assert.True(controller.HandleDragAndDrop(0, 4, DropOf("encoder.example")));

                Wall.WaitFor(() => controller.GetState(0) == State.DisconnectedOnFailure);
            }
        }

        [Fact]
        public void EncryptedEncoderConnectionStringIsDecrypted()
        {
            byte[] iv = { 1, 2, 3, 4 };
            byte[] secret = ProtectedData.Protect(Encoding.UTF8.GetBytes("rtsp://127.0.1.5/rtsp_tunnel"), iv, DataProtectionScope.CurrentUser);
            string encoder = string.Format("<Encoder Id=\"{{e1}}\" EncryptionIV=\"{0}\" EncoderConnectionStringEncrypted=\"{1}\" />",
                BitConverter.ToString(iv).Replace("-", string.Empty), BitConverter.ToString(secret).Replace("-", string.Empty));

            using (Wall wall = new Wall("127.0.1.4").Connected())
            {
                MonitorWallController controller = wall.Controller;
                Assert.True(controller.HandleDragAndDrop(0, 4, Drop(encoder)));

                Wall.WaitFor(() => controller.GetState(0) == State.Connected);
                Assert.Equal("Camera name: Entrance\r\nIP-address: 127.0.1.5/rtsp_tunnel / 1\r\nLogical number: 5.0001", controller.GetTooltipString(0));
            }
        }

        [Fact]
        public void SequenceSwitchesTheCellThroughItsStepsAndRepeats()
        {
            const string sequence =
                "<Sequence>" +
                "<Step StepNumber=\"1\" DwellTime=\"1\"><Action ActionNumber=\"1\" CameraIdRef=\"c1\" /></Step>" +
                "<Step StepNumber=\"2\" DwellTime=\"1\"><Action ActionNumber=\"1\" CameraIdRef=\"c2\" /></Step>" +
                "<Step StepNumber=\"3\" DwellTime=\"1\"><Action ActionNumber=\"1\" /></Step>" +
                "</Sequence>";
            using (Wall wall = new Wall("127.0.1.6").Connected())
            {
                MonitorWallController controller = wall.Controller;
                Assert.True(controller.HandleDragAndDrop(1, 4, DropOf("127.0.1.7", sequence)));

                Wall.WaitFor(() => controller.GetDisplayString(1) == "Entrance" && controller.GetState(1) == State.Connected);
                Assert.True(controller.IsSequence(1));
                Wall.WaitFor(() => controller.GetDisplayString(1) == "Yard");
                Wall.WaitFor(() => controller.GetState(1) == State.Disconnected);
                Wall.WaitFor(() => controller.GetDisplayString(1) == "Entrance");
                Assert.True(controller.IsSequence(1));
            }

            DragDropDataReader reader = new DragDropDataReader();
            reader.Read(DropOf("127.0.1.7", sequence + sequence));
            Assert.Equal(new[] { 3, 3 }, reader.SequenceList.Select(item => item.SequenceSteps.Count));
        }

        [Fact]
        public void SequenceDroppedOnTheLastCellIsNotHeldByAHiddenChannel()
        {
            const string hiddenSequence =
                "<Sequence><Step StepNumber=\"1\" DwellTime=\"120\"><Action ActionNumber=\"1\" CameraIdRef=\"c2\" /></Step></Sequence>";
            const string twoCells =
                "<Sequence>" +
                "<Step StepNumber=\"1\" DwellTime=\"1\"><Action ActionNumber=\"1\" CameraIdRef=\"c1\" /><Action ActionNumber=\"2\" CameraIdRef=\"c2\" /></Step>" +
                "<Step StepNumber=\"2\" DwellTime=\"1\"><Action ActionNumber=\"1\" CameraIdRef=\"c2\" /><Action ActionNumber=\"2\" CameraIdRef=\"c1\" /></Step>" +
                "</Sequence>";
            using (Wall wall = new Wall("127.0.1.17").Connected())
            {
                MonitorWallController controller = wall.Controller;
                Assert.True(controller.HandleDragAndDrop(4, 16, DropOf("127.0.1.18", hiddenSequence)));
                Assert.True(controller.HandleDragAndDrop(3, 4, DropOf("127.0.1.18", twoCells)));

                Wall.WaitFor(() => controller.GetDisplayString(3) == "Entrance");
                Wall.WaitFor(() => controller.GetDisplayString(3) == "Yard");
            }
        }

        [Fact]
        public void ClearStopsTheSequenceAndClearAllEmptiesEveryCell()
        {
            const string sequence =
                "<Sequence>" +
                "<Step StepNumber=\"1\" DwellTime=\"1\"><Action ActionNumber=\"1\" CameraIdRef=\"c1\" /></Step>" +
                "<Step StepNumber=\"2\" DwellTime=\"1\"><Action ActionNumber=\"1\" CameraIdRef=\"c2\" /></Step>" +
                "</Sequence>";
            using (Wall wall = new Wall("127.0.1.8").Connected())
            {
                MonitorWallController controller = wall.Controller;
                Assert.True(controller.HandleDragAndDrop(0, 4, DropOf("127.0.1.9", sequence)));
                Assert.True(controller.HandleDragAndDrop(2, 4, DropOf("127.0.1.9")));
                Wall.WaitFor(() => controller.IsSequence(0) && controller.GetState(0) == State.Connected && controller.GetState(3) == State.Connected);

                Assert.True(controller.DisconnectChannel(0));
                Wall.WaitFor(() => controller.GetState(0) == State.Disconnected && !controller.IsSequence(0));
                Thread.Sleep(2500);
                Assert.Equal(State.Disconnected, controller.GetState(0));

                Assert.True(controller.DisconnectAllChannels());
                Wall.WaitFor(() => controller.GetState(2) == State.Disconnected && controller.GetState(3) == State.Disconnected);
            }
        }

        [Fact]
        public void DecoderThatGoesAwayAndComesBackShowsTheCellsItHolds()
        {
            using (Wall wall = new Wall("127.0.1.10").Connected())
            {
                MonitorWallController controller = wall.Controller;
                Assert.True(controller.HandleDragAndDrop(0, 4, DropOf("127.0.1.11")));
                Wall.WaitFor(() => controller.GetState(0) == State.Connected);

                DeviceSimulator.Drop("127.0.1.10");
                Wall.WaitFor(() => wall.Status == "Not connected!");
                Assert.False(controller.IsDecoderConnected());
                Assert.Equal(0u, controller.ChannelCount());
                Assert.False(controller.DisconnectAllChannels());
                controller.AddCameraConfigurationIfNew(new CameoInfo());

                DeviceSimulator.Restore("127.0.1.10");
                controller.CheckConnectionToDecoder();
                Wall.WaitFor(() => controller.IsDecoderConnected() && controller.GetState(0) == State.Connected);
                Assert.Equal("127.0.1.11/rtsp_tunnel / 1", controller.GetDisplayString(0));
            }
        }

        [Fact]
        public void EncoderThatDropsAndReturnsGetsItsCellsConnectedAgain()
        {
            using (Wall wall = new Wall("127.0.1.12").Connected())
            {
                MonitorWallController controller = wall.Controller;
                Assert.True(controller.HandleDragAndDrop(0, 4, DropOf("127.0.1.13")));
                Wall.WaitFor(() => controller.GetState(0) == State.Connected && controller.GetState(1) == State.Connected);

                DeviceSimulator.Drop("127.0.1.13/rtsp_tunnel");
                Wall.WaitFor(() => controller.GetState(0) == State.DisconnectedOnFailure && controller.GetState(1) == State.DisconnectedOnFailure);

                DeviceSimulator.Restore("127.0.1.13/rtsp_tunnel");
                Wall.WaitFor(() => controller.GetState(0) == State.Connected && controller.GetState(1) == State.Connected);
            }
        }

        [Fact]
        public void ClosingStopsTheWorkersAndReleasesTheDecoder()
        {
            Wall wall = new Wall("127.0.1.14").Connected();
            DeviceProxy decoder = (DeviceProxy)Wall.Field(wall.OutputManager, "deviceProxyDecoder");
            Thread worker = (Thread)Wall.Field(Wall.Field(wall.Controller, "cameoActionMgr"), "thread");
            MonitorWallController controller = wall.Controller;

            wall.Dispose();

            Assert.False(worker.IsAlive);
            Assert.False(controller.IsDecoderConnected());
            Assert.Equal(ConnectResultEnum.ConnectResult_Server_Unreachable, decoder.ConnectionState);
        }

        [Fact]
        public void ReaderRefusesADoctypeAndCamerasWithoutEncoder()
        {
            DragDropDataReader reader = new DragDropDataReader();
            reader.Read("<!DOCTYPE VmsConfig [<!ENTITY x \"y\">]>" + DropOf("127.0.1.15"));
            Assert.Empty(reader.CameraList);

            reader = new DragDropDataReader();
            reader.Read(Drop("<Encoder Id=\"{other}\" EncoderConnectionString=\"rtsp://127.0.1.15/rtsp_tunnel\" />"));
            Assert.Single(reader.EncoderList);
            Assert.Empty(reader.CameraList);

            using (Wall wall = new Wall("127.0.1.16").Connected())
            {
                Assert.False(wall.Controller.HandleDragAndDrop(0, 4, "<!DOCTYPE VmsConfig [<!ENTITY x \"y\">]>" + DropOf("127.0.1.15")));
                Assert.False(wall.Controller.HandleDragAndDrop(0, 4, Drop("<Encoder Id=\"{other}\" EncoderConnectionString=\"rtsp://127.0.1.15/rtsp_tunnel\" />")));
                Thread.Sleep(500);
                Assert.Equal(State.Disconnected, wall.Controller.GetState(0));
            }
        }
    }
}
