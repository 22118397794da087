/*
 * A pending download request kept in the queue file; Id and CreatedAt are filled on construction
 * unless deserialization supplies stored values.
 */
namespace App.Services;

public sealed class QueueItem
{
    public string Id { get; set; } = Guid.NewGuid().ToString(Resources.UiStrings.fzj());
    public string Input { get; set; } = Resources.UiStrings.fxa();
    public string OutputDir { get; set; } = Resources.UiStrings.fxa();
    public bool ForceAudioOnly { get; set; }
    public string? ExplicitTitle { get; set; }
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
}
