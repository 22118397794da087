namespace tabletka.Services;

/// <summary>
/// The result of one UpdateManager.CheckForUpdateAsync: the running version, and the manifest
/// that was read for the channel, if any.
/// </summary>
public sealed class UpdatePackage
{
    private readonly string _channel;

    public UpdatePackage(string currentVersion, string channel, UpdateManifest? manifest, bool hasUpdate)
    {
        CurrentVersion = currentVersion;
        _channel = channel;
        Manifest = manifest;
        HasUpdate = hasUpdate;
    }

    /// <summary>True when the manifest offers a newer version on the configured channel.</summary>
    public bool HasUpdate { get; }

    public string CurrentVersion { get; }

    /// <summary>The manifest's version; the running one when no manifest was read.</summary>
    public string Version => string.IsNullOrWhiteSpace(Manifest?.Version) ? CurrentVersion : Manifest.Version.Trim();

    public string DownloadUrl => Manifest?.Url ?? string.Empty;

    /// <summary>The package size the manifest gives; null when it gives none.</summary>
    public long? SizeBytes => Manifest?.Size;

    public UpdateManifest? Manifest { get; }

    /// <summary>The channel the check ran for (UpdateManager.ChannelRelease or ChannelBeta).</summary>
    public string GetUpdateChannel() => _channel;
}
