namespace PrineVik.Properties {

    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((resourceMan == null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("PrineVik.Properties.Resources", typeof(Resources).Assembly);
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
        
        internal static System.Drawing.Icon Tormera {
            get {
                object obj = ResourceManager.GetObject("Tormera", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon Icon1 {
            get {
                object obj = ResourceManager.GetObject("Icon1", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon Icon2 {
            get {
                object obj = ResourceManager.GetObject("Icon2", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon Icon3 {
            get {
                object obj = ResourceManager.GetObject("Icon3", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }

        internal static System.Drawing.Icon IconMore {
            get {
                object obj = ResourceManager.GetObject("IconMore", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static string IDS_PRINEVIK {
            get {
                return ResourceManager.GetString("IDS_PRINEVIK", resourceCulture);
            }
        }
        
        internal static string IDS_TORMERA_TRAY_AUTO_START {
            get {
                return ResourceManager.GetString("IDS_TORMERA_TRAY_AUTO_START", resourceCulture);
            }
        }
        
        internal static string IDS_BUY_NOW {
            get {
                return ResourceManager.GetString("IDS_BUY_NOW", resourceCulture);
            }
        }
        
        internal static string IDS_CLOSE_TORMERA {
            get {
                return ResourceManager.GetString("IDS_CLOSE_TORMERA", resourceCulture);
            }
        }
        
        internal static string IDS_CLOSE_TORMERA_TRAY {
            get {
                return ResourceManager.GetString("IDS_CLOSE_TORMERA_TRAY", resourceCulture);
            }
        }
        
        internal static string IDS_MINIMIZE_TORMERA {
            get {
                return ResourceManager.GetString("IDS_MINIMIZE_TORMERA", resourceCulture);
            }
        }
        
        internal static string IDS_MINIMIZE_BEHAVIOR {
            get {
                return ResourceManager.GetString("IDS_MINIMIZE_BEHAVIOR", resourceCulture);
            }
        }
        
        internal static string IDS_NEXT {
            get {
                return ResourceManager.GetString("IDS_NEXT", resourceCulture);
            }
        }
        
        internal static string IDS_PAUSE {
            get {
                return ResourceManager.GetString("IDS_PAUSE", resourceCulture);
            }
        }
        
        internal static string IDS_PLAY {
            get {
                return ResourceManager.GetString("IDS_PLAY", resourceCulture);
            }
        }
        
        internal static string IDS_PREVIOUS {
            get {
                return ResourceManager.GetString("IDS_PREVIOUS", resourceCulture);
            }
        }
        
        internal static string IDS_RESUME {
            get {
                return ResourceManager.GetString("IDS_RESUME", resourceCulture);
            }
        }
        
        internal static string IDS_SHOW_TORMERA {
            get {
                return ResourceManager.GetString("IDS_SHOW_TORMERA", resourceCulture);
            }
        }
        
        internal static string IDS_START_TORMERA {
            get {
                return ResourceManager.GetString("IDS_START_TORMERA", resourceCulture);
            }
        }
        
        internal static string IDS_STOP {
            get {
                return ResourceManager.GetString("IDS_STOP", resourceCulture);
            }
        }
        
        internal static string IDS_STOP_ALL {
            get {
                return ResourceManager.GetString("IDS_STOP_ALL", resourceCulture);
            }
        }
        
        internal static string IDS_UPDATE_AVAILABLE {
            get {
                return ResourceManager.GetString("IDS_UPDATE_AVAILABLE", resourceCulture);
            }
        }
        
        internal static string IDS_UPGRADE_NOW {
            get {
                return ResourceManager.GetString("IDS_UPGRADE_NOW", resourceCulture);
            }
        }
        
        internal static System.Drawing.Icon stash {
            get {
                object obj = ResourceManager.GetObject("stash", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon stash1 {
            get {
                object obj = ResourceManager.GetObject("stash1", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon stash2 {
            get {
                object obj = ResourceManager.GetObject("stash2", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon stash3 {
            get {
                object obj = ResourceManager.GetObject("stash3", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        internal static System.Drawing.Icon stashMore {
            get {
                object obj = ResourceManager.GetObject("stashMore", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
    }
}
