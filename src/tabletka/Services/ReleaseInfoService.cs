using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace tabletka.Services;

public static class ReleaseInfoService
{
    /// <summary>
    /// Rewritten in place by ApplyVersionAcrossProject, whose pattern expects this exact
    /// declaration shape.
    /// </summary>
    public const string CurrentVersion = "0.9.8.64";
    public const string ReleasedAt = "2026-11-26";

    public static readonly IReadOnlyList<string> AddedItems = new[]
    {
        "release_changelog_v896_added_led_radar_autodetach",
        "release_changelog_v897_added_custom_led_colors_by_sector",
        "release_changelog_v898_added_windows_cadence_math_softnotify",
        "release_changelog_v8964_added_per_corsair_cadence_smoothing_edit_page",
        "release_changelog_v8964_added_calibration_first_range_last_range",
        "release_changelog_v8964_added_preview_device_state_api_http40010038"
    };

    public static readonly IReadOnlyList<string> FixedItems = new[]
    {
        "release_changelog_v8964_fixed_keyboard_amber_white_band_excluded_from_range",
        "release_changelog_v8965_fixed_preview_cchead_mismatch_drop_device_before_calibration",
        "release_changelog_v8965_fixed_cadence_math_softnotify_first_paired_calibration"
    };

    public static string NotesSummary => "Cadence smoothing, calibration ranges and device state preview.";

    public static string FormatChangelog(string? version = null)
    {
        var ver = string.IsNullOrWhiteSpace(version) ? CurrentVersion : version.Trim();
        var sb = new StringBuilder();
        sb.AppendLine($"tabletka {ver}");

        if (AddedItems.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"v{ver} Додано:");
            foreach (var item in AddedItems)
                sb.AppendLine($"  + {item}");
        }

        if (FixedItems.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine($"v{ver} Виправлено:");
            foreach (var item in FixedItems)
                sb.AppendLine($"  + {item}");
        }

