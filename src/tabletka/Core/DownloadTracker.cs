using tabletka.Services;

namespace tabletka.Core;

/// <summary>
/// Notes finished downloads in the program's log. Its one member keeps the name it is called by.
/// </summary>
public static class DownloadTracker
{
    /// <summary>
    /// Called when a download notice is shown; it needs no result and never throws.
    /// </summary>
    public static void egd() => UpdateHelper.LogMessage("download.notify", "download finished");
}
