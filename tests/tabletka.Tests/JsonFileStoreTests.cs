/*
 * Checks that JsonFileStore saves by replacement while keeping the previous content as a backup,
 * and that Load recovers from a broken main file.
 */
using App.Services;
using Xunit;

namespace tabletka.Tests;

public class JsonFileStoreTests : IDisposable
{
    private sealed class Item
    {
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own temp folder, which
    /// Dispose deletes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("tabletka-store-").FullName;
    private string File_ => Path.Combine(_dir, "state.json");
    private string Backup => File_ + Resources.UiStrings.gau();

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void Save_ReplacesTheFileAndKeepsThePreviousContentAsBackup()
    {
        Assert.True(JsonFileStore.Save(File_, new Item { Name = "one" }));
        // The second save is what moves "one" into the backup.
        Assert.True(JsonFileStore.Save(File_, new Item { Name = "two" }));

        Assert.Equal("two", JsonFileStore.Load<Item>(File_)!.Name);
        Assert.Contains("one", File.ReadAllText(Backup));
        // Nothing but the file and its backup is left: the temp file was swapped in.
        Assert.Equal(new[] { Backup, File_ }.Order(), Directory.GetFiles(_dir).Order());
    }

    [Theory]
    [InlineData("{ \"Name\": ")]
    [InlineData("")]
    [InlineData("null")]
    public void Load_FallsBackToTheBackupAndRepairsTheMainFile(string broken)
    {
        JsonFileStore.Save(File_, new Item { Name = "one" });
        JsonFileStore.Save(File_, new Item { Name = "two" });
        File.WriteAllText(File_, broken);

        Assert.Equal("one", JsonFileStore.Load<Item>(File_)!.Name);
        // After recovery the main file holds the backup's content again.
        Assert.Equal(File.ReadAllText(Backup), File.ReadAllText(File_));
    }

    [Fact]
    public void Load_GivesDefaultWhenNeitherFileReads()
    {
        File.WriteAllText(File_, "{");
        File.WriteAllText(Backup, "{");

        // When neither file reads, the result is the default, which for a class is null.
        Assert.Null(JsonFileStore.Load<Item>(File_));
    }
}
