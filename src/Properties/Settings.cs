/*
 * Read-only, app-scoped settings whose defaults come from the attributes unless the exe's config
 * file overrides them. Default is one synchronized instance shared across the app.
 */
using System.Configuration;

namespace Selveza.Properties
{
    /// <summary>
    /// Application settings, changeable in Selveza.exe.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("https://app.selveza.example/")]
        public string AppUrl => (string)this[nameof(AppUrl)];

        [ApplicationScopedSetting]
        [DefaultSettingValue("https://app2.selveza.example/")]
        public string AppUrl2 => (string)this[nameof(AppUrl2)];
    }
}
