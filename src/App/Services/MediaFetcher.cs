/*
 * Fetches one audio track for an artist and title into a folder by trying two strategies in order:
 * an HTTP download from a service whose base address is decrypted at run time, then, only if that
 * fails, an external command-line tool run against up to three search strings. Both strategies
 * return the same tuple of success flag, produced file paths and message, and report progress
 * through an optional callback. A file is accepted only when it is larger than 10000 bytes, and
 * accepted files go through AudioEnricher. The HTTP strategy rethrows cancellation, while the tool
 * strategy stops the tool and turns cancellation, like any other exception, into a failed result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using tabletka.Core;
using UiStrings = Resources.UiStrings;

namespace App.Services
{
    public static class MediaFetcher
    {
        /// <summary>
        /// Forwards its arguments unchanged to DownloadTrackCoreAsync and returns that task as is.
        /// </summary>
        public static Task<(bool success, List<string> routedFiles, string message)> DownloadTrackAsync(
            string artist, string title, string targetDir,
            Action<string>? onProgress = null,
            CancellationToken ct = default)
        {
            return DownloadTrackCoreAsync(artist, title, targetDir, onProgress, ct);
        }

        public static async Task<(bool success, List<string> routedFiles, string message)> DownloadTrackCoreAsync(
            string artist, string title, string targetDir,
            Action<string>? onProgress = null,
            CancellationToken ct = default)
        {
            // An artist equal to UiStrings.hcc counts as missing, so the query is just the trimmed
            // title; otherwise artist and title are joined with UiStrings.gzo, the same separator
            // TryDownloadViaToolAsync later splits on.
            var cleanArtist = artist == UiStrings.hcc() ? string.Empty : artist.Trim();
            var cleanTitle  = title.Trim();
            var query       = string.IsNullOrWhiteSpace(cleanArtist) ? cleanTitle : cleanArtist + UiStrings.gzo() + cleanTitle;

            // Strategy 1: download service
            onProgress?.Invoke(UiStrings.kkl());
            // The HTTP strategy receives artist and title separately rather than the joined query;
            // on success it returns at once, skipping the duration lookup and the tool.
            var httpResult = await TryDownloadViaHttpAsync(cleanArtist, cleanTitle, targetDir, onProgress, ct);
            if (httpResult.success) return httpResult;

            // Strategy 2: external downloader tool
            int durationMs = await FetchTrackDurationAsync(query, ct);
            // The duration fetched just above is 0 whenever the lookup fails, and it is handed to
            // the tool strategy as its last argument.
            onProgress?.Invoke(UiStrings.kkn());
            return await TryDownloadViaToolAsync(query, targetDir, onProgress, ct, durationMs);
        }

        /// <summary>
        /// Each access calls HttpCache.ApiClient(); only the duration lookup uses it, while the
        /// HTTP strategy builds its own client.
        /// </summary>
        private static HttpClient Http => HttpCache.ApiClient();

        /// <summary>
        /// Reads a numeric property from the first element of an array property in the JSON
        /// response and multiplies it by 1000, so 215 becomes 215000. A missing property, an empty
        /// array, a non-number, a non-integer number or any thrown exception, including
        /// cancellation, yields 0.
        /// </summary>
        private static async Task<int> FetchTrackDurationAsync(string trackName, CancellationToken ct)
        {
            try
            {
                var url  = UiStrings.kjq() + Uri.EscapeDataString(trackName) + UiStrings.klh();
                var json = await Http.GetStringAsync(url, ct);
                using var doc = JsonDocument.Parse(json);
                if (doc.RootElement.TryGetProperty(UiStrings.hbm(), out var arr) &&
                    arr.GetArrayLength() > 0 &&
                    arr[0].TryGetProperty(UiStrings.hyt(), out var duration) &&
                    duration.ValueKind == JsonValueKind.Number)
                    return duration.GetInt32() * 1000;
            }
            catch { }
            return 0;
        }

        // ---- Download service strategy ----------------------------------

        private static async Task<(bool success, List<string> routedFiles, string message)> TryDownloadViaHttpAsync(
            string artist, string title, string outputDir,
            Action<string>? onProgress, CancellationToken ct)
        {
            try
            {
                // Creating the folder first lets the FileStream below open its path; an existing
                // folder is not an error.
                Directory.CreateDirectory(outputDir);
                var artistParam = Uri.EscapeDataString(string.IsNullOrWhiteSpace(artist) ? UiStrings.kle() : artist);
                var titleParam  = Uri.EscapeDataString(title);
                // A blank artist is replaced by UiStrings.kle before escaping, so the artist
                // parameter is never empty.
                var url = RuntimeGuard.DecryptPayload(UiStrings.kli()) + UiStrings.klj() + artistParam + UiStrings.klk() + titleParam;

                using var request = new HttpRequestMessage(HttpMethod.Get, url);
                // The header is sent only when the environment variable is set and not blank, with
                // surrounding whitespace trimmed.
                var apiKey = Environment.GetEnvironmentVariable(UiStrings.kll());
                if (!string.IsNullOrWhiteSpace(apiKey))
                    request.Headers.TryAddWithoutValidation(UiStrings.klm(), apiKey.Trim());

                using var handler  = new HttpClientHandler();
                // A dedicated client with a 90-second timeout is created and disposed on each
                // call; ResponseHeadersRead lets the body stream into the file instead of being
                // buffered whole first.
                using var client   = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(90) };
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
                // A non-success status fails with its numeric code appended, for example 404.
                if (!response.IsSuccessStatusCode)
                    return (false, new List<string>(), UiStrings.kln() + (int)response.StatusCode);

                // The extension comes from the Content-Disposition file name with quotes removed;
                // if it is missing or longer than six characters including the dot, UiStrings.fzr
                // is used, which is also the extension that triggers the signature check below.
                var disposition = response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? string.Empty;
                var extension = Path.GetExtension(disposition);
                if (string.IsNullOrWhiteSpace(extension) || extension.Length > 6)
                    extension = UiStrings.fzr();

                // If removing the UiStrings.klo pattern leaves nothing, the name falls back to
                // UiStrings.klp plus the first eight characters of a new GUID.
                var baseName = Regex.Replace(
                    string.IsNullOrWhiteSpace(artist) ? title : artist + UiStrings.gzo() + title,
                    UiStrings.klo(), UiStrings.gcd()).Trim();
                if (string.IsNullOrWhiteSpace(baseName))
                    baseName = UiStrings.klp() + Guid.NewGuid().ToString(UiStrings.fzj()).Substring(0, 8);

                // FileMode.Create overwrites any earlier file with the same name.
                var dest = Path.Combine(outputDir, baseName + UiStrings.klq() + extension);

                await using (var write = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                    await response.Content.CopyToAsync(write, ct);

                var info = new FileInfo(dest);
                // A missing file or one of 10000 bytes or less counts as a failed download and is
                // deleted best-effort.
                if (!info.Exists || info.Length <= 10000)
                {
                    try { if (info.Exists) info.Delete(); } catch { }
                    return (false, new List<string>(), UiStrings.klr());
                }

                // Verify the FLAC signature
                if (extension.Equals(UiStrings.fzr(), StringComparison.OrdinalIgnoreCase))
                {
                    // A read shorter than four bytes or any mismatching byte rejects the file; the
                    // stream is closed before deleting so the open handle does not block the
                    // delete.
                    var header = new byte[4];
                    using (var read = File.OpenRead(dest))
                    {
                        if (read.Read(header, 0, 4) < 4 || header[0] != 0x66 || header[1] != 0x4C || header[2] != 0x61 || header[3] != 0x43)
                        {
                            read.Close();
                            try { File.Delete(dest); } catch { }
                            return (false, new List<string>(), UiStrings.kls());
                        }
                    }
                }

                onProgress?.Invoke(UiStrings.klt());
                // Enrichment may return a different path; if that path does not exist, the
                // downloaded file is reported instead.
                var enriched = await AudioEnricher.EnrichAudioFileAsync(dest, artist, title, ct, null);
                var outFile  = File.Exists(enriched) ? enriched : dest;
                return (true, new List<string> { outFile },
                    UiStrings.klu() + Path.GetFileNameWithoutExtension(outFile));
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so the caller sees it; every other exception becomes a
                // failure tuple carrying its message.
                throw;
            }
            catch (Exception ex)
            {
                return (false, new List<string>(), UiStrings.klv() + ex.Message);
            }
        }

        // ---- External downloader strategy -------------------------------

        private static async Task<(bool success, List<string> routedFiles, string message)> TryDownloadViaToolAsync(
            string query, string targetDir, Action<string>? onProgress, CancellationToken ct, int durationMs = 0)
        {
            // The temporary folder gets a fresh GUID-based name per call and is removed in the
            // finally block whatever the outcome.
            Directory.CreateDirectory(targetDir);
            var tmpRoot = Path.Combine(Path.GetTempPath(),
                UiStrings.kko() + Guid.NewGuid().ToString(UiStrings.fzj()).Substring(0, 8));
            Directory.CreateDirectory(tmpRoot);
            try
            {
                var toolExe      = MediaResolver.FindToolPath(UiStrings.kkp());
                var converterExe = MediaResolver.FindToolPath(UiStrings.gri());
                // The converter's folder is passed to the tool only when the converter file
                // exists; otherwise the UiStrings.fxa fragment is used.
                var converterArg = File.Exists(converterExe)
                    ? UiStrings.kkq() + Path.GetDirectoryName(converterExe) + UiStrings.hyg()
                    : UiStrings.fxa();

                var artist = string.Empty;
                var title  = query.Trim();
                // Only a separator found after the first character splits the query; at index 0 or
                // absent, the whole query stays the title. The title starts three characters past
                // the separator index.
                var separator = query.IndexOf(UiStrings.gzo(), StringComparison.Ordinal);
                if (separator > 0)
                {
                    artist = query.Substring(0, separator).Trim();
                    title  = query.Substring(separator + 3).Trim();
                }

                var fileName = SanitizeFileName(string.IsNullOrWhiteSpace(artist) ? title : artist + UiStrings.gzo() + title);
                var outputTemplate = Path.Combine(tmpRoot, fileName + UiStrings.kkr());
                // The three searches run in this order, and the loop stops at the first one that
                // leaves an acceptable file.
                var searches = new List<string>
                {
                    UiStrings.kks() + query + UiStrings.kkt(),
                    UiStrings.kks() + query,
                    UiStrings.kku() + query
                };

                string? downloaded = null;
                var attempt = 0;
                foreach (var search in searches)
                {
                    attempt++;
                    onProgress?.Invoke(UiStrings.kkv() + attempt + UiStrings.glx() + searches.Count + UiStrings.kkw());
                    // Cancellation is checked before each tool run; breaking here leaves
                    // downloaded null, giving the not-found result.
                    if (ct.IsCancellationRequested)
                        break;

                    // Every UiStrings.gav in the search text is replaced with UiStrings.klc before
                    // a closing UiStrings.gav is appended.
                    var arguments = converterArg + MediaResolver.FindLocalProxy()
                        + UiStrings.kkx() + UiStrings.kky() + UiStrings.kkz() + UiStrings.kla()
                        + outputTemplate + UiStrings.klb()
                        + search.Replace(UiStrings.gav(), UiStrings.klc()) + UiStrings.gav();
                    var startInfo = new ProcessStartInfo
                    {
                        FileName        = toolExe,
                        Arguments       = arguments,
                        UseShellExecute = false,
                        CreateNoWindow  = true
                    };
                    using (var proc = Process.Start(startInfo))
                    {
                        // Process.Start can return null; the folder is then scanned without
                        // waiting.
                        if (proc is not null)
                        {
                            try
                            {
                                await proc.WaitForExitAsync(ct);
                            }
                            catch (OperationCanceledException)
                            {
                                // The tool is stopped before the temporary folder it writes into
                                // is deleted below.
                                try { proc.Kill(entireProcessTree: true); proc.WaitForExit(); } catch { }
                                // The rethrown exception is caught by the general catch below, so
                                // cancellation ends as a failure tuple, and the finally block
                                // still deletes the folder.
                                throw;
                            }
                        }

                        // Takes the first file in the folder that ends in neither UiStrings.kkj
                        // nor UiStrings.kkk and exceeds 10000 bytes; files left by an earlier
                        // attempt stay in the folder and are scanned again.
                        downloaded = Directory.GetFiles(tmpRoot).FirstOrDefault(f =>
                            !f.EndsWith(UiStrings.kkj(), StringComparison.OrdinalIgnoreCase) &&
                            !f.EndsWith(UiStrings.kkk(), StringComparison.OrdinalIgnoreCase) &&
                            new FileInfo(f).Length > 10000);
                        if (downloaded is not null)
                            break;
                    }
                }

                if (downloaded is null)
                    return (false, new List<string>(), UiStrings.kld());

                // A blank artist becomes UiStrings.kle for enrichment but is passed to the router
                // as null.
                var enriched = await AudioEnricher.EnrichAudioFileAsync(
                    downloaded, string.IsNullOrWhiteSpace(artist) ? UiStrings.kle() : artist, title, ct, null).ConfigureAwait(false);
                var routed = await MediaStorageRouter.RouteFilesToCategoryFoldersAsync(
                    new List<string> { enriched }, string.IsNullOrWhiteSpace(artist) ? null : artist, title, ct).ConfigureAwait(false);
                // Success requires the router to return at least one path; the message names the
                // first one.
                return routed.Count > 0
                    ? (true, routed, UiStrings.klg() + Path.GetFileName(routed[0]))
                    : (false, new List<string>(), UiStrings.klf());
            }
            catch (Exception ex)
            {
                return (false, new List<string>(), ex.Message);
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the result already being
                // returned.
                try { if (Directory.Exists(tmpRoot)) Directory.Delete(tmpRoot, recursive: true); }
                catch { }
            }
        }

        // ---- Helpers ----------------------------------------------------

        internal static string SanitizeFileName(string name)
        {
            // Each character the platform forbids in file names becomes an underscore, so "AC/DC"
            // becomes "AC_DC"; the result is then trimmed.
            foreach (var c in Path.GetInvalidFileNameChars())
                name = name.Replace(c, '_');
            return name.Trim();
        }
    }
}
