/*
 * Exercises three static services that keep shared state between tests. DownloadQueuePersistence
 * deduplicates and resumes queued downloads, DownloadHistory keeps a short deduplicated list of
 * downloaded files, and MediaResolver and MediaFetcher run an external tool. Each queue test uses
 * a fresh GUID in its inputs and marks its items completed at the end, so it doesn't see or leave
 * items from other tests. The tool tests put a shell script first on PATH and restore PATH in
 * finally.
 */
using App.Services;
using tabletka.Services;
using Xunit;

namespace tabletka.Tests;

public class DownloadQueueTests
{
    [Fact]
    public void Enqueue_SameInputAndFlagIsOneItem_CompletionByInputClearsBothFlags()
    {
        // A unique input keeps this test's items apart from anything else in the persisted queue.
        var input = "https://example.test/" + Guid.NewGuid();

        var first = DownloadQueuePersistence.Enqueue(input, "out-a", forceAudioOnly: false);
        // Same input and same audio flag give back the first item's id, even with another output
        // folder and a title.
        var again = DownloadQueuePersistence.Enqueue(input, "out-b", forceAudioOnly: false, "title");
        var audio = DownloadQueuePersistence.Enqueue(input, "out-a", forceAudioOnly: true);
        // Links can differ in case alone, as video ids do.
        var upper = DownloadQueuePersistence.Enqueue(input.ToUpperInvariant(), "out-a", forceAudioOnly: false);

        Assert.Equal(first, again);
        Assert.NotEqual(first, audio);
        Assert.NotEqual(first, upper);
        // Two items exist for this exact input: the plain one and the audio-only one. The
        // upper-case input is not counted.
        Assert.Equal(2, DownloadQueuePersistence.GetPending().Count(x => x.Input == input));

        // Completing by id removes only that one item.
        DownloadQueuePersistence.MarkCompleted(audio);
        Assert.Equal(new[] { first }, DownloadQueuePersistence.GetPending().Where(x => x.Input == input).Select(x => x.Id));

        DownloadQueuePersistence.Enqueue(input, "out-a", forceAudioOnly: true);
        // With an empty id, completing by input clears every item for this input, whatever its
        // flag. The item whose input differs only in case stays, as the next line checks.
        DownloadQueuePersistence.MarkCompleted("", input);
        Assert.DoesNotContain(DownloadQueuePersistence.GetPending(), x => x.Input == input);
        Assert.Contains(DownloadQueuePersistence.GetPending(), x => x.Id == upper);
        // Cleanup, so the persisted queue keeps no item from this test.
        DownloadQueuePersistence.MarkCompleted(upper);
    }

    [Fact]
    public async Task ResumePending_ReportsItemsInStoredOrder_AndKeepsFailedOnesQueued()
    {
        // No downloader tool is installed here, so every resumed item fails.
        var marker = Guid.NewGuid().ToString("N");
        // A unique output folder under the test profile.
        var outDir = Path.Combine(TestProfile.Root, "resume-" + marker);
        var inputs = new[] { "first " + marker, "second " + marker, "third " + marker };
        DownloadQueuePersistence.Enqueue(inputs[0], outDir, forceAudioOnly: true);
        DownloadQueuePersistence.Enqueue(inputs[1], outDir, forceAudioOnly: false, "Titled " + marker);
        DownloadQueuePersistence.Enqueue(inputs[2], outDir, forceAudioOnly: true);

        var reported = new List<string>();
        var delivered = 0;
        // Reports are collected as strings and successful deliveries are counted. Every item fails
        // here, so the count stays 0.
        await DownloadQueuePersistence.ResumePendingAsync(reported.Add, _ => delivered++);

        // Each report is the UiStrings.iil() prefix plus the item's title when it has one, else
        // its input, in enqueue order.
        Assert.Equal(
            new[] { Resources.UiStrings.iil() + inputs[0], Resources.UiStrings.iil() + "Titled " + marker, Resources.UiStrings.iil() + inputs[2] },
            reported.Where(x => x.EndsWith(marker)));
        Assert.Equal(0, delivered);
        // Failed items stay queued in their original order.
        Assert.Equal(inputs, DownloadQueuePersistence.GetPending().Select(x => x.Input).Where(x => x.EndsWith(marker)));

        // Clears this test's items from the queue.
        foreach (var input in inputs)
            DownloadQueuePersistence.MarkCompleted("", input);
    }
}

public class DownloadHistoryTests
{
    /// <summary>
    /// GUID file names keep each call's paths unique across tests that share the history.
    /// </summary>
    private static string[] Paths(int count) =>
        Enumerable.Range(0, count).Select(i => Path.Combine("/music", Guid.NewGuid() + ".flac")).ToArray();

    [Fact]
    public void AddFiles_KeepsNewestFirstWithoutDuplicatesAndCapsAtSeven()
    {
        var paths = Paths(9);
        // With a cap of 7, the first batch leaves paths 7 down to 1, newest first.
        DownloadHistory.AddFiles(paths.Take(8));
        // Paths[8] goes on top and the blank entry is skipped. The upper-case paths[2] matches
        // paths[2] regardless of case, so the old entry is removed and the new spelling goes
        // first. That pushes paths[1] off, leaving 2U, 8, 7, 6, 5, 4, 3.
        DownloadHistory.AddFiles(new[] { paths[8], "  ", paths[2].ToUpperInvariant() });

        var entries = DownloadHistory.GetEntries();
        Assert.Equal(DownloadHistory.MaxEntries, entries.Count);
        Assert.Equal(
            new[] { paths[2].ToUpperInvariant(), paths[8], paths[7], paths[6], paths[5], paths[4], paths[3] },
            entries.Select(e => e.FilePath));
        // The tag comes from the extension, in upper case and without the dot.
        Assert.Equal("FLAC", entries[0].FormatTag);
    }

