using tabletka.Services;

namespace tabletka;

/// <summary>
/// The running version as the update dialogs and settings show it. Both members are
/// ReleaseInfoService.CurrentVersion, the one value that ApplyVersionAcrossProject rewrites.
/// </summary>
public static class AppVersion
{
    public const string Current = ReleaseInfoService.CurrentVersion;
    public const string Display = ReleaseInfoService.CurrentVersion;
}
