/*
 * Keeps one relay authentication state per Windows user in a file under local application data,
 * stored as JSON and encrypted with DPAPI for the current user. Load reads and decrypts the file
 * and falls back to a fresh state on any failure. It then fills in missing or rejected relay URLs
 * and a device id, and writes back only if something changed. Save applies the same rules before
 * writing, and ClearPairing blanks the token and room id. Every public method takes one shared
 * lock, and SaveInternal expects its caller to already hold it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using tabletka.Models;

namespace tabletka.Services;

public static class RelayAuthStore
{
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Protect and Unprotect must use these same entropy bytes, or files written earlier can no
    /// longer be decrypted.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(Resources.UiStrings.gbu());
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
        TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
    };

    private static string StorePath
    {
        get
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Resources.UiStrings.fuy(),
                Resources.UiStrings.gbp());
        }
    }

    public static RelayAuthState Load()
    {
        lock (SyncRoot)
        {
            RelayAuthState? state = null;

            if (File.Exists(StorePath))
            {
                try
                {
                    var encrypted = File.ReadAllBytes(StorePath);
                    var plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                    var json = Encoding.UTF8.GetString(plain);
                    state = JsonSerializer.Deserialize<RelayAuthState>(json, JsonOptions);
                }
                catch
                {
                    // Any read, decryption or JSON failure is treated as if there were no file, so
                    // an unreadable file is silently replaced with defaults by the save below.
                    state = null;
                }
            }

            var dirty = false;
            if (state is null)
            {
                state = new RelayAuthState();
                dirty = true;
            }

            // A URL is reset when it is blank or contains the gbq() text, compared without regard
            // to case.
            if (string.IsNullOrWhiteSpace(state.RelayHttpUrl) ||
                state.RelayHttpUrl.Contains(Resources.UiStrings.gbq(), StringComparison.OrdinalIgnoreCase))
            {
                state.RelayHttpUrl = Resources.UiStrings.gbr();
                dirty = true;
            }

            if (string.IsNullOrWhiteSpace(state.RelayWsUrl) ||
                state.RelayWsUrl.Contains(Resources.UiStrings.gbq(), StringComparison.OrdinalIgnoreCase))
            {
                state.RelayWsUrl = Resources.UiStrings.gbs();
                dirty = true;
            }

            if (string.IsNullOrWhiteSpace(state.DeviceId))
            {
                // The gbt() prefix and the GUID formatted with fzj() are joined, and only the
                // first 12 characters are kept.
                state.DeviceId = $"{Resources.UiStrings.gbt()}{Guid.NewGuid().ToString(Resources.UiStrings.fzj())}".Substring(0, 12);
                dirty = true;
            }

            // Writing only when something was filled in or reset means an ordinary load leaves the
            // file untouched.
            if (dirty)
            {
                SaveInternal(state);
            }

            return state;
        }
    }

    public static void Save(RelayAuthState state)
    {
        lock (SyncRoot)
        {
            if (string.IsNullOrWhiteSpace(state.DeviceId))
                state.DeviceId = $"{Resources.UiStrings.gbt()}{Guid.NewGuid().ToString(Resources.UiStrings.fzj())}".Substring(0, 12);

            // Unlike Load, Save leaves blank URLs as they are and only swaps ones containing the
            // gbq() text.
            if (!string.IsNullOrWhiteSpace(state.RelayHttpUrl) &&
                state.RelayHttpUrl.Contains(Resources.UiStrings.gbq(), StringComparison.OrdinalIgnoreCase))
            {
                state.RelayHttpUrl = Resources.UiStrings.gbr();
            }

            if (!string.IsNullOrWhiteSpace(state.RelayWsUrl) &&
                state.RelayWsUrl.Contains(Resources.UiStrings.gbq(), StringComparison.OrdinalIgnoreCase))
            {
                state.RelayWsUrl = Resources.UiStrings.gbs();
            }

            SaveInternal(state);
        }
    }

    public static RelayAuthState ClearPairing()
    {
        lock (SyncRoot)
        {
            // The lock is reentrant on the same thread, so calling Load while holding it does not
            // deadlock.
            var state = Load();
            state.DeviceToken = string.Empty;
            state.RoomId = string.Empty;
            SaveInternal(state);
            return state;
        }
    }

    private static void SaveInternal(RelayAuthState state)
    {
        var folder = Path.GetDirectoryName(StorePath);
        if (!string.IsNullOrEmpty(folder))
        {
            Directory.CreateDirectory(folder);
        }

        var json = JsonSerializer.Serialize(state, JsonOptions);
        var plain = Encoding.UTF8.GetBytes(json);
        var encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        var tempPath = StorePath + Resources.UiStrings.gat();
        // The data goes to a side file first and is then moved over the store, so a failed write
        // leaves the previous store file intact rather than truncated.
        File.WriteAllBytes(tempPath, encrypted);
        File.Move(tempPath, StorePath, overwrite: true);
    }
}
