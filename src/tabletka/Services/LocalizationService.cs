namespace tabletka.Services;

/// <summary>
/// Wrapper over RemoteLocaleService.
/// </summary>
public static class LocalizationService
{
    /// <summary>Font family for text the program draws itself (GDI+).</summary>
    public static string Font => "Segoe UI";

    /// <summary>Code of the Russian language, as CurrentLanguage gives it.</summary>
    public static string LanguageRussian => Resources.UiStrings.LanguageRussian;

    /// <summary>Locale keys the code names as constants.</summary>
    public static class Keys
    {
        public const string NoServerSelected = "no_server_selected";
        public const string VpnNotConnectedFallback = "vpn_not_connected_fallback";
    }

    /// <summary>
    /// Forwards subscriptions straight to RemoteLocaleService, so handlers are stored there and
    /// removal must use the same delegate.
    /// </summary>
    public static event Action? LanguageChanged
    {
        add => RemoteLocaleService.LanguageChanged += value;
        remove => RemoteLocaleService.LanguageChanged -= value;
    }

    /// <summary>
    /// Supported language codes and their display names.
    /// </summary>
    public static (string Code, string DisplayName)[] SupportedLanguages =>
        RemoteLocaleService.SupportedLanguages;

    /// <summary>
    /// Currently active language code.
    /// </summary>
    public static string CurrentLanguage => RemoteLocaleService.CurrentLanguage;

    /// <summary>True when the current language is a right-to-left script.</summary>
    public static bool IsRightToLeft => RemoteLocaleService.IsRightToLeft;

    /// <summary>
    /// Detects the user's preferred language.
    /// </summary>
    public static string DetectUserLanguage() => RemoteLocaleService.DetectUserLanguage();

    /// <summary>
    /// Sets the active language.
    /// </summary>
    public static void SetLanguage(string langCode) => RemoteLocaleService.SetLanguage(langCode);

    /// <summary>
    /// Ensures the specified locale is loaded without switching the active language.
    /// </summary>
    public static void EnsureLanguageLoaded(string langCode) => RemoteLocaleService.EnsureLanguageLoaded(langCode);

    /// <summary>
    /// Translates an internal module name into the current locale.
    /// </summary>
    public static string TranslateModuleName(string moduleName) =>
        RemoteLocaleService.TranslateModuleName(moduleName);

    /// <summary>
    /// Returns the localized string for <paramref name="key"/> in the current language.
    /// </summary>
    public static string T(string key) => RemoteLocaleService.TranslateKey(key);
}
