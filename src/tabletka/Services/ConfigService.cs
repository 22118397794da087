/*
 * Keeps one shared settings object, loaded lazily from a JSON file in the user's application-data
 * folder, and writes it back either at once or after a short debounce. All loading and saving runs
 * under one lock, and every path that swaps in a new object assigns the shared field. On load, the
 * daily water counters reset when the stored date is not today. An empty media folder is filled
 * from a per-user registry value, and after each successful save the media folder is written back
 * to that registry value.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using App.Services;
using Microsoft.Win32;
using tabletka.Models;

namespace tabletka.Services;

public static class ConfigService
{
    private static readonly string ConfigDir =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "tabletka");
    private static readonly string ConfigPath = Path.Combine(ConfigDir, "config.json");
    private const string InstallerRegistrySubKey = @"Software\Solvavex\tabletka";
    private const string MediaDirRegistryValue = "MediaDir";
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver(),
    };
    private static readonly object _lock = new();
    private static Timer? _debounceTimer;
    private static volatile bool _hasPendingSave;

    public static AppConfig Current
    {
        get
        {
            // Fast path without the lock once a config exists; the null case is rechecked under
            // the lock so that concurrent first callers load only once.
            var current = _current;
            if (current != null) return current;

            lock (_lock)
            {
                _current ??= LoadUnsafe();
                return _current;
            }
        }
    }
    private static AppConfig? _current;

    /// <summary>
    /// Rereads the file and replaces the shared object, so unsaved in-memory edits are dropped; a
    /// debounced save still pending afterwards writes the reloaded object.
    /// </summary>
    public static AppConfig Load()
    {
        lock (_lock)
        {
            return LoadUnsafe();
        }
    }

    private static AppConfig LoadUnsafe()
    {
        try
        {
            if (File.Exists(ConfigPath))
            {
                var cfg = JsonFileStore.Load<AppConfig>(ConfigPath, JsonOptions);
                if (cfg != null)
                {
                    NormalizeDailyState(cfg);
                    // Saves right away when the registry value filled an empty folder, so the file
                    // holds it on the next load.
                    if (ApplyInstallerMediaDirIfEmpty(cfg))
                    {
                        _current = cfg;
                        SaveUnsafe();
                        return cfg;
                    }
                    _current = cfg;
                    return cfg;
                }
            }
        }
        catch
        {
        }

        // Reached when the file is missing, unreadable or deserializes to null. The defaults are
        // saved only when there is no file, so a file that could not be read now is not
        // overwritten by the load.
        _current = new AppConfig();
        ApplyInstallerMediaDirIfEmpty(_current);
        if (!File.Exists(ConfigPath))
            SaveUnsafe();
        return _current;
    }

    public static void Save()
    {
        lock (_lock)
        {
            // Clearing the flag and stopping the timer makes a timer callback already queued
            // return without saving again.
            _hasPendingSave = false;
            _debounceTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            SaveUnsafe();
        }
    }

    public static void SaveDebounced(int delayMs = 350)
    {
        lock (_lock)
        {
            _hasPendingSave = true;
            _debounceTimer ??= new Timer(_ => FlushPendingSave(), null, Timeout.Infinite, Timeout.Infinite);
            // Each call restarts the countdown, so a burst of calls gives one save; 10 becomes 50
            // ms and 10000 becomes 5000 ms.
            _debounceTimer.Change(Math.Clamp(delayMs, 50, 5000), Timeout.Infinite);
        }
    }

    public static void FlushPendingSave()
    {
        // This check without the lock lets an idle timer tick return cheaply; the check under the
        // lock covers a save made by another thread in between.
        if (!_hasPendingSave) return;
        lock (_lock)
        {
            if (!_hasPendingSave) return;
            _hasPendingSave = false;
            _debounceTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            SaveUnsafe();
        }
    }

    private static void SaveUnsafe()
    {
        try
        {
            // Creates bare defaults when nothing has loaded yet, without the registry folder step
            // that loading applies.
            var cfg = _current ?? (_current = new AppConfig());
            // The registry is updated only when the file store reports a successful write.
            if (JsonFileStore.Save(ConfigPath, cfg, JsonOptions))
                SyncMediaDirToRegistry(cfg.DownloadBaseDirectory);
        }
        catch { }
    }

    /// <summary>
    /// When the config sets no media folder, uses the installer's value (registry).
    /// </summary>
    private static bool ApplyInstallerMediaDirIfEmpty(AppConfig cfg)
    {
        if (!string.IsNullOrWhiteSpace(cfg.DownloadBaseDirectory))
            return false;
        var fromReg = ReadMediaDirFromRegistry();
        if (string.IsNullOrWhiteSpace(fromReg))
            return false;
        cfg.DownloadBaseDirectory = fromReg.Trim();
        return true;
    }

    private static string? ReadMediaDirFromRegistry()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(InstallerRegistrySubKey);
            // A value that is missing or not a string gives null.
            return key?.GetValue(MediaDirRegistryValue) as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Writes the chosen folder to the registry, so the installer can read the same path at the next install.</summary>
    private static void SyncMediaDirToRegistry(string? mediaDir)
    {
        if (string.IsNullOrWhiteSpace(mediaDir))
            return;
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(InstallerRegistrySubKey);
            key?.SetValue(MediaDirRegistryValue, mediaDir.Trim(), RegistryValueKind.String);
        }
        catch
        {
        }
    }

    private static void NormalizeDailyState(AppConfig cfg)
    {
        // A water "day" is the local calendar date.
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        // The date is compared as text; a stored earlier day sets the intake to 0 and sets all
        // three timestamps to the current UTC time in round-trip format.
        if (cfg.WaterDate != today)
        {
            cfg.WaterDate = today;
            cfg.DrankWaterMl = 0;

            cfg.WaterDayStartUtcIso = DateTime.UtcNow.ToString("O");
            cfg.LastWaterDrinkUtcIso = DateTime.UtcNow.ToString("O");
            cfg.NextWaterReminderUtcIso = DateTime.UtcNow.ToString("O");
        }
    }

}
