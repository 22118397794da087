/*
 * Checks the localization service's lookups, its language switching and saving, that the two
 * locale files match, and that the deployment check notices a missing locale file.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using App.Services;
using tabletka.Services;
using Xunit;

namespace tabletka.Tests;

[Collection("profile")]
public class LocalizationTests
{
    /// <summary>
    /// The locale files are read from the test output folder, where RuntimeGuard also looks for
    /// them.
    /// </summary>
    private static readonly string LocaleDir = Path.Combine(AppContext.BaseDirectory, "localization");

    [Fact]
    public void T_GivesTheCurrentLanguagesTextAndTheKeyItselfWhenMissing()
    {
        LocalizationService.SetLanguage("en");
        Assert.Equal("Exit", LocalizationService.T("TrayExit"));
        // A missing key returns the key itself rather than an empty string or an exception.
        Assert.Equal("no.such.key", LocalizationService.T("no.such.key"));

        LocalizationService.SetLanguage("ru");
        Assert.Equal("Выход", LocalizationService.T("TrayExit"));
        Assert.Equal("no.such.key", LocalizationService.T("no.such.key"));
    }

    [Fact]
    public void SetLanguage_RaisesLanguageChangedOnlyOnAChangeAndSavesTheChoice()
    {
        // Starting from English ensures the next call is a real change.
        LocalizationService.SetLanguage("en");
        var raised = 0;
        Action handler = () => raised++;
        LocalizationService.LanguageChanged += handler;
        try
        {
            // "ru-RU" is reduced to the language part, so the following "ru" changes nothing and
            // the event fires only once.
            LocalizationService.SetLanguage("ru-RU");
            LocalizationService.SetLanguage("ru");

            Assert.Equal(1, raised);
            Assert.Equal(LocalizationService.LanguageRussian, LocalizationService.CurrentLanguage);
            // The choice is written to the current config as the short code.
            Assert.Equal("ru", ConfigService.Current.Language);
        }
        finally
        {
            LocalizationService.LanguageChanged -= handler;
        }
    }

    [Fact]
    public void LocaleFiles_HaveTheSameKeysAndPlaceholders()
    {
        var en = Read("en_us.json");
        var ru = Read("ru_ru.json");

        // Sorting both key sets makes the comparison independent of file order.
        Assert.Equal(en.Keys.Order(), ru.Keys.Order());
        foreach (var (key, text) in en)
            Assert.True(Placeholders(text) == Placeholders(ru[key]), key);

        static Dictionary<string, string> Read(string name) =>
            JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(LocaleDir, name)))!;
        // The pattern matches "{" and the index only, so "{0}" and "{0:N0}" both count as "{0}".
        // With Distinct and Order, "{1} {0} {1}" gives "{0,{1".
        static string Placeholders(string text) =>
            string.Join(",", Regex.Matches(text, @"\{\d+").Select(m => m.Value).Distinct().Order());
    }

    [Fact]
    public void ValidateDeployment_IsFalseWhenAShippedFileIsMissing()
    {
        var file = Path.Combine(LocaleDir, "ru_ru.json");
        var aside = file + ".aside";
        // Checked first with every file in place, so the later false comes from the moved file.
        Assert.True(RuntimeGuard.ValidateDeployment());

        File.Move(file, aside);
        try
        {
            Assert.False(RuntimeGuard.ValidateDeployment());
        }
        finally
        {
            // Moved back in finally so later tests still find the file.
            File.Move(aside, file);
        }
    }
}
