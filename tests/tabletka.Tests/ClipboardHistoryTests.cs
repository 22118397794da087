/*
 * Checks how the clipboard history orders entries, handles repeats and blanks, removes by index
 * and drops entries past its capacity.
 */
using tabletka.Modules.ClipboardHistory;
using Xunit;

namespace tabletka.Tests;

public class ClipboardHistoryTests
{
    [Fact]
    public void Add_NewestFirst_RepeatMovesToTop_BlankAndSameTopIgnored()
    {
        var history = new ClipboardHistoryList();
        history.Add("a");
        history.Add("b");
        history.Add("c");

        // "a" is already in the list at the bottom, so Add returns true and moves it to the top
        // rather than adding a second copy.
        Assert.True(history.Add("a"));
        Assert.False(history.Add("a"));
        Assert.False(history.Add("  "));
        Assert.Equal(new[] { "a", "c", "b" }, history.Entries);

        history.RemoveAt(1);
        Assert.Equal(new[] { "a", "b" }, history.Entries);
    }

    [Fact]
    public void Add_PastCapacity_DropsOldest()
    {
        var history = new ClipboardHistoryList();
        // The loop runs from 0 through Capacity inclusive, adding Capacity+1 entries, so exactly
        // one ("entry 0") must be dropped.
        for (int i = 0; i <= ClipboardHistoryList.Capacity; i++)
            history.Add("entry " + i);

        Assert.Equal(ClipboardHistoryList.Capacity, history.Entries.Count);
        Assert.Equal("entry " + ClipboardHistoryList.Capacity, history.Entries[0]);
        Assert.DoesNotContain("entry 0", history.Entries);
    }
}