    [Fact]
    public void RemoveEntry_DropsThatEntryAndNotifies()
    {
        DownloadHistory.AddFiles(Paths(2));
        var before = DownloadHistory.GetEntries();
        var notified = 0;
        Action handler = () => notified++;
        DownloadHistory.AddChangedHandler(handler);
        try
        {
            // Removing an existing id notifies once. The unknown id on the next line changes
            // nothing and doesn't notify, so the count is 1.
            DownloadHistory.RemoveEntry(before[0].Id);
            DownloadHistory.RemoveEntry("no-such-id");
        }
        finally
        {
            // Unsubscribed in finally so the handler doesn't outlive this test on the static
            // history.
            DownloadHistory.RemoveChangedHandler(handler);
        }

        Assert.Equal(1, notified);
        Assert.Equal(before.Skip(1).Select(e => e.Id), DownloadHistory.GetEntries().Select(e => e.Id));
    }
}

public class MediaResolverTests
{
    [Fact]
    public async Task SearchAndDownload_FindsAFileWhosePathIsNotLatin()
    {
        // A stand-in for the downloader tool: it creates the file named by -o and prints its path,
        // in UTF-8 only when asked for it, else in the Windows Cyrillic code page, as the tool does
        // on a Windows pipe.
        var path = InstallTool("""
            #!/bin/sh
            enc=cp1251; out=
            while [ $# -gt 0 ]; do case "$1" in --encoding) enc=$2; shift;; -o) out=$2; shift;; esac; shift; done
            path=$(printf '%s' "$out" | sed 's/\.%(ext)s$/.mp3/')
            : > "$path"
            printf '%s\n' "$path" | iconv -f utf-8 -t "$enc"
            """);
        // A Cyrillic folder name makes the printed path non-ASCII.
        var outDir = Directory.CreateDirectory(Path.Combine(TestProfile.Root, "Музыка")).FullName;
        try
        {
            // The test passes only if the resolver decodes the tool's output in the same encoding
            // it asked for.
            var (ok, files) = await MediaResolver.SearchAndDownloadAsync("https://example.test/v", outDir, false, "Песня", null, null, CancellationToken.None);

            Assert.True(ok);
            // This name follows only if -o was the output folder joined with the title and
            // ".%(ext)s".
            Assert.Equal(new[] { Path.Combine(outDir, "Песня.mp3") }, files);
        }
        finally
        {
            // Restores the PATH that InstallTool saved.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task DownloadTrack_CancelledWhileTheToolRuns_StopsTheTool()
    {
        // The download service and duration lookup fail here (their addresses are hidden strings),
        // so the track goes to the tool, a stand-in that writes its process id and waits.
        var pidFile = Path.Combine(TestProfile.Root, "tool-" + Guid.NewGuid().ToString("N"));
        // The process id is written to a temp file and then renamed, so the polling loop never
        // reads a half-written file. Because of exec, the process id belongs to the sleep process
        // itself.
        var path = InstallTool($"#!/bin/sh\necho $$ > '{pidFile}.tmp' && mv '{pidFile}.tmp' '{pidFile}'\nexec sleep 30\n");
        var targetDir = Path.Combine(TestProfile.Root, "tracks-" + Guid.NewGuid().ToString("N"));
        try
        {
            using var cts = new CancellationTokenSource();
            var download = MediaFetcher.DownloadTrackAsync("Artist", "Song", targetDir, null, cts.Token);
            // Waits up to 200 × 50 ms, or 10 s, for the script to start before cancelling.
            for (var i = 0; i < 200 && !File.Exists(pidFile); i++)
                await Task.Delay(50);
            cts.Cancel();

            // Cancelling ends the download with success false rather than an exception.
            Assert.False((await download).success);
            // On Linux a process with no /proc entry no longer exists, so the tool was stopped.
            Assert.False(Directory.Exists("/proc/" + File.ReadAllText(pidFile).Trim()));
            Assert.True(Directory.Exists(targetDir));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    /// <summary>Puts a stand-in for the downloader tool first on PATH; returns the PATH to restore.</summary>
    private static string? InstallTool(string script)
    {
        // A new folder per call, so scripts from different tests don't overwrite each other.
        var toolDir = Directory.CreateDirectory(Path.Combine(TestProfile.Root, "tool-" + Guid.NewGuid().ToString("N"))).FullName;
        var tool = Path.Combine(toolDir, Resources.UiStrings.kkp());
        // Removing carriage returns keeps the shebang line valid if the source has CRLF endings.
        File.WriteAllText(tool, script.Replace("\r", ""));
        // Owner read, write and execute, so the shell can run the script.
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending puts this folder ahead of any installed tool with the same name.
        Environment.SetEnvironmentVariable("PATH", toolDir + Path.PathSeparator + path);
        return path;
    }
}
