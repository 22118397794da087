using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace tabletka.Services;

/// <summary>
/// The locale tables behind LocalizationService. Each language is a flat JSON object of
/// key → text in the bundled file localization/&lt;file&gt;.json beside the executable; a key
/// missing from the table gives back the key itself.
/// </summary>
public static class RemoteLocaleService
{
    private static readonly (string Code, string DisplayName, string FileName)[] Languages =
    {
        ("ru", "Русский", "ru_ru"),
        ("en", "English", "en_us"),
    };

    private const string FallbackLanguage = "en";

    private static readonly ConcurrentDictionary<string, IReadOnlyDictionary<string, string>> _tables =
        new(StringComparer.OrdinalIgnoreCase);

    private static string _current = FallbackLanguage;

    /// <summary>Raised after the active language has changed.</summary>
    public static Action? LanguageChanged { get; set; }

    private static readonly string LocaleDirectory = Path.Combine(AppContext.BaseDirectory, "localization");

    public static (string Code, string DisplayName)[] SupportedLanguages =>
        Languages.Select(l => (l.Code, l.DisplayName)).ToArray();

    public static string CurrentLanguage => _current;

    public static bool IsRightToLeft
    {
        get
        {
            try { return CultureInfo.GetCultureInfo(_current).TextInfo.IsRightToLeft; }
            catch (CultureNotFoundException) { return false; }
        }
    }

    /// <summary>The user's interface language when it is supported, else English.</summary>
    public static string DetectUserLanguage()
    {
        var code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        return Normalize(code) ?? FallbackLanguage;
    }

    /// <summary>
    /// Loads and activates a language (an unknown or empty code picks the detected one), saves
    /// the choice in the settings and raises LanguageChanged when it changed.
    /// </summary>
    public static void SetLanguage(string langCode)
    {
        var code = Normalize(langCode) ?? DetectUserLanguage();
        EnsureLanguageLoaded(code);
        var changed = !string.Equals(_current, code, StringComparison.OrdinalIgnoreCase);
        _current = code;

        if (!string.Equals(ConfigService.Current.Language, code, StringComparison.OrdinalIgnoreCase))
        {
            ConfigService.Current.Language = code;
            ConfigService.SaveDebounced();
        }

        if (changed)
            LanguageChanged?.Invoke();
    }

    /// <summary>Loads a language's table without switching to it.</summary>
    public static void EnsureLanguageLoaded(string langCode)
    {
        var code = Normalize(langCode);
        if (code == null || _tables.ContainsKey(code))
            return;
        _tables[code] = LoadTable(Languages.First(l => l.Code == code).FileName);
    }

    public static string TranslateModuleName(string moduleName) => TranslateKey(moduleName);

    public static string TranslateKey(string key)
    {
        if (string.IsNullOrEmpty(key))
            return key ?? string.Empty;
        EnsureLanguageLoaded(_current);
        return _tables.TryGetValue(_current, out var table) && table.TryGetValue(key, out var text)
            ? text
            : key;
    }

    private static string? Normalize(string? langCode)
    {
        if (string.IsNullOrWhiteSpace(langCode))
            return null;
        var code = langCode.Trim().Split('-', '_')[0].ToLowerInvariant();
        return Languages.Any(l => l.Code == code) ? code : null;
    }

    private static IReadOnlyDictionary<string, string> LoadTable(string fileName)
    {
        try
        {
            var path = Path.Combine(LocaleDirectory, fileName + ".json");
            if (File.Exists(path))
            {
                using var stream = File.OpenRead(path);
                var table = JsonSerializer.Deserialize<Dictionary<string, string>>(stream);
                if (table != null)
                    return table;
            }
        }
        catch (Exception ex)
        {
            UpdateHelper.LogMessage("locale", "failed to load " + fileName + ": " + ex.Message);
        }
        return new Dictionary<string, string>();
    }
}
