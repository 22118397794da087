/*
 * Reads and writes JSON state files with a backup copy to fall back on. Save and SaveJsonObject
 * turn their input into text and pass it to WriteAtomic, which writes a temporary file beside the
 * target first and only then swaps it in, keeping the previous contents at the backup path. Load
 * and LoadJsonObject read the target and, if that fails, the backup, copying a good backup over
 * the target. File errors while writing or reading come back as false, default or null instead of
 * exceptions.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;

namespace App.Services;

public static class JsonFileStore
{
    /// <summary>
    /// UTF-8 without a byte order mark, used for every write through WriteAtomic.
    /// </summary>
    private static readonly UTF8Encoding _utf8NoBom = new(false);

    /// <summary>
    /// Used whenever a caller passes no options; property names match ignoring case, so a file with
    /// differently cased names still loads.
    /// </summary>
    public static readonly JsonSerializerOptions DefaultOptions = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        TypeInfoResolver = new DefaultJsonTypeInfoResolver()
    };

    public static bool Save<T>(string filePath, T value, JsonSerializerOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return false;

        // String payloads are written as raw text.
        if (value is string rawText)
        {
            // A string value is taken as ready-made text and written without JSON encoding; a
            // blank one is refused and nothing is written.
            return !string.IsNullOrWhiteSpace(rawText) && WriteAtomic(filePath, rawText);
        }

        // Exceptions from serialization are not caught here and reach the caller.
        var json = JsonSerializer.Serialize(value, options ?? DefaultOptions);
        if (string.IsNullOrWhiteSpace(json)) return false;

        return WriteAtomic(filePath, json);
    }

    public static bool SaveJsonObject(string filePath, JsonObject? obj, JsonSerializerOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(filePath) || obj is null) return false;

        using var stream = new MemoryStream();
        // The inner using disposes the writer before ToArray, which flushes its buffered output
        // into the stream; reading earlier could give incomplete JSON. Indentation follows
        // options.WriteIndented and defaults to indented.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = options?.WriteIndented ?? true
        }))
        {
            obj.WriteTo(writer);
        }

        var json = Encoding.UTF8.GetString(stream.ToArray());

        if (string.IsNullOrWhiteSpace(json)) return false;

        return WriteAtomic(filePath, json);
    }

    private static bool WriteAtomic(string filePath, string json)
    {
        // Temporary and backup paths are the target path plus the suffixes from gat() and gau();
        // Load and LoadJsonObject read the same backup path.
        var tmpFile = filePath + Resources.UiStrings.gat();
        var backupFile = filePath + Resources.UiStrings.gau();

        try
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The full text goes to the temporary file first; if this throws, the target is
            // untouched and the catch deletes the temp file.
            File.WriteAllText(tmpFile, json, _utf8NoBom);

            if (File.Exists(filePath))
            {
                // Best-effort copy of the current file to the backup; File.Replace then moves the
                // temp file into place and writes the old target to the backup path.
                try { File.Copy(filePath, backupFile, overwrite: true); } catch { }
                File.Replace(tmpFile, filePath, backupFile, ignoreMetadataErrors: true);
            }
            else
            {
                // On a first save there is nothing to replace, so the temp file is renamed and
                // then copied, giving a backup from the start.
                File.Move(tmpFile, filePath);
                try { File.Copy(filePath, backupFile, overwrite: true); } catch { }
            }

            return true;
        }
        catch
        {
            try { if (File.Exists(tmpFile)) File.Delete(tmpFile); } catch { }
            return false;
        }
    }

    public static T? Load<T>(string filePath, JsonSerializerOptions? options = null)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return default;

        var effectiveOptions = options ?? DefaultOptions;
        var backupFile = filePath + Resources.UiStrings.gau();
        var value = default(T);

        // If the main file is missing, blank, unparsable or holds null, the backup is tried next.
        if (TryRead(filePath, effectiveOptions, out value))
        {
            return value;
        }

        // Fallback to backup snapshot if the main file is missing/corrupted.
        if (File.Exists(backupFile) && TryRead(backupFile, effectiveOptions, out value))
        {
            // A good backup is copied over the main file so the next load reads it directly; if
            // the copy fails the value is still returned.
            try { File.Copy(backupFile, filePath, overwrite: true); } catch { }
            return value;
        }

        return default;
    }

    /// <summary>
    /// Same main-then-backup order as Load, for an untyped JsonObject.
    /// </summary>
    public static JsonObject? LoadJsonObject(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return null;

        var backupFile = filePath + Resources.UiStrings.gau();
        if (TryReadObject(filePath, out var parsed))
        {
            return parsed;
        }

        if (File.Exists(backupFile) && TryReadObject(backupFile, out parsed))
        {
            try { File.Copy(backupFile, filePath, overwrite: true); } catch { }
            return parsed;
        }

        return null;
    }

    private static bool TryRead<T>(string filePath, JsonSerializerOptions options, out T? value)
    {
        value = default;
        try
        {
            if (!File.Exists(filePath)) return false;

            var json = File.ReadAllText(filePath, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json)) return false;

            // A payload stored as a JSON string is unwrapped before deserializing.
            var trimmed = json.AsSpan().TrimStart();
            // Only for non-string targets whose trimmed text starts with the gav() marker is the
            // text first read as a JSON string; a nonblank result replaces it, and anything else
            // keeps the original text.
            if (typeof(T) != typeof(string) && trimmed.StartsWith(Resources.UiStrings.gav()))
            {
                try
                {
                    var unwrapped = JsonSerializer.Deserialize<string>(json, options);
                    if (!string.IsNullOrWhiteSpace(unwrapped))
                    {
                        json = unwrapped!;
                    }
                }
                catch
                {
                    // Ignore and continue with original payload.
                }
            }

            value = JsonSerializer.Deserialize<T>(json, options);
            // A payload of JSON null deserializes to null and counts as a failure, which sends
            // Load on to the backup.
            return value is not null;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryReadObject(string filePath, out JsonObject? obj)
    {
        obj = null;

        try
        {
            if (!File.Exists(filePath)) return false;

            var json = File.ReadAllText(filePath, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json)) return false;

            // AsObject throws when the root is an array or a plain value, which the catch turns
            // into false; a literal null root also gives false.
            obj = JsonNode.Parse(json)?.AsObject();
            return obj is not null;
        }
        catch
        {
            return false;
        }
    }
}
