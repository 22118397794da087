namespace tabletka.Core;

/// <summary>Web addresses opened from the panels.</summary>
public static class AppLinks
{
    /// <summary>
    /// The sources name no address for the subscription profile, so it is empty: the launch
    /// fails and the caller swallows it, and the button does nothing.
    /// </summary>
    public const string ProfileUrl = "";
}
