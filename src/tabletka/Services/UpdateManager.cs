using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Services;

namespace tabletka.Services;

/// <summary>
/// Reads the update manifest (UpdateManifest, at AppConfig.UpdateManifestUrl) for the configured
/// channel, and downloads, verifies and starts the installer it names. Shows no UI: the dialogs
/// and the progress window are UpdateManager2's and App's.
/// </summary>
public static class UpdateManager
{
    public const string ChannelRelease = "release";
    public const string ChannelBeta = "beta";

    private const string LogSource = "update";

    private static readonly JsonSerializerOptions ManifestJsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>Set by App to its whole check-and-install pass; the settings' update button runs it.</summary>
    public static Func<Task>? CheckAndInstallHook { get; set; }

    /// <summary>The last check's result; null before the first check.</summary>
    public static UpdatePackage? CurrentPackage { get; private set; }

    /// <summary>AppConfig.UpdateChannel: beta when it says so, release otherwise (also when empty).</summary>
    public static bool IsBetaChannel() =>
        string.Equals(ConfigService.Current.UpdateChannel?.Trim(), ChannelBeta, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads the manifest and compares its version with the running one. With no manifest address
    /// the result is "no update" and the log says why; network and format errors are thrown to
    /// the caller. <paramref name="owner"/> is the window that asked; the check itself shows
    /// nothing.
    /// </summary>
    public static async Task<UpdatePackage> CheckForUpdateAsync(object? owner, CancellationToken cancellationToken = default)
    {
        var channel = IsBetaChannel() ? ChannelBeta : ChannelRelease;
        var address = ConfigService.Current.UpdateManifestUrl?.Trim();
        UpdateManifest? manifest = null;
        var hasUpdate = false;
        if (string.IsNullOrEmpty(address))
        {
            UpdateHelper.LogMessage(LogSource, "no update manifest address is set (UpdateManifestUrl): no update");
        }
        else
        {
            var json = await HttpCache.ApiClient().GetStringAsync(address, cancellationToken).ConfigureAwait(false);
            manifest = JsonSerializer.Deserialize<UpdateManifest>(json, ManifestJsonOptions);
            // A manifest without a channel is a release manifest.
            var manifestChannel = string.IsNullOrWhiteSpace(manifest?.Channel) ? ChannelRelease : manifest.Channel.Trim();
            hasUpdate = manifest != null
                && string.Equals(manifestChannel, channel, StringComparison.OrdinalIgnoreCase)
                && ParseVersion(manifest.Version) is { } offered
                && ParseVersion(AppVersion.Current) is { } running
                && offered > running;
            UpdateHelper.LogMessage(LogSource, $"manifest {manifest?.Version} ({manifestChannel}), running {AppVersion.Current} ({channel}): update {hasUpdate}");
        }

        var package = new UpdatePackage(AppVersion.Current, channel, manifest, hasUpdate);
        CurrentPackage = package;
        return package;
    }

    /// <summary>
    /// Downloads the package to the temp folder with progress (0-100), refuses it when its size or
    /// SHA-256 differs from what the manifest gives, and starts the installer; with
    /// <paramref name="silent"/> the installer is asked to run without its wizard. The caller
    /// shuts the program down afterwards.
    /// </summary>
    public static async Task InstallPackageAsync(UpdatePackage package, IProgress<double>? progress, bool silent, CancellationToken cancellationToken = default)
    {
        if (!package.HasUpdate || string.IsNullOrWhiteSpace(package.DownloadUrl))
            throw new InvalidOperationException("There is no update package to install.");

        var fileName = Path.GetFileName(new Uri(package.DownloadUrl).LocalPath);
        if (string.IsNullOrWhiteSpace(fileName))
            fileName = "tabletka-setup-" + package.Version + ".exe";
        var path = Path.Combine(Path.GetTempPath(), "tabletka-update", fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        long received = 0;
        string hash;
        try
        {
            using var response = await HttpCache.LongClient().GetAsync(package.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? package.SizeBytes.GetValueOrDefault();
            using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    sha256.AppendData(buffer, 0, read);
                    received += read;
                    if (total > 0)
                        progress?.Report(Math.Min(100d, received * 100d / total));
                }
            }
            hash = Convert.ToHexString(sha256.GetHashAndReset());
        }
        catch
        {
            TryDelete(path);
            throw;
        }

        // A missing (or zero) size and an empty hash mean the manifest gave none.
        var expectedHash = package.Manifest?.Sha256?.Trim() ?? string.Empty;
        string? mismatch = package.SizeBytes.GetValueOrDefault() > 0 && package.SizeBytes != received
            ? $"size {received} bytes, manifest {package.SizeBytes}"
            : expectedHash.Length > 0 && !string.Equals(hash, expectedHash, StringComparison.OrdinalIgnoreCase)
                ? $"SHA-256 {hash}, manifest {expectedHash}"
                : null;
        if (mismatch != null)
        {
            TryDelete(path);
            UpdateHelper.LogMessage(LogSource, "package refused: " + mismatch);
            throw new InvalidDataException("The downloaded update does not match its manifest: " + mismatch);
        }

        progress?.Report(100d);
        UpdateHelper.LogMessage(LogSource, "starting installer " + path);
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Arguments = silent ? "/SILENT" : string.Empty });
    }

    /// <summary>
    /// The manifest's changelog in the current language (changelog_i18n), else its own changelog,
    /// else its Notes; empty when it has none.
    /// </summary>
    public static string BuildChangelogText(UpdatePackage package)
    {
        var manifest = package.Manifest;
        if (manifest == null)
            return string.Empty;

        UpdateChangelog? localized = null;
        foreach (var entry in manifest.ChangelogI18n ?? new Dictionary<string, UpdateChangelog>())
        {
            if (string.Equals(entry.Key.Split('-', '_')[0], LocalizationService.CurrentLanguage, StringComparison.OrdinalIgnoreCase))
            {
                localized = entry.Value;
                break;
            }
        }

        var text = FormatChangelog(localized);
        if (text.Length == 0)
            text = FormatChangelog(manifest.Changelog);
        return text.Length > 0 ? text : manifest.Notes?.Trim() ?? string.Empty;
    }

    private static string FormatChangelog(UpdateChangelog? changelog)
    {
        var sb = new StringBuilder();
        AppendSection(sb, "update_changelog_added", changelog?.Added);
        AppendSection(sb, "update_changelog_fixed", changelog?.Fixed);
        return sb.ToString().Trim();
    }

    private static void AppendSection(StringBuilder sb, string headerKey, List<string>? items)
    {
        if (items == null || items.Count == 0)
            return;
        if (sb.Length > 0)
            sb.AppendLine();
        sb.AppendLine(LocalizationService.T(headerKey));
        foreach (var item in items)
            sb.AppendLine("  + " + item);
    }

    /// <summary>"v1.2.3" and "1.2.3.0" are the same version; null when the text is no version.</summary>
    private static Version? ParseVersion(string? text)
    {
        if (!System.Version.TryParse(text?.Trim().TrimStart('v', 'V'), out var version))
            return null;
        return new Version(version.Major, version.Minor, Math.Max(version.Build, 0), Math.Max(version.Revision, 0));
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }
}
