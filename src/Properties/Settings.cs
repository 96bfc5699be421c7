/*
 * Per-user settings backed by ApplicationSettingsBase. Each property reads and writes the indexer
 * under its own name through nameof, so renaming a property also renames the stored key. Changes
 * are written to disk only when Save is called on Default.
 */
using System.Configuration;

namespace JournalWork.Properties
{
    /// <summary>
    /// Пользовательские настройки: логин и пароль окна авторизации, версия программы.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// A single shared instance, wrapped by Synchronized so that indexer access is serialized.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string userName
        {
            get { return (string)this[nameof(userName)]; }
            set { this[nameof(userName)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string userPass
        {
            get { return (string)this[nameof(userPass)]; }
            set { this[nameof(userPass)] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string version
        {
            get { return (string)this[nameof(version)]; }
            set { this[nameof(version)] = value; }
        }
    }
}
