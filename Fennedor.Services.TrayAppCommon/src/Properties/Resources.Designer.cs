namespace Fennedor.Services.TrayAppCommon.Properties {
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("ResXFileCodeGenerator", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Fennedor.Services.TrayAppCommon.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        
        internal static string About {
            get {
                return ResourceManager.GetString("About", resourceCulture);
            }
        }
        
        
        internal static string CantConnectTo {
            get {
                return ResourceManager.GetString("CantConnectTo", resourceCulture);
            }
        }
        
        
        internal static string Downloading {
            get {
                return ResourceManager.GetString("Downloading", resourceCulture);
            }
        }
        
        
        internal static string DownloadInterrupted {
            get {
                return ResourceManager.GetString("DownloadInterrupted", resourceCulture);
            }
        }
        
        
        internal static string ExitTrayApp {
            get {
                return ResourceManager.GetString("ExitTrayApp", resourceCulture);
            }
        }
        
        
        internal static string FailedToStart {
            get {
                return ResourceManager.GetString("FailedToStart", resourceCulture);
            }
        }
        
        
        internal static string InstallUpdate {
            get {
                return ResourceManager.GetString("InstallUpdate", resourceCulture);
            }
        }
        
        
        internal static string ReactivIsStillRunning {
            get {
                return ResourceManager.GetString("ReactivIsStillRunning", resourceCulture);
            }
        }
        
        
        internal static string UpdateIsAvailable {
            get {
                return ResourceManager.GetString("UpdateIsAvailable", resourceCulture);
            }
        }
        
        
        internal static global::System.Drawing.Icon IWB {
            get {
                object obj = ResourceManager.GetObject("IWB", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        
        internal static global::System.Drawing.Icon IWB_UpdateAvailable {
            get {
                object obj = ResourceManager.GetObject("IWB_UpdateAvailable", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        
        internal static global::System.Drawing.Icon PRO {
            get {
                object obj = ResourceManager.GetObject("PRO", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        
        internal static global::System.Drawing.Icon PRO_UpdateAvailable {
            get {
                object obj = ResourceManager.GetObject("PRO_UpdateAvailable", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
        
        
        internal static global::System.Drawing.Icon WALL {
            get {
                object obj = ResourceManager.GetObject("WALL", resourceCulture);
                return ((global::System.Drawing.Icon)(obj));
            }
        }
    }
}
