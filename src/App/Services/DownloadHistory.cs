/*
 * Keeps a short list of recently finished downloads, cached in memory and saved as JSON through
 * JsonFileStore in a folder under local application data. The list is loaded lazily on first use,
 * kept newest first and capped at MaxEntries. AddFiles and RemoveEntry change it under _sync, save
 * the whole list and then raise Changed for handlers registered through AddChangedHandler. Any
 * code touching _items must hold _sync and call EnsureLoaded_NoLock first. Load and save errors
 * are swallowed, and once loaded the in-memory list is never re-read from disk for the rest of the
 * process.
 */
using System.Text.Json;
using System.IO;
using tabletka.Services;

namespace App.Services;

public static class DownloadHistory
{
    /// <summary>
    /// The cap is applied on load, after each AddFiles and in GetEntries; with 7, adding an eighth
    /// file drops the oldest entry.
    /// </summary>
    public const int MaxEntries = 7;
    /// <summary>
    /// Guards both _items and the state file; every read or write of either happens inside a lock
    /// on this object.
    /// </summary>
    private static readonly object _sync = new();
    private static readonly string StateDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.UiStrings.fuy());
    private static readonly string StateFile = System.IO.Path.Combine(StateDir, Resources.UiStrings.fzp());
    /// <summary>
    /// These three sets are compared case-insensitively and are consulted by ResolveMediaKind
    /// against the value Path.GetExtension returns.
    /// </summary>
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        Resources.UiStrings.fzq(),
        Resources.UiStrings.fzr(),
        Resources.UiStrings.fzs(),
        Resources.UiStrings.fzt(),
        Resources.UiStrings.fzu(),
        Resources.UiStrings.fzv(),
        Resources.UiStrings.fzw(),
        Resources.UiStrings.fzx(),
        Resources.UiStrings.fzy(),
    };
    private static readonly HashSet<string> SubtitleExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        Resources.UiStrings.fzz(),
        Resources.UiStrings.gaa(),
        Resources.UiStrings.gab(),
        Resources.UiStrings.gac(),
        Resources.UiStrings.gad(),
        Resources.UiStrings.gae(),
        Resources.UiStrings.gaf(),
        Resources.UiStrings.gag(),
        Resources.UiStrings.gah(),
    };
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        Resources.UiStrings.gai(),
        Resources.UiStrings.gaj(),
        Resources.UiStrings.gak(),
        Resources.UiStrings.gal(),
        Resources.UiStrings.gam(),
        Resources.UiStrings.gan(),
        Resources.UiStrings.gao(),
        Resources.UiStrings.gaq(),
        Resources.UiStrings.gar(),
    };

    /// <summary>
    /// Null until EnsureLoaded_NoLock runs; after that it is only changed in memory and kept newest
    /// first.
    /// </summary>
    private static List<DownloadHistoryEntry>? _items;

    /// <summary>
    /// Private, so only this class raises it; other code subscribes through the two handler methods
    /// below.
    /// </summary>
    private static event Action? Changed;

    public static void AddChangedHandler(Action handler) => Changed += handler;

    public static void RemoveChangedHandler(Action handler) => Changed -= handler;

    /// <summary>
    /// Builds a new list of at most MaxEntries items, so callers can't reorder or trim the stored
    /// list, though the entry objects themselves are shared.
    /// </summary>
    public static List<DownloadHistoryEntry> GetEntries()
    {
        lock (_sync)
        {
            EnsureLoaded_NoLock();
            return _items!.Take(MaxEntries).ToList();
        }
    }

    public static void AddFiles(IEnumerable<string> filePaths, string? explicitTitle = null)
    {
        if (filePaths == null)
        {
            return;
        }

        // Blank paths are dropped and the rest trimmed and de-duplicated ignoring case, so "
        // a.mp3" and "A.MP3" collapse to the single path "a.mp3".
        var uniquePaths = filePaths
            .Where(static x => !string.IsNullOrWhiteSpace(x))
            .Select(static x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (uniquePaths.Count == 0)
        {
            return;
        }

        var changed = false;
        lock (_sync)
        {
            EnsureLoaded_NoLock();
            // All files from one call get this same completion time.
            var now = DateTime.UtcNow;
            foreach (var path in uniquePaths)
            {
                var ext = System.IO.Path.GetExtension(path);
                // The format tag is the extension without its dot, upper-cased and cut to five
                // characters: "clip.webm" gives "WEBM", "notes.subtitle" gives "SUBTI"; with no
                // extension the fzk() default is used.
                var fmt = string.IsNullOrWhiteSpace(ext) ? Resources.UiStrings.fzk() : ext.TrimStart('.').ToUpperInvariant();
                if (fmt.Length > 5)
                {
                    fmt = fmt[..5];
                }

                var mediaKind = ResolveMediaKind(ext);
                var title = System.IO.Path.GetFileNameWithoutExtension(path);
                // A name like ".mp3" has an empty name part, so the title falls back to the
                // trimmed explicitTitle, or to the whole file name when none is given.
                if (string.IsNullOrWhiteSpace(title))
                {
                    title = !string.IsNullOrWhiteSpace(explicitTitle) ? explicitTitle!.Trim() : System.IO.Path.GetFileName(path);
                }

                // Replace duplicate path from previous attempts instead of stacking clones.
                _items!.RemoveAll(x => string.Equals(x.FilePath, path, StringComparison.OrdinalIgnoreCase));
                // Inserting at index 0 keeps newest first; within one call later paths end up
                // ahead, so [a, b] yields [b, a, ...older].
                _items.Insert(0, new DownloadHistoryEntry
                {
                    Id = Guid.NewGuid().ToString(Resources.UiStrings.fzj()),
                    Title = title,
                    FilePath = path,
                    FormatTag = fmt,
                    MediaKind = mediaKind,
                    CompletedAtUtc = now,
                });
                changed = true;
            }

            // Trimming after the loop means a call with ten files keeps only the seven inserted
            // last.
            if (_items!.Count > MaxEntries)
            {
                _items = _items.Take(MaxEntries).ToList();
            }

            // changed becomes true once any path reaches the loop, so such a call always rewrites
            // the file.
            if (changed)
            {
                SaveUnsafe(_items);
            }
        }

        // Raised after the lock is released, so handlers run without holding _sync.
        if (changed)
        {
            Changed?.Invoke();
        }
    }

    public static void RemoveEntry(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        var changed = false;
        lock (_sync)
        {
            EnsureLoaded_NoLock();
            // The Id match is exact and case-sensitive; only when something was removed is the
            // file rewritten and Changed raised.
            var removed = _items!.RemoveAll(x => string.Equals(x.Id, id, StringComparison.Ordinal));
            if (removed > 0)
            {
                SaveUnsafe(_items);
                changed = true;
            }
        }

        if (changed)
        {
            Changed?.Invoke();
        }
    }

    private static string ResolveMediaKind(string? ext)
    {
        // Checked in the order audio, subtitle, image, so an extension in more than one set gets
        // the first kind; a null or unlisted extension falls through to fzl().
        if (AudioExtensions.Contains(ext ?? string.Empty))
        {
            return Resources.UiStrings.fzm();
        }
        if (SubtitleExtensions.Contains(ext ?? string.Empty))
        {
            return Resources.UiStrings.fzn();
        }
        if (ImageExtensions.Contains(ext ?? string.Empty))
        {
            return Resources.UiStrings.fzo();
        }
        return Resources.UiStrings.fzl();
    }

    /// <summary>
    /// Caller must hold _sync. A missing, unreadable or null file leaves an empty list, and because
    /// _items is then set, later calls don't try the disk again.
    /// </summary>
    private static void EnsureLoaded_NoLock()
    {
        if (_items != null)
        {
            return;
        }

        try
        {
            if (System.IO.File.Exists(StateFile))
            {
                var loaded = JsonFileStore.Load<List<DownloadHistoryEntry>>(StateFile);
                if (loaded is not null)
                {
                    // Entries without a FilePath are dropped, the rest sorted by completion time
                    // newest first and capped, so the list rules hold even if the stored file
                    // breaks them.
                    _items = loaded
                        .Where(x => !string.IsNullOrWhiteSpace(x.FilePath))
                        .OrderByDescending(x => x.CompletedAtUtc)
                        .Take(MaxEntries)
                        .ToList();
                    return;
                }
            }
        }
        catch
        {
            // ignored
        }

        _items = new List<DownloadHistoryEntry>();
    }

    /// <summary>
    /// Errors, including a false result from JsonFileStore.Save, are not reported; the in-memory
    /// list keeps the change either way.
    /// </summary>
    private static void SaveUnsafe(List<DownloadHistoryEntry> items)
    {
        try
        {
            Directory.CreateDirectory(StateDir);
            JsonFileStore.Save(StateFile, items);
        }
        catch
        {
            // ignored
        }
    }
}
