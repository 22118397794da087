/*
 * Keeps pending download requests in a JSON file in the same local application data folder that
 * DownloadHistory uses. Every operation reads the whole list from disk under _sync, and any
 * operation that changes it writes it back, so nothing is cached between calls. ResumePendingAsync
 * walks a snapshot of the list and downloads each item through MediaResolver. When an item
 * succeeds, it is removed with MarkCompleted and its files are recorded in DownloadHistory; items
 * that fail stay queued.
 */
using System.IO;
using App.Services;

namespace tabletka.Services;

public static class DownloadQueuePersistence
{
    private static readonly object _sync = new();
    private static readonly string _stateDir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.UiStrings.fuy());
    private static readonly string _stateFile = System.IO.Path.Combine(_stateDir, Resources.UiStrings.gas());

    public static string Enqueue(string rawInput, string outputDir, bool forceAudioOnly, string? explicitFileTitle = null)
    {
        var item = new QueueItem
        {
            Input = rawInput,
            OutputDir = outputDir,
            ForceAudioOnly = forceAudioOnly,
            ExplicitTitle = explicitFileTitle
        };

        lock (_sync)
        {
            var items = LoadUnsafe();
            // An item with exactly the same input and the same audio flag counts as already
            // queued, and its Id is returned; output folder and title don't take part, and the
            // item built above is discarded.
            var existing = items.FirstOrDefault(x => string.Equals(x.Input, rawInput, StringComparison.Ordinal) && x.ForceAudioOnly == forceAudioOnly);
            if (existing is not null)
            {
                return existing.Id;
            }

            items.Add(item);
            SaveUnsafe(items);
        }

        return item.Id;
    }

    public static void MarkCompleted(string id, string? rawInput = null)
    {
        lock (_sync)
        {
            var items = LoadUnsafe();
            // Removes by Id or by exact input, so another entry with the same input but the other
            // audio flag is removed too; with both arguments empty nothing matches.
            var removed = items.RemoveAll(x =>
                (!string.IsNullOrEmpty(id) && x.Id == id) ||
                (!string.IsNullOrEmpty(rawInput) && string.Equals(x.Input, rawInput, StringComparison.Ordinal)));
            if (removed > 0)
            {
                SaveUnsafe(items);
            }
        }
    }

    /// <summary>
    /// Returns a fresh list read from disk, so changing it doesn't touch the queue.
    /// </summary>
    public static List<QueueItem> GetPending()
    {
        lock (_sync)
        {
            return LoadUnsafe();
        }
    }

    public static async Task ResumePendingAsync(Action<string>? onStatus = null, Action<List<string>>? onFilesReady = null)
    {
        // Works from this snapshot; items enqueued while it runs wait for a later call.
        var pending = GetPending();
        if (pending.Count == 0)
        {
            return;
        }

        foreach (var item in pending)
        {
            try
            {
                onStatus?.Invoke(Resources.UiStrings.iil() + (item.ExplicitTitle ?? item.Input));
                // An item with no output folder goes to the audio or the video folder, depending
                // on ForceAudioOnly.
                var outDir = string.IsNullOrWhiteSpace(item.OutputDir)
                    ? (item.ForceAudioOnly ? tabletka.Core.MediaStorageRouter.AudioDirectory : tabletka.Core.MediaStorageRouter.VideoDirectory)
                    : item.OutputDir;
                Directory.CreateDirectory(outDir);

                var result = await MediaResolver.SearchAndDownloadAsync(item.Input, outDir, item.ForceAudioOnly, item.ExplicitTitle, null, null, CancellationToken.None);
                // Only a reported success with at least one file removes the item; otherwise it
                // stays for the next call, and the loop moves on.
                if (result.success && result.files.Count > 0)
                {
                    MarkCompleted(item.Id, item.Input);
                    DownloadHistory.AddFiles(result.files, item.ExplicitTitle);
                    onFilesReady?.Invoke(result.files);
                }
            }
            catch
            {
                // Keep item in queue for next launch if something failed unexpectedly.
            }
        }
    }

    /// <summary>
    /// A missing or unreadable file, or a null result from JsonFileStore, gives an empty list.
    /// </summary>
    private static List<QueueItem> LoadUnsafe()
    {
        try
        {
            if (!System.IO.File.Exists(_stateFile))
            {
                return new List<QueueItem>();
            }

            var items = JsonFileStore.Load<List<QueueItem>>(_stateFile);
            return items ?? new List<QueueItem>();
        }
        catch
        {
            return new List<QueueItem>();
        }
    }

    /// <summary>
    /// Write failures are swallowed; since nothing is cached, the next call sees whatever the file
    /// last held.
    /// </summary>
    private static void SaveUnsafe(List<QueueItem> items)
    {
        try
        {
            Directory.CreateDirectory(_stateDir);
            JsonFileStore.Save(_stateFile, items);
        }
        catch
        {
            // ignored
        }
    }
}
