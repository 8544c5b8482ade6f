using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Ixdalin.Vms.Client.MonitorWallControl.Application.UI;
using Ixdalin.Vms.Client.MonitorWallControl.AutomationLayer;
using Ixdalin.Vms.Client.MonitorWallControl.DeviceLayer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ixdalin.Vms.Client.MonitorWallControl.Tests
{
    /// <summary>
    /// The main window started as Program starts it, with a way to reach its parts.
    /// </summary>
    internal sealed class Wall : IDisposable
    {
        internal readonly MonitorWallUI Ui = new MonitorWallUI();

        /// <summary>
        /// The arguments are passed to Startup unchanged, so tests get the same startup path as the
        /// running program.
        /// </summary>
        internal Wall(string connectionString, int maxChannelCount = -1, int videoMonitorNumber = 1, bool showThumbnails = false, int instanceNumber = 1)
        {
            Ui.Startup(connectionString, maxChannelCount, videoMonitorNumber, showThumbnails, instanceNumber);
        }

        internal MonitorWallController Controller
        {
            // Read by field name through reflection, so renaming that field breaks these tests
            // only at run time.
            get { return (MonitorWallController)Field(Ui, "controller"); }
        }

        internal VideoOutputManager OutputManager
        {
            get { return (VideoOutputManager)Field(Controller, "vsdkOutputMgr"); }
        }

        internal Control Part(string name)
        {
            return Ui.Controls[name];
        }

        internal string Status
        {
            get { return Part("lableDecoderConnected").Text; }
        }

        /// <summary>
        /// Returns this so a test can chain it onto the constructor.
        /// </summary>
        internal Wall Connected()
        {
            WaitFor(() => Controller.IsDecoderConnected());
            return this;
        }

        /// <summary>
        /// Private fields declared on a base class are not returned by GetField on a derived type,
        /// so the search climbs the base types. A name found nowhere ends in a
        /// NullReferenceException once the chain runs out.
        /// </summary>
        internal static object Field(object owner, string name)
        {
            Type type = owner.GetType();
            while (type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic) == null)
            {
                type = type.BaseType;
            }
            return type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        /// <summary>
        /// The condition is checked before any timeout test, so it always runs at least once.
        /// Polling every 20 ms, the wait can run slightly past the given seconds.
        /// </summary>
        internal static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > until)
                {
                    throw new TimeoutException("Condition not met in time.");
                }
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            Ui.Dispose();
        }
    }
}
