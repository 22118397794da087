namespace tabletka.Core;

/// <summary>Locale keys of the habit reminder and trip settings sections.</summary>
public static class LocKeys
{
    public const string SettingsSmokeInterval = nameof(SettingsSmokeInterval);
    public const string SettingsSmokeIntervalValue = nameof(SettingsSmokeIntervalValue);
    public const string SettingsSmokeCounter = nameof(SettingsSmokeCounter);
    public const string SettingsSmokeReset = nameof(SettingsSmokeReset);
    public const string SettingsSmokeDone = nameof(SettingsSmokeDone);
    public const string SettingsTrafficFrom = nameof(SettingsTrafficFrom);
    public const string SettingsTrafficTo = nameof(SettingsTrafficTo);
    public const string SettingsTrafficStatus = nameof(SettingsTrafficStatus);
    public const string SettingsTrafficApply = nameof(SettingsTrafficApply);
    public const string SettingsTrafficDone = nameof(SettingsTrafficDone);
}
