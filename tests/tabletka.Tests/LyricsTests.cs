/*
 * Tests the lyrics lookup. WriteCache plants a JSON entry with synced and plain fields under the
 * cache file name derived from artist and title. Each test then reads the same song back through
 * LyricsService.GetLyricsAsync and checks the parsed result.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Services;
using Xunit;

namespace tabletka.Tests;

/// <summary>
/// Lookups are served from the disk cache, written here under the documented key, so no request
/// leaves the machine; a wrong key would show as NotFound.
/// </summary>
public class LyricsTests
{
    private static void WriteCache(string artist, string title, string? synced, string? plain)
    {
        var raw = artist.ToLowerInvariant() + '\u001f' + title.ToLowerInvariant();
        // The key is the first 24 lower-case hex digits of the SHA-256 of the joined UTF-8 text.
        // Both parts are lower-cased first and joined by the unit-separator character, so
        // differently cased names map to one key.
        var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..24].ToLowerInvariant();
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tellalio", "LyricCache");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, key + ".json"), JsonSerializer.Serialize(new { syncedLyrics = synced, plainLyrics = plain }));
    }

    [Fact]
    public async Task SyncedLyrics_ReadEveryStampAndKeepTheLineText()
    {
        // The [ar:] tag has no time and yields no line. Two stamps on one line give Chorus at 3000
        // and at 10123 ms. [00:05] with no text becomes "...", and the lines come out in time
        // order.
        WriteCache("Artist", "Synced", "[ar:Artist]\n[00:01.50]First\n[00:03.00] [00:10.123]Chorus\n[00:05]\n", null);

        var lyrics = await LyricsService.GetLyricsAsync("Artist", "Synced", TimeSpan.Zero);

        Assert.True(lyrics.FoundLyrics);
        Assert.True(lyrics.HasSyncedLyrics);
        Assert.Equal(
            new[] { (1500.0, "First"), (3000.0, "Chorus"), (5000.0, "..."), (10123.0, "Chorus") },
            lyrics.SyncedLines.Select(l => (l.Time.TotalMilliseconds, l.Text)));
        Assert.Equal(string.Join(Environment.NewLine, "First", "Chorus", "...", "Chorus"), lyrics.PlainLyrics);
    }

    [Fact]
    public async Task PlainLyrics_AreFoundWithoutLines()
    {
        // An empty synced field counts as absent, and the plain text is trimmed at its ends only.
        WriteCache("Artist", "Plain", "", "  la la\nla  ");

        var lyrics = await LyricsService.GetLyricsAsync("Artist", "Plain", TimeSpan.Zero);

        Assert.True(lyrics.FoundLyrics);
        Assert.False(lyrics.HasSyncedLyrics);
        Assert.Empty(lyrics.SyncedLines);
        Assert.Equal("la la\nla", lyrics.PlainLyrics);
    }

    [Theory]
    [InlineData("ARTIST", "Keyed Song (Official Video) [HD]", "artist", "keyed song")]
    [InlineData("Unknown Artist", "Lonely Song Lyrics", "", "lonely song")]
    public async Task CacheKey_IgnoresCaseBracketNoiseSuffixAndPlaceholderArtist(string artist, string title, string keyArtist, string keyTitle)
    {
        // The cache is written under the normalized names, so the lookup hits only if the service
        // lower-cases the names, drops the bracketed tags and the trailing Lyrics word, and
        // empties the placeholder artist.
        WriteCache(keyArtist, keyTitle, null, "words of " + keyTitle);

        var lyrics = await LyricsService.GetLyricsAsync(artist, title, TimeSpan.Zero);

        Assert.Equal("words of " + keyTitle, lyrics.PlainLyrics);
    }
}
