/*
 * Writes config files by hand and checks how ConfigService.Load treats an old water counter and a
 * file it cannot open. It also checks that SaveDebounced writes only when flushed.
 */
using tabletka.Services;
using Xunit;

namespace tabletka.Tests;

/// <summary>
/// Tests in one xUnit collection run one after another, so these tests don't race the others in the
/// collection over ConfigService.Current and the profile folder.
/// </summary>
[Collection("profile")]
public class ConfigServiceTests
{
    private static readonly string ConfigPath = Path.Combine(TestProfile.Root, "config", "tabletka", "config.json");

    [Theory]
    [InlineData(-1, 0)]    // a counter saved on an earlier day starts over
    [InlineData(0, 700)]   // today's counter is kept
    public void Load_ResetsTheWaterCountersOnANewDay(int dayOffset, int expectedMl)
    {
        // Flushed first so that a debounced save left by another test cannot overwrite the file
        // written below.
        ConfigService.FlushPendingSave();
        var saved = DateTime.Today.AddDays(dayOffset).ToString("yyyy-MM-dd");
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
        File.WriteAllText(ConfigPath,
            $$"""{ "WaterDate": "{{saved}}", "DrankWaterMl": 700, "LastWaterDrinkUtcIso": "2000-01-01T00:00:00Z", "DailyWaterGoalMl": 3000 }""");

        var cfg = ConfigService.Load();

        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), cfg.WaterDate);
        Assert.Equal(expectedMl, cfg.DrankWaterMl);
        // The last-drink timestamp should change only when the day changed.
        Assert.Equal(dayOffset != 0, cfg.LastWaterDrinkUtcIso != "2000-01-01T00:00:00Z");
        Assert.Equal(3000, cfg.DailyWaterGoalMl);
        Assert.Same(cfg, ConfigService.Current);
    }

    [Fact]
    public void Load_LeavesAFileItCannotReadNowAsItIs()
    {
        ConfigService.FlushPendingSave();
        const string saved = """{ "NewsCity": "Omsk" }""";
        File.WriteAllText(ConfigPath, saved);
        // Removes the file with the suffix that JsonFileStoreTests uses for its Backup path, so
        // the locked main file is the only copy.
        File.Delete(ConfigPath + Resources.UiStrings.gau());

        // Another program holds the file open.
        using (new FileStream(ConfigPath, FileMode.Open, FileAccess.Read, FileShare.None))
            ConfigService.Load();

        Assert.Equal(saved, File.ReadAllText(ConfigPath));
    }

    [Fact]
    public void SaveDebounced_WritesWhenFlushed()
    {
        // Saves first so the file holds the current settings without "Kazan".
        ConfigService.Save();
        ConfigService.Current.NewsCity = "Kazan";

        // With a 5000 ms delay nothing is written yet.
        ConfigService.SaveDebounced(5000);
        Assert.DoesNotContain("Kazan", File.ReadAllText(ConfigPath));

        ConfigService.FlushPendingSave();
        Assert.Contains("Kazan", File.ReadAllText(ConfigPath));
    }
}
