/*
 * Looks up song lyrics for an artist and title, first from an in-memory cache, then from JSON
 * files on disk, then from the LRCLIB web API, and turns each response into a LyricsData value.
 * GetLyricsAsync cleans the names, hashes them into a key and shares one running lookup per key
 * through Inflight, so concurrent callers for the same song wait on a single task.
 * ResolveInternalAsync prefers time-synced lyrics over plain text and writes each raw JSON it
 * accepts to disk. ParseLrcLibResponse and ParseSyncedLyrics turn that JSON into sorted timed
 * lines.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace App.Services
{
    public static class LyricsService
    {
        /// <summary>
        /// One client is shared by every lookup. A request that takes longer than eight seconds
        /// throws, and the surrounding catch blocks treat that as a miss.
        /// </summary>
        private static readonly HttpClient Http = new()
        {
            Timeout = TimeSpan.FromSeconds(8)
        };

        /// <summary>
        /// Matches each mm:ss stamp, with an optional 2 or 3 digit fraction, of the run of stamps
        /// at the start of a line, ignoring whitespace before each; the text after them is kept.
        /// </summary>
        private static readonly Regex LrcTimestampRegex = new(@"\G\s*\[(\d{2}):(\d{2})(?:\.(\d{2,3}))?\]", RegexOptions.Compiled);
        /// <summary>
        /// Removes at most one trailing tag word, since the pattern is anchored to the end and
        /// applied once; "Song Official Video" becomes "Song Official".
        /// </summary>
        private static readonly Regex TitleSuffixRegex = new(@"\s*(?:official|full\s*lyrics|lyrics?|video|audio|mv|visualizer|remastered|remaster|instrumental|karaoke)\s*$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Drops any bracketed span of 1 to 80 characters, and the opening and closing brackets do
        /// not have to be of the same kind.
        /// </summary>
        private static readonly Regex BracketNoiseRegex = new(@"[\(\[\{][^\)\]\}]{1,80}[\)\]\}]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Keys are already lower-case hex hashes, so ordinal comparison is enough; NotFound
        /// results are stored here too.
        /// </summary>
        private static readonly ConcurrentDictionary<string, LyricsData> ResultCache = new(StringComparer.Ordinal);
        /// <summary>
        /// Holds the running lookup task per key and is cleared in ResolveInternalAsync's finally
        /// block, so a key is only shared while its lookup runs.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Task<LyricsData>> Inflight = new(StringComparer.Ordinal);
        private static readonly string CacheDirectory;

        static LyricsService()
        {
            // If the folder cannot be created, the later file reads and writes fail inside their
            // own try blocks, and lookups still run without a disk cache.
            CacheDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Tellalio",
                "LyricCache");

            try
            {
                Directory.CreateDirectory(CacheDirectory);
            }
            catch
            {
                // best effort
            }

            Http.DefaultRequestHeaders.UserAgent.ParseAdd("Tellalio/0.9.8.64");
        }

        /// <summary>
        /// Artist "unknown artist" counts as no artist, which skips the exact lookup. An empty
        /// title returns NotFound at once without caching. The token only ends this caller's wait;
        /// the shared task and its HTTP requests go on and still fill the caches.
        /// </summary>
        public static Task<LyricsData> GetLyricsAsync(string artist, string title, TimeSpan duration, CancellationToken cancellationToken = default)
        {
            var normalizedArtist = Normalize(artist);
            var normalizedTitle = Normalize(title);

            if (normalizedArtist.Equals("unknown artist", StringComparison.OrdinalIgnoreCase))
                normalizedArtist = string.Empty;

            if (string.IsNullOrWhiteSpace(normalizedTitle))
                return Task.FromResult(LyricsData.NotFound);

            var cacheKey = BuildCacheKey(normalizedArtist, normalizedTitle);

            if (ResultCache.TryGetValue(cacheKey, out var cached))
                return Task.FromResult(cached);

            var task = Inflight.GetOrAdd(cacheKey, _ => ResolveInternalAsync(
                cacheKey,
                normalizedArtist,
                normalizedTitle,
                duration));

            // WaitAsync throws OperationCanceledException for this caller alone, so other callers
            // waiting on the same task are not affected.
            return cancellationToken.CanBeCanceled ? task.WaitAsync(cancellationToken) : task;
        }

        /// <summary>
        /// Tries sources in a fixed order and returns at the first hit: disk file, exact LRCLIB get
        /// with synced lyrics, the first usable search result, the plain-only exact result, and
        /// finally NotFound. Every exception is swallowed, so the task itself never faults.
        /// </summary>
        private static async Task<LyricsData> ResolveInternalAsync(
            string cacheKey,
            string artist,
            string title,
            TimeSpan duration)
        {
            try
            {
                var cachePath = Path.Combine(CacheDirectory, cacheKey + ".json");

                if (File.Exists(cachePath))
                {
                    try
                    {
                        var cachedJson = await File.ReadAllTextAsync(cachePath).ConfigureAwait(false);
                        // The file holds raw LRCLIB JSON, so it goes through the same parser as a
                        // live response. A file that parses to NotFound is ignored and the network
                        // is tried instead.
                        var cached = ParseLrcLibResponse(cachedJson);

                        if (cached.FoundLyrics)
                        {
                            ResultCache[cacheKey] = cached;
                            // Once there are more than 128 entries, 64 keys are dropped in
                            // whatever order the dictionary enumerates them, not by age. The same
                            // trim follows every write to ResultCache.
                            if (ResultCache.Count > 128)
                            {
                                foreach (var staleKey in ResultCache.Keys.Take(64).ToList())
                                    ResultCache.TryRemove(staleKey, out _);
                            }

                            return cached;
                        }
                    }
                    catch
                    {
                        // ignore stale/corrupt cache and continue
                    }
                }

                LyricsData? nonSyncedFallback = null;
                string? nonSyncedFallbackJson = null;

                if (!string.IsNullOrWhiteSpace(artist))
                {
                    try
                    {
                        var searchUrl =
                            "https://lrclib.net/api/get" +
                            "?artist_name=" +
                            Uri.EscapeDataString(artist) +
                            "&track_name=" +
                            Uri.EscapeDataString(title);

                        // The duration is only sent when it lies strictly between 5 seconds and
                        // one hour, rounded to whole seconds; 215.6 s becomes duration=216.
                        if (duration.TotalSeconds > 5 && duration.TotalSeconds < 3600)
                            searchUrl += "&duration=" + (int)Math.Round(duration.TotalSeconds);

                        using var response = await Http.GetAsync(searchUrl).ConfigureAwait(false);
                        if (response.IsSuccessStatusCode)
                        {
                            var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                            var parsed = ParseLrcLibResponse(json);

                            // A synced hit ends the search. A plain-only hit is kept but still
                            // loses to any usable result from the search below.
                            if (parsed.FoundLyrics && parsed.HasSyncedLyrics)
                            {
                                ResultCache[cacheKey] = parsed;
                                if (ResultCache.Count > 128)
                                {
                                    foreach (var staleKey in ResultCache.Keys.Take(64).ToList())
                                        ResultCache.TryRemove(staleKey, out _);
                                }

                                try
                                {
                                    await File.WriteAllTextAsync(cachePath, json).ConfigureAwait(false);
                                }
                                catch
                                {
                                    // best effort
                                }

                                return parsed;
                            }

                            if (parsed.FoundLyrics)
                            {
                                nonSyncedFallback = parsed;
                                nonSyncedFallbackJson = json;
                            }
                        }
                    }
                    catch
                    {
                        // exact lookup failed: ignore
                    }
                }

                // Fallback: free-text search over artist and title
                try
                {
                    // Without an artist the search uses the title alone; otherwise it uses "artist
                    // title".
                    var looseTerm = string.IsNullOrWhiteSpace(artist) ? title : (artist + " " + title);

                    using var looseResponse = await Http.GetAsync(
                        "https://lrclib.net/api/search?q=" + Uri.EscapeDataString(looseTerm))
                        .ConfigureAwait(false);

                    if (looseResponse.IsSuccessStatusCode)
                    {
                        var looseJson = await looseResponse.Content.ReadAsStringAsync().ConfigureAwait(false);
                        using var looseDoc = JsonDocument.Parse(looseJson);

                        if (looseDoc.RootElement.ValueKind == JsonValueKind.Array &&
                            looseDoc.RootElement.GetArrayLength() > 0)
                        {
                            JsonElement? preferred = null;

                            // Picks the first item with non-blank syncedLyrics and stops there.
                            // Otherwise it keeps the earliest item with plain lyrics, because
                            // later plain items fail the preferred-is-null check.
                            foreach (var item in looseDoc.RootElement.EnumerateArray())
                            {
                                if (item.TryGetProperty("syncedLyrics", out var syncedPeek) &&
                                    syncedPeek.ValueKind == JsonValueKind.String &&
                                    !string.IsNullOrWhiteSpace(syncedPeek.GetString()))
                                {
                                    preferred = item;
                                    break;
                                }

                                if (preferred is null &&
                                    item.TryGetProperty("plainLyrics", out var plainPeek) &&
                                    plainPeek.ValueKind == JsonValueKind.String &&
                                    !string.IsNullOrWhiteSpace(plainPeek.GetString()))
                                {
                                    preferred = item;
                                }
                            }

                            if (preferred is not null)
                            {
                                // Only the chosen item's JSON is cached, which matches the
                                // single-object shape ParseLrcLibResponse expects on the next
                                // read.
                                var preferredJson = preferred.Value.GetRawText();
                                var looseParsed = ParseLrcLibResponse(preferredJson);

                                if (looseParsed.FoundLyrics)
                                {
                                    ResultCache[cacheKey] = looseParsed;
                                    if (ResultCache.Count > 128)
                                    {
                                        foreach (var staleKey in ResultCache.Keys.Take(64).ToList())
                                            ResultCache.TryRemove(staleKey, out _);
                                    }

                                    try
                                    {
                                        await File.WriteAllTextAsync(cachePath, preferredJson).ConfigureAwait(false);
                                    }
                                    catch
                                    {
                                        // best effort
                                    }

                                    return looseParsed;
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // loose fallback failed: ignore
                }

                // This runs only when the search gave nothing usable. For example, if the exact
                // lookup returned plain text and the search failed, that plain text is returned
                // and written to disk.
                if (nonSyncedFallback is not null)
                {
                    ResultCache[cacheKey] = nonSyncedFallback;
                    if (ResultCache.Count > 128)
                    {
                        foreach (var staleKey in ResultCache.Keys.Take(64).ToList())
                            ResultCache.TryRemove(staleKey, out _);
                    }

                    if (nonSyncedFallbackJson is not null)
                    {
                        try
                        {
                            await File.WriteAllTextAsync(cachePath, nonSyncedFallbackJson).ConfigureAwait(false);
                        }
                        catch
                        {
                            // best effort
                        }
                    }

                    return nonSyncedFallback;
                }

                // A miss is kept in memory but not on disk. Repeat requests in the same process
                // then return NotFound without network calls until the entry is evicted.
                ResultCache[cacheKey] = LyricsData.NotFound;
                if (ResultCache.Count > 128)
                {
                    foreach (var staleKey in ResultCache.Keys.Take(64).ToList())
                        ResultCache.TryRemove(staleKey, out _);
                }

                return LyricsData.NotFound;
            }
            finally
            {
                // This runs on every exit path, so a later request after completion starts a fresh
                // lookup if the result was meanwhile evicted.
                Inflight.TryRemove(cacheKey, out _);
            }
        }

        /// <summary>
        /// Any JSON that is not an object, or that fails to parse, gives NotFound. Synced text that
        /// yields no timed lines falls back to plainLyrics if present.
        /// </summary>
        private static LyricsData ParseLrcLibResponse(string json)
        {
            try
            {
                using var doc = JsonDocument.Parse(json);

                var root = doc.RootElement;

                if (root.ValueKind != JsonValueKind.Object)
                    return LyricsData.NotFound;

                var syncedLyrics = root.TryGetProperty("syncedLyrics", out var synced) && synced.ValueKind == JsonValueKind.String
                    ? synced.GetString() ?? string.Empty
                    : string.Empty;

                var plainLyrics = root.TryGetProperty("plainLyrics", out var plain) && plain.ValueKind == JsonValueKind.String
                    ? plain.GetString() ?? string.Empty
                    : string.Empty;

                if (!string.IsNullOrWhiteSpace(syncedLyrics))
                {
                    var lines = ParseSyncedLyrics(syncedLyrics);
                    if (lines.Count > 0)
                    {
                        // When plainLyrics is blank, the plain text is rebuilt from the timed
                        // lines' text, one line each.
                        var resolvedPlain = !string.IsNullOrWhiteSpace(plainLyrics)
                            ? plainLyrics.Trim()
                            : string.Join(Environment.NewLine, lines.Select(x => x.Text));

                        return new LyricsData(
                            FoundLyrics: true,
                            HasSyncedLyrics: true,
                            SyncedLines: lines,
                            PlainLyrics: resolvedPlain,
                            Provider: "LRCLIB");
                    }
                }

                if (!string.IsNullOrWhiteSpace(plainLyrics))
                {
                    return new LyricsData(
                        FoundLyrics: true,
                        HasSyncedLyrics: false,
                        SyncedLines: new List<LyricLine>(0),
                        PlainLyrics: plainLyrics.Trim(),
                        Provider: "LRCLIB");
                }
            }
            catch
            {
                // ignore malformed responses
            }

            return LyricsData.NotFound;
        }

        /// <summary>
        /// Each timestamp on a line yields its own entry with the same text, so
        /// "[00:12.34][01:05.00]Hello" gives 12.340 s and 65.000 s, both with "Hello". Lines
        /// without a leading stamp, such as metadata, are skipped.
        /// </summary>
        private static List<LyricLine> ParseSyncedLyrics(string syncedLyrics)
        {
            var output = new List<LyricLine>(64);

            foreach (var rawLine in syncedLyrics.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                var matches = LrcTimestampRegex.Matches(rawLine);
                if (matches.Count == 0)
                    continue;

                // Replace uses the same \G-anchored pattern, so only the leading run of stamps is
                // removed and bracketed times later in the text stay.
                var text = LrcTimestampRegex.Replace(rawLine, string.Empty).Trim();
                // A stamp with no text becomes "..." so that instrumental gaps still appear as a
                // line.
                if (string.IsNullOrWhiteSpace(text))
                    text = "...";

                foreach (Match match in matches)
                {
                    var minutes = int.Parse(match.Groups[1].Value);
                    var seconds = int.Parse(match.Groups[2].Value);
                    var ms = 0;

                    if (match.Groups[3].Success)
                    {
                        // Fractions are read as thousandths: "34" pads to "340" ms, while "034"
                        // stays 34 ms.
                        var rawMs = match.Groups[3].Value.PadRight(3, '0');
                        if (rawMs.Length > 3)
                            rawMs = rawMs.Substring(0, 3);

                        ms = int.Parse(rawMs);
                    }

                    // The constructor adds the parts into one total, so seconds above 59, which
                    // the two-digit pattern allows, carry into minutes; 00:75 is 1:15.
                    output.Add(new LyricLine(new TimeSpan(0, 0, minutes, seconds, ms), text));
                }
            }

            // List.Sort is not stable, so lines with equal times may change their relative order.
            output.Sort((a, b) => a.Time.CompareTo(b.Time));
            return output;
        }

        private static string Normalize(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return string.Empty;

            // Brackets are removed before suffixes, so "Song (Official Video) Lyrics" first
            // becomes "Song  Lyrics" and then "Song".
            var normalized = BracketNoiseRegex.Replace(input, string.Empty);
            return TitleSuffixRegex.Replace(normalized, string.Empty).Trim();
        }

        private static string BuildCacheKey(string artist, string title)
        {
            // Both parts are lower-cased, so case differences share one key. The unit separator
            // keeps ("a b", "c") apart from ("a", "b c").
            var raw = artist.ToLowerInvariant() + '\u001f' + title.ToLowerInvariant();
            // Keeps the first 24 hex characters (96 bits) of the SHA-256 hash, lower-cased, which
            // also serves as the cache file name.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..24].ToLowerInvariant();
        }
    }
}
