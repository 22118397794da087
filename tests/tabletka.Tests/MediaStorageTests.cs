/*
 * Tests where downloaded and captured media files land. UseFreshBase points the configured
 * download base at a new folder. MediaStorageRouter maps extensions to localized category folders
 * under that base and moves files there without overwriting. BackdropConfig asks for fresh capture
 * paths in the same folders.
 */
using App.Services;
using tabletka.Core;
using tabletka.Modules.Backdrop;
using tabletka.Services;
using Xunit;

namespace tabletka.Tests;

public class MediaStorageTests
{
    private static string UseFreshBase()
    {
        // A GUID without hyphens gives each test its own base, so files left by earlier tests
        // cause no name clashes.
        var baseDir = Path.Combine(TestProfile.Root, "media-" + Guid.NewGuid().ToString("N"));
        ConfigService.Current.DownloadBaseDirectory = baseDir;
        return baseDir;
    }

    [Theory]
    [InlineData(".MP3", "Папка_Аудиофайлы")]
    [InlineData(".webm", "Папка_Видеофайлы")]
    [InlineData(".png", "Папка_Изображения")]
    [InlineData(".zip", "Папка_ДругаяЗагрузка")]
    public void TargetDirectory_FollowsTheExtension(string ext, string folderKey)
    {
        var baseDir = UseFreshBase();
        // The folder name is the localized text for the key, and .MP3 shows that the extension
        // match ignores case.
        Assert.Equal(Path.Combine(baseDir, LocalizationService.T(folderKey)), MediaStorageRouter.GetTargetDirectoryForExtension(ext));
    }

    [Fact]
    public async Task Route_MovesIntoCategoryFoldersUnderFreeNames()
    {
        UseFreshBase();
        var incoming = Directory.CreateDirectory(Path.Combine(TestProfile.Root, "in-" + Guid.NewGuid().ToString("N"))).FullName;
        var video = Path.Combine(incoming, "clip.mp4");
        var audio = Path.Combine(incoming, "song.mp3");
        File.WriteAllText(video, "v");
        File.WriteAllText(audio, "a");
        var videoDir = MediaStorageRouter.VideoDirectory;
        File.WriteAllText(Path.Combine(videoDir, "clip.mp4"), "older");
        // With clip.mp4 and clip (1).mp4 already taken, the moved clip must get clip (2).mp4.
        File.WriteAllText(Path.Combine(videoDir, "clip (1).mp4"), "older");

        // The missing file in the middle is skipped, and only the moved paths come back, in input
        // order.
        var routed = await MediaStorageRouter.RouteFilesToCategoryFoldersAsync(new[] { video, Path.Combine(incoming, "missing.mp4"), audio });

        Assert.Equal(new[] { Path.Combine(videoDir, "clip (2).mp4"), Path.Combine(MediaStorageRouter.AudioDirectory, "song.mp3") }, routed);
        Assert.All(routed, path => Assert.True(File.Exists(path)));
        Assert.False(File.Exists(video));
    }

    [Fact]
    public void CaptureFile_GoesToTheFolderOfItsKindUnderAFreeName()
    {
        UseFreshBase();
        var memo = BackdropConfig.NewCaptureFilePath("memo_", ".wav");
        File.WriteAllText(memo, "riff");
        // Once the first path exists, the same prefix must yield a new path that does not exist
        // yet.
        var nextMemo = BackdropConfig.NewCaptureFilePath("memo_", ".wav");
        var video = BackdropConfig.NewCaptureFilePath("video_", ".mp4");

        Assert.Equal(MediaStorageRouter.AudioDirectory, Path.GetDirectoryName(memo));
        Assert.StartsWith("memo_", Path.GetFileName(memo));
        Assert.NotEqual(memo, nextMemo);
        Assert.False(File.Exists(nextMemo));
        Assert.Equal(MediaStorageRouter.VideoDirectory, Path.GetDirectoryName(video));
    }

    [Fact]
    public void SanitizeFileName_ReplacesInvalidCharactersAndTrims()
    {
        // The slash and the NUL each become an underscore, and only the outer spaces are trimmed.
        Assert.Equal("AC_DC - Back_in Black", MediaFetcher.SanitizeFileName("  AC/DC - Back\0in Black "));
    }
}
