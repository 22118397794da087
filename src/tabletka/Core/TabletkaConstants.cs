namespace tabletka.Core;

public static class TabletkaConstants
{
    /// <summary>
    /// The product web page. The sources name no address for it, so it is empty: the launch fails
    /// and the caller swallows it, and the button does nothing.
    /// </summary>
    public const string WebSite = "";
}