        return sb.ToString().Trim();
    }

    public static string ResolveChangelogText()
    {
        var key = "release_changelog_v" + CurrentVersion.Replace(".", "");
        var localized = LocalizationService.T(key);
        // The localized text is used only if it is real; an echo of the key or a "<missing:"
        // marker falls back to the built list.
        if (!string.IsNullOrWhiteSpace(localized) && localized != key &&
            !localized.StartsWith("<missing:", StringComparison.OrdinalIgnoreCase))
            return localized;

        return FormatChangelog(CurrentVersion);
    }

    /// <summary>Changelog text without the version header line.</summary>
    public static string ResolveChangelogBody()
    {
        var full = ResolveChangelogText();
        if (string.IsNullOrWhiteSpace(full))
            return string.Empty;

        var normalized = full.Replace("\r\n", "\n");
        var firstLineBreak = normalized.IndexOf('\n');
        // The header is stripped only when the first line mentions CurrentVersion; otherwise the
        // whole text is returned.
        if (firstLineBreak > 0)
        {
            var firstLine = normalized[..firstLineBreak].Trim();
            if (firstLine.Contains(CurrentVersion, StringComparison.OrdinalIgnoreCase))
                return normalized[(firstLineBreak + 1)..].TrimStart('\n', ' ').Trim();
        }

        return full.Trim();
    }

    public static IReadOnlyList<string> ApplyVersionAcrossProject(string projectRoot, string newVersion)
    {
        if (string.IsNullOrWhiteSpace(projectRoot) || !Directory.Exists(projectRoot))
            throw new DirectoryNotFoundException("Project root not found: " + projectRoot);

        if (string.IsNullOrWhiteSpace(newVersion))
            throw new ArgumentException("Version is empty.", nameof(newVersion));

        var ver = newVersion.Trim().TrimStart('v', 'V');
        var updatedFiles = new List<string>();
        // Files are rewritten as UTF-8 without a byte order mark.
        var utf8NoBom = new UTF8Encoding(false);

        void Apply(string relPath, Func<string, string> transform)
        {
            var path = Path.Combine(projectRoot, relPath);
            // Absent files are skipped silently, and only files whose text actually changed are
            // reported.
            if (!File.Exists(path))
                return;
            var original = File.ReadAllText(path, Encoding.UTF8);
            var updated = transform(original);
            if (!string.Equals(original, updated, StringComparison.Ordinal))
            {
                File.WriteAllText(path, updated, utf8NoBom);
                updatedFiles.Add(relPath);
            }
        }

        Apply("tabletkav2.csproj", content =>
            Regex.Replace(content, "(<Version>)[^<]+(</Version>)", "${1}" + ver + "${2}"));

        Apply("src/Applet/metadata.json", content =>
            Regex.Replace(content, "(\"Version\":\\s*\")[^\"]+(\")", "${1}" + ver + "${2}"));

        // The empty second group lets every rule use the same ${1}ver${2} replacement shape.
        Apply("src/Applet/metadata.desktop", content =>
            Regex.Replace(content, "(X-KDE-PluginInfo-Version=)[^\\r\\n]*()", "${1}" + ver + "${2}"));

        Apply("localization/en_us.json", content =>
        {
            var updated = Regex.Replace(content, "(tabletka )\\d+\\.\\d+\\.\\d+\\.\\d+()", "${1}" + ver + "${2}");
            // Only matches followed by space, parenthesis and quote are replaced, which targets
            // one specific string form.
            updated = Regex.Replace(updated, "(tabletka v)\\d+\\.\\d+\\.\\d+\\.\\d+( \\(\")", "${1}" + ver + "${2}");
            return updated;
        });

        Apply("src/tabletka/Services/ReleaseInfoService.cs", content =>
            Regex.Replace(content, "(public const string CurrentVersion = \")[^\"]+(\")", "${1}" + ver + "${2}"));

        foreach (var rel in new[]
        {
            "src/Applet/EmbeddedAppletData.cs",
            "src/Tabletka/EmbeddedTabletkaAppData.cs"
        })
        {
            Apply(rel, content =>
            {
                var updated = Regex.Replace(content,
                    @"(v)\d+\.\d+\.\d+\.\d+(/tabletka/localization/en_us\.json)",
                    "${1}" + ver + "${2}");
                updated = Regex.Replace(updated,
                    @"tabletka \d+\.\d+\.\d+\.\d+([""\\ ])",
                    "tabletka " + ver + "$1");
                return updated;
            });
        }

        // Only .desktop files directly in the project root are scanned, not subfolders.
        foreach (var file in Directory.GetFiles(projectRoot, "*.desktop", SearchOption.TopDirectoryOnly))
        {
            var rel = Path.GetRelativePath(projectRoot, file);
            Apply(rel, content =>
            {
                var updated = Regex.Replace(content, "(X-KDE-PluginInfo-Version=)[^\\r\\n]*()", "${1}" + ver + "${2}");
                updated = Regex.Replace(updated, "(Version=)\\d+\\.\\d+\\.\\d+\\.\\d+()", "${1}" + ver + "${2}");
                updated = Regex.Replace(updated, "(tabletka )\\d+\\.\\d+\\.\\d+\\.\\d+()", "${1}" + ver + "${2}");
                updated = Regex.Replace(updated, "(tabletka v)\\d+\\.\\d+\\.\\d+\\.\\d+()", "${1}" + ver + "${2}");
                return updated;
            });
        }

        var extraFiles = new List<string>
        {
            "deploy/relay-server/release-sd61.6.sh",
            "deploy/relay-server/update-sd61.6.sh"
        };

        var manifestPath = Path.Combine(projectRoot, "manifests", "sd61.6");
        if (Directory.Exists(manifestPath))
        {
            foreach (var file in Directory.GetFiles(manifestPath, "*.jsonc"))
                extraFiles.Add(Path.GetRelativePath(projectRoot, file));
        }

        foreach (var rel in extraFiles)
            Apply(rel, content =>
                Regex.Replace(content, @"()\d+\.\d+\.\d+\.\d+(/win-x64/nssm\.exe)", "${1}" + ver + "${2}"));

        // Distinct guards against a path reached by two routes being listed twice.
        return updatedFiles.Distinct().ToList();
    }
}
