/*
 * One finished file in the download history; every property has a default, so an entry read from
 * JSON that lacks a field still gets a value.
 */
namespace tabletka.Services;

public sealed class DownloadHistoryEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString(Resources.UiStrings.fzj());
    public string Title { get; set; } = Resources.UiStrings.fxa();
    public string FilePath { get; set; } = Resources.UiStrings.fxa();
    public string FormatTag { get; set; } = Resources.UiStrings.fzk();
    public string MediaKind { get; set; } = Resources.UiStrings.fzl();
    public DateTime CompletedAtUtc { get; set; } = DateTime.UtcNow;
}
