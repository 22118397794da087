using System;
using System.Collections.Generic;

namespace App.Services;

public sealed record LyricLine(
    TimeSpan Time,
    string Text);

public sealed record LyricsData(
    bool FoundLyrics,
    bool HasSyncedLyrics,
    List<LyricLine> SyncedLines,
    string PlainLyrics,
    string Provider = "LRCLIB")
{
    /// <summary>
    /// Provider is passed null here, so its default value does not apply.
    /// </summary>
    public static readonly LyricsData NotFound = new(false, false, new List<LyricLine>(0), string.Empty, null);
}
