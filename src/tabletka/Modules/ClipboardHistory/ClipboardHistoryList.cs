using System.Collections.Generic;

namespace tabletka.Modules.ClipboardHistory;

/// <summary>
/// The clipboard tab's history of copied texts, kept in memory: newest first, each text once (a
/// repeat moves to the top), at most <see cref="Capacity"/> entries, the oldest dropping off.
/// </summary>
public sealed class ClipboardHistoryList
{
    public const int Capacity = 25;

    private readonly List<string> _entries = new();

    public IReadOnlyList<string> Entries => _entries;

    /// <summary>
    /// Puts the text at the top. Blank text is not kept, and the text already at the top changes
    /// nothing. Returns whether the list changed.
    /// </summary>
    public bool Add(string? text)
    {
        if (string.IsNullOrWhiteSpace(text) || (_entries.Count > 0 && _entries[0] == text))
            return false;

        _entries.Remove(text);
        _entries.Insert(0, text);
        if (_entries.Count > Capacity)
            _entries.RemoveRange(Capacity, _entries.Count - Capacity);
        return true;
    }

    public void RemoveAt(int index)
    {
        if (index >= 0 && index < _entries.Count)
            _entries.RemoveAt(index);
    }

    public void Clear() => _entries.Clear();
}
