using System.Configuration;

namespace NorveNix.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        // Mono's provider writes a setting still at its default as empty; setting each to its own value marks it as set.
        public override void Save()
        {
            foreach (SettingsProperty property in Properties) this[property.Name] = this[property.Name];
            base.Save();
        }

        [UserScopedSetting, DefaultSettingValue("-1")]
        public int LastSelectedCountryIndex { get => (int)this[nameof(LastSelectedCountryIndex)]; set => this[nameof(LastSelectedCountryIndex)] = value; }

        [UserScopedSetting, DefaultSettingValue("-1")]
        public int LastSelectedServerIndex { get => (int)this[nameof(LastSelectedServerIndex)]; set => this[nameof(LastSelectedServerIndex)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastSelectedProtocol { get => (string)this[nameof(LastSelectedProtocol)]; set => this[nameof(LastSelectedProtocol)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastSelectedConnectionMode { get => (string)this[nameof(LastSelectedConnectionMode)]; set => this[nameof(LastSelectedConnectionMode)] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string PttHotkey { get => (string)this[nameof(PttHotkey)]; set => this[nameof(PttHotkey)] = value; }

        [UserScopedSetting, DefaultSettingValue("Discord")]
        public string SelectedChatPlatform { get => (string)this[nameof(SelectedChatPlatform)]; set => this[nameof(SelectedChatPlatform)] = value; }
    }
}
