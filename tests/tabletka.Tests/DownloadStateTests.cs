using App.Services;
using tabletka.Services;
using Xunit;

namespace tabletka.Tests;

public class DownloadQueueTests
{
    [Fact]
    public void Enqueue_SameInputAndFlagIsOneItem_CompletionByInputClearsBothFlags()
    {
        var input = "https://example.test/" + Guid.NewGuid();

        var first = DownloadQueuePersistence.Enqueue(input, "out-a", forceAudioOnly: false);
        var again = DownloadQueuePersistence.Enqueue(input.ToUpperInvariant(), "out-b", forceAudioOnly: false, "title");
        var audio = DownloadQueuePersistence.Enqueue(input, "out-a", forceAudioOnly: true);

        Assert.Equal(first, again);
        Assert.NotEqual(first, audio);
        Assert.Equal(2, DownloadQueuePersistence.GetPending().Count(x => x.Input == input));

        DownloadQueuePersistence.MarkCompleted(audio);
        Assert.Equal(new[] { first }, DownloadQueuePersistence.GetPending().Where(x => x.Input == input).Select(x => x.Id));

        DownloadQueuePersistence.Enqueue(input, "out-a", forceAudioOnly: true);
        DownloadQueuePersistence.MarkCompleted("", input);
        Assert.DoesNotContain(DownloadQueuePersistence.GetPending(), x => x.Input == input);
    }

    [Fact]
    public async Task ResumePending_ReportsItemsInStoredOrder_AndKeepsFailedOnesQueued()
    {
        // No downloader tool is installed here, so every resumed item fails.
        var marker = Guid.NewGuid().ToString("N");
        var outDir = Path.Combine(TestProfile.Root, "resume-" + marker);
        var inputs = new[] { "first " + marker, "second " + marker, "third " + marker };
        DownloadQueuePersistence.Enqueue(inputs[0], outDir, forceAudioOnly: true);
        DownloadQueuePersistence.Enqueue(inputs[1], outDir, forceAudioOnly: false, "Titled " + marker);
        DownloadQueuePersistence.Enqueue(inputs[2], outDir, forceAudioOnly: true);

        var reported = new List<string>();
        var delivered = 0;
        await DownloadQueuePersistence.ResumePendingAsync(reported.Add, _ => delivered++);

        Assert.Equal(
            new[] { Resources.UiStrings.iil() + inputs[0], Resources.UiStrings.iil() + "Titled " + marker, Resources.UiStrings.iil() + inputs[2] },
            reported.Where(x => x.EndsWith(marker)));
        Assert.Equal(0, delivered);
        Assert.Equal(inputs, DownloadQueuePersistence.GetPending().Select(x => x.Input).Where(x => x.EndsWith(marker)));

        foreach (var input in inputs)
            DownloadQueuePersistence.MarkCompleted("", input);
    }
}

public class DownloadHistoryTests
{
    private static string[] Paths(int count) =>
        Enumerable.Range(0, count).Select(i => Path.Combine("/music", Guid.NewGuid() + ".flac")).ToArray();

    [Fact]
    public void AddFiles_KeepsNewestFirstWithoutDuplicatesAndCapsAtSeven()
    {
        var paths = Paths(9);
        DownloadHistory.AddFiles(paths.Take(8));
        DownloadHistory.AddFiles(new[] { paths[8], "  ", paths[2].ToUpperInvariant() });

        var entries = DownloadHistory.GetEntries();
        Assert.Equal(DownloadHistory.MaxEntries, entries.Count);
        Assert.Equal(
            new[] { paths[2].ToUpperInvariant(), paths[8], paths[7], paths[6], paths[5], paths[4], paths[3] },
            entries.Select(e => e.FilePath));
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
            DownloadHistory.RemoveEntry(before[0].Id);
            DownloadHistory.RemoveEntry("no-such-id");
        }
        finally
        {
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
        var toolDir = Directory.CreateDirectory(Path.Combine(TestProfile.Root, "tool-" + Guid.NewGuid().ToString("N"))).FullName;
        var tool = Path.Combine(toolDir, Resources.UiStrings.kkp());
        File.WriteAllText(tool, """
            #!/bin/sh
            enc=cp1251; out=
            while [ $# -gt 0 ]; do case "$1" in --encoding) enc=$2; shift;; -o) out=$2; shift;; esac; shift; done
            path=$(printf '%s' "$out" | sed 's/\.%(ext)s$/.mp3/')
            : > "$path"
            printf '%s\n' "$path" | iconv -f utf-8 -t "$enc"
            """.Replace("\r", ""));
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var outDir = Directory.CreateDirectory(Path.Combine(TestProfile.Root, "Музыка")).FullName;
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", toolDir + Path.PathSeparator + path);
        try
        {
            var (ok, files) = await MediaResolver.SearchAndDownloadAsync("https://example.test/v", outDir, false, "Песня", null, null, CancellationToken.None);

            Assert.True(ok);
            Assert.Equal(new[] { Path.Combine(outDir, "Песня.mp3") }, files);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }
}
