/*
 * Builds a status report for the desktop by first querying a local HTTP status endpoint on each of
 * several ports and then, if none gives a usable answer, by parsing the main window title of a
 * running process whose name is in a fixed list. ProbeAsync drives both paths. FindProcess
 * supplies the process, handle and name used by either path. NormalizeUnit, CleanTitle and
 * FormatBytes shape the text of the title-based and HTTP-based reports. The result is null when
 * neither path yields a report.
 */
#pragma warning disable CS0436 // Type conflicts with imported type

using System.Diagnostics;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Resources;

namespace App.Services;

/// <summary>
/// Percent is clamped to 0–100 on every path that builds a report.
/// </summary>
public sealed record StatusReport(
    bool IsActive,
    string ProcessName,
    string Title,
    double Percent,
    string Message,
    nint WindowHandle);

public static class StatsProbe
{
    // One shared HttpClient for all probes.
    private static readonly HttpClient _http = HttpCache.FastClient();

    /// <summary>
    /// Ports are tried in array order, and the first port that yields a report ends the probe.
    /// </summary>
    private static readonly int[] _probePorts = { 18085, 8080, 8081, 9090 };

    /// <summary>
    /// FindProcess checks these names in this order and takes the first one that has a main window.
    /// </summary>
    private static readonly string[] _knownProcessNames =
    {
        UiStrings.gio(), UiStrings.gip(), UiStrings.giq(),
        UiStrings.gir(), UiStrings.gis(), UiStrings.git(),
    };

