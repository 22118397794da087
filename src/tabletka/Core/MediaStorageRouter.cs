/*
 * Chooses where downloaded media files are stored and moves them there. The base folder comes from
 * configuration. If none is set, it comes from an installer hint file or a registry value, which
 * is then saved to configuration; otherwise it is Documents\Tabletka. Category subfolders beneath
 * it take localized names. Each directory getter creates its folder and clears read-only
 * attributes every time it is read. RouteFilesToCategoryFoldersAsync sorts files by extension:
 * audio is handed to AudioEnricher, and other files are moved into their category folder under a
 * numbered unique name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using App.Services;
using tabletka.Services;

namespace tabletka.Core;

public static class MediaStorageRouter
{
    /// <summary>
    /// Extensions include the leading dot, as Path.GetExtension returns them, and match without
    /// regard to case.
    /// </summary>
    private static readonly HashSet<string> AudioExts = new(StringComparer.OrdinalIgnoreCase) { ".mp3", ".m4a", ".aac", ".flac", ".wav", ".ogg", ".opus", ".wma", ".aiff" };
    private static readonly HashSet<string> VideoExts = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".mkv", ".webm", ".avi", ".mov", ".flv", ".wmv", ".3gp", ".ts" };
    private static readonly HashSet<string> ImageExts = new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".webp", ".gif", ".bmp", ".tiff", ".ico" };

    public static string DefaultBaseDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Tabletka");

    /// <summary>
    /// The hint files are tried in order, and the first non-blank content wins after whitespace and
    /// surrounding quotes are trimmed; read errors move on to the next source. After the files come
    /// the registry value MediaBaseDirectory and then the key's default value. An empty string
    /// means nothing was found.
    /// </summary>
    private static string ResolveInstallerMediaDirectory()
    {
        var candidates = new[]
        {
            Path.Combine(AppContext.BaseDirectory, "installer-media.txt"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Tabletka", "installer-media.txt")
        };

        foreach (var file in candidates)
        {
            try
            {
                if (!File.Exists(file)) continue;
                var path = File.ReadAllText(file).Trim().Trim('"');
                if (!string.IsNullOrWhiteSpace(path)) return path;
            }
            catch { }
        }

        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(@"Software\Tabletka");
            var value = key?.GetValue("MediaBaseDirectory") ?? key?.GetValue(null);
            var path = value?.ToString()?.Trim().Trim('"');
            if (!string.IsNullOrWhiteSpace(path)) return path;
        }
        catch { }

        return string.Empty;
    }

    /// <summary>
    /// Creates the folder, then clears ReadOnly on it and recursively on every subfolder and file.
    /// Failures on single items are skipped and any other failure is swallowed, so callers get no
    /// error. The whole tree is walked on each call.
    /// </summary>
    public static void EnsureWritableDirectory(string dirPath)
    {
        if (string.IsNullOrWhiteSpace(dirPath)) return;
        try
        {
            Directory.CreateDirectory(dirPath);
            var di = new DirectoryInfo(dirPath);
            if (!di.Exists) return;

            if ((di.Attributes & FileAttributes.ReadOnly) != 0)
                di.Attributes &= ~FileAttributes.ReadOnly;

            foreach (var dir in di.GetDirectories("*", SearchOption.AllDirectories))
            {
                try { if ((dir.Attributes & FileAttributes.ReadOnly) != 0) dir.Attributes &= ~FileAttributes.ReadOnly; } catch { }
            }
            foreach (var file in di.GetFiles("*", SearchOption.AllDirectories))
            {
                try { if ((file.Attributes & FileAttributes.ReadOnly) != 0) file.Attributes &= ~FileAttributes.ReadOnly; } catch { }
            }
        }
        catch { }
    }

    public static string BaseDirectory
    {
        get {
            // The configured value wins; only when it is blank is the installer or registry hint
            // consulted.
            var cfgDir = tabletka.Services.ConfigService.Current.DownloadBaseDirectory?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(cfgDir))
            {
                var detectedDir = ResolveInstallerMediaDirectory();
                if (!string.IsNullOrWhiteSpace(detectedDir))
                {
                    cfgDir = detectedDir;
                    // The detected folder is persisted so later reads take the configured branch.
                    // A failed save is ignored and only means detection runs again next time.
                    tabletka.Services.ConfigService.Current.DownloadBaseDirectory = cfgDir;
                    try { tabletka.Services.ConfigService.Save(); } catch { }
                }
            }
            var path = string.IsNullOrWhiteSpace(cfgDir) ? DefaultBaseDirectory : cfgDir;
            EnsureWritableDirectory(path);
            return path;
        }
        set {
            // A blank value resets to the default folder. Unlike the getter, errors from Save
            // propagate to the caller.
            var dir = string.IsNullOrWhiteSpace(value) ? DefaultBaseDirectory : value.Trim();
            EnsureWritableDirectory(dir);
            tabletka.Services.ConfigService.Current.DownloadBaseDirectory = dir;
            tabletka.Services.ConfigService.Save();
        }
    }

    public static string AudioDirectory
    {
        get {
            // Each read goes through BaseDirectory, repeating its resolution and permission pass
            // before this subfolder is prepared.
            var dir = Path.Combine(BaseDirectory, LocalizationService.T("Папка_Аудиофайлы"));
            EnsureWritableDirectory(dir);
            return dir;
        }
    }

    public static string VideoDirectory
    {
        get {
            var dir = Path.Combine(BaseDirectory, LocalizationService.T("Папка_Видеофайлы"));
            EnsureWritableDirectory(dir);
            return dir;
        }
    }

    public static string ImagesDirectory
    {
        get {
            var dir = Path.Combine(BaseDirectory, LocalizationService.T("Папка_Изображения"));
            EnsureWritableDirectory(dir);
            return dir;
        }
    }

    public static string OtherDownloadsDirectory
    {
        get {
            var dir = Path.Combine(BaseDirectory, LocalizationService.T("Папка_ДругаяЗагрузка"));
            EnsureWritableDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// Unknown or empty extensions fall through to the other-downloads folder.
    /// </summary>
    public static string GetTargetDirectoryForExtension(string ext)
    {
        if (AudioExts.Contains(ext)) return AudioDirectory;
        if (VideoExts.Contains(ext)) return VideoDirectory;
        if (ImageExts.Contains(ext)) return ImagesDirectory;
        return OtherDownloadsDirectory;
    }

    public static async Task<List<string>> RouteFilesToCategoryFoldersAsync(IEnumerable<string> sourceFiles,
        string? knownArtist = null, string? knownTitle = null, CancellationToken ct = default)
    {
        var routed = new List<string>();

        foreach (var sourcePath in sourceFiles)
        {
            if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) continue;

            var ext = Path.GetExtension(sourcePath);
            if (AudioExts.Contains(ext))
            {
                // Audio is not moved here; whatever path AudioEnricher returns is recorded as the
                // file's location.
                var newPath = await AudioEnricher.EnrichAudioFileAsync(sourcePath, knownArtist, knownTitle, ct, null).ConfigureAwait(false);
                routed.Add(newPath);
            }
            else
            {
                var targetDir = GetTargetDirectoryForExtension(ext);
                var filename = Path.GetFileName(sourcePath);
                // The unique name is computed before the same-folder check below.
                var destPath = GetUniqueFilePath(Path.Combine(targetDir, filename));

                // A file already in its target folder is kept as is; otherwise GetUniqueFilePath
                // would rename it to a "(1)" copy of itself, since it already exists there.
                if (string.Equals(Path.GetDirectoryName(sourcePath), targetDir, StringComparison.OrdinalIgnoreCase))
                {
                    routed.Add(sourcePath);
                    continue;
                }

                try
                {
                    File.Move(sourcePath, destPath);
                    routed.Add(destPath);
                }
                catch
                {
                    // If the move fails, the file is copied and then the source is deleted on a
                    // best-effort basis, so both files may remain. If the copy also fails, the
                    // original path is recorded, and each processed file still yields one entry.
                    try
                    {
                        File.Copy(sourcePath, destPath, overwrite: true);
                        try { File.Delete(sourcePath); } catch { }
                        routed.Add(destPath);
                    }
                    catch
                    {
                        routed.Add(sourcePath);
                    }
                }
            }
        }

        return routed;
    }

    /// <summary>
    /// E.g. if "clip.mp4" exists, this tries "clip (1).mp4", then "clip (2).mp4", and returns the
    /// first name not present on disk.
    /// </summary>
    internal static string GetUniqueFilePath(string path)
    {
        if (!File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        var n = 1;
        string candidate;
        do
        {
            candidate = Path.Combine(dir, $"{name} ({n++}){ext}");
        } while (File.Exists(candidate));
        return candidate;
    }
}
