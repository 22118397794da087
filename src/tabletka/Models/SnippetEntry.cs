namespace tabletka.Models;

/// <summary>A saved text snippet of the Snippets module.</summary>
public sealed class SnippetEntry
{
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
}