    /// <summary>
    /// Probes the local status API across a known set of ports, then falls back
    /// to the main window title of a known process.
    /// All awaits use ConfigureAwait(false).
    /// </summary>
    public static async Task<StatusReport?> ProbeAsync(CancellationToken ct = default)
    {
        var proc = FindProcess();

        // When no process is found, the handle is zero and the name falls back, but the HTTP probe
        // still runs.
        IntPtr hwnd = proc?.MainWindowHandle ?? IntPtr.Zero;
        var processName = proc?.ProcessName ?? UiStrings.iqy();

        foreach (int port in _probePorts)
        {
            try
            {
                var url = $"{UiStrings.iix()}{port}{UiStrings.iqz()}";
                // The catch filter below lets cancellation escape only when ct was cancelled;
                // other failures, including HttpClient timeouts, are swallowed and the next port
                // is tried.
                using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);

                if (!resp.IsSuccessStatusCode) continue;

                var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                // A non-array or empty response moves on to the next port rather than ending the
                // probe.
                if (root.ValueKind != JsonValueKind.Array || root.GetArrayLength() == 0) continue;

                double totalBytes = 0, totalInTime = 0, totalExpireTime = 0;
                string bestPlan = UiStrings.fxa();
                double maxBytes = -1;

                foreach (var plan in root.EnumerateArray())
                {
                    double bytes = plan.TryGetProperty(UiStrings.ira(), out var bEl)
                                       ? bEl.GetDouble() : 0;
                    double inTime = plan.TryGetProperty(UiStrings.irb(), out var tEl)
                                       ? tEl.GetDouble() : 0;
                    // A missing expiry defaults to 1, and Math.Max below forces each weight to at
                    // least 1, so totalExpireTime is positive for any non-empty array.
                    double exp = plan.TryGetProperty(UiStrings.irc(), out var eEl)
                                       ? eEl.GetDouble() : 1;
                    string name = plan.TryGetProperty(UiStrings.hyr(), out var nEl)
                                       ? (nEl.GetString() ?? UiStrings.fxa()) : UiStrings.fxa();

                    totalBytes += bytes;
                    // Percent is an expiry-weighted mean, for example plans (inTime 0.5, exp 2)
                    // and (inTime 1, exp 1) give (1 + 1) / 3 * 100 ≈ 66.7.
                    totalInTime += inTime * Math.Max(1, exp);
                    totalExpireTime += Math.Max(1, exp);

                    // Because maxBytes starts at -1, the first plan is always taken, and on ties
                    // the earlier plan keeps the title.
                    if (bytes > maxBytes) { maxBytes = bytes; bestPlan = name; }
                }

                double pct = totalExpireTime > 0
                    ? Math.Clamp((totalInTime / totalExpireTime) * 100.0, 0, 100) : 0;

                // A response with at most 1024 bytes and a percent of at least 99.9 is ignored, so
                // 500 bytes at 100% falls through to the next port.
                if (totalBytes > 1024 || pct < 99.9)
                {
                    return new StatusReport(
                        IsActive: true,
                        ProcessName: UiStrings.ird(),
                        Title: string.IsNullOrWhiteSpace(bestPlan) ? UiStrings.ire() : bestPlan,
                        Percent: pct,
                        Message: FormatBytes(totalBytes),
                        WindowHandle: hwnd);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                /* port not listening or API not ready */
            }
        }

        // Last resort — read the process MainWindowTitle
        if (proc is not null)
        {
            try
            {
                // Refresh discards cached process data, so the title read next is current rather
                // than the one from when the process was found.
                proc.Refresh();
                var title = proc.MainWindowTitle ?? UiStrings.fxa();
                if (!string.IsNullOrWhiteSpace(title))
                {
                    var amountMatch = System.Text.RegularExpressions.Regex.Match(
                        title,
                        UiStrings.irf(),
                        System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                    var percentMatch = System.Text.RegularExpressions.Regex.Match(
                        title, UiStrings.irg());
                    double pVal = 0;
                    // Comma is turned into a dot so that "12,5" parses as 12.5 under the invariant
                    // culture.
                    if (percentMatch.Success && double.TryParse(
                            percentMatch.Groups[1].Value.Replace(',', '.'),
                            System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture,
                            out double p))
                        pVal = Math.Clamp(p, 0, 100);

                    // When an amount matches but fails to parse or is at most 0.05, no
                    // percent-only report is tried and the method ends with null.
                    if (amountMatch.Success)
                    {
                        var valStr = amountMatch.Groups[1].Value.Replace(',', '.');
                        var unit = NormalizeUnit(amountMatch.Groups[2].Value);

                        // The amount must exceed 0.05 to count as activity.
                        if (double.TryParse(valStr,
                                System.Globalization.NumberStyles.Any,
                                System.Globalization.CultureInfo.InvariantCulture,
                                out double val) && val > 0.05)
                        {
                            return new StatusReport(
                                IsActive: true,
                                ProcessName: processName,
                                Title: CleanTitle(title),
                                Percent: pVal,
                                Message: $"{val.ToString(UiStrings.gij())}{UiStrings.fxg()}{unit}",
                                WindowHandle: hwnd);
                        }
                    }
                    else if (pVal > 0 && pVal < 100.0)
                    {
                        return new StatusReport(
                            IsActive: true,
                            ProcessName: processName,
                            Title: CleanTitle(title),
                            Percent: pVal,
                            Message: $"{pVal.ToString(UiStrings.gil())}{UiStrings.gtd()}",
                            WindowHandle: hwnd);
                    }
                }
            }
            catch { }
        }

        // Reached when every port fails and the title gives neither a usable amount nor a percent
        // strictly between 0 and 100.
        return null;
    }


    // ── Helpers ───────────────────────────────────────────────────────────────

    private static Process? FindProcess()
    {
        foreach (var name in _knownProcessNames)
        {
            // Among processes with this name, only one with a non-zero main window handle is
            // accepted.
            var p = Process.GetProcessesByName(name)
                           .FirstOrDefault(x => x.MainWindowHandle != IntPtr.Zero);
            if (p is not null) return p;
        }
        return null;
    }


    private static string NormalizeUnit(string raw)
    {
        // Lower-casing makes the substring checks below case-insensitive, and the first group that
        // matches wins, otherwise the last return gives the default.
        var u = raw.ToLowerInvariant();
        if (u.Contains(UiStrings.gho()) || u.Contains(UiStrings.ghp()) || u.Contains(UiStrings.ghq()) || u.Contains(UiStrings.ghr())) return UiStrings.ghs();
        if (u.Contains(UiStrings.ght()) || u.Contains(UiStrings.ghu()) || u.Contains(UiStrings.ghv()) || u.Contains(UiStrings.ghw())) return UiStrings.ghx();
        if (u.Contains(UiStrings.ghy()) || u.Contains(UiStrings.ghz()) || u.Contains(UiStrings.gia()) || u.Contains(UiStrings.gib())) return UiStrings.gic();
        return UiStrings.gid();
    }

    /// <summary>
    /// Removes two patterns from the title in turn, the second ignoring case, and trims after each.
    /// A title that ends up blank gets a fixed fallback.
    /// </summary>
    private static string CleanTitle(string title)
    {
        var cleaned = System.Text.RegularExpressions.Regex.Replace(
            title, UiStrings.gie(), UiStrings.fxa()).Trim();
        cleaned = System.Text.RegularExpressions.Regex.Replace(
            cleaned,
            UiStrings.gif(),
            UiStrings.fxa(),
            System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? UiStrings.gig() : cleaned;
    }

    private static string FormatBytes(double bytes)
    {
        // Thresholds are powers of 1024, so 1,572,864 bytes is at least 1,048,576 and is shown as
        // 1.5 in the middle unit.
        if (bytes >= 1_073_741_824) return $"{(bytes / 1_073_741_824.0).ToString(UiStrings.gih())}{UiStrings.gii()}";
        if (bytes >= 1_048_576) return $"{(bytes / 1_048_576.0).ToString(UiStrings.gij())}{UiStrings.gik()}";
        if (bytes >= 1_024) return $"{(bytes / 1024.0).ToString(UiStrings.gil())}{UiStrings.gim()}";
        return $"{bytes.ToString(UiStrings.gil())}{UiStrings.gin()}";
    }
}
