using System;
using System.Collections.Generic;

namespace App.Services;

public sealed record LyricLine(
    TimeSpan Time,
    string Text);

public sealed record LyricsResult(
    bool IsSynced2,
    bool IsPlain2,
    List<LyricLine> Lines2,
    string Title2,
    string Source2 = "LRCLIB")
{
    /// <summary>
    /// Source2 is passed null here, so its default value does not apply.
    /// </summary>
    public static readonly LyricsResult Empty = new(false, false, new List<LyricLine>(0), string.Empty, null);
}
