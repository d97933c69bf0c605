namespace Fennedor.Reactiv.Controls.Properties {
    
    // Licensing product IDs read by EventLogHelper for the portal requests. No IDs ship with the
    // sources, so each is empty until set in the application settings.
    internal sealed partial class Settings {
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool UseWallSpecificLicense {
            get {
                return ((bool)(this["UseWallSpecificLicense"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PROD_WALL_ID {
            get {
                return ((string)(this["PROD_WALL_ID"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string TEST_IWB_ID {
            get {
                return ((string)(this["TEST_IWB_ID"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PROD_IWB_ID {
            get {
                return ((string)(this["PROD_IWB_ID"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string PROD_LAPTOP_ID {
            get {
                return ((string)(this["PROD_LAPTOP_ID"]));
            }
        }
    }
}
