/*
 * Keeps the remembered sign-in name and password as user-scoped settings that both start as empty
 * strings, shared through one Default instance wrapped by Synchronized so that access from several
 * threads is serialized.
 */
using System.Configuration;

namespace 产品图片生成.Properties
{
    /// <summary>User-scoped settings (the remembered sign-in), kept in the user's settings file.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default { get { return defaultInstance; } }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RememberedUsername
        {
            // The indexer key must match the property name, because the settings provider stores
            // and finds each value under that name.
            get { return (string)this["RememberedUsername"]; }
            set { this["RememberedUsername"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string RememberedPassword
        {
            get { return (string)this["RememberedPassword"]; }
            set { this["RememberedPassword"] = value; }
        }
    }
}
