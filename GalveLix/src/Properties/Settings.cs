using System.Configuration;

namespace GalveLix.Properties
{
    /// <summary>
    /// The user's settings, kept between runs: the chosen host interface, the device filter, the
    /// search port and the last folders of each file kind.
    /// </summary>
    internal sealed partial class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string InterfaceInfo
        {
            get { return (string)this["InterfaceInfo"]; }
            set { this["InterfaceInfo"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int ShowDevices
        {
            get { return (int)this["ShowDevices"]; }
            set { this["ShowDevices"] = value; }
        }

        /// <summary>
        /// The port units are searched on; by default the finder's discovery port.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("30303")]
        public int BroadcastPort
        {
            get { return (int)this["BroadcastPort"]; }
            set { this["BroadcastPort"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string KfgPath
        {
            get { return (string)this["KfgPath"]; }
            set { this["KfgPath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string KuflPath
        {
            get { return (string)this["KuflPath"]; }
            set { this["KuflPath"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string KoefPath
        {
            get { return (string)this["KoefPath"]; }
            set { this["KoefPath"] = value; }
        }
    }
}
