namespace Ixdalin.Vms.Client.MonitorWallControl.Application.UI.Resources {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class Resources {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Ixdalin.Vms.Client.MonitorWallControl.Application.UI.Resources.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        internal static System.Drawing.Bitmap CameraBlue_24x16 {
            get {
                object obj = ResourceManager.GetObject("CameraBlue_24x16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        internal static string ConnectionStringArgumentError {
            get {
                return ResourceManager.GetString("ConnectionStringArgumentError", resourceCulture);
            }
        }
        internal static string ConnectionStringConnected {
            get {
                return ResourceManager.GetString("ConnectionStringConnected", resourceCulture);
            }
        }
        internal static string ConnectionStringConnectingTo {
            get {
                return ResourceManager.GetString("ConnectionStringConnectingTo", resourceCulture);
            }
        }
        internal static string ConnectionStringNotConnected {
            get {
                return ResourceManager.GetString("ConnectionStringNotConnected", resourceCulture);
            }
        }
        internal static string ContextMenuClear {
            get {
                return ResourceManager.GetString("ContextMenuClear", resourceCulture);
            }
        }
        internal static string ContextMenuClearAll {
            get {
                return ResourceManager.GetString("ContextMenuClearAll", resourceCulture);
            }
        }
        internal static string ContextMenuSaveConfig {
            get {
                return ResourceManager.GetString("ContextMenuSaveConfig", resourceCulture);
            }
        }
        internal static string EmptyAddress {
            get {
                return ResourceManager.GetString("EmptyAddress", resourceCulture);
            }
        }
        internal static System.Drawing.Bitmap FailureSymbol {
            get {
                object obj = ResourceManager.GetObject("FailureSymbol", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        internal static string InvalidMonitorNumber {
            get {
                return ResourceManager.GetString("InvalidMonitorNumber", resourceCulture);
            }
        }
        internal static string MainWindowSelectLayout {
            get {
                return ResourceManager.GetString("MainWindowSelectLayout", resourceCulture);
            }
        }
        internal static string MainWindowStatus {
            get {
                return ResourceManager.GetString("MainWindowStatus", resourceCulture);
            }
        }
        internal static string MainWindowTitle {
            get {
                return ResourceManager.GetString("MainWindowTitle", resourceCulture);
            }
        }
        internal static System.Drawing.Bitmap SequencePlay_16 {
            get {
                object obj = ResourceManager.GetObject("SequencePlay_16", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        internal static string TooltipCameraName {
            get {
                return ResourceManager.GetString("TooltipCameraName", resourceCulture);
            }
        }
        internal static string TooltipIpAddress {
            get {
                return ResourceManager.GetString("TooltipIpAddress", resourceCulture);
            }
        }
        internal static string TooltipLogicalNumber {
            get {
                return ResourceManager.GetString("TooltipLogicalNumber", resourceCulture);
            }
        }
        internal static System.Drawing.Bitmap WaitSymbol {
            get {
                object obj = ResourceManager.GetObject("WaitSymbol", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}
